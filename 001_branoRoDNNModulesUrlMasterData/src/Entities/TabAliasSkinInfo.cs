/*
 * Records which skin a page uses under one portal alias. TabAliasSkinInfoCol adds a lookup by the
 * combined key, so a caller can test for an existing page and alias pair without holding the
 * object itself.
 */
using System;
using System.Collections.Generic;
using branoRo.DNN.Modules.UrlMaster.DBClasses;

namespace branoRo.DNN.Modules.UrlMaster.Entities
{
    /// <summary>
    /// The skin one page uses under one portal alias.
    /// </summary>
    public class TabAliasSkinInfo : DBClass
    {
        /// <summary>
        /// Together with _portalAliasId this makes up Key, which is computed on every read rather
        /// than stored.
        /// </summary>
        private int _tabId;
        private int _portalAliasId;
        private string _skinSrc;
        private int _createdByUserId;
        private DateTime _createdOnDate;
        private int _lastModifiedByUserId;
        private DateTime _lastModifiedOnDate;
        private string _httpAlias;

        /// <summary>
        /// The parent is typed as TabAliasSkinInfoCol, so only that list can be handed to DBClass
        /// here.
        /// </summary>
        public TabAliasSkinInfo(TabAliasSkinInfoCol parentCollection) : base(parentCollection) { }

        /// <summary>
        /// A page has at most one skin per alias, so the key joins the two ids, e.g. "42:3".
        /// </summary>
        public string Key { get { return _tabId.ToString() + ":" + _portalAliasId.ToString(); } }

        /// <summary>
        /// Key is built from this field, so changing TabId on an object already in a list also
        /// changes the key that Contains finds it under.
        /// </summary>
        public int TabId { get { return _tabId; } set { SetField(ref _tabId, value); } }
        public int PortalAliasId { get { return _portalAliasId; } set { SetField(ref _portalAliasId, value); } }
        public string SkinSrc { get { return _skinSrc; } set { SetField(ref _skinSrc, value); } }
        public int CreatedByUserId { get { return _createdByUserId; } set { SetField(ref _createdByUserId, value); } }
        public DateTime CreatedOnDate { get { return _createdOnDate; } set { SetField(ref _createdOnDate, value); } }
        public int LastModifiedByUserId { get { return _lastModifiedByUserId; } set { SetField(ref _lastModifiedByUserId, value); } }
        /// <summary>
        /// An unset date stays DateTime.MinValue, since no default is assigned.
        /// </summary>
        public DateTime LastModifiedOnDate { get { return _lastModifiedOnDate; } set { SetField(ref _lastModifiedOnDate, value); } }
        public string HttpAlias { get { return _httpAlias; } set { SetField(ref _httpAlias, value); } }
    }

    public class TabAliasSkinInfoCol : List<TabAliasSkinInfo>
    {
        /// <summary>
        /// This overload adds a lookup by key beside List's own Contains(TabAliasSkinInfo). It
        /// scans the list and compares exact strings: with tab 42 on alias 3 stored,
        /// Contains("42:3") is true but Contains("42:03") is false, and Contains(null) is always
        /// false because Key is never null.
        /// </summary>
        public bool Contains(string key)
        {
            return Exists(delegate(TabAliasSkinInfo tas) { return tas.Key == key; });
        }
    }
}
