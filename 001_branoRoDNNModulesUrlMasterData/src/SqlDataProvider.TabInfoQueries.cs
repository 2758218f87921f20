/*
 * Loads pages (tabs) together with their redirects and alias skins from stored procedures that
 * return several result sets. GetTab wraps one tab fetched through TabController and fills its
 * redirects and alias skins from the reader. GetTabs builds a dictionary of tabs keyed by TabID
 * and reads four result sets in a fixed order: tabs, redirects, custom aliases, alias skins. Both
 * paths give redirects with a blank or "Default" culture the tab's own culture. Both attach alias
 * skins through AddTabAliasToTab.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

using Microsoft.ApplicationBlocks.Data;

using DotNetNuke.Common.Utilities;
using DotNetNuke.Entities.Tabs;

using branoRo.DNN.Modules.UrlMaster.DBClasses;
using branoRo.DNN.Modules.UrlMaster.Entities;

namespace branoRo.DNN.Modules.UrlMaster.Data
{
    public partial class SqlDataProvider
    {
        public override TabInfoEx GetTab(int tabId)
        {
            // The procedure returns the tab's redirects first and its alias skins second, and the
            // reader must be consumed in that order.
            string sql = this.GetFullyQualifiedName("GetTabRedirectsForTab");
            using SqlDataReader rdr = SqlHelper.ExecuteReader(this._connectionString, sql, tabId);

            TabController tabController = new TabController();
            TabInfo tab = tabController.GetTab(tabId);
            TabInfoEx tabEx = new TabInfoEx(tab);

            TabRedirectInfoSql.Fill(rdr, tabEx.TabRedirects);

            foreach (TabRedirectInfo tr in tabEx.TabRedirects)
            {
                // Redirects stored without a specific culture inherit the tab's culture code.
                if (tr.CultureCode == "" || tr.CultureCode == "Default")
                {
                    tr.CultureCode = tabEx.CultureCode;
                }
            }

            if (rdr.NextResult())
            {
                while (rdr.Read())
                {
                    int thisTabId = (int)rdr["TabId"];
                    // Alias skin rows for other tab ids are skipped.
                    if (thisTabId == tabId && tabEx != null)
                    {
                        AddTabAliasToTab(tabEx, rdr);
                    }
                }
            }
            rdr.Close();
            rdr.Dispose();

            return tabEx;
        }

        public override Dictionary<int, TabInfoEx> GetTabs(int portalId, bool includeAdminTabs, bool includeHostTabs)
        {
            Dictionary<string, string> customAliasTabs;
            // The custom alias map is built and then discarded.
            return GetTabs(portalId, includeAdminTabs, includeHostTabs, out customAliasTabs);
        }

        public override Dictionary<int, TabInfoEx> GetTabs(int portalId, bool includeAdminTabs, bool includeHostTabs, out Dictionary<string, string> customAliasTabs)
        {
            string sql = this.GetFullyQualifiedName("GetTabsAndRedirects");
            using SqlDataReader rdr = SqlHelper.ExecuteReader(this._connectionString, sql, portalId, includeAdminTabs, includeHostTabs);

            Dictionary<int, TabInfoEx> tabs = new Dictionary<int, TabInfoEx>();
            while (rdr.Read())
            {
                TabInfo tab = CBO.FillObject<TabInfo>(rdr, false);
                TabInfoEx tabEx = new TabInfoEx(tab);
                tabs.Add(tab.TabID, tabEx);
            }

            // get the results from the next rs which has the redirects
            if (rdr.NextResult())
            {
                while (rdr.Read())
                {
                    int thisTabId = (int)rdr["TabId"];
                    // Each redirect row must belong to a tab from the first result set. Otherwise
                    // the dictionary indexer throws KeyNotFoundException.
                    TabInfoEx tabEx = tabs[thisTabId];
                    TabRedirectInfo tr = new TabRedirectInfo(tabEx.TabRedirects);
                    TabRedirectInfoSql.Fill(rdr, tr);

                    if (tr.CultureCode == "" || tr.CultureCode == "Default")
                    {
                        tr.CultureCode = tabEx.CultureCode;
                    }
                    tabEx.TabRedirects.Add(tr);
                }
            }

            customAliasTabs = new Dictionary<string, string>();
            if (rdr.NextResult())
            {
                while (rdr.Read())
                {
                    int thisTabId = (int)rdr["TabId"];
                    string alias = (string)rdr["httpAlias"];
                    string cultureCode = (string)rdr["cultureCode"];

                    // Each key combines the tab id with the lowercased culture, so tab 42 with
                    // culture "en-US" gives "42:en-us".
                    string key = thisTabId.ToString() + ":" + cultureCode.ToLower();

                    // Only the first alias for each tab and culture is kept.
                    if (!customAliasTabs.ContainsKey(key))
                    {
                        customAliasTabs.Add(key, alias);
                    }
                }
            }


            // Find details on Tabs with Redirect urls
            if (rdr.NextResult())
            {
                while (rdr.Read())
                {
                    int thisTabId = (int)rdr["TabId"];
                    // Unlike redirect rows, alias skin rows for tabs missing from the dictionary
                    // are skipped rather than failing.
                    if (tabs.ContainsKey(thisTabId))
                    {
                        TabInfoEx tabEx = tabs[thisTabId];
                        AddTabAliasToTab(tabEx, rdr);
                    }
                }
            }


            rdr.Close();
            rdr.Dispose();

            return tabs;
        }

        #region Private methods
        /// <summary>
        /// Creates the alias skin collection on first use and fills one entry from the current
        /// reader row. The entry is added only if no entry with the same Key is already present.
        /// </summary>
        private void AddTabAliasToTab(TabInfoEx tabEx, SqlDataReader rdr)
        {
            if (tabEx.AliasSkins == null)
            {
                tabEx.AliasSkins = new TabAliasSkinInfoCol();
            }
            TabAliasSkinInfo tas = new TabAliasSkinInfo(tabEx.AliasSkins);

            TabAliasSkinInfoSql.Fill(rdr, tas);
            if (!tabEx.AliasSkins.Contains(tas.Key))
            {
                tabEx.AliasSkins.Add(tas);
            }
        }
        #endregion
    }
}
