using System.Collections.Generic;
using branoRo.DNN.Modules.UrlMaster.DBClasses;

namespace branoRo.DNN.Modules.UrlMaster.Entities
{
    /// <summary>
    /// How a redirect uses a portal alias; any value above Default is a custom alias.
    /// </summary>
    public enum PortalAliasUsageTypes
    {
        Default = 0
    }

    /// <summary>
    /// One redirect of a page, identified by TabId and SeqNum.
    /// </summary>
    public class TabRedirectInfo : DBClass
    {
        private int _tabId;
        private int _seqNum;
        private string _url;
        private string _httpStatus;
        private int _redirectTabId = -1;
        private string _cultureCode;
        private int _portalAliasId = -1;
        private PortalAliasUsageTypes _portalAliasUsage = PortalAliasUsageTypes.Default;
        private bool _fixedUrl;

        public TabRedirectInfo(TabRedirectInfoCol parentCollection) : base(parentCollection) { }

        public int TabId { get { return _tabId; } set { SetField(ref _tabId, value); } }
        public int SeqNum { get { return _seqNum; } set { SetField(ref _seqNum, value); } }
        public string Url { get { return _url; } set { SetField(ref _url, value); } }
        public string HttpStatus { get { return _httpStatus; } set { SetField(ref _httpStatus, value); } }
        public int RedirectTabId { get { return _redirectTabId; } set { SetField(ref _redirectTabId, value); } }
        public string CultureCode { get { return _cultureCode; } set { SetField(ref _cultureCode, value); } }
        public int PortalAliasId { get { return _portalAliasId; } set { SetField(ref _portalAliasId, value); } }
        public PortalAliasUsageTypes PortalAliasUsage { get { return _portalAliasUsage; } set { SetField(ref _portalAliasUsage, value); } }

        /// <summary>
        /// A fixed address is built by the module and never stored.
        /// </summary>
        public bool FixedUrl { get { return _fixedUrl; } set { _fixedUrl = value; } }
    }

    public class TabRedirectInfoCol : List<TabRedirectInfo>
    {
    }
}
