/*
 * Writes 404 log entries and reads them back for a portal one page at a time. Save404Log appends
 * the log size limit to the entity's save parameters and relies on the shared Save overload to
 * write back output values. GetSite404LogsForPortal widens the date range to whole days and reads
 * the entry rows. It then reads a second result set to update the caller's PagingInfo.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;

using Microsoft.ApplicationBlocks.Data;

using branoRo.DNN.Modules.UrlMaster.Entities;

namespace branoRo.DNN.Modules.UrlMaster.Data
{
    public partial class SqlDataProvider
    {
        #region 404 Log Entries
        public override void Save404Log(Site404LogInfo logEntry, int max404LogSize)
        {
            string spName = GetFullyQualifiedName(Site404LogInfoSql.GetSpName(logEntry));
            SqlParameter[] parms = Site404LogInfoSql.GetSaveSQLParameters(logEntry);

            List<SqlParameter> parmsList = new List<SqlParameter>(parms);
            // The size limit is sent as an extra procedure parameter alongside the entity's own
            // parameters.
            parmsList.Add(new SqlParameter("@max404LogSize", max404LogSize));
            parms = parmsList.ToArray();

            Save(logEntry, spName, parms, Site404LogInfoSql.GetOutputParameterNames(logEntry));
        }

        public override Site404LogInfoCol GetSite404LogsForPortal(int portalId, DateTime startDateTime, DateTime endDateTime, ref PagingInfo paging)
        {
            string spName = GetFullyQualifiedName("GetSite404LogForPortal");
            
            // Converts the date to its long date string and parses it back to drop the time, so
            // 14:30 on a given day becomes 00:00:00 on that day.
            startDateTime = DateTime.Parse(startDateTime.ToLongDateString() + " 00:00:00");
            // An end date within two days of DateTime.MaxValue, such as MaxValue passed as an open
            // end, is kept as is. Any other end date is pushed to the last millisecond of its day.
            if ((DateTime.MaxValue - endDateTime).TotalDays > 2)
            {
                endDateTime = DateTime.Parse(endDateTime.ToLongDateString() + " 23:59:59.999");
            }

            SqlParameter[] parms = new SqlParameter[5];
            parms[0] = new SqlParameter("@portalId", portalId);
            parms[1] = new SqlParameter("@startDateTime", SqlDbType.DateTime);
            parms[1].Value = startDateTime;
            parms[2] = new SqlParameter("@endDateTime", SqlDbType.DateTime);
            parms[2].Value = endDateTime;
            parms[3] = new SqlParameter("@pageNum", paging.PageNumber);
            parms[4] = new SqlParameter("@pageSize", paging.PageSize);

            using SqlDataReader rdr = SqlHelper.ExecuteReader(_connectionString, CommandType.StoredProcedure, spName, parms);
            Site404LogInfoCol site404Logs = new Site404LogInfoCol();
            int rowNumber = 0;
            while (rdr.Read())
            {
                Site404LogInfo site404LogInfo = new Site404LogInfo(site404Logs);
                Site404LogInfoSql.Fill(rdr, site404LogInfo);
                site404Logs.Add(site404LogInfo);
                // Keeps the RowNumber of the last row read, which becomes the last row of the
                // page. It stays 0 when the page is empty.
                rowNumber = (int)rdr["RowNumber"];
            }

            // The second result set holds MinRowNum, TotalRows and TotalPages. If that set is
            // missing or empty, paging is left unchanged.
            if (rdr.NextResult())
            {
                if (rdr.Read())
                {
                    paging.UpdatePageResults((int)rdr["MinRowNum"], rowNumber, (int)rdr["TotalRows"], (int)rdr["TotalPages"]);
                }
            }

            rdr.Close();
            rdr.Dispose();
            return site404Logs;
        }
        #endregion
    }
}
