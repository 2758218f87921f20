// The host's part of the example site: it plays DNN's page. The first request installs the host
// schema, both modules' scripts and the seed. Each request gets its portal settings from the alias
// it came in on and its user from the sign-in stand-in (?user=NAME, kept in a cookie; none is
// anonymous). Default.aspx?tabid=N renders the page's modules into their pane with their action
// menus; &mid=M&ctl=KEY loads the module's control registered for KEY instead, or one of the host's
// module screens (Module: settings, ExportModule, ImportModule); &ctl=SearchIndex lists what the
// search indexer gets from the portal's searchable modules.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using DotNetNuke.Common.Utilities;
using DotNetNuke.Entities.Modules;
using DotNetNuke.Entities.Modules.Actions;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Entities.Tabs;
using DotNetNuke.Entities.Users;
using DotNetNuke.Security;
using Microsoft.ApplicationBlocks.Data;

namespace DotNetNuke.Site
{
    public class DefaultPage : Page
    {
        protected HtmlGenericControl ContentPane;
        private List<Shown> _shown = new List<Shown>();

        private class Shown
        {
            public ModuleInfo Module;
            public Control Container, Control;
            public PlaceHolder Menu;
        }

        private static string Table(string name)
        {
            return Config.GetDataBaseOwner() + Config.GetObjectQualifer() + name;
        }

        private static SqlDataReader Read(string sql, params SqlParameter[] parms)
        {
            return SqlHelper.ExecuteReader(Config.GetConnectionString(), CommandType.Text, sql, parms);
        }

        /// <summary>
        /// Without a language parameter the culture here is always en-US, while DNN falls back to
        /// other sources such as the portal's default language.
        /// </summary>
        protected override void InitializeCulture()
        {
            string language = Request.QueryString["language"];
            CultureInfo culture = new CultureInfo(string.IsNullOrEmpty(language) ? "en-US" : language);
            Thread.CurrentThread.CurrentCulture = culture;
            Thread.CurrentThread.CurrentUICulture = culture;
        }

        protected override void OnInit(EventArgs e)
        {
            Installer.EnsureInstalled(this);
            Context.Items["UserInfo"] = SignIn();
            PortalSettings settings = LoadPortalSettings();
            Context.Items["PortalSettings"] = settings;
            base.OnInit(e);

            int moduleId;
            string key = Request.QueryString["ctl"];
            if (key == "SearchIndex")
            {
                ShowSearchIndex(settings);
                return;
            }
            if (!string.IsNullOrEmpty(key) && int.TryParse(Request.QueryString["mid"], out moduleId))
            {
                LoadModuleControl(settings, moduleId, key);
                return;
            }
            // A module may hide later ones while it initializes (LiveTabs shows them inside its tabs).
            foreach (ModuleInfo module in settings.ActiveTab.Modules)
            {
                if (!module.IsDeleted)
                    AddModule(module, module.ModuleControl.ControlSrc, true);
            }
        }

        private UserInfo SignIn()
        {
            string name = Request.QueryString["user"];
            if (name != null)
                Response.Cookies.Add(new HttpCookie("dnnuser", name));
            else if (Request.Cookies["dnnuser"] != null)
                name = Request.Cookies["dnnuser"].Value;
            if (string.IsNullOrEmpty(name))
                return null;

            UserInfo user = CBO.FillObject<UserInfo>(Read("SELECT * FROM " + Table("Users") + " WHERE Username = @Username", new SqlParameter("@Username", name)), true);
            if (user == null)
                return null;
            List<string> roles = new List<string>();
            using (SqlDataReader dr = Read("SELECT r.RoleName FROM " + Table("Roles") + " r INNER JOIN " + Table("UserRoles") + " ur ON ur.RoleID = r.RoleID WHERE ur.UserID = @UserID", new SqlParameter("@UserID", user.UserID)))
            {
                while (dr.Read())
                    roles.Add(dr.GetString(0));
            }
            user.Roles = roles.ToArray();
            return user;
        }

        private PortalSettings LoadPortalSettings()
        {
            PortalAliasInfo alias = CBO.FillObject<PortalAliasInfo>(Read("SELECT * FROM " + Table("PortalAlias") + " WHERE HTTPAlias = @HTTPAlias", new SqlParameter("@HTTPAlias", Request.Url.Authority)), true);
            if (alias == null)
                throw new HttpException(404, "No portal has the alias " + Request.Url.Authority);
            PortalSettings settings = CBO.FillObject<PortalSettings>(Read("SELECT PortalID AS PortalId, PortalName, GUID, HomeDirectory FROM " + Table("Portals") + " WHERE PortalID = @PortalID", new SqlParameter("@PortalID", alias.PortalID)), true);
            settings.PortalAlias = alias;

            int tabId;
            // Without tabid this shows the portal's lowest undeleted TabID, while DNN shows the
            // portal's home tab.
            if (!int.TryParse(Request.QueryString["tabid"], out tabId))
                tabId = (int)SqlHelper.ExecuteScalar(Config.GetConnectionString(), CommandType.Text, "SELECT MIN(TabID) FROM " + Table("Tabs") + " WHERE PortalID = @PortalID AND IsDeleted = 0", new SqlParameter("@PortalID", alias.PortalID));
            settings.ActiveTab = new TabController().GetTab(tabId);
            settings.ActiveTab.Modules = new ArrayList(new ModuleController().GetTabModules(tabId).Values);
            return settings;
        }

        private void LoadModuleControl(PortalSettings settings, int moduleId, string key)
        {
            ModuleInfo module = new ModuleController().GetModule(moduleId, settings.ActiveTab.TabID);
            ModuleControlInfo control = module == null ? null : ModuleController.GetModuleControl(module.ModuleDefID, key);
            // Every ctl screen here needs the Administrators role, while DNN checks each control's
            // own security level, so a view-level control loads for anyone who may view the
            // module.
            if (!UserInfo.Current.IsInRole("Administrators"))
                ContentPane.Controls.Add(new LiteralControl("<div class=\"NormalRed\">Access denied.</div>"));
            else if (key == "Module")
                ShowModuleSettings(module);
            else if (key == "ExportModule" || key == "ImportModule")
                ShowExportImport(module, key == "ExportModule");
            else if (control == null)
                ContentPane.Controls.Add(new LiteralControl("<div class=\"NormalRed\">The module has no control for " + HttpUtility.HtmlEncode(key) + ".</div>"));
            else
                AddModule(module, control.ControlSrc, false);
        }

        /// <summary>The host's module settings screen: the module's settings control and an Update link.</summary>
        private void ShowModuleSettings(ModuleInfo module)
        {
            ModuleControlInfo control = ModuleController.GetModuleControl(module.ModuleDefID, "Settings");
            if (control == null)
                return;
            ModuleSettingsBase settings = (ModuleSettingsBase)AddModule(module, control.ControlSrc, false);
            LinkButton update = new LinkButton();
            update.ID = "cmdUpdate";
            update.Text = "Update";
            update.Click += delegate
            {
                settings.UpdateSettings();
                Response.Redirect(Common.Globals.NavigateURL(module.TabID), true);
            };
            ContentPane.Controls.Add(update);
            Load += delegate { settings.LoadSettings(); };
        }

        /// <summary>The host's export and import screens, for modules whose business controller is IPortable.</summary>
        private void ShowExportImport(ModuleInfo module, bool export)
        {
            IPortable controller = BusinessController(module) as IPortable;
            if (controller == null)
                return;
            TextBox content = new TextBox();
            content.ID = "txtContent";
            content.TextMode = TextBoxMode.MultiLine;
            content.Rows = 20;
            content.Columns = 100;
            ContentPane.Controls.Add(content);
            if (export)
            {
                // Export here puts the controller's raw output into the text box, while DNN wraps
                // it in XML and writes it to a file in a portal folder.
                content.Text = controller.ExportModule(module.ModuleID);
                return;
            }
            Button import = new Button();
            import.ID = "cmdImport";
            import.Text = "Import";
            import.Click += delegate
            {
                // The version passed here is always 01.00.00, while DNN passes the version that
                // comes with the imported content.
                controller.ImportModule(module.ModuleID, content.Text, "01.00.00", UserInfo.Current.UserID);
                ContentPane.Controls.Add(new LiteralControl("<div class=\"Normal\">Imported.</div>"));
            };
            ContentPane.Controls.Add(import);
        }

        private static object BusinessController(ModuleInfo module)
        {
            return string.IsNullOrEmpty(module.BusinessControllerClass) ? null : Activator.CreateInstance(Type.GetType(module.BusinessControllerClass, true));
        }

        /// <summary>What the search indexer gets from each searchable module of the portal.</summary>
        private void ShowSearchIndex(PortalSettings settings)
        {
            StringBuilder sb = new StringBuilder("<table class=\"SearchIndex\"><tr><th>Module</th><th>Title</th><th>Description</th><th>Key</th><th>Link</th></tr>");
            foreach (ModuleInfo module in new ModuleController().GetAllTabsModules(settings.PortalId, false))
            {
                ISearchable controller = BusinessController(module) as ISearchable;
                if (controller == null || module.IsDeleted)
                    continue;
                foreach (Services.Search.SearchItemInfo item in controller.GetSearchItems(module))
                    sb.Append("<tr><td>" + module.ModuleID + "</td><td>" + HttpUtility.HtmlEncode(item.Title) + "</td><td>" + HttpUtility.HtmlEncode(item.Description) + "</td><td>" + item.SearchKey + "</td><td>" + HttpUtility.HtmlEncode(Common.Globals.NavigateURL(module.TabID) + "&" + item.GUID) + "</td></tr>");
            }
            ContentPane.Controls.Add(new LiteralControl(sb.Append("</table>").ToString()));
        }

        private PortalModuleBase AddModule(ModuleInfo module, string controlSrc, bool withMenu)
        {
            Panel container = new Panel();
            container.CssClass = "DnnModule";
            container.Controls.Add(new LiteralControl("<h2 class=\"Head\">" + HttpUtility.HtmlEncode(module.ModuleTitle) + "</h2>"));
            PlaceHolder menu = new PlaceHolder();
            container.Controls.Add(menu);
            PortalModuleBase control = (PortalModuleBase)LoadControl("~/" + controlSrc);
            control.ID = "ctr" + module.ModuleID;
            control.ModuleConfiguration = module;
            container.Controls.Add(control);
            ContentPane.Controls.Add(container);
            _shown.Add(new Shown { Module = module, Container = container, Control = control, Menu = withMenu ? menu : null });
            return control;
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            ClientScript.GetPostBackEventReference(this, "");
            foreach (Shown shown in _shown)
            {
                shown.Container.Visible = !shown.Module.IsDeleted;
                if (shown.Menu == null || !shown.Container.Visible)
                    continue;
                ModuleActionCollection actions = shown.Control is IActionable ? ((IActionable)shown.Control).ModuleActions : new ModuleActionCollection();
                // The host's own entries, as DNN adds them to every module's menu.
                int moduleId = shown.Module.ModuleID, tabId = shown.Module.TabID;
                // Only Settings, and Export and Import for IPortable controllers, are added here,
                // while DNN's menu also carries entries such as Delete, Move and Help.
                actions.Add(-1, "Settings", "", "", "", Common.Globals.NavigateURL(tabId, "Module", "mid=" + moduleId), false, SecurityAccessLevel.Admin, true, false);
                if (BusinessController(shown.Module) is IPortable)
                {
                    actions.Add(-1, "Export Content", "", "", "", Common.Globals.NavigateURL(tabId, "ExportModule", "mid=" + moduleId), false, SecurityAccessLevel.Admin, true, false);
                    actions.Add(-1, "Import Content", "", "", "", Common.Globals.NavigateURL(tabId, "ImportModule", "mid=" + moduleId), false, SecurityAccessLevel.Admin, true, false);
                }
                shown.Menu.Controls.Add(new LiteralControl(RenderActions(actions)));
            }
        }

        /// <summary>The action menu: the entries the current user's access level allows.</summary>
        private static string RenderActions(ModuleActionCollection actions)
        {
            UserInfo user = UserInfo.Current;
            StringBuilder sb = new StringBuilder("<ul class=\"DnnActions\">");
            foreach (ModuleAction action in actions)
            {
                // Edit-level entries here need the Administrators role, while DNN also grants them
                // through the module's edit permission.
                bool allowed = action.Secure == SecurityAccessLevel.Host ? user.IsSuperUser
                    : action.Secure >= SecurityAccessLevel.Edit ? user.IsInRole("Administrators") : true;
                if (!allowed || !action.Visible)
                    continue;
                sb.Append("<li><a href=\"" + HttpUtility.HtmlAttributeEncode(action.Url) + "\"" + (action.NewWindow ? " target=\"_blank\"" : "") + ">" + HttpUtility.HtmlEncode(action.Title) + "</a>");
                if (action.Actions.Count > 0)
                    sb.Append(RenderActions(action.Actions));
                sb.Append("</li>");
            }
            return actions.Count == 0 ? "" : sb.Append("</ul>").ToString();
        }
    }

    /// <summary>Installs the site's database on its first request.</summary>
    public static class Installer
    {
        private static readonly object _lock = new object();
        private static bool _installed;

        /// <summary>
        /// DNN installs through its install wizard rather than on the first page request.
        /// </summary>
        public static void EnsureInstalled(Page page)
        {
            lock (_lock)
            {
                if (_installed)
                    return;
                try
                {
                    SqlHelper.ExecuteScalar(Config.GetConnectionString(), CommandType.Text, "SELECT COUNT(*) FROM " + Config.GetDataBaseOwner() + Config.GetObjectQualifer() + "Portals");
                }
                catch (SqlException)
                {
                    Data.DataProvider core = Data.DataProvider.Instance();
                    core.InstallCoreSchema();
                    foreach (string script in new string[] { "~/DesktopModules/UrlMaster/Providers/DataProviders/SqlDataProvider/01.00.00.SqlDataProvider", "~/DesktopModules/LiveTabs/01.00.00.SqlDataProvider", "~/App_Data/Seed.SqlDataProvider" })
                        core.ExecuteScript(File.ReadAllText(page.Server.MapPath(script)));
                    string port = page.Request.Url.Port.ToString();
                    SqlHelper.ExecuteNonQuery(Config.GetConnectionString(), CommandType.Text,
                        "INSERT INTO " + Config.GetDataBaseOwner() + Config.GetObjectQualifer() + "PortalAlias (PortalAliasID, PortalID, HTTPAlias) VALUES (1, 0, @Localhost), (2, 0, @Loopback)",
                        new SqlParameter("@Localhost", "localhost:" + port), new SqlParameter("@Loopback", "127.0.0.1:" + port));
                }
                _installed = true;
            }
        }
    }
}
