<%@ Control Language="C#" Inherits="DotNetNuke.Entities.Modules.PortalModuleBase" %>
<%-- The host's plain HTML module: shows its Content setting. --%>
<div class="Normal"><%= new DotNetNuke.Entities.Modules.ModuleController().GetModuleSettings(ModuleId)["Content"] %></div>
