<%@ Control Language="C#" Inherits="DotNetNuke.UI.UserControls.LabelControl" %>
