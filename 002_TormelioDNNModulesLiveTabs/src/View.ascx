<%@ Control Language="C#" AutoEventWireup="true" Inherits="Tormelio.DNN.Modules.LiveTabs.View" %>
<asp:GridView ID="GridView1" runat="server" Visible="false" />
