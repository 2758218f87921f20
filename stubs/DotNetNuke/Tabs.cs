// Stand-in for DotNetNuke's pages (tabs): TabInfo and a TabController over the host's Tabs table.
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using DotNetNuke.Common.Utilities;
using Microsoft.ApplicationBlocks.Data;

namespace DotNetNuke.Entities.Tabs
{
    public class TabInfo
    {
        private ArrayList _modules = new ArrayList();

        public TabInfo()
        {
            TabID = -1;
            CultureCode = "";
        }

        public int TabID { get; set; }
        public string TabName { get; set; }
        public string CultureCode { get; set; }
        public string ContainerSrc { get; set; }

        /// <summary>The modules on the page, as the host loads them for the active page.</summary>
        public ArrayList Modules { get { return _modules; } set { _modules = value; } }
    }

    public class TabController
    {
        private static string Table
        {
            get { return Config.GetDataBaseOwner() + Config.GetObjectQualifer() + "Tabs"; }
        }

        /// <summary>
        /// Each call reads the Tabs table here, while DNN serves tabs from its data cache.
        /// </summary>
        public TabInfo GetTab(int tabId)
        {
            return CBO.FillObject<TabInfo>(SqlHelper.ExecuteReader(Config.GetConnectionString(), CommandType.Text,
                "SELECT * FROM " + Table + " WHERE TabID = @TabID", new SqlParameter("@TabID", tabId)), true);
        }

        public Dictionary<int, TabInfo> GetTabsByPortal(int portalId)
        {
            Dictionary<int, TabInfo> tabs = new Dictionary<int, TabInfo>();
            foreach (TabInfo tab in CBO.FillCollection(SqlHelper.ExecuteReader(Config.GetConnectionString(), CommandType.Text,
                "SELECT * FROM " + Table + " WHERE PortalID = @PortalID ORDER BY TabOrder", new SqlParameter("@PortalID", portalId)), typeof(TabInfo)))
                tabs.Add(tab.TabID, tab);
            return tabs;
        }
    }
}
