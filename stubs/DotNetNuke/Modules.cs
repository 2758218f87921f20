// Stand-in for DotNetNuke's module framework: module entities and controller over the host's
// Modules, TabModules, ModuleDefinitions, ModuleControls, ModuleSettings and ModulePermission tables,
// the module control base classes, actions, and the search and portable interfaces.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Web.UI;
using DotNetNuke.Common;
using DotNetNuke.Common.Utilities;
using DotNetNuke.Entities.Content;
using DotNetNuke.Entities.Modules.Actions;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Entities.Users;
using DotNetNuke.Security;
using DotNetNuke.Services.Search;
using Microsoft.ApplicationBlocks.Data;

namespace DotNetNuke.Entities.Content
{
    /// <summary>Base of the content entities.</summary>
    public class ContentItem
    {
    }
}

namespace DotNetNuke.Entities.Modules
{
    public class ModuleControlInfo
    {
        public string ControlSrc { get; set; }
        public bool SupportsPartialRendering { get; set; }
    }

    public class ModuleInfo : ContentItem
    {
        public ModuleInfo()
        {
            ModuleControl = new ModuleControlInfo();
        }

        public int ModuleID { get; set; }
        public int TabID { get; set; }
        public int TabModuleID { get; set; }
        public int PortalID { get; set; }
        public int ModuleDefID { get; set; }
        public string ModuleTitle { get; set; }
        public string FriendlyName { get; set; }
        public string BusinessControllerClass { get; set; }
        public bool IsDeleted { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public string ContainerSrc { get; set; }
        public string ContainerPath { get; set; }
        public ModuleControlInfo ModuleControl { get; set; }

        public ModuleInfo Clone()
        {
            ModuleInfo clone = (ModuleInfo)MemberwiseClone();
            clone.ModuleControl = new ModuleControlInfo { ControlSrc = ModuleControl.ControlSrc, SupportsPartialRendering = ModuleControl.SupportsPartialRendering };
            return clone;
        }
    }

    public class ModuleController
    {
        private static string Table(string name)
        {
            return Config.GetDataBaseOwner() + Config.GetObjectQualifer() + name;
        }

        private static string ModulesQuery
        {
            get
            {
                return "SELECT m.ModuleID, tm.TabID, tm.TabModuleID, m.PortalID, m.ModuleDefID, tm.ModuleTitle, d.FriendlyName, d.BusinessControllerClass, tm.IsDeleted, m.StartDate, m.EndDate, tm.ContainerSrc"
                    + " FROM " + Table("Modules") + " m INNER JOIN " + Table("TabModules") + " tm ON tm.ModuleID = m.ModuleID"
                    + " INNER JOIN " + Table("ModuleDefinitions") + " d ON d.ModuleDefID = m.ModuleDefID ";
            }
        }

        private static ArrayList FillModules(string where, params SqlParameter[] parms)
        {
            ArrayList modules = CBO.FillCollection(SqlHelper.ExecuteReader(Config.GetConnectionString(), CommandType.Text, ModulesQuery + where, parms), typeof(ModuleInfo));
            foreach (ModuleInfo module in modules)
                module.ModuleControl = GetModuleControl(module.ModuleDefID, "");
            return modules;
        }

        /// <summary>The control registered for a module definition under a key ("" is the view).</summary>
        public static ModuleControlInfo GetModuleControl(int moduleDefId, string controlKey)
        {
            return CBO.FillObject<ModuleControlInfo>(SqlHelper.ExecuteReader(Config.GetConnectionString(), CommandType.Text,
                "SELECT ControlSrc, SupportsPartialRendering FROM " + Table("ModuleControls") + " WHERE ModuleDefID = @ModuleDefID AND ControlKey = @ControlKey",
                new SqlParameter("@ModuleDefID", moduleDefId), new SqlParameter("@ControlKey", controlKey ?? "")), true);
        }

        public ModuleInfo GetModule(int moduleId, int tabId)
        {
            ArrayList modules = FillModules("WHERE m.ModuleID = @ModuleID AND tm.TabID = @TabID", new SqlParameter("@ModuleID", moduleId), new SqlParameter("@TabID", tabId));
            return modules.Count > 0 ? (ModuleInfo)modules[0] : null;
        }

        public Dictionary<int, ModuleInfo> GetTabModules(int tabId)
        {
            Dictionary<int, ModuleInfo> modules = new Dictionary<int, ModuleInfo>();
            foreach (ModuleInfo module in FillModules("WHERE tm.TabID = @TabID ORDER BY tm.ModuleOrder", new SqlParameter("@TabID", tabId)))
                modules[module.ModuleID] = module;
            return modules;
        }

        /// <summary>
        /// allTabs is ignored here, so every tab's copy of each module in the portal is returned.
        /// DNN returns one copy per module when allTabs is false.
        /// </summary>
        public ArrayList GetAllTabsModules(int portalId, bool allTabs)
        {
            return FillModules("WHERE m.PortalID = @PortalID", new SqlParameter("@PortalID", portalId));
        }

        public Hashtable GetModuleSettings(int moduleId)
        {
            Hashtable settings = new Hashtable();
            using (IDataReader dr = SqlHelper.ExecuteReader(Config.GetConnectionString(), CommandType.Text,
                "SELECT SettingName, SettingValue FROM " + Table("ModuleSettings") + " WHERE ModuleID = @ModuleID", new SqlParameter("@ModuleID", moduleId)))
            {
                while (dr.Read())
                    settings[dr.GetString(0)] = dr.GetString(1);
            }
            return settings;
        }

        public void UpdateModuleSetting(int moduleId, string settingName, string settingValue)
        {
            SqlParameter[] parms = { new SqlParameter("@ModuleID", moduleId), new SqlParameter("@SettingName", settingName), new SqlParameter("@SettingValue", settingValue) };
            if (SqlHelper.ExecuteNonQuery(Config.GetConnectionString(), CommandType.Text,
                "UPDATE " + Table("ModuleSettings") + " SET SettingValue = @SettingValue WHERE ModuleID = @ModuleID AND SettingName = @SettingName", parms) == 0)
            {
                SqlHelper.ExecuteNonQuery(Config.GetConnectionString(), CommandType.Text,
                    "INSERT INTO " + Table("ModuleSettings") + " (ModuleID, SettingName, SettingValue) VALUES (@ModuleID, @SettingName, @SettingValue)", parms);
            }
        }
    }

    public interface IActionable
    {
        ModuleActionCollection ModuleActions { get; }
    }

    public interface IPortable
    {
        string ExportModule(int ModuleID);
        void ImportModule(int ModuleID, string Content, string Version, int UserID);
    }

    public interface ISearchable
    {
        SearchItemInfoCollection GetSearchItems(ModuleInfo ModInfo);
    }

    /// <summary>Base of a module's controls; the host sets ModuleConfiguration before it loads the control.</summary>
    public class PortalModuleBase : UserControl
    {
        private int _nextActionId = -1;

        public ModuleInfo ModuleConfiguration { get; set; }
        public int ModuleId { get { return ModuleConfiguration.ModuleID; } }
        public int TabId { get { return ModuleConfiguration.TabID; } }
        public int PortalId { get { return ModuleConfiguration.PortalID; } }
        public PortalSettings PortalSettings { get { return PortalSettings.Current; } }
        public PortalAliasInfo PortalAlias { get { return PortalSettings.PortalAlias; } }
        public UserInfo UserInfo { get { return UserInfo.Current; } }
        public int UserId { get { return UserInfo.UserID; } }

        /// <summary>Superusers and administrators edit modules.</summary>
        public bool IsEditable { get { return UserInfo.IsInRole("Administrators"); } }

        public string LocalResourceFile
        {
            get { return TemplateSourceDirectory + "/App_LocalResources/" + System.IO.Path.GetFileName(AppRelativeVirtualPath); }
        }

        public int GetNextActionID()
        {
            return ++_nextActionId;
        }

        public string EditUrl()
        {
            return EditUrl("Edit");
        }

        public string EditUrl(string controlKey)
        {
            return Globals.NavigateURL(TabId, controlKey, "mid=" + ModuleId);
        }
    }

    public class ModuleSettingsBase : PortalModuleBase
    {
        private Hashtable _settings;

        public Hashtable ModuleSettings
        {
            get { return _settings ?? (_settings = new ModuleController().GetModuleSettings(ModuleId)); }
        }

        public virtual void LoadSettings() { }
        public virtual void UpdateSettings() { }
    }
}

namespace DotNetNuke.Entities.Modules.Actions
{
    public class ModuleActionType
    {
        public const string AddContent = "AddContent.Action";
        public const string EditContent = "EditContent.Action";
        public const string OnlineHelp = "OnlineHelp.Action";
    }

    public class ModuleAction
    {
        public ModuleAction()
        {
            Actions = new ModuleActionCollection();
        }

        public int ID { get; set; }
        public string Title { get; set; }
        public string CommandName { get; set; }
        public string Icon { get; set; }
        public string Url { get; set; }
        public SecurityAccessLevel Secure { get; set; }
        public bool Visible { get; set; }
        public bool NewWindow { get; set; }
        public ModuleActionCollection Actions { get; set; }
    }

    public class ModuleActionCollection : List<ModuleAction>
    {
        /// <summary>
        /// CmdArg and UseActionEvent are dropped in this stub, while DNN's ModuleAction keeps them
        /// as CommandArgument and UseActionEvent.
        /// </summary>
        public ModuleAction Add(int ID, string Title, string CmdName, string CmdArg, string Icon, string Url, bool UseActionEvent, SecurityAccessLevel Secure, bool Visible, bool NewWindow)
        {
            ModuleAction action = new ModuleAction { ID = ID, Title = Title, CommandName = CmdName, Icon = Icon, Url = Url, Secure = Secure, Visible = Visible, NewWindow = NewWindow };
            Add(action);
            return action;
        }
    }
}

namespace DotNetNuke.Security.Permissions
{
    using DotNetNuke.Entities.Modules;

    public class ModulePermissionController
    {
        /// <summary>
        /// True when the current user holds a VIEW permission of the module: by role, with role -1
        /// for all users; administrators and superusers view every module.
        /// </summary>
        public static bool CanViewModule(ModuleInfo objModule)
        {
            UserInfo user = UserInfo.Current;
            // Only grants are read, so a denied VIEW never stops a user whom another role lets in;
            // in DNN a deny outweighs a grant.
            if (user.IsInRole("Administrators"))
                return true;
            DataSet ds = SqlHelper.ExecuteDataset(Config.GetConnectionString(), CommandType.Text,
                "SELECT r.RoleName, mp.RoleID FROM " + Config.GetDataBaseOwner() + Config.GetObjectQualifer() + "ModulePermission mp LEFT JOIN "
                + Config.GetDataBaseOwner() + Config.GetObjectQualifer() + "Roles r ON r.RoleID = mp.RoleID WHERE mp.ModuleID = @ModuleID AND mp.PermissionKey = 'VIEW' AND mp.AllowAccess = 1",
                new SqlParameter("@ModuleID", objModule.ModuleID));
            foreach (DataRow row in ds.Tables[0].Rows)
            {
                if ((int)row["RoleID"] == -1 || (row["RoleName"] != DBNull.Value && user.IsInRole((string)row["RoleName"])))
                    return true;
            }
            return false;
        }
    }
}

namespace DotNetNuke.Services.Search
{
    public class SearchItemInfo
    {
        /// <summary>
        /// Author, PubDate, ModuleID and Content are ignored and have no properties here, unlike
        /// DNN's SearchItemInfo, which keeps them.
        /// </summary>
        public SearchItemInfo(string Title, string Description, int Author, DateTime PubDate, int ModuleID, string SearchKey, string Content, string GUID)
        {
            this.Title = Title;
            this.Description = Description;
            this.SearchKey = SearchKey;
            this.GUID = GUID;
        }

        public string Title { get; set; }
        public string Description { get; set; }
        public string SearchKey { get; set; }
        public string GUID { get; set; }
    }

    public class SearchItemInfoCollection : List<SearchItemInfo>
    {
    }
}
