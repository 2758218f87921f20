<%@ Control Language="C#" Inherits="DotNetNuke.Entities.Modules.PortalModuleBase" %>
<div class="Normal"><%= new DotNetNuke.Entities.Modules.ModuleController().GetModuleSettings(ModuleId)["Content"] %></div>
