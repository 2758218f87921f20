<%@ Control Language="C#" Inherits="DotNetNuke.UI.UserControls.LabelControl" %>
<%-- DNN's field label control (stand-in): DotNetNuke.UI.UserControls.LabelControl renders it. --%>
