/*
 * Searches a portal's tabs by text through a stored procedure and maps every returned row to a
 * TabInfo with CBO.FillCollection, closing the reader afterwards.
 */
using System.Data.SqlClient;
using System.Collections;

using Microsoft.ApplicationBlocks.Data;

using DotNetNuke.Common.Utilities;
using DotNetNuke.Entities.Tabs;


namespace branoRo.DNN.Modules.UrlMaster.Data
{
    public partial class SqlDataProvider
    {
        public override ArrayList SearchTabs(int portalId, string searchString)
        {
            string sql = this.GetFullyQualifiedName("SearchTabs");
            using SqlDataReader rdr = SqlHelper.ExecuteReader(this._connectionString, sql, portalId, searchString);

            ArrayList tabs = CBO.FillCollection(rdr, typeof(TabInfo));
            
            rdr.Close();
            rdr.Dispose();
            return tabs;
        }


    }

}
