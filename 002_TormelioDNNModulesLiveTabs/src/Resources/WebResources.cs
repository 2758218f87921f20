using System.Web.UI;

[assembly: WebResource("Tormelio.DNN.Modules.LiveTabs.Resources.JS.cookie.min.js", "text/javascript")]
[assembly: WebResource("Tormelio.DNN.Modules.LiveTabs.Resources.JS.scrollto.min.js", "text/javascript")]
[assembly: WebResource("Tormelio.DNN.Modules.LiveTabs.Resources.Images.MLogo.png", "image/png")]
