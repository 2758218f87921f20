/*
 * Settings page for a LiveTabs module instance: it saves the UseDNNJquery flag and, while the
 * module has no tabs yet, offers to import an existing CSS Tabs module from the same portal.
 * LoadSettings runs only on the first request, sets the checkbox and binds the list of CSS Tabs
 * instances. Ticking the import checkbox reveals the import panel, and the import button turns
 * each CSS tab into a LiveTabs tab and writes the whole module at once. UpdateSettings stores only
 * the jQuery flag, so an import is saved by the click handler, not by the settings update.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using DotNetNuke.Common;
using DotNetNuke.Services.Exceptions;
using DotNetNuke.Security;
using DotNetNuke.Security.Roles;
using DotNetNuke.Entities.Modules;
using DotNetNuke.Entities.Modules.Actions;
using DotNetNuke.Entities.Tabs;
using DotNetNuke.UI.Skins;
using DotNetNuke.UI.UserControls;
using DotNetNuke.Entities.Users;
using Tormelio.DNN.Modules.LiveTabs;
using Tormelio.DNN.Modules.LiveTabs.Common;
using CSSTabs = Tormelio.DNN.Modules.LiveTabs.CSSTabs;
using Tormelio.DNN.Modules.Licensing;

namespace Tormelio.DNN.Modules.LiveTabs
{
    /// <summary>
    /// Module settings
    /// </summary>
    public class Settings : ModuleSettingsBase
    {
        /// <summary>
        /// Controls bound from the settings markup; this class only ever sets Visible to true on
        /// the labels and checkboxes, so any initial hiding comes from the markup.
        /// </summary>
        protected LabelControl lUseDNNJquery;
        protected CheckBox cbUseDNNJquery;
        protected LabelControl lImportCSSTabs;
        protected CheckBox cbImportCSSTabs;
        protected Panel panImportCSSTabs;
        protected LabelControl lCSSTabsModule;
        protected DropDownList ddlCSSTabs;
        protected LinkButton bImportModule;

        /// <summary>
        /// Load control settings
        /// </summary>
        public override void LoadSettings()
        {
            // Load settings for edit page
            if (!Page.IsPostBack)
            {
                // UseDNNJquery
                if ((ModuleSettings["UseDNNJquery"] != null) && (ModuleSettings["UseDNNJquery"].ToString().ToUpper() == "TRUE"))
                {
                    // The stored value is upper-cased before comparing, so "true" and "True" both
                    // tick the box; a missing setting or any other text leaves it unticked.
                    cbUseDNNJquery.Checked = true;
                }
                else
                {
                    cbUseDNNJquery.Checked = false;
                }
                // Only versions of DNN 5.0 support the DNN jQuery API
                if (int.Parse(PortalSettings.Version.Split('.')[0]) >= 5)
                {
                    // The major version is the text before the first dot, e.g. "5.6.3" gives 5 and
                    // shows the option, while "4.9.5" gives 4 and leaves the controls as the
                    // markup set them.
                    cbUseDNNJquery.Visible = true;
                    lUseDNNJquery.Visible = true;
                }

                // Find available CSS Tabs modules for portal
                DataAccess objDataAccess = new DataAccess();
                // The import list is built only while this module has no tabs, so an import is
                // never offered on a module that already has tabs.
                LiveTabs objLiveTabs = objDataAccess.GetModule(ModuleId);
                // Only import if the module settings have not already been imported
                if (objLiveTabs.Tabs.Count == 0)
                    GetPortalCSSTabs();
            }
        }

        /// <summary>
        /// Update control settings
        /// </summary>
        public override void UpdateSettings()
        {
            // Writes "TRUE" or "FALSE", the uppercase forms that LoadSettings compares against.
            try
            {
                // Store module settings
                ModuleController objModules = new ModuleController();
                if (cbUseDNNJquery.Checked)
                {
                    objModules.UpdateModuleSetting(ModuleId, "UseDNNJquery", "TRUE");
                }
                else
                {
                    objModules.UpdateModuleSetting(ModuleId, "UseDNNJquery", "FALSE");
                }
            }
            catch (Exception exc)
            {
                // A failed save is passed to DNN's module exception handling instead of being
                // rethrown.
                Exceptions.ProcessModuleLoadException(this, exc);
            }
        }

        protected void cbImportCSSTabs_CheckedChanged(object sender, System.EventArgs e)
        {
            // The import panel's visibility always follows the checkbox's current state.
            panImportCSSTabs.Visible = cbImportCSSTabs.Checked;
        }

        /// <summary>
        /// Import a CSS Tabs module
        /// </summary>
        protected void bImportModule_Click(object sender, System.EventArgs e)
        {
            try
            {
                // Load existing CSS Tabs module
                CSSTabs.CSSModule objCSSModule = CSSTabs.CSSModule.GetModule(int.Parse(ddlCSSTabs.SelectedItem.Value));
                // The selected value is the ModuleID bound in GetPortalCSSTabs; if no module comes
                // back, nothing is written and no message is shown.
                if (objCSSModule != null)
                {
                    // Load current LiveTabs Module
                    DataAccess objDataAccess = new DataAccess();
                    // The current module is loaded so that imported tabs are added after whatever
                    // it already holds before it is written back.
                    LiveTabs objLiveTabs = objDataAccess.GetModule(ModuleId);

                    // Apply CSS Tabs module settings to LiveTabs module
                    objLiveTabs.SelectOnMouseover = objCSSModule.AutoTabSelection;
                    // Only these two module-level options are carried over; all other LiveTabs
                    // settings stay as they are.
                    objLiveTabs.Persistence = objCSSModule.TabPersistence;

                    // The import process depends on the tab configuration of each CSS Tab
                    foreach (CSSTabs.CSSTab objCSSTab in objCSSModule.AllTabs)
                    {

                        // A tab with text/html takes precedence over one that shows an existing
                        // module; a tab with neither flag is skipped.
                        if (objCSSTab.ShowTextHtml)
                        {
                            // Create tab and copy text/html content
                            int NextTabId = objLiveTabs.GetNextTabId();
                            // The new id is taken first, the tab is added under it, and the tab is
                            // then fetched back by that id to fill in its content.
                            objLiveTabs.Tabs.Add(new Tab(NextTabId, objCSSTab.TabName, "all"));
                            Tab objTab = objLiveTabs.GetTab(NextTabId);
                            // The CSS tab's HTML is entity-decoded before it becomes the tab
                            // content.
                            objTab.Content = Server.HtmlDecode(objCSSTab.HTML);

                            // Map permission roles
                            objTab.Permissions = MapPermissions(objCSSTab);

                            // Apply search summary
                            if (!String.IsNullOrEmpty(objCSSTab.SearchSummary))
                            {
                                // The tab becomes searchable only when the CSS tab has a non-empty
                                // search summary.
                                objTab.Searchable = true;
                                objTab.SearchSummary = objCSSTab.SearchSummary;
                            }
                        }
                        else if (objCSSTab.ShowExistMod)
                        {
                            // retrieve ModuleId, TabId, Title
                            int ModuleId = -1;
                            // Both ids start at -1, and GetModuleInfo changes them only when it
                            // finds the tab-module, so -1 here means it was not found.
                            int TabId = -1;
                            string ModuleTitle = "";
                            GetModuleInfo(objCSSTab.TabModuleID, ref ModuleId, ref TabId, ref ModuleTitle);

                            // A tab whose referenced tab-module cannot be found is skipped, so no
                            // empty tab is created.
                            if (ModuleId > -1 && TabId > -1)
                            {
                                // Create tab and reference module
                                int NextTabId = objLiveTabs.GetNextTabId();
                                objLiveTabs.Tabs.Add(new Tab(NextTabId, objCSSTab.TabName, "all"));
                                Tab objTab = objLiveTabs.GetTab(NextTabId);
                                // Content is null because this tab shows the referenced module
                                // instead of HTML.
                                objTab.Content = null;

                                // Map permission roles
                                objTab.Permissions = MapPermissions(objCSSTab);

                                // The module is referenced by its ModuleID, the page it sits on
                                // and its title, as GetModuleInfo resolved them.
                                objTab.iModules.Add(new iModule(ModuleId, TabId, ModuleTitle));
                            }
                        }
                    }

                    // Save module
                    objDataAccess.WriteModule(ModuleId, objLiveTabs);

                    // Notify user of migration
                    Skin.AddPageMessage(this.Page, "Success", "CSS Tabs module successfully imported...", "");
                    // Success is shown both as a skin page message and through Utility.AlertMsg.
                    Utility.AlertMsg(this, "CSS Tabs module successfully imported...");
                }
            }
            catch (Exception exc)
            {
                // Any failure, including an empty list or a failed load, is reported to the user
                // with its message instead of being rethrown.
                Skin.AddPageMessage(this.Page, "Error", exc.Message, "");
                Utility.AlertMsg(this, exc.Message);
            }
        }

        /// <summary>
        /// Find all available CSS Tabs modules for the portal
        /// </summary>
        private void GetPortalCSSTabs()
        {
            ModuleController objModules = new ModuleController();

            // Get portal tabs
            TabController objTabs = new TabController();
            // Every page of the portal is searched, and each page's modules are then fetched
            // separately.
            Dictionary<int, TabInfo> dicTabs = objTabs.GetTabsByPortal(PortalId);

            // Find tab modules that are instances of CSS Tabs - Templates
            System.Web.UI.WebControls.ListItemCollection objModuleList = new System.Web.UI.WebControls.ListItemCollection();
            foreach (TabInfo objTab in dicTabs.Values)
            {
                Dictionary<int, ModuleInfo> dicTabModules = objModules.GetTabModules(objTab.TabID);
                foreach (ModuleInfo objTabModule in dicTabModules.Values)
                {
                    // Instances are found by the friendly name "CSS Tabs", and deleted ones are
                    // left out.
                    if (objTabModule.FriendlyName == "CSS Tabs" && !objTabModule.IsDeleted)
                    {
                        // Each entry reads "Page name > Module title" and has the ModuleID as its
                        // value, which bImportModule_Click parses back.
                        objModuleList.Add(new System.Web.UI.WebControls.ListItem(objTab.TabName + " > " + objTabModule.ModuleTitle, objTabModule.ModuleID.ToString()));
                    }
                }
            }

            // Bind available modules to drop down list
            ddlCSSTabs.DataSource = objModuleList;
            ddlCSSTabs.DataTextField = "Text";
            ddlCSSTabs.DataValueField = "Value";
            // After binding, the import controls are revealed only when at least one instance was
            // found.
            ddlCSSTabs.DataBind();

            // If modules exist then Allow CSS Tabs to be imported
            if (ddlCSSTabs.Items.Count > 0)
                AllowCSSTabsImport();
        }

        /// <summary>
        /// Reveal the user interface for importing the CSS Tabs module
        /// </summary>
        private void AllowCSSTabsImport()
        {
            // Only the label and checkbox are shown here; the panel with the list and button
            // appears once the checkbox is ticked.
            lImportCSSTabs.Visible = true;
            cbImportCSSTabs.Visible = true;
        }

        /// <summary>
        /// Map permission to roles
        /// </summary>
        private ArrayList MapPermissions(CSSTabs.CSSTab CSSTab)
        {
            // Returns role ids as strings: "All Users" maps to "-2" and "Unauthenticated Users" to
            // "-1", and each name is then also looked up as a real portal role. For example, ["All
            // Users", "Editors"] gives ["-2", Editors' RoleID] when Editors exists.
            ArrayList objPermissions = new ArrayList();
            RoleController objRoles = new RoleController();

            // map permission of "All Users"
            if (CSSTab.Permissions.Contains("All Users"))
                objPermissions.Add("-2");
            // map permission of "Unauthenticated Users"
            if (CSSTab.Permissions.Contains("Unauthenticated Users"))
                objPermissions.Add("-1");

            // check Roles
            foreach (string sRoleName in CSSTab.Permissions)
            {
                RoleInfo objRole = objRoles.GetRoleByName(PortalId, sRoleName);
                // Names with no matching portal role are dropped.
                if (objRole != null)
                {
                    objPermissions.Add(objRole.RoleID.ToString());
                }
            }
            return objPermissions;
        }

        /// <summary>
        /// Retrieve DNN module info from the database using the known TabModuleID
        /// </summary>
        /// <param name="TabModuleId"></param>
        /// <param name="ModuleId"></param>
        /// <param name="TabId"></param>
        /// <param name="ModuleTitle"></param>
        private void GetModuleInfo(int TabModuleId, ref int ModuleId, ref int TabId, ref string ModuleTitle)
        {
            ModuleController objModules = new ModuleController();
            // The list is scanned in order and the first entry with a matching TabModuleID fills
            // all three ref values; if none matches, the caller's values are left unchanged.
            ArrayList arrModules = objModules.GetAllTabsModules(PortalId, false);

            foreach (ModuleInfo objTabModule in arrModules)
            {
                if (objTabModule.TabModuleID == TabModuleId)
                {
                    ModuleId = objTabModule.ModuleID;
                    TabId = objTabModule.TabID;
                    ModuleTitle = objTabModule.ModuleTitle;
                    break;
                }
            }
        }
    }
}
