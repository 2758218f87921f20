/*
 * Holds one 404 log row as a set of settable fields, each setter going through the base class's
 * SetField. Site404LogInfoCol is the typed list such rows are built with as parent, and it is the
 * type GetSite404LogsForPortal returns.
 */
using System;
using System.Collections.Generic;
using branoRo.DNN.Modules.UrlMaster.DBClasses;

namespace branoRo.DNN.Modules.UrlMaster.Entities
{
    /// <summary>
    /// One logged request that ended in a 404.
    /// </summary>
    public class Site404LogInfo : DBClass
    {
        /// <summary>
        /// Every new entry gets a fresh random Guid, so entries created without setting Site404Id
        /// never share an id.
        /// </summary>
        private Guid _site404Id = Guid.NewGuid();
        /// <summary>
        /// Defaults to the creation time in local time, since DateTime.Now is used rather than
        /// UtcNow.
        /// </summary>
        private DateTime _requestDateTime = DateTime.Now;
        private int _sequenceNum;
        private int _portalId;
        private int _portalAliasId;
        private string _referer;
        private string _url;
        private string _originalUrl;
        private string _userAgent;
        private string _hostAddress;
        private string _hostName;
        /// <summary>
        /// Starts at -1, while every other id field starts at 0.
        /// </summary>
        private int _tabId = -1;
        private string _tabName;
        private string _httpAlias;

        /// <summary>
        /// The parent list goes to DBClass; in the shown callers of these entity classes, the
        /// object is still added to its list separately.
        /// </summary>
        public Site404LogInfo(Site404LogInfoCol parentCollection) : base(parentCollection) { }

        /// <summary>
        /// Every setter below passes through SetField with a ref to its backing field instead of
        /// assigning the field directly.
        /// </summary>
        public Guid Site404Id { get { return _site404Id; } set { SetField(ref _site404Id, value); } }
        public DateTime RequestDateTime { get { return _requestDateTime; } set { SetField(ref _requestDateTime, value); } }
        public int SequenceNum { get { return _sequenceNum; } set { SetField(ref _sequenceNum, value); } }
        public int PortalId { get { return _portalId; } set { SetField(ref _portalId, value); } }
        public int PortalAliasId { get { return _portalAliasId; } set { SetField(ref _portalAliasId, value); } }
        public string Referer { get { return _referer; } set { SetField(ref _referer, value); } }
        public string Url { get { return _url; } set { SetField(ref _url, value); } }
        public string OriginalUrl { get { return _originalUrl; } set { SetField(ref _originalUrl, value); } }
        public string UserAgent { get { return _userAgent; } set { SetField(ref _userAgent, value); } }
        public string HostAddress { get { return _hostAddress; } set { SetField(ref _hostAddress, value); } }
        public string HostName { get { return _hostName; } set { SetField(ref _hostName, value); } }
        public int TabId { get { return _tabId; } set { SetField(ref _tabId, value); } }
        public string TabName { get { return _tabName; } set { SetField(ref _tabName, value); } }
        public string HttpAlias { get { return _httpAlias; } set { SetField(ref _httpAlias, value); } }
    }

    /// <summary>
    /// Adds no members to List; it exists only as the typed parent and result collection for log
    /// entries.
    /// </summary>
    public class Site404LogInfoCol : List<Site404LogInfo>
    {
    }
}
