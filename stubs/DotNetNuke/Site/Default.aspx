<%@ Page Language="C#" AutoEventWireup="false" Inherits="DotNetNuke.Site.DefaultPage" %>
<%-- DNN's page stand-in: the modules of the page go into ContentPane. --%>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>Example portal</title>
    <script src="js/jquery.min.js" type="text/javascript"></script>
    <script src="js/jquery-ui.min.js" type="text/javascript"></script>
    <script src="jquery-ui-tabs-1.8.js" type="text/javascript"></script>
</head>
<body>
    <form id="Form" runat="server">
        <div id="ContentPane" runat="server"></div>
    </form>
</body>
</html>
