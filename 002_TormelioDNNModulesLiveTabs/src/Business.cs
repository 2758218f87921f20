/*
 * Connects each module's stored tab layout to DotNetNuke search indexing and to module export and
 * import. GetSearchItems reads the layout through DataAccess.GetModule and turns each searchable
 * tab into one search entry. ExportModule and ImportModule move the stored XML text unchanged,
 * only adding or removing a CDATA wrapper around it. Export and import log and swallow every
 * exception, so a failure reaches the caller only as an empty export or a skipped write.
 */
using System;
using System.Xml.Serialization;
using System.Web;
using DotNetNuke.Entities.Modules;
using DotNetNuke.Entities.Content;
using DotNetNuke.Services.Search;
using DotNetNuke.Common.Utilities;
using DotNetNuke.Entities.Tabs;
using DotNetNuke.Services.Exceptions;


namespace Tormelio.DNN.Modules.LiveTabs
{
    public class Business : ISearchable, IPortable
    {
        #region Portable Module Interface (and Import)

        /// <summary>
        /// Builds the search items for the searchable tabs of a module
        /// </summary>
        /// <param name="ModInfo"></param>
        /// <returns></returns>
        public SearchItemInfoCollection GetSearchItems(DotNetNuke.Entities.Modules.ModuleInfo ModInfo)
        {
            SearchItemInfoCollection SearchItemCollection = new SearchItemInfoCollection();

            DataAccess da = new DataAccess();

            // If the stored XML cannot be read, this yields an empty LiveTabs, so the module adds
            // no search items rather than failing the indexer.
            LiveTabs livetabs = da.GetModule(ModInfo.ModuleID);

            foreach (Tab tab in livetabs.Tabs)
            {
                if (tab.Searchable)
                {
                    // Locale is compared in lower case, so "All" or "FALL" also take the branch
                    // without a language parameter; a new Tab's locale defaults to "all".
                    string locale = tab.Locale.ToLower();
                    SearchItemInfo si = null;
                    if (locale != "all" && locale != "fall")
                    {
                        // The key and the LiveTabId value join module id and tab id as text with
                        // no separator: module 412 and tab 3 give "4123" and "LiveTabId=4123". A
                        // locale such as "en-US" puts "language=en-US&" in front.
                        si = new SearchItemInfo(tab.TabName, tab.TabName + " - " + tab.SearchSummary, 0, DateTime.Now, ModInfo.ModuleID, ModInfo.ModuleID.ToString() + tab.TabId.ToString(), tab.TabName + " " + tab.Content + " " + tab.SearchSummary, "language=" + tab.Locale + "&LiveTabId=" + ModInfo.ModuleID.ToString() + tab.TabId.ToString());
                    }
                    else
                    {
                        si = new SearchItemInfo(tab.TabName, tab.TabName + " - " + tab.SearchSummary, 0, DateTime.Now, ModInfo.ModuleID, ModInfo.ModuleID.ToString() + tab.TabId.ToString(), tab.TabName + " " + tab.Content + " " + tab.SearchSummary, "LiveTabId=" + ModInfo.ModuleID.ToString() + tab.TabId.ToString());
                    }
                    SearchItemCollection.Add(si);
                }
            }

            return SearchItemCollection;

        }


        /// <summary>
        /// Header for exporting data using XML Syntax
        /// </summary>
        /// <param name="ModuleID"></param>
        /// <returns></returns>
        public string ExportModule(int ModuleID)
        {
            try
            {
                DataAccess da = new DataAccess();
                // Data is null when the module has no row and an empty string when its Data column
                // is NULL; the empty case is still wrapped, giving "<![CDATA[]]>".
                string Data = da.GetModuleSerialized(ModuleID);
                if (Data != null)
                {
                    return "<![CDATA[" + Data + "]]>";
                }
                else
                {
                    return "";
                }
            }
            catch (Exception ex)
            {
                DotNetNuke.Services.Exceptions.Exceptions.LogException(ex);
                return "";
            }
        }

        /// <summary>
        /// Module Import
        /// </summary>
        /// <param name="ModuleID"></param>
        /// <param name="Content"></param>
        /// <param name="Version"></param>
        /// <param name="UserId"></param>
        public void ImportModule(int ModuleID, string Content, string Version, int UserId)
        {
            try
            {
                DataAccess da = new DataAccess();
                // The nine-character opening marker and the three-character closing marker are
                // removed independently, so unwrapped content, or content with only one marker, is
                // also accepted.
                if (Content.StartsWith("<![CDATA["))
                {
                    Content = Content.Substring(9);
                }
                if (Content.EndsWith("]]>"))
                {
                    Content = Content.Substring(0, Content.Length - 3);
                }
                // The text is written without parsing; if it is not valid LiveTabs XML, a later
                // GetModule logs the error and returns an empty layout.
                da.WriteModule(ModuleID, Content);
            }
            catch (Exception ex)
            {
                // A null Content fails at StartsWith and ends here, so nothing is written.
                DotNetNuke.Services.Exceptions.Exceptions.LogException(ex);
            }
        }
        #endregion
    }
}
