/*
 * Loads one instance of the older tabs module from its two tables. The CSSTabsModules row supplies
 * the two flags, and the CSSTabs rows become CSSTab objects in TabOrder order. The fields have no
 * public setters; GetModule is the only code here that fills them, and nothing is cached, so every
 * call queries again.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using DotNetNuke.Common.Utilities;
using Microsoft.ApplicationBlocks.Data;

namespace Tormelio.DNN.Modules.LiveTabs.CSSTabs
{
    /// <summary>
    /// One instance of the older CSS Tabs module, read from that module's own tables.
    /// </summary>
    public class CSSModule
    {
        private bool _AutoTabSelection;
        private bool _TabPersistence;
        /// <summary>
        /// Starts empty; GetModule appends the tabs in the order the query returns them.
        /// </summary>
        private List<CSSTab> _AllTabs = new List<CSSTab>();

        public bool AutoTabSelection
        {
            get { return _AutoTabSelection; }
        }

        public bool TabPersistence
        {
            get { return _TabPersistence; }
        }

        public List<CSSTab> AllTabs
        {
            get { return _AllTabs; }
        }

        /// <summary>
        /// Returns null when the module has no CSS Tabs settings row.
        /// </summary>
        public static CSSModule GetModule(int moduleId)
        {
            // Both table names get the same owner and qualifier prefix, so they resolve to the
            // host's tables.
            string dboq = Config.GetDataBaseOwner() + Config.GetObjectQualifer();
            string connectionString = Config.GetConnectionString();
            DataTable modules = SqlHelper.ExecuteDataset(connectionString, CommandType.Text, "SELECT AutoTabSelection, TabPersistence FROM " + dboq + "CSSTabsModules WHERE ModuleID = @ModuleId", new SqlParameter("@ModuleId", moduleId)).Tables[0];
            // With no settings row, the method returns before the tabs query runs. When there are
            // several rows, only the first is used.
            if (modules.Rows.Count == 0)
            {
                return null;
            }

            CSSModule module = new CSSModule();
            // Direct casts need non-null bit columns; a DBNull value would throw
            // InvalidCastException here.
            module._AutoTabSelection = (bool)modules.Rows[0]["AutoTabSelection"];
            module._TabPersistence = (bool)modules.Rows[0]["TabPersistence"];

            // The ORDER BY keeps AllTabs in display order. Each ExecuteDataset call opens its own
            // connection, so the two reads are separate.
            DataTable tabs = SqlHelper.ExecuteDataset(connectionString, CommandType.Text, "SELECT * FROM " + dboq + "CSSTabs WHERE ModuleID = @ModuleId ORDER BY TabOrder", new SqlParameter("@ModuleId", moduleId)).Tables[0];
            foreach (DataRow row in tabs.Rows)
            {
                CSSTab tab = new CSSTab();
                tab.TabID = (int)row["TabID"];
                // ModuleID comes from the argument rather than from the row.
                tab.ModuleID = moduleId;
                tab.TabName = (string)row["TabName"];
                tab.ShowTextHtml = (bool)row["ShowTextHtml"];
                tab.ShowExistMod = (bool)row["ShowExistMod"];
                tab.TabModuleID = (int)row["TabModuleID"];
                // Using as string turns a NULL column into null, where the direct casts above
                // would throw.
                tab.HTML = row["HTML"] as string;
                tab.SearchSummary = row["SearchSummary"] as string;
                // The permitted role names are stored as one ";"-separated list.
                foreach (string role in ((row["Roles"] as string) ?? "").Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    // The split on ";" drops empty entries, so "Administrators;;Registered Users;"
                    // gives two roles and a NULL column gives none. Names are not trimmed, so "A;
                    // B" yields " B".
                    tab.Permissions.Add(role);
                }
                module._AllTabs.Add(tab);
            }
            return module;
        }
    }
}
