<%@ Control Language="C#" %>
<div class="LiveTabsContainer" id="ContentPane" runat="server"></div>
