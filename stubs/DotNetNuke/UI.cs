// Stand-in for DotNetNuke's page-side services: URLs, localization from .resx files, skin and
// container paths, page messages, module injection into a pane, token replacement and
// exception logging.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Xml;
using DotNetNuke.Entities.Modules;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Entities.Users;

namespace DotNetNuke.Common
{
    public class Globals
    {
        public static string NavigateURL(int tabID)
        {
            return NavigateURL(tabID, "");
        }

        public static string NavigateURL(int tabID, string controlKey, params string[] additionalParameters)
        {
            string url = "~/Default.aspx?tabid=" + tabID;
            if (!string.IsNullOrEmpty(controlKey))
                url += "&ctl=" + controlKey;
            foreach (string parameter in additionalParameters)
                url += "&" + parameter;
            return HttpContext.Current == null ? url : VirtualPathUtility.ToAbsolute("~/Default.aspx") + url.Substring("~/Default.aspx".Length);
        }
    }
}

namespace DotNetNuke.Services.Localization
{
    public class Localization
    {
        /// <summary>Reads a key from the resource file; a key without a dot means its ".Text" entry.</summary>
        public static string GetString(string name, string resourceFileRoot)
        {
            if (name.IndexOf('.') < 0)
                name += ".Text";
            string file = HttpContext.Current.Server.MapPath(resourceFileRoot + ".resx");
            if (!File.Exists(file))
                return null;
            XmlDocument doc = new XmlDocument();
            doc.Load(file);
            XmlNode value = doc.SelectSingleNode("/root/data[@name='" + name.Replace("'", "") + "']/value");
            return value == null ? null : value.InnerText;
        }
    }
}

namespace DotNetNuke.Services.Tokens
{
    public enum Scope
    {
        DefaultSettings = 2
    }

    /// <summary>
    /// Replaces [Object:Property] tokens of the portal, the page, the user, the module and the
    /// date; unknown tokens stay as they are.
    /// </summary>
    public class TokenReplace
    {
        private Dictionary<string, object> _sources = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public TokenReplace(Scope AccessLevel, string Language, PortalSettings PortalSettings, UserInfo User, int ModuleID)
        {
            _sources["Portal"] = PortalSettings;
            _sources["Tab"] = PortalSettings == null ? null : PortalSettings.ActiveTab;
            _sources["User"] = User;
            _sources["Module"] = new { ModuleID = ModuleID };
        }

        public string ReplaceEnvironmentTokens(string strSourceText)
        {
            return Regex.Replace(strSourceText, @"\[(\w+):(\w+)\]", delegate(Match m)
            {
                if (m.Groups[1].Value.Equals("DateTime", StringComparison.OrdinalIgnoreCase) && m.Groups[2].Value.Equals("Now", StringComparison.OrdinalIgnoreCase))
                    return DateTime.Now.ToString();
                object source;
                if (!_sources.TryGetValue(m.Groups[1].Value, out source) || source == null)
                    return m.Value;
                System.Reflection.PropertyInfo prop = source.GetType().GetProperty(m.Groups[2].Value, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.IgnoreCase);
                return prop == null ? m.Value : Convert.ToString(prop.GetValue(source, null));
            });
        }
    }
}

namespace DotNetNuke.Services.Exceptions
{
    public class Exceptions
    {
        /// <summary>The host's exception log: ~/App_Data/Exceptions.log in a site, the trace elsewhere.</summary>
        public static void LogException(Exception exc)
        {
            string entry = DateTime.Now.ToString("s") + " " + exc.ToString() + Environment.NewLine;
            if (HttpContext.Current != null)
                File.AppendAllText(HttpContext.Current.Server.MapPath("~/App_Data/Exceptions.log"), entry);
            else
                System.Diagnostics.Trace.TraceError(entry);
        }

        /// <summary>Logs the error and shows the module's load error in its place.</summary>
        public static void ProcessModuleLoadException(Control ctrl, Exception exc)
        {
            LogException(exc);
            ctrl.Controls.Add(new LiteralControl("<div class=\"NormalRed\">Error: the module is currently unavailable. " + HttpUtility.HtmlEncode(exc.Message) + "</div>"));
        }
    }
}

namespace DotNetNuke.UI.Skins
{
    public class SkinController
    {
        /// <summary>Expands [G] (the host's skin root) and [L] (the portal's home) in a skin or container path.</summary>
        public static string FormatSkinSrc(string SkinSrc, PortalSettings PortalSettings)
        {
            if (string.IsNullOrEmpty(SkinSrc))
                return "";
            return SkinSrc.Replace("[G]", "~/Portals/_default/").Replace("[L]", PortalSettings.HomeDirectory ?? "");
        }

        public static string FormatSkinPath(string SkinSrc)
        {
            return SkinSrc.Substring(0, SkinSrc.LastIndexOf('/') + 1);
        }
    }

    public class Skin
    {
        /// <summary>Shows a message at the top of the page's form.</summary>
        public static void AddPageMessage(Page page, string heading, string message, string iconSrc)
        {
            Control target = page.Form ?? (Control)page;
            target.Controls.AddAt(0, new LiteralControl("<div class=\"dnnPageMessage\"><b>" + heading + "</b> " + message + "</div>"));
        }
    }

    /// <summary>A pane of the page: a module is loaded into its container, and both into the pane.</summary>
    public class Pane
    {
        private HtmlContainerControl _paneControl;

        public Pane(HtmlContainerControl pane)
        {
            _paneControl = pane;
        }

        public void InjectModule(ModuleInfo objModule)
        {
            Page page = _paneControl.Page;
            Control container = page.LoadControl(objModule.ContainerSrc);
            Control contentPane = container.FindControl("ContentPane") ?? container;
            PortalModuleBase module = (PortalModuleBase)page.LoadControl("~/" + objModule.ModuleControl.ControlSrc);
            module.ID = "ctr" + objModule.ModuleID;
            module.ModuleConfiguration = objModule;
            contentPane.Controls.Add(module);
            _paneControl.Controls.Add(container);
        }
    }
}

namespace DotNetNuke.UI.UserControls
{
    /// <summary>DNN's field label: its text, and the help text as a tooltip.</summary>
    public class LabelControl : UserControl
    {
        public string Text { get; set; }
        public string HelpText { get; set; }
        public string ControlName { get; set; }

        protected override void Render(HtmlTextWriter writer)
        {
            writer.Write("<label class=\"SubHead\" title=\"" + HttpUtility.HtmlAttributeEncode(HelpText) + "\">" + HttpUtility.HtmlEncode(Text) + "</label>");
        }
    }
}
