/*
 * Renders a DotNetNuke module that shows its configured tabs as a jQuery UI tab strip and places
 * other portal modules inside the tab panels. OnInit first checks the license status. Only when
 * the status is Licensed or Trial does it load the settings, remove the wrapped modules from their
 * own panes, register scripts and styles, build the tab markup with server-side placeholder divs,
 * and inject the modules that support partial rendering. Page_Load injects the remaining modules
 * later. The livetabs and packer fields are set in Initialize, so LinkJSCSS, InitializeJS and
 * Render must run after it. InitializeJS must also run before Render, because it clears
 * LoadOnDemand on the tab to be shown, and Render reads that flag to choose between a loading
 * image and the real content.
 */
using System;
using System.Text;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using DotNetNuke.Common.Utilities;
using DotNetNuke.Entities.Controllers;
using DotNetNuke.Entities.Modules;
using DotNetNuke.Entities.Modules.Actions;
using DotNetNuke.Entities.Tabs;
using DotNetNuke.Security;
using DotNetNuke.Services.Localization;
using DotNetNuke.UI.Skins;
using DotNetNuke.Security.Permissions;
using Tormelio.DNN.Modules.LiveTabs.Common;
using DotNetNuke.Services.Tokens;
using System.Threading;
using Tormelio.DNN.Modules.LiveTabs.Licensing;
using Tormelio.DNN.Modules.Licensing;
using System.IO;
using DotNetNuke.Services.Exceptions;
using DotNetNuke.Framework;

namespace Tormelio.DNN.Modules.LiveTabs
{
    /// <summary>
    /// Implements IActionable so that DNN builds this module's action menu from the ModuleActions
    /// property.
    /// </summary>
    public class View : PortalModuleBase, IActionable
    {
        #region Declarations
        /// <summary>
        /// Folder under DesktopModules used to build the theme, skin and container paths. Render
        /// hard codes the LiveTabs folder separately for its loading image.
        /// </summary>
        string DesktopModuleFolderName = "LiveTabs";
        protected global::System.Web.UI.WebControls.GridView GridView1;


        /// <summary>
        /// Settings and tabs for this instance, loaded by Initialize. It stays null unless the
        /// license status is Licensed or Trial, so every caller checks that status first.
        /// </summary>
        private LiveTabs livetabs;
        /// <summary>
        /// Compresses each generated startup script before it is registered with the page.
        /// </summary>
        private ECMAScriptPacker packer;

        /// <summary>
        /// Created in ValidateApp. ModuleActions reads its LicenseInfo only when the status is
        /// Licensed.
        /// </summary>
        private Tormelio.DNN.Modules.Licensing.LicenseManager lm;
        /// <summary>
        /// Result of ValidateApp in OnInit. It is Invalid when validation threw, and it gates
        /// Page_Load and the licensing menu entries.
        /// </summary>
        private Tormelio.DNN.Modules.Licensing.LicenseManager.LicenseStatus lStatus;

        #endregion

        #region Methods

        /// <summary>
        /// Adds the necessary JS and CSS to the page
        /// </summary>
        private void LinkJSCSS()
        {
            //tracking code, only add if provided and not already added
            if (!Page.ClientScript.IsClientScriptBlockRegistered("mDNNAnalyticsCode") && livetabs.TrackClicks && !string.IsNullOrEmpty(livetabs.TrackingCode))
            {
                // The configured tracking code is registered as written under a page-wide key, so
                // several instances on one page add it only once.
                Page.ClientScript.RegisterClientScriptBlock(typeof(string), "mDNNAnalyticsCode", livetabs.TrackingCode);
            }

            //jquery cookie API
            if (!Page.ClientScript.IsClientScriptBlockRegistered("mJQueryCookie") && livetabs.Persistence)
            {
                // The cookie plugin is only needed when persistence is on, because InitializeJS
                // adds the tabs cookie option only in that case.
                Page.ClientScript.RegisterClientScriptBlock(typeof(string), "mJQueryCookie", "<script src=\"" + Page.ClientScript.GetWebResourceUrl(typeof(LiveTabs), "Tormelio.DNN.Modules.LiveTabs.Resources.JS.cookie.min.js") + "\" type=\"text/javascript\"></script>");
            }

            //scollTo API 
            if (!Page.ClientScript.IsClientScriptBlockRegistered("mJQueryScrollTo"))
            {
                // Always registered, since InitializeJS calls jQuery.scrollTo when a tab link
                // points at this instance.
                Page.ClientScript.RegisterClientScriptBlock(typeof(string), "mJQueryScrollTo", "<script src=\"" + Page.ClientScript.GetWebResourceUrl(typeof(LiveTabs), "Tormelio.DNN.Modules.LiveTabs.Resources.JS.scrollto.min.js") + "\" type=\"text/javascript\"></script>");
            }


            //theme stylesheet
            if (!Page.ClientScript.IsClientScriptBlockRegistered("LiveTabsTheme" + this.livetabs.Theme.ToLower().Replace(" ", "") + this.livetabs.Skin.ToLower().Replace(" ", "")))
            {
                // The key and the stylesheet path come from the theme and skin. For example, Theme
                // "Dark Blue" with Skin "Round" gives the key LiveTabsThemedarkblueround, so
                // instances sharing a theme and skin link the CSS once. Render uses the same
                // lowercased concatenation as the wrapper's class.
                Page.ClientScript.RegisterClientScriptBlock(typeof(string), "LiveTabsTheme" + this.livetabs.Theme.ToLower().Replace(" ", "") + this.livetabs.Skin.ToLower().Replace(" ", ""), "<link rel=\"stylesheet\" href=\"" + Page.ResolveUrl("desktopmodules/" + DesktopModuleFolderName + "/Themes/" + livetabs.Theme + "/" + livetabs.Skin + ".css") + "\" type=\"text/css\" />");
            }
        }

        /// <summary>
        /// Injects modules in the registered controls on the page.
        /// </summary>
        /// <param name="PartialRender">If true, only injects visible modules that support partial rendering. If false, only injects non-visible modules that don't support partial rendering.</param>
        private void InjectModules(bool PartialRender)
        {
            // Only visible tabs are processed. Modules on hidden tabs get no placeholder and are
            // never injected.
            foreach (Tab t in livetabs.GetVisibleTabs())
            {
                foreach (iModule m in t.iModules)
                {
                    Pane paneHost = null;

                    // Null when the module lookup fails, in which case the module is skipped.
                    ModuleInfo mi = this.GetModuleInfo(m.ModuleId, m.TabId);

                    if (mi != null)
                    {
                        // When EnforceDatePermission is set, the module is skipped if its end date
                        // has passed or its start date is still ahead, unless the user can edit.
                        // GetModuleInfo turns unset dates into MinValue and MaxValue, so they
                        // never exclude. For example, an end date of yesterday for a viewer makes
                        // the first clause true and the module is skipped.
                        if (m.EnforceDatePermission && !(DateTime.Compare(mi.EndDate, DateTime.Now) > 0 || mi.EndDate == DateTime.MaxValue || this.IsEditable) || m.EnforceDatePermission && !(DateTime.Compare(mi.StartDate, DateTime.Now) < 0 || mi.StartDate == DateTime.MinValue || this.IsEditable))
                            continue;


                        // The two branches are complementary, so each module is placed in exactly
                        // one of the two passes: partial-rendering modules from OnInit (true) and
                        // all others from Page_Load (false).
                        if (mi.ModuleControl.SupportsPartialRendering && PartialRender == true)
                        {
                            // Placeholder ids are "LiveTabsiMod" plus the module id, written by
                            // RenderTabContent with runat=server and turned into server controls
                            // by ParseControl. A load-on-demand tab that does not wrap modules has
                            // no placeholder, so FindControl returns null and nothing is injected.
                            Control controlHost = FindControl("LiveTabsiMod" + m.ModuleId.ToString());

                            if (controlHost != null)
                            {
                                // The placeholder is wrapped as a DNN Pane so the module can be
                                // injected into it with the container chosen in GetModuleInfo.
                                paneHost = new Pane((HtmlContainerControl)controlHost);
                            }
                        }
                        else if (!mi.ModuleControl.SupportsPartialRendering && PartialRender == false)
                        {
                            Control controlHost = FindControl("LiveTabsiMod" + m.ModuleId.ToString());

                            if (controlHost != null)
                            {
                                paneHost = new Pane((HtmlContainerControl)controlHost);
                            }
                        }

                        if (paneHost != null)
                        {
                            paneHost.InjectModule(mi);
                        }
                    }
                }
            }
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            // ValidateApp may add status messages to Controls, and it runs before anything else is
            // rendered, so those messages appear above the tabs.
            lStatus = ValidateApp();

            try
            {
                // Records the assembly version for the support link built in ModuleActions. A
                // failure here is ignored.
                Licensing.LicenseUI.ModuleRuntimeVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
            catch { }


            // Any other status shows only the message ValidateApp added and renders no tabs.
            if (lStatus == LicenseManager.LicenseStatus.Licensed || lStatus == LicenseManager.LicenseStatus.Trial)
            {
                //initialize
                Initialize();

                // Counts all configured tabs, hidden ones included.
                if (livetabs.Tabs.Count > 0)
                {
                    //hide modules
                    HideModules();

                    //CSS
                    LinkJSCSS();

                    //JS
                    InitializeJS();

                    //render control
                    Render();

                    InjectModules(true);
                }
                else
                {
                    // Only users who can edit see the hint. Viewers get an empty module.
                    if (this.IsEditable)
                    {
                        //no tabs configured message
                        Literal l = new Literal();
                        l.Text = "<span class=\"SubHead\">There are no tabs. Please configure module...</span>";
                        Controls.Add(l);
                    }
                }
            }
        }

        /// <summary>
        /// Runs after OnInit and reuses its livetabs and lStatus to inject the modules that do not
        /// support partial rendering.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            if (lStatus == LicenseManager.LicenseStatus.Licensed || lStatus == LicenseManager.LicenseStatus.Trial)
            {
                if (livetabs.Tabs.Count > 0)
                {
                    InjectModules(false);
                }
            }
        }

        /// <summary>
        /// Reads __EVENTTARGET, which is the control calling __dopostback. We
        /// use this information for W3C Link Check static link fallback
        /// </summary>
        /// <returns></returns>
        private string GetPostBackControlId()
        {
            // __doPostBack sets __EVENTTARGET. Load-on-demand tab links call __doPostBack with
            // "LiveTabsContent" plus the module id plus the tab id, so this value names the tab
            // that was clicked.
            return Page.Request.Params["__EVENTTARGET"];

        }

        /// <summary>
        /// Initialzaes JS to display control
        /// </summary>
        private void InitializeJS()
        {
            // A position among the visible tabs. -1 means no choice was made.
            int indexToShow = -1;

            // A tab id rather than a position. -1 means none.
            int tabIdToOpen = -1;


            // The query value is the module id followed by the tab id. For example, module 12 with
            // LiveTabId=1234 opens tab 34.
            if (Request.QueryString["LiveTabId"] != null && Request.QueryString["LiveTabId"].StartsWith(this.ModuleId.ToString()))
            {
                tabIdToOpen = int.Parse(Request.QueryString["LiveTabId"].Substring(this.ModuleId.ToString().Length));
            }
            else if (Request.Cookies["LiveTabsWrapper" + this.ModuleId.ToString()] != null && livetabs.Persistence)
            {
                // Holds the index that the jQuery UI cookie option stored under the same name. It
                // is read only when no tab link is present and persistence is on.
                indexToShow = int.Parse(Request.Cookies["LiveTabsWrapper" + this.ModuleId.ToString()].Value);
            }

            string controlId = GetPostBackControlId();

            // A postback from a load-on-demand link overrides both the query string and the
            // cookie. For example, target LiveTabsContent1234 on module 12 gives tab id 34.
            if (!string.IsNullOrEmpty(controlId))
            {
                if (controlId.StartsWith("LiveTabsContent" + this.ModuleId))
                {
                    tabIdToOpen = int.Parse(GetPostBackControlId().Substring(("LiveTabsContent" + this.ModuleId).Length));
                }
            }


            // An id that is no tab of this instance (a link or postback meant for another instance whose
            // module id begins with this one) opens nothing here.
            if (tabIdToOpen != -1 && livetabs.GetTab(tabIdToOpen) != null)
            {
                indexToShow = livetabs.GetVisibleTabIndex(tabIdToOpen);
                livetabs.GetTab(tabIdToOpen).LoadOnDemand = false; //load on demand causes issues on static link fallback
            }
            else
            {
                // Otherwise the cookie index, if it is still within range, or else the first
                // visible tab gets its real content rendered instead of the loading placeholder.
                if (indexToShow != -1 && livetabs.GetVisibleTabs().Count > indexToShow)
                {
                    livetabs.GetVisibleTabs()[indexToShow].LoadOnDemand = false;
                }
                else if (livetabs.GetVisibleTabs().Count > 0)
                {
                    livetabs.GetVisibleTabs()[0].LoadOnDemand = false;
                }
            }



            //jQuery Tab Init
            string jsInit = "jQuery('#LiveTabsWrapper" + this.ModuleId + "').tabs(";

            //options
            jsInit += "{";


            // Without an index the option is left out and jQuery UI applies its own default
            // selection.
            if (indexToShow > -1) //if index should be changed to a certain number
            {
                jsInit += "selected:" + indexToShow + ",";
            }


            if (livetabs.Persistence)
            {
                // The cookie name matches the one read above. It lasts 30 days with path '/'.
                jsInit += " cookie: { name:'LiveTabsWrapper" + this.ModuleId + "', expires: 30, path: '/' },";
            }


            if (livetabs.SelectOnMouseover)
            {
                jsInit += " event:'mouseover',";
            }


            // With both effects on, this yields "fx: { height: 'toggle',opacity: 'toggle'} ",
            // because the inner trailing comma is trimmed before the brace.
            if (livetabs.FxFade || livetabs.FxSlide)
            {
                jsInit += "fx: { ";

                if (this.livetabs.FxSlide)
                {
                    jsInit += "height: 'toggle',";
                }

                if (this.livetabs.FxFade)
                {

                    jsInit += "opacity: 'toggle',";
                }

                jsInit = jsInit.TrimEnd(',');
                jsInit += "} ";
            }


            // When no option was added, the string ends in "{}". Both braces are trimmed, so
            // "tabs({})" becomes "tabs()".
            jsInit = jsInit.TrimEnd(',');
            jsInit += "}";

            if (jsInit.EndsWith("{}"))
            {
                jsInit = jsInit.TrimEnd('{', '}');
            }

            jsInit += ")";



            //modifiers
            if (livetabs.Rotate)
            {
                // Chains rotation with RotateTime as the interval argument. Initialize has already
                // turned off load on demand for every tab when rotating.
                jsInit += ".tabs('rotate', " + livetabs.RotateTime + ")";
            }

            if (this.livetabs.Sortable)
            {
                // Lets the tab headers be reordered by dragging, restricted to the horizontal
                // axis.
                jsInit += ".find(\".ui-tabs-nav\").sortable({axis:'x'})";
            }

            jsInit += "; ";

            //register JS
            Page.ClientScript.RegisterStartupScript(this.GetType(), "LiveTabsInit" + this.ModuleId, packer.Pack(jsInit), true);


            if (Request.QueryString["LiveTabId"] != null)
            {
                // Scrolls to this wrapper over 3000 with a 150 pixel top offset, but only when the
                // link targets this instance and IntelligentTabLink is on. The key is page-wide,
                // so a second registration with the same type and key is ignored.
                if (Request.QueryString["LiveTabId"].StartsWith(this.ModuleId.ToString()) && livetabs.IntelligentTabLink)
                {
                    string scrollToScript = "jQuery.scrollTo('#LiveTabsWrapper" + this.ModuleId + "',3000, {offset: {top: -150}});";

                    Page.ClientScript.RegisterStartupScript(this.GetType(), "LiveTabAnchor", packer.Pack(scrollToScript), true);
                }
            }

            //google analyitics script
            if (livetabs.TrackClicks)
            {
                //array for custom tracking data
                string array = "var LTGA" + this.ModuleId + " = new Array(); ";

                for (int i = 0; i < livetabs.GetVisibleTabs().Count; i++)
                {
                    array += "LTGA" + this.ModuleId + "[" + i + "] = \"" + RenderTokens(livetabs.TrackLabel, livetabs.GetVisibleTabs()[i]) + "\"; ";
                }

                //event
                string trackEvent = " jQuery('#LiveTabsWrapper" + this.ModuleId + "').bind('tabsshow', function(event, ui) { try {if (typeof (pageTracker) != 'undefined') {pageTracker._trackEvent('" + livetabs.TrackCategory + "', '" + RenderTokens(livetabs.TrackAction, null) + "', LTGA" + this.ModuleId + "[ui.index]); }else if (typeof(_gaq) != 'undefined') {_gaq.push(['" + livetabs.TrackCategory + "', '" + RenderTokens(livetabs.TrackAction, null) + "', LTGA" + this.ModuleId + "[ui.index]]); }else if(" + this.UserInfo.IsSuperUser.ToString().ToLower() + "){alert('Live Tabs: Google Analytics Code not found');}}catch(e){} });";

                //register
                if (!Page.ClientScript.IsStartupScriptRegistered("LiveTabsAnalytics" + this.ModuleId))
                {
                    // Only the label array is packed. The event binding is appended unpacked.
                    Page.ClientScript.RegisterStartupScript(this.GetType(), "LiveTabsAnalytics" + this.ModuleId, packer.Pack(array) + trackEvent, true);
                }

            }
        }

        /// <summary>
        /// Intializes LiveTabs module settings and theme
        /// </summary>
        private void Initialize()
        {

            // Loads this instance's settings and tabs by module id.
            livetabs = LiveTabs.GetModule(this.ModuleId);
            packer = new ECMAScriptPacker(ECMAScriptPacker.PackerEncoding.Normal, true, true);

            // The skin path without an extension. The matching .js file is checked here, and
            // LinkJSCSS links the .css file.
            string skinPath = Request.MapPath(Page.ResolveUrl("DesktopModules/" + DesktopModuleFolderName + "/Themes/" + livetabs.Theme + "/" + livetabs.Skin));

            //check skinInfo for .js
            if (System.IO.File.Exists(skinPath + ".js"))
            {
                string data = null;

                using (StreamReader sr = System.IO.File.OpenText(skinPath + ".js"))
                {
                    data = sr.ReadToEnd();
                }


                if (!string.IsNullOrEmpty(data))
                {
                    Page.ClientScript.RegisterStartupScript(this.GetType(), "LiveTabsSkinScript" + this.ModuleId, packer.Pack(RenderTokens(data, null)), true);
                }
            }
            else
            {
                //session theme has priority
                if (this.Session["LiveTabsTheme"] != null && IsInstalledTheme(this.Session["LiveTabsTheme"].ToString()))
                {
                    livetabs.Theme = this.Session["LiveTabsTheme"].ToString();
                    livetabs.Skin = livetabs.Theme;
                }
                else if (Request.QueryString["Theme"] != null && IsInstalledTheme(Request.QueryString["Theme"]))
                {
                    livetabs.Theme = Request.QueryString["Theme"];
                    livetabs.Skin = livetabs.Theme;
                }
            }
            //Set tab locale visibility
            string clientLocale = Thread.CurrentThread.CurrentCulture.ToString();
            foreach (Tab t in livetabs.Tabs)
            {
                // A tab stays visible only when its Locale is "all" or equals the culture.
                // Fallback tabs ("fall") start hidden. With en-US, a de-DE tab is hidden and an
                // "all" tab is kept.
                if ((t.Locale != "all" && t.Locale != clientLocale) || t.Locale == "fall")
                {
                    t.Visible = false;
                }
            }

            // When the locale filter leaves nothing visible, the fallback tabs are shown. This
            // runs before the permission filter, which can still hide them.
            if (livetabs.GetVisibleTabs().Count == 0)
            {
                foreach (Tab t1 in livetabs.Tabs.FindAll(t => t.Locale.ToLower() == "fall"))
                {
                    t1.Visible = true;
                }
            }

            //hide tabs user doesn't have permission for
            if (!this.UserInfo.IsInRole("Administrators"))
            {
                foreach (Tab t in livetabs.Tabs)
                {
                    if (!t.HasPermission(this.PortalId, this.UserId))
                    {
                        t.Visible = false;
                    }
                }
            }


            //load on demand can't be used in when rotating
            if (livetabs.Rotate)
            {
                // Rotation switches tabs on the client without a postback, so every tab's content
                // has to be present in the page.
                foreach (Tab t in livetabs.Tabs)
                {
                    t.LoadOnDemand = false;
                }
            }

        }

        /// <summary>
        /// Renders LiveTabs control
        /// </summary>
        private void Render()
        {

            // Header and content are HTML-decoded and then token-replaced, and only for the
            // visible tabs that Render outputs.
            foreach (Tab tab in livetabs.GetVisibleTabs())
            {
                //format content and tabheader
                tab.TabHeader = RenderTokens(HttpUtility.HtmlDecode(tab.TabHeader), tab);

                if (tab.LoadOnDemand)
                {
                    // The loading image stands in until the user clicks the tab. The resulting
                    // postback makes InitializeJS clear LoadOnDemand for that tab, so its real
                    // content renders.
                    tab.Content = "<img src=\"" + Page.ResolveUrl("DesktopModules\\LiveTabs\\Resources\\Images\\LoadOnDemand.gif") + "\" />";
                }
                else
                {
                    tab.Content = RenderTokens(HttpUtility.HtmlDecode(tab.Content), tab);
                }
            }

            string sWidth = "";
            string sHeight = "";

            // -1 means unset. The width always goes on the outer div.
            if (livetabs.Width > -1)
            {
                sWidth = "style=\"width:" + livetabs.Width + "px\"";
            }

            if (livetabs.Height > -1)
            {
                // The height applies either to the wrapper or to each content div, depending on
                // SkinInfo.HeightElement. With any other value it is not used.
                sHeight = "style=\"height:" + livetabs.Height + "px; overflow:auto;\"";
            }

            string displayStyle = "";

            // HideTabs hides the header list. When HideSingleTab is also set, the list is hidden
            // only when exactly one tab is visible.
            if (livetabs.HideTabs)
            {
                if (livetabs.HideSingleTab)
                {
                    if (livetabs.GetVisibleTabs().Count == 1)
                        displayStyle = "style=\"display:none;\"";
                    else
                        displayStyle = "";
                }
                else
                {
                    displayStyle = "style=\"display:none;\"";
                }
            }

            StringBuilder sbTemplate = new StringBuilder();
            // The class uses the same lowercased theme and skin concatenation as the stylesheet
            // key in LinkJSCSS.
            sbTemplate.Append("<div " + sWidth + " class=\"livetabs" + livetabs.Theme.ToLower().Replace(" ", "") + livetabs.Skin.ToLower().Replace(" ", "") + "\">");
            sbTemplate.Append("\r\n");

            if(livetabs.SkinInfo.HeightElement == "Parent")
            {
                sbTemplate.Append("<div " + sHeight + " id=\"LiveTabsWrapper" + this.ModuleId + "\">");
                sbTemplate.Append("\r\n");
            }
            else
            {
                sbTemplate.Append("<div id=\"LiveTabsWrapper" + this.ModuleId + "\">");
                sbTemplate.Append("\r\n");
            }

            // Filled in later with either the skin template or "[TABS][CONTENT]". The [TABS] and
            // [CONTENT] markers are then replaced in turn.
            sbTemplate.Append("[TEMPLATE]");
            sbTemplate.Append("</div>");
            sbTemplate.Append("\r\n");
            sbTemplate.Append("</div>");
            sbTemplate.Append("\r\n");

            StringBuilder sbTabs = new StringBuilder();
            sbTabs.Append("<ul id=\"LiveTabs" + this.ModuleId + "\" " + displayStyle + ">");
            sbTabs.Append("\r\n");

            foreach (Tab tab in livetabs.GetVisibleTabs())
            {
                string tabHeader = tab.TabName;

                if (!string.IsNullOrEmpty(tab.TabHeader))
                {
                    tabHeader = tab.TabHeader;
                }

                // Load-on-demand headers post back with the content div id, which
                // GetPostBackControlId reads on the next request. With mouseover selection,
                // hovering calls onclick, so it posts back too.
                if (tab.LoadOnDemand)
                {
                    if (livetabs.SelectOnMouseover)
                    {
                        sbTabs.Append("<li id=\"LiveTab" + this.ModuleId + tab.TabId + "\"><a onclick=\"javascript:__doPostBack('LiveTabsContent" + this.ModuleId + tab.TabId + "');\" onmouseover=\"this.onclick();\" href=\"#LiveTabsContent" + this.ModuleId + tab.TabId + "\">" + tabHeader + "</a></li>");
                        sbTabs.Append("\r\n");
                    }
                    else
                    {
                        sbTabs.Append("<li id=\"LiveTab" + this.ModuleId + tab.TabId + "\"><a onclick=\"javascript:__doPostBack('LiveTabsContent" + this.ModuleId + tab.TabId + "');\" href=\"#LiveTabsContent" + this.ModuleId + tab.TabId + "\">" + tabHeader + "</a></li>");
                        sbTabs.Append("\r\n");
                    }
                }
                else
                {
                    // The href points at the content div id, which is how jQuery UI tabs pairs
                    // each header with its panel.
                    sbTabs.Append("<li id=\"LiveTab" + this.ModuleId + tab.TabId + "\"><a href=\"#LiveTabsContent" + this.ModuleId + tab.TabId + "\">" + tabHeader + "</a></li>");
                    sbTabs.Append("\r\n");
                }
            }
            sbTabs.Append("</ul>");
            sbTabs.Append("\r\n");


            StringBuilder sbContents = new StringBuilder();

            foreach (Tab tab in livetabs.GetVisibleTabs())
            {
                if (livetabs.SkinInfo.HeightElement == "Content")
                {
                    // Content ids match the header hrefs and the postback targets:
                    // "LiveTabsContent" plus the module id plus the tab id.
                    sbContents.Append("<div " + sHeight + " id=\"LiveTabsContent" + this.ModuleId + tab.TabId + "\" class=\"Normal\"> " + RenderTabContent(tab) + " </div>");
                }
                else
                {
                    sbContents.Append("<div id=\"LiveTabsContent" + this.ModuleId + tab.TabId + "\" class=\"Normal\"> " + RenderTabContent(tab) + " </div>");
                }

                sbContents.Append("\r\n");

            }

            string sFinal;

            
            // The skin template is expected to contain [TABS] and [CONTENT]. Any marker it omits
            // means that part is not output.
            if(livetabs.SkinInfo.UseOptions)
            {
                sFinal = livetabs.SkinInfo.Template;
            }
            else
            {
                sFinal = "[TABS][CONTENT]";
            }

            sFinal = sbTemplate.ToString().Replace("[TEMPLATE]", sFinal);

            sFinal = sFinal.Replace("[TABS]", sbTabs.ToString());
            sFinal = sFinal.Replace("[CONTENT]", sbContents.ToString());

            // ParseControl turns the markup into controls, so the runat=server placeholders become
            // server controls that InjectModules can find.
            Controls.Add(ParseControl(sFinal));


        }

        /// <summary>
        /// Builds one panel's inner markup in one of three ways: content with module markers,
        /// content followed by module placeholders, or content only for tabs loaded on demand.
        /// </summary>
        private string RenderTabContent(Tab tab)
        {
            StringBuilder sbFinal = new StringBuilder();

            // Each [TagName] marker in the content is replaced by that module's placeholder. For
            // example, "<p>Intro</p>[News]" with module 57 tagged News becomes the intro followed
            // by the LiveTabsiMod57 div. For load-on-demand tabs, Render has already replaced the
            // content with the loading image, so no markers remain.
            if (tab.WrapModules)
            {
                //contaning module entries
                string sModContent = tab.Content;

                foreach (iModule m in tab.iModules)
                {
                    ModuleInfo mi = this.GetModuleInfo(m.ModuleId, m.TabId);

                    if (mi != null)
                    {
                        // The marker is removed when module permission is enforced and the user
                        // cannot view the module. Modules whose lookup fails leave their marker in
                        // place.
                        if (m.EnforceModulePermission && !ModulePermissionController.CanViewModule(mi))
                        {
                            sModContent = sModContent.Replace("[" + m.TagName + "]", "");
                        }
                        else if (!string.IsNullOrEmpty(m.TagName))
                        {
                            sModContent = sModContent.Replace("[" + m.TagName + "]", "<div id=\"LiveTabsiMod" + m.ModuleId + "\" runat=\"server\" />");
                        }
                    }
                }

                sbFinal.Append(sModContent);
            }
            else if (!tab.LoadOnDemand)
            {
                //tab is not wrapping modules, simply display
                if (!string.IsNullOrEmpty(tab.Content))
                {
                    sbFinal.Append(tab.Content);

                    if (tab.iModules.Count > 0 && !tab.LoadOnDemand)
                    {
                        sbFinal.Append(tab.Breakline);
                    }
                }

                int mCount = 0; //Don't break the last module

                foreach (iModule m in tab.iModules)
                {
                    sbFinal.Append("<div id=\"LiveTabsiMod" + m.ModuleId + "\" runat=\"server\" />");

                    if (mCount < tab.iModules.Count - 1)
                    {
                        sbFinal.Append(tab.Breakline);
                    }

                    mCount++;
                }
            }
            else if (tab.LoadOnDemand)
            {
                if (!string.IsNullOrEmpty(tab.Content))
                {
                    sbFinal.Append(tab.Content);

                    if (tab.iModules.Count > 0 && !tab.LoadOnDemand)
                    {
                        sbFinal.Append(tab.Breakline);
                    }
                }
            }

            return sbFinal.ToString();
        }


        /// <summary>
        /// Replaces the tab tokens when a tab is given, then the DNN environment tokens for the
        /// portal, user, culture and module. Null input is returned as null.
        /// </summary>
        private string RenderTokens(string data, Tab tab)
        {
            string functionData = data;

            if (functionData != null)
            {
                if (tab != null)
                {

                    functionData = functionData.Replace("[LiveTabs:tabname]", tab.TabName);
                    functionData = functionData.Replace("[LiveTabs:tabid]", tab.TabId.ToString());
                    // The tab number is 1-based and the tab index is 0-based. For a tab at visible
                    // index 2 of 5, tabnumber is 3, tabindex is 2 and tabcount is 5.
                    functionData = functionData.Replace("[LiveTabs:tabnumber]", (livetabs.GetVisibleTabIndex(tab.TabId) + 1).ToString());
                    functionData = functionData.Replace("[LiveTabs:tabcount]", livetabs.GetVisibleTabs().Count.ToString());
                    functionData = functionData.Replace("[LiveTabs:tabindex]", livetabs.GetVisibleTabIndex(tab.TabId).ToString());

                    // A next tab exists when index + 1 is less than the count. On the last tab the
                    // plain next script becomes "return false;" and the next link is removed,
                    // while the repeat variants wrap to tab 0. For example, with 5 tabs at index
                    // 4, nexttabscriptrepeat selects 0.
                    if (livetabs.GetVisibleTabs().Count > livetabs.GetVisibleTabIndex(tab.TabId) + 1)
                    {
                        functionData = functionData.Replace("[LiveTabs:nexttabscript]", "jQuery('#LiveTabsWrapper" + this.ModuleId + "').tabs('select'," + (livetabs.GetVisibleTabIndex(tab.TabId) + 1) + "); return false;");

                        functionData = functionData.Replace("[LiveTabs:nexttabscriptrepeat]", "jQuery('#LiveTabsWrapper" + this.ModuleId + "').tabs('select'," + (livetabs.GetVisibleTabIndex(tab.TabId) + 1) + "); return false;");

                        functionData = functionData.Replace("[LiveTabs:nexttablink]", "<a href=\"#\" onclick=\"jQuery('#LiveTabsWrapper" + this.ModuleId + "').tabs('select'," + (livetabs.GetVisibleTabIndex(tab.TabId) + 1) + "); return false;\">" + livetabs.GetVisibleTabs()[livetabs.GetVisibleTabIndex(tab.TabId) + 1].TabName + "</a>");

                        functionData = functionData.Replace("[LiveTabs:nexttablinkrepeat]", "<a href=\"#\" onclick=\"jQuery('#LiveTabsWrapper" + this.ModuleId + "').tabs('select'," + (livetabs.GetVisibleTabIndex(tab.TabId) + 1) + "); return false;\">" + livetabs.GetVisibleTabs()[livetabs.GetVisibleTabIndex(tab.TabId) + 1].TabName + "</a>");
                    }
                    else
                    {
                        functionData = functionData.Replace("[LiveTabs:nexttabscript]", "return false;").Replace("[LiveTabs:nexttablink]", "");
                        functionData = functionData.Replace("[LiveTabs:nexttabscriptrepeat]", "jQuery('#LiveTabsWrapper" + this.ModuleId + "').tabs('select',0); return false;");
                        functionData = functionData.Replace("[LiveTabs:nexttablinkrepeat]", "<a href=\"#\" onclick=\"jQuery('#LiveTabsWrapper" + this.ModuleId + "').tabs('select',0); return false;\">" + livetabs.GetVisibleTabs()[0].TabName + "</a>");
                    }

                    // On the first tab the previous link is removed and the previous script
                    // becomes "return false;", while the repeat variants go to the last tab at
                    // index count − 1.
                    if (livetabs.GetVisibleTabIndex(tab.TabId) - 1 >= 0)
                    {
                        functionData = functionData.Replace("[LiveTabs:prevtablink]", "<a href=\"#\" onclick=\"jQuery('#LiveTabsWrapper" + this.ModuleId + "').tabs('select'," + (livetabs.GetVisibleTabIndex(tab.TabId) - 1) + "); return false;\">" + livetabs.GetVisibleTabs()[livetabs.GetVisibleTabIndex(tab.TabId) - 1].TabName + "</a>");

                        functionData = functionData.Replace("[LiveTabs:prevtablinkrepeat]", "<a href=\"#\" onclick=\"jQuery('#LiveTabsWrapper" + this.ModuleId + "').tabs('select'," + (livetabs.GetVisibleTabIndex(tab.TabId) - 1) + "); return false;\">" + livetabs.GetVisibleTabs()[livetabs.GetVisibleTabIndex(tab.TabId) - 1].TabName + "</a>");

                        functionData = functionData.Replace("[LiveTabs:prevtabscript]", "jQuery('#LiveTabsWrapper" + this.ModuleId + "').tabs('select'," + (livetabs.GetVisibleTabIndex(tab.TabId) - 1) + "); return false;");

                        functionData = functionData.Replace("[LiveTabs:prevtabscriptrepeat]", "jQuery('#LiveTabsWrapper" + this.ModuleId + "').tabs('select'," + (livetabs.GetVisibleTabIndex(tab.TabId) - 1) + "); return false;");
                    }
                    else
                    {
                        functionData = functionData.Replace("[LiveTabs:prevtablink]", "").Replace("[LiveTabs:prevtabscript]", "return false;");
                        functionData = functionData.Replace("[LiveTabs:prevtablinkrepeat]", "<a href=\"#\" onclick=\"jQuery('#LiveTabsWrapper" + this.ModuleId + "').tabs('select'," + (livetabs.GetVisibleTabs().Count - 1) + "); return false;\">" + livetabs.GetVisibleTabs()[livetabs.GetVisibleTabs().Count - 1].TabName + "</a>");
                        functionData = functionData.Replace("[LiveTabs:prevtabscriptrepeat]", "jQuery('#LiveTabsWrapper" + this.ModuleId + "').tabs('select'," + (livetabs.GetVisibleTabs().Count - 1) + "); return false;");
                    }
                }

                // DNN's TokenReplace handles the portal, user and culture tokens that are left
                // over after the tab tokens.
                functionData = new DotNetNuke.Services.Tokens.TokenReplace(Scope.DefaultSettings, Thread.CurrentThread.CurrentCulture.ToString(), this.PortalSettings, this.UserInfo, this.ModuleId).ReplaceEnvironmentTokens(functionData);
            }

            return functionData;
        }

        /// <summary>
        /// For every configured tab, hidden ones included, marks each module the tabs wrap as
        /// deleted in the current page's module list, matching by module id, so that those modules
        /// are kept out of the page's own panes while InjectModules places them inside the tabs.
        /// </summary>
        private void HideModules()
        {
            foreach (Tab t in livetabs.Tabs)
            {
                foreach (iModule m in t.iModules)
                {
                    foreach (ModuleInfo mi in this.PortalSettings.ActiveTab.Modules)
                    {
                        if (m.ModuleId == mi.ModuleID)
                        {
                            mi.IsDeleted = true;
                        }
                    }
                }
            }
        }

        #endregion

        #region Private Functions

        /// <summary>
        /// Accepts a name only if it is non-empty, has no invalid file-name characters, and
        /// resolves to Themes/name/name.css inside the themes root with that file present. For
        /// example, "Dark" must have Themes/Dark/Dark.css. Any exception gives false.
        /// </summary>
        private bool IsInstalledTheme(string theme)
        {
            if (string.IsNullOrEmpty(theme) || theme.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                return false;

            try
            {
                // The root ends with exactly one separator, so the prefix test below cannot match
                // a sibling folder whose name begins with the same text.
                string themesRoot = Path.GetFullPath(Request.MapPath(Page.ResolveUrl("DesktopModules/" + DesktopModuleFolderName + "/Themes/"))).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string cssPath = Path.GetFullPath(Path.Combine(Path.Combine(themesRoot, theme), theme + ".css"));

                return cssPath.StartsWith(themesRoot, StringComparison.OrdinalIgnoreCase) && File.Exists(cssPath);
            }
            catch
            {
                return false;
            }
        }


        /// <summary>
        /// Gets the module by id and page and clones it. Any exception from the lookup or the clone
        /// returns null, which callers treat as a skipped module.
        /// </summary>
        private ModuleInfo GetModuleInfo(int modId, int tabId)
        {

            ModuleInfo mi;

            try
            {
                mi = new ModuleController().GetModule(modId, tabId).Clone();
            }
            catch
            {
                return null;
            }

            // Unset dates become the widest range, so the date check in InjectModules never
            // excludes a module because of them.
            if (Null.IsNull(mi.StartDate))
            {
                mi.StartDate = DateTime.MinValue;
            }

            if (Null.IsNull(mi.EndDate))
            {
                mi.EndDate = DateTime.MaxValue;
            }

            // A module from another page gets the container without a menu, while one from this
            // page gets the plain container.
            if (mi.TabID != this.TabId)
            {
                mi.ContainerSrc = Page.ResolveUrl("desktopmodules/" + DesktopModuleFolderName + "/Resources/Containers/NoContainerNoMenu.ascx");
            }
            else if (mi.TabID == this.TabId)
            {
                mi.ContainerSrc = Page.ResolveUrl("desktopmodules/" + DesktopModuleFolderName + "/Resources/Containers/NoContainer.ascx");

            }

            // An empty source falls back to the current page's container.
            if (mi.ContainerSrc == "")
                mi.ContainerSrc = this.PortalSettings.ActiveTab.ContainerSrc;

            // Converts the source into the form DNN expects and derives the container folder from
            // it.
            mi.ContainerSrc = SkinController.FormatSkinSrc(mi.ContainerSrc, this.PortalSettings);
            mi.ContainerPath = SkinController.FormatSkinPath(mi.ContainerSrc);

            return mi;
        }

        #endregion

        #region Licensing

        /// <summary>
        /// Checks to see if the application is licensed
        /// </summary>
        /// <returns></returns>
        private LicenseManager.LicenseStatus ValidateApp()
        {

            try
            {
                // The license file path is resolved on disk. The manager is keyed by the host
                // GUID, the portal GUID, the alias, the application id, the trial days and the
                // validation days.
                string licFilePath = Request.MapPath(Page.ResolveUrl(LicenseUI.LicenseFilePath));
                lm = new LicenseManager(LicenseUI.Edition, this.PortalSettings.HostSettings["GUID"].ToString(), this.PortalSettings.GUID.ToString(), this.PortalAlias.HTTPAlias, LicenseUI.AppID, licFilePath, LicenseUI.TrialDays, LicenseUI.ValidateDays);

                LicenseManager.LicenseStatus status = lm.GetStatus();

                // Adds a message for each status that needs one. Licensed adds nothing, and the
                // Trial notice is shown only to superusers.
                switch (status)
                {
                    case LicenseManager.LicenseStatus.TrialExpired:

                        // display suitable message

                        Literal lTE = new Literal();
                        lTE.Text = "<span class=\"SubHead\">" + LicenseUI.ModuleName + " Trial Expired! <br />  Visit <a href=\"" + LicenseUI.PurchaseURL + "?addcart=" + LicenseUI.AppID + "\">vendor.example</a> to purchase a license.</span>";

                        // Superusers also get a link to the license edit control.
                        if (this.UserInfo.IsSuperUser)
                        {
                            lTE.Text = "<span class=\"SubHead\">" + LicenseUI.ModuleName + " Trial Expired! <br />  Visit <a href=\"" + LicenseUI.PurchaseURL + "?addcart=" + LicenseUI.AppID + "\">vendor.example</a> to purchase a license.</span> <br /> <br /> <a class=\"NormalRed\" href=\"" + EditUrl("License") + "\">Activate License</a>";
                        }

                        this.Controls.Add(lTE);

                        break;

                    case LicenseManager.LicenseStatus.LicenseRevoked:

                        // display suitable message

                        Literal lLR = new Literal();
                        lLR.Text = "<span class=\"SubHead\">" + LicenseUI.ModuleName + " License Revoked! <br />  Visit <a href=\"" + LicenseUI.ActivationHelpURL + "\">vendor.example</a> and contact us for more information.</span>";
                        this.Controls.Add(lLR);

                        break;


                    case LicenseManager.LicenseStatus.Trial:
                        // its in trial period, show the days remaining

                        if (this.UserInfo.IsSuperUser)
                        {
                            Literal l = new Literal();
                            l.Text = "<span class=\"SubHead\">Status: Trial - " + lm.TrialDaysRemaining.ToString() + " Days Remaining</span> <a class=\"NormalRed\" href=\"" + this.EditUrl("License") + "\"> <span class=\"NormalRed\"> (Activate License) </span> </a><br />";
                            Controls.Add(l);
                        }

                        break;
                }

                return status;


            }
            catch (Exception ex)
            {
                Exceptions.ProcessModuleLoadException(this, ex);
                return LicenseManager.LicenseStatus.Invalid;
            }
        }

        #endregion

        #region IActionable Members



        /// <summary>
        /// Adds the Options and tab-management edit actions, and for superusers a support menu
        /// whose sub-entry depends on lStatus.
        /// </summary>
        public ModuleActionCollection ModuleActions
        {
            get
            {
                string webImageUrl = Page.ClientScript.GetWebResourceUrl(typeof(LiveTabs), "Tormelio.DNN.Modules.LiveTabs.Resources.Images.MLogo.png");

                // The icon is kept only when the portal version, with leading zeros trimmed,
                // starts with 5 or 6. For example, "05.06.01" becomes "5.06.01" and the icon is
                // kept.
                if (!PortalSettings.Version.TrimStart('0').StartsWith("5"))
                {
                    if (!PortalSettings.Version.TrimStart('0').StartsWith("6"))
                    {
                        //not sure if GetWebResourceURL / HTTPHandlers work on DNN4
                        webImageUrl = "";
                    }
                }

                ModuleActionCollection moduleActions = new ModuleActionCollection();
                // Opens the Options control and requires edit rights.
                moduleActions.Add(this.GetNextActionID(),
                    Localization.GetString("ActionMenuOptions",
                        LocalResourceFile), ModuleActionType.AddContent,
                        "", webImageUrl, EditUrl("Options"), false,
                        SecurityAccessLevel.Edit, true, false);
                // EditUrl without a key opens the module's default edit control for managing the
                // tabs.
                moduleActions.Add(this.GetNextActionID(),
                    Localization.GetString("ActionMenuManageTabs",
                        LocalResourceFile), ModuleActionType.AddContent,
                        "", webImageUrl, EditUrl(), false, SecurityAccessLevel.Edit,
                        true, false);

                if (this.UserInfo.IsSuperUser)
                {
                    // Add menu for licensing and help
                    ModuleAction mAbout = moduleActions.Add(this.GetNextActionID(), "vendor.example", ModuleActionType.EditContent, "", webImageUrl, "http://support.vendor.example", false, SecurityAccessLevel.Host, true, false);
                    //Add sub action options for license and such


                    if (lStatus == LicenseManager.LicenseStatus.Trial || lStatus == LicenseManager.LicenseStatus.TrialExpired)
                    {

                        // Trial and expired-trial states link to the license control.
                        mAbout.Actions.Add(this.GetNextActionID(), "License Manager", ModuleActionType.EditContent, "", webImageUrl, EditUrl("License"), false, SecurityAccessLevel.Host, true, false);
                    }
                    else if (lStatus == LicenseManager.LicenseStatus.Licensed)
                    {
                        // The support link carries the serial key, the application id, the
                        // platform version and the module version recorded in OnInit. lm is set
                        // whenever the status is Licensed.
                        mAbout.Actions.Add(this.GetNextActionID(), Localization.GetString("GetSupport", LocalResourceFile), ModuleActionType.OnlineHelp, "", webImageUrl, "http://support.vendor.example/PremiumSupport.aspx?skey=" + lm.LicenseInfo.SerialKey + "&AppID=" + lm.LicenseInfo.AppID + "&DNNver=" + PortalSettings.Version + "&MRTVer=" + Licensing.LicenseUI.ModuleRuntimeVersion, false, SecurityAccessLevel.Host, true, true);

                    }

                }


                return moduleActions;


            }
        }

        #endregion
    }
}
