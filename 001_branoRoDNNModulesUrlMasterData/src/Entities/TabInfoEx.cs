/*
 * Wraps a DNN TabInfo with the module's own data for that page: a redirect list that always
 * exists, and an alias skin list that stays null until it is assigned. PagingInfo carries a
 * requested page number and size into a paged query and receives the query's row and page figures
 * back through UpdatePageResults.
 */
using DotNetNuke.Entities.Tabs;

namespace branoRo.DNN.Modules.UrlMaster.Entities
{
    /// <summary>
    /// A DNN page with its redirects and alias skins.
    /// </summary>
    public class TabInfoEx
    {
        private TabInfo _tab;
        /// <summary>
        /// Created along with the object and given no setter, so callers add to and remove from
        /// this list instead of replacing it.
        /// </summary>
        private TabRedirectInfoCol _tabRedirects = new TabRedirectInfoCol();
        /// <summary>
        /// Has no initializer, so AliasSkins is null until something assigns it; check it before
        /// enumerating.
        /// </summary>
        private TabAliasSkinInfoCol _aliasSkins;

        public TabInfoEx(TabInfo tab)
        {
            _tab = tab;
        }

        public TabInfo Tab { get { return _tab; } }
        /// <summary>
        /// Read from the wrapped tab on every call, so it follows any later change to that tab.
        /// </summary>
        public string CultureCode { get { return _tab.CultureCode; } }
        public TabRedirectInfoCol TabRedirects { get { return _tabRedirects; } }
        public TabAliasSkinInfoCol AliasSkins { get { return _aliasSkins; } set { _aliasSkins = value; } }
    }

    /// <summary>
    /// The page asked for and what the query found for it.
    /// </summary>
    public class PagingInfo
    {
        private int _pageNumber;
        private int _pageSize;
        private int _firstRow;
        private int _lastRow;
        private int _totalRows;
        private int _totalPages;

        /// <summary>
        /// Only the request is set here; the result fields stay 0 until UpdatePageResults is
        /// called.
        /// </summary>
        public PagingInfo(int pageNumber, int pageSize)
        {
            _pageNumber = pageNumber;
            _pageSize = pageSize;
        }

        public int PageNumber { get { return _pageNumber; } }
        public int PageSize { get { return _pageSize; } }
        public int FirstRow { get { return _firstRow; } }
        public int LastRow { get { return _lastRow; } }
        public int TotalRows { get { return _totalRows; } }
        public int TotalPages { get { return _totalPages; } }

        /// <summary>
        /// All four figures are taken as given. Nothing here checks them against each other or
        /// derives TotalPages from TotalRows and PageSize.
        /// </summary>
        public void UpdatePageResults(int firstRow, int lastRow, int totalRows, int totalPages)
        {
            _firstRow = firstRow;
            _lastRow = lastRow;
            _totalRows = totalRows;
            _totalPages = totalPages;
        }
    }
}
