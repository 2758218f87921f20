/*
 * Declares every read and write of the module's data as an abstract member, so callers depend only
 * on this contract. Instance() is the single entry point and always hands back a SqlDataProvider.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using branoRo.DNN.Modules.UrlMaster.Entities;

namespace branoRo.DNN.Modules.UrlMaster.Data
{
    /// <summary>
    /// The module's data access; DNN's module code reaches it through Instance().
    /// </summary>
    public abstract class DataProvider
    {
        /// <summary>
        /// A new provider object is created on every call and nothing is cached, so two calls give
        /// two separate objects.
        /// </summary>
        public static DataProvider Instance()
        {
            return new SqlDataProvider();
        }

        /// <summary>
        /// The three Save overloads each take a whole object or collection and write it in one
        /// call, as the example does with a page's redirect list.
        /// </summary>
        public abstract int Save(TabRedirectInfoCol tabRedirects);
        public abstract int Save(TabAliasSkinInfoCol tabAliasSkins);
        public abstract int Save(UserProfileAction action);
        public abstract void Save404Log(Site404LogInfo logEntry, int max404LogSize);
        /// <summary>
        /// All five figures for one portal come back through out parameters rather than as a
        /// returned object.
        /// </summary>
        public abstract void GetRedirectCounts(int portalId, out int customUrlCount, out int redirectUrlCount, out int customAliasCount, out int cultureCodeCount, out int totalCount);
        public abstract List<string> GetCustomAliasesForTabs();
        public abstract ArrayList SearchTabs(int portalId, string searchString);
        /// <summary>
        /// paging is passed by ref. The caller's PagingInfo carries the requested page number and
        /// size in, and the result figures can be written back on it or the reference replaced.
        /// </summary>
        public abstract Site404LogInfoCol GetSite404LogsForPortal(int portalId, DateTime startDateTime, DateTime endDateTime, ref PagingInfo paging);
        public abstract TabInfoEx GetTab(int tabId);
        public abstract Dictionary<int, TabInfoEx> GetTabs(int portalId, bool includeAdminTabs, bool includeHostTabs);
        /// <summary>
        /// Same as the overload above, but it also hands back a string-to-string map of custom
        /// aliases through customAliasTabs.
        /// </summary>
        public abstract Dictionary<int, TabInfoEx> GetTabs(int portalId, bool includeAdminTabs, bool includeHostTabs, out Dictionary<string, string> customAliasTabs);
        public abstract Dictionary<int, UserProfileAction> GetUserProfileActions(int portalId);
        public abstract int GetUserIdForDisplayName(int portalId, string displayName, string spaceReplacement);
        public abstract int GetUserIdForUserName(string username, string spaceReplacement);
        /// <summary>
        /// canBeUsedForUrl is returned alongside the name, so a caller can get a name and still
        /// learn it should not go into a url.
        /// </summary>
        public abstract string GetUsernameForUser(int userId, string spaceReplacement, out bool canBeUsedForUrl);
        public abstract string GetDisplayNameForUser(int userId, string spaceReplacement, out bool canBeUsedForUrl);
    }
}
