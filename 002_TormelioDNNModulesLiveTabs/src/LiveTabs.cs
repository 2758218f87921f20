/*
 * Defines the object graph that a LiveTabs module stores as one XML document. A LiveTabs root
 * holds display, effect and click-tracking settings, its list of Tab entries, and SkinOptions kept
 * per theme-and-skin pair. Each Tab carries its content, its search text, a permission list of id
 * strings and a list of iModule references. DataAccess reads and writes the whole graph with
 * XmlSerializer, so only public read/write properties are persisted, and the parameterless
 * constructors supply defaults for anything absent from the stored XML. Tabs are looked up by
 * TabId, which GetNextTabId issues from a counter saved with the layout.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml.Serialization;
using System.Collections;
using System.Collections.Generic;

using DotNetNuke;

namespace Tormelio.DNN.Modules.LiveTabs
{
    /// <summary>
    /// XmlInclude registers the nested types with XmlSerializer for this root type.
    /// </summary>
    [Serializable()]
    [XmlInclude(typeof(iModule))]
    [XmlInclude(typeof(Tab))]
    [XmlInclude(typeof(SkinOptions))]
    public class LiveTabs
    {
        #region Private Members

        /// <summary>
        /// SetSkinOptions keeps one entry per theme-and-skin pair, and SkinInfo picks the entry
        /// matching the current Theme and Skin.
        /// </summary>
        private List<SkinOptions> _SkinsInfo = new List<SkinOptions>();

        private List<Tab> _Tabs;

        /// <summary>
        /// Any negative value means no tab id has been issued yet, and GetNextTabId then starts at
        /// 0. The counter is saved with the layout, so ids keep growing across saves.
        /// </summary>
        private int _LastTabId = -100;

        private int _RotateTime = 2000;

        private int _Width = -1;

        private int _Height = -1;

        private bool _Sortable = false;

        private bool _SelectOnMouseover = false;

        private bool _IntelligentTabLink = true;

        private bool _FxFade = false;

        private bool _FxSlide = false;

        private bool _FxCustom = false;

        private string _Theme = "Default";

        private string _Skin = "Default";

        private bool _Rotate = false;

        private bool _Persistence = false;

        private bool _TrackClicks = false;

        private bool _HideTabs = false;

        private bool _HideSingleTab = false;

        private string _TrackingCode;

        /// <summary>
        /// These default tracking texts contain bracketed tokens; they are stored as plain strings,
        /// and nothing in this class replaces the tokens.
        /// </summary>
        private string _TrackCategory = "LiveTabs";
        private string _TrackAction = "[Tab:tabname] - [Tab:tabid]";
        private string _TrackLabel = "[LiveTabs:tabname] - [Module:moduleid]-[LiveTabs:tabid]";

        #endregion

        #region Public Members

        /// <summary>
        /// XmlSerializer creates objects through this constructor, so the field defaults above
        /// remain for any property missing from the stored XML.
        /// </summary>
        public LiveTabs()
        {
            _Tabs = new List<Tab>();
            _SkinsInfo = new List<SkinOptions>();
        }

        /// <summary>
        /// Each call opens a new DataAccess and returns a freshly built object, so changes must be
        /// saved back with DataAccess.WriteModule to persist.
        /// </summary>
        public static LiveTabs GetModule(int ModuleId)
        {
            DataAccess da = new DataAccess();
            return da.GetModule(ModuleId);
        }

        /// <summary>
        /// Matches Theme and Skin with case-sensitive string equality. When no entry matches, it
        /// returns a new default SkinOptions that is not added to the list, so edits to it are lost
        /// unless passed to SetSkinOptions. Because it has only a getter, this property is not
        /// written to XML.
        /// </summary>
        public SkinOptions SkinInfo
        {
            get
            {
                foreach (SkinOptions info in _SkinsInfo)
                {
                    if ((info.Theme == _Theme) && (info.Skin == _Skin))
                    {
                        return info;
                    }
                }
                return new SkinOptions();
            }
        }

        /// <summary>
        /// Setting the list directly bypasses SetSkinOptions, so duplicate pairs can occur;
        /// SkinInfo then uses the first match.
        /// </summary>
        public List<SkinOptions> SkinsInfoList
        {
            get { return _SkinsInfo; }
            set { _SkinsInfo = value; }
        }


        /// <summary>
        /// GetTabIndex returns positions in this list, and UpdateTab writes to those positions.
        /// </summary>
        public List<Tab> Tabs
        {
            get { return _Tabs; }
            set { _Tabs = value; }
        }

        public int LastTabId
        {
            get { return _LastTabId; }
            set { _LastTabId = value; }
        }

        public int RotateTime
        {
            get { return _RotateTime; }
            set { _RotateTime = value; }
        }

        public int Width
        {
            get { return _Width; }
            set { _Width = value; }
        }

        public int Height
        {
            get { return _Height; }
            set { _Height = value; }
        }

        public bool Sortable
        {
            get { return _Sortable; }
            set { _Sortable = value; }
        }

        public bool SelectOnMouseover
        {
            get { return _SelectOnMouseover; }
            set { _SelectOnMouseover = value; }
        }

        public bool FxFade
        {
            get { return _FxFade; }
            set { _FxFade = value; }
        }

        public bool FxSlide
        {
            get { return _FxSlide; }
            set { _FxSlide = value; }
        }

        public bool FxCustom
        {
            get { return _FxCustom; }
            set { _FxCustom = value; }
        }

        public bool Rotate
        {
            get { return _Rotate; }
            set { _Rotate = value; }
        }

        public bool Persistence
        {
            get { return _Persistence; }
            set { _Persistence = value; }
        }

        public bool IntelligentTabLink
        {
            get { return _IntelligentTabLink; }
            set { _IntelligentTabLink = value; }
        }

        public bool TrackClicks
        {
            get { return _TrackClicks; }
            set { _TrackClicks = value; }
        }

        public bool HideTabs
        {
            get { return _HideTabs; }
            set { _HideTabs = value; }
        }

        public bool HideSingleTab
        {
            get { return _HideSingleTab; }
            set { _HideSingleTab = value; }
        }

        public string TrackCategory
        {
            get { return _TrackCategory; }
            set { _TrackCategory = value; }
        }

        public string TrackAction
        {
            get { return _TrackAction; }
            set { _TrackAction = value; }
        }

        public string TrackLabel
        {
            get { return _TrackLabel; }
            set { _TrackLabel = value; }
        }

        public string TrackingCode
        {
            get { return _TrackingCode; }
            set { _TrackingCode = value; }
        }

        public string Skin
        {
            get { return _Skin; }
            set { _Skin = value; }
        }

        public string Theme
        {
            get { return _Theme; }
            set { _Theme = value; }
        }



        #endregion

        #region Public Methods

        /// <summary>
        /// Gets a Tab item with a particular TabId
        /// </summary>
        /// <param name="TabId"></param>
        /// <returns></returns>
        public Tab GetTab(int TabId)
        {
            // Returns null when no tab has this id, and the first match when several share it.
            return _Tabs.Find(
                delegate(Tab t)
                {
                    return t.TabId == TabId;
                }
            );
        }

        public int GetVisibleTabIndex(int TabId)
        {
            // The index counts only visible tabs. With tabs id 0 visible, id 1 hidden and id 2
            // visible, GetVisibleTabIndex(2) is 1 while GetTabIndex(2) is 2. A hidden or unknown
            // id gives -1.
            return this.GetVisibleTabs().FindIndex(
                delegate(Tab t)
                {
                    return t.TabId == TabId;
                }
            );
        }

        public List<Tab> GetVisibleTabs()
        {
            // Builds a new list on each call, so adding to or removing from the result leaves
            // _Tabs unchanged, while the Tab objects themselves are shared.
            return _Tabs.FindAll(
                delegate(Tab t)
                {
                    return t.Visible == true;
                }
            );
        }

        public int GetTabIndex(int TabId)
        {
            // Returns -1 when no tab has the id.
            return _Tabs.FindIndex(
                delegate(Tab t)
                {
                    return t.TabId == TabId;
                }
            );
        }

        /// <summary>
        /// Updates a tab, usually when a module is updated in it
        /// </summary>
        /// <param name="tab"></param>
        public void UpdateTab(Tab tab)
        {
            // The tab must already be in the list: an unknown TabId makes GetTabIndex return -1,
            // and the indexer throws ArgumentOutOfRangeException. The stored entry is replaced by
            // the given object, not updated field by field.
            _Tabs[GetTabIndex(tab.TabId)] = tab;
        }

        /// <summary>
        /// Removes a tab from the layout of a LiveTab
        /// </summary>
        /// <param name="tab"></param>
        public void RemoveTab(Tab tab)
        {
            // List.Remove compares with Equals, which Tab does not override, so only the very
            // instance held in the list is removed. A Clone or a deserialized copy with the same
            // TabId is not found, and nothing happens.
            _Tabs.Remove(tab);
        }

        /// <summary>
        /// Removes a tab from the layout of a LiveTab
        /// </summary>
        /// <param name="TabId">The Id of the tab to remove</param>
        public void RemoveTab(int TabId)
        {
            // An unknown id makes GetTab return null, so nothing is removed unless the list holds
            // a null entry.
            _Tabs.Remove(GetTab(TabId));
        }

        /// <summary>
        /// Gets the Id of the new tab, this should be called before saving a new tab, not while it's being constructed
        /// </summary>
        /// <returns></returns>
        public int GetNextTabId()
        {
            // A new layout starts at -100, so the first call sets and returns 0, and later calls
            // return 1, then 2. RemoveTab does not lower the counter, so ids are not reused, and
            // each call uses up an id even if the tab is never saved.
            if (_LastTabId < 0)
            {
                _LastTabId = 0;
                return _LastTabId;
            }
            _LastTabId++;
            return _LastTabId;
        }

        public void SetSkinOptions(string Theme, string Skin, SkinOptions SkinInfo)
        {
            // The given object is changed in place; that same instance is stored, not a copy.
            SkinInfo.Theme = Theme;
            SkinInfo.Skin = Skin;

            int skinIndex = -1;
            skinIndex = _SkinsInfo.FindIndex(delegate(SkinOptions si)
            {
                return (si.Theme == Theme) && (si.Skin == Skin);
            });
            // An existing entry for the pair is replaced, otherwise one is appended, so this
            // method never creates a second entry for a pair.
            if (skinIndex >= 0)
            {
                _SkinsInfo[skinIndex] = SkinInfo;
            }
            else
            {
                _SkinsInfo.Add(SkinInfo);
            }
        }

        public void RemoveSkinOptions(string Theme, string Skin)
        {
            int skinIndex = -1;
            skinIndex = _SkinsInfo.FindIndex(delegate(SkinOptions si)
            {
                return (si.Theme == Theme) && (si.Skin == Skin);
            });
            if (skinIndex >= 0)
            {
                // Only the first matching entry is removed; a pair that is not present is ignored.
                _SkinsInfo.RemoveAt(skinIndex);
            }
        }
        #endregion
    }

    [Serializable()]
    public class Tab
    {
        #region Private Members

        private int _TabId;

        private string _TabName;

        /// <summary>
        /// The default "all", like "fall", makes GetSearchItems index the tab without a language
        /// parameter.
        /// </summary>
        private string _Locale = "all";

        private string _Breakline = "<hr noshade size=\"1\"/>";

        private string _TabHeader;

        private string _Content;

        private string _SearchSummary;

        private bool _Searchable;

        private bool _Visible = true;

        private bool _WrapModules;

        private bool _LoadOnDemand;

        private List<iModule> _iModules;

        /// <summary>
        /// Entries are compared as strings in HasPermission: "-2" admits everyone, "-1" admits a
        /// UserId of -1, and other values are matched against the user's role ids. An empty list
        /// means no restriction.
        /// </summary>
        private ArrayList _Permissions;

        #endregion


        #region Construction

        /// <summary>
        /// XmlSerializer uses this constructor, so the lists exist even when the stored XML has no
        /// elements for them.
        /// </summary>
        public Tab()
        {
            _iModules = new List<iModule>();
            _Permissions = new ArrayList();
        }

        /// <summary>
        /// Visible stays true, and the locale is taken exactly as given.
        /// </summary>
        public Tab(int TabId, string TabName, string Locale)
        {
            _iModules = new List<iModule>();
            _Permissions = new ArrayList();
            _TabId = TabId;
            _TabName = TabName;
            _Locale = Locale;
        }

        #endregion

        #region Public Members

        public bool Visible
        {
            get { return _Visible; }
            set { _Visible = value; }
        }

        public ArrayList Permissions
        {
            get { return _Permissions; }
            set { _Permissions = value; }
        }

        public List<iModule> iModules
        {
            get { return _iModules; }
            set { _iModules = value; }
        }

        public int TabId
        {
            get { return _TabId; }
            set { _TabId = value; }
        }

        public string Locale
        {
            get { return _Locale; }
            set { _Locale = value; }
        }

        public string Breakline
        {
            get { return _Breakline; }
            set { _Breakline = value; }
        }

        public string TabName
        {
            get { return _TabName; }
            set { _TabName = value; }
        }

        public string TabHeader
        {
            get { return _TabHeader; }
            set { _TabHeader = value; }
        }

        public string Content
        {
            get { return _Content; }
            set { _Content = value; }
        }

        public string SearchSummary
        {
            get { return _SearchSummary; }
            set { _SearchSummary = value; }
        }

        public bool Searchable
        {
            get { return _Searchable; }
            set { _Searchable = value; }
        }

        public bool WrapModules
        {
            get { return _WrapModules; }
            set { _WrapModules = value; }
        }

        public bool LoadOnDemand
        {
            get { return _LoadOnDemand; }
            set { _LoadOnDemand = value; }
        }

        #endregion

        #region Public Methods

        public bool HasPermission(int PortalId, int UserId)
        {
            // An empty list or a "-2" entry grants access without looking at the user or portal.
            // Entries must be strings for Contains to match, so an integer 5 in the list would not
            // match "5".
            if (_Permissions.Count == 0 || _Permissions.Contains("-2"))
            {
                return true;
            }

            // A UserId of -1 passes only when "-1" itself is listed.
            if (UserId == -1 && _Permissions.Contains(UserId.ToString()))
            {
                return true;
            }

            // For any UserId above -1, access depends on the user's roles in the portal. With
            // Permissions ["5"], a user holding role 5 passes, and one holding only roles 1 and 3
            // does not. Each call queries RoleController.
            if (UserId > -1)
            {
                DotNetNuke.Security.Roles.RoleController rc = new DotNetNuke.Security.Roles.RoleController();
                ArrayList roles = rc.GetUserRoles(PortalId, UserId, true);

                foreach (DotNetNuke.Security.Roles.RoleInfo role in roles)
                {
                    if (_Permissions.Contains(role.RoleID.ToString()))
                    {
                        return true;
                    }
                }
                return false;
            }

            // Reached for a UserId of -1 without a "-1" entry, and for any UserId below -1.
            return false;
        }

        public Tab Clone()
        {
            // Makes a deep copy by serializing to XML and reading it back, so only public
            // read/write properties carry over, and the permission entries and iModules become new
            // objects. The copy is a separate instance, so RemoveTab(Tab) will not find it in a
            // list holding the original.
            System.IO.MemoryStream memoryStream = new System.IO.MemoryStream();
            XmlSerializer f = new XmlSerializer(typeof(Tab));
            f.Serialize(memoryStream, this);
            memoryStream.Seek(0, System.IO.SeekOrigin.Begin);
            Tab tabTmp = (Tab)f.Deserialize(memoryStream);
            memoryStream.Close();
            return tabTmp;
        }

        #endregion
    }

    [Serializable()]
    public class iModule
    {
        #region Private Members

        private int _ModuleId;

        private int _TabId;

        private string _TagName;

        private string _ModuleTitle;

        /// <summary>
        /// Both enforcement flags default to true, and the three-argument constructor leaves them
        /// that way.
        /// </summary>
        private bool _EnforceModulePermission = true;

        private bool _EnforceDatePermission = true;

        #endregion

        #region Construction

        /// <summary>
        /// XmlSerializer needs this parameterless constructor to rebuild the module references of a
        /// tab.
        /// </summary>
        public iModule() { }

        public iModule(int ModuleId, int TabId, string ModuleTitle)
        {
            _ModuleId = ModuleId;
            _TabId = TabId;
            _ModuleTitle = ModuleTitle;
        }

        public iModule(int ModuleId, int TabId, string ModuleTitle, bool EnforceModulePermission, bool EnforceDatePermission)
        {
            _ModuleId = ModuleId;
            _TabId = TabId;
            _ModuleTitle = ModuleTitle;
            _EnforceDatePermission = EnforceDatePermission;
            _EnforceModulePermission = EnforceModulePermission;
        }

        #endregion

        #region Public Members

        public string TagName
        {
            get { return _TagName; }
            set { _TagName = value; }
        }

        public string ModuleTitle
        {
            get { return _ModuleTitle; }
            set { _ModuleTitle = value; }
        }

        public int ModuleId
        {
            get { return _ModuleId; }
            set { _ModuleId = value; }
        }

        public int TabId
        {
            get { return _TabId; }
            set { _TabId = value; }
        }

        public bool EnforceModulePermission
        {
            get { return _EnforceModulePermission; }
            set { _EnforceModulePermission = value; }
        }

        public bool EnforceDatePermission
        {
            get { return _EnforceDatePermission; }
            set { _EnforceDatePermission = value; }
        }

        #endregion
    }

    [Serializable()]
    public class SkinOptions
    {
        #region Private Members

        /// <summary>
        /// Theme and Skin form the key used by LiveTabs.SkinInfo, SetSkinOptions and
        /// RemoveSkinOptions; SetSkinOptions overwrites both.
        /// </summary>
        private string _Theme;

        private string _Skin;

        private bool _UseOptions;

        /// <summary>
        /// The default template contains bracketed tokens stored as text; nothing in this class
        /// expands them.
        /// </summary>
        private string _Template = "[TABS][CONTENT]";

        private string _Message;

        private string _Height = "Default";

        private string _HeightElement = "Content";

        #endregion

        /// <summary>
        /// Used by XmlSerializer and for the fallback that LiveTabs.SkinInfo returns, in which
        /// Theme and Skin stay null.
        /// </summary>
        public SkinOptions()
        {
        }

        #region Public Members

        public string Height
        {
            get { return _Height; }
            set { _Height = value; }
        }

        public string HeightElement
        {
            get { return _HeightElement; }
            set { _HeightElement = value; }
        }

        public string Theme
        {
            get { return _Theme; }
            set { _Theme = value; }
        }

        public string Skin
        {
            get { return _Skin; }
            set { _Skin = value; }
        }

        public bool UseOptions
        {
            get { return _UseOptions; }
            set { _UseOptions = value; }
        }

        public string Template
        {
            get { return _Template; }
            set { _Template = value; }
        }

        public string Message
        {
            get { return _Message; }
            set { _Message = value; }
        }

        #endregion
    }
}
