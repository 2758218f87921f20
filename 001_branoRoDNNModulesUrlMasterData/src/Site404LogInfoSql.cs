/*
 * Maps Site404LogInfo entities to and from SQL Server stored procedure calls. It builds the
 * parameter arrays for save and delete, picks the procedure name from the object's state flags,
 * and copies reader rows back into entities. GetSpName and GetSaveSQLParameters both read IsNew,
 * so they must see the same state for the procedure name and the parameter directions to agree.
 * After a row is copied in, Fill clears IsDirty and IsNew, so a later save of that object picks
 * the update procedure. For a new object the sequence number is sent as an in-out parameter, and
 * GetOutputParameterNames pairs that parameter with its property name.
 */
using System;
using System.Collections.Generic;
using Microsoft.ApplicationBlocks.Data;
using DotNetNuke.Framework;
using System.Data.SqlClient;
using System.Data;

using branoRo.DNN.Modules.UrlMaster.Entities;
using branoRo.DNN.Modules.UrlMaster.DBClasses;

namespace branoRo.DNN.Modules.UrlMaster.Data
{
    public class Site404LogInfoSql
    {
        /// <summary>
        /// Builds twelve parameters in a fixed order, one per saved property, with each value
        /// copied straight from the matching property of the object.
        /// </summary>
        public static SqlParameter[] GetSaveSQLParameters(Site404LogInfo saveObject)
        {
            SqlParameter[] arParams = new SqlParameter[12];

            // Add Named Parameters For The SQL Stored Procedure
            arParams[0] = new SqlParameter("@Site404Id", SqlDbType.UniqueIdentifier);
            arParams[0].Direction = ParameterDirection.Input;
            arParams[0].Value = saveObject.Site404Id;

            arParams[1] = new SqlParameter("@RequestDateTime", SqlDbType.DateTime);
            arParams[1].Direction = ParameterDirection.Input;
            arParams[1].Value = saveObject.RequestDateTime;

            // Only a new object gets an InputOutput sequence number, so a value written by the add
            // procedure can be read back from this parameter; an existing row sends its stored
            // number as plain input.
            arParams[2] = new SqlParameter("@SequenceNum", SqlDbType.Int);            
            if (saveObject.IsNew)            
            {
                arParams[2].Direction = ParameterDirection.InputOutput;
            }
            else
            {
                arParams[2].Direction = ParameterDirection.Input;
            }
            arParams[2].Value = saveObject.SequenceNum;

            arParams[3] = new SqlParameter("@PortalId", SqlDbType.Int);
            arParams[3].Direction = ParameterDirection.Input;
            
            arParams[3].Value = saveObject.PortalId;

            arParams[4] = new SqlParameter("@PortalAliasId", SqlDbType.Int);
            arParams[4].Direction = ParameterDirection.Input;            
            arParams[4].Value = saveObject.PortalAliasId;

            arParams[5] = new SqlParameter("@Referer", SqlDbType.NVarChar, 510);
            arParams[5].Direction = ParameterDirection.Input;            
            arParams[5].Value = saveObject.Referer;

            arParams[6] = new SqlParameter("@Url", SqlDbType.NVarChar, 510);
            arParams[6].Direction = ParameterDirection.Input;            
            arParams[6].Value = saveObject.Url;

            arParams[7] = new SqlParameter("@OriginalUrl", SqlDbType.NVarChar, 510);
            arParams[7].Direction = ParameterDirection.Input;            
            arParams[7].Value = saveObject.OriginalUrl;

            arParams[8] = new SqlParameter("@UserAgent", SqlDbType.NVarChar, 1024);
            arParams[8].Direction = ParameterDirection.Input;            
            arParams[8].Value = saveObject.UserAgent;

            arParams[9] = new SqlParameter("@HostAddress", SqlDbType.NVarChar, 510);
            arParams[9].Direction = ParameterDirection.Input;            
            arParams[9].Value = saveObject.HostAddress;

            arParams[10] = new SqlParameter("@HostName", SqlDbType.NVarChar, 510);
            arParams[10].Direction = ParameterDirection.Input;            
            arParams[10].Value = saveObject.HostName;

            arParams[11] = new SqlParameter("@TabId", SqlDbType.Int);
            arParams[11].Direction = ParameterDirection.Input;            
            arParams[11].Value = saveObject.TabId;

            return arParams;
        }


        /// <summary>
        /// Deletion needs only the Guid key, and GetSpName returns DeleteSite404Log whenever
        /// MarkedDelete is set.
        /// </summary>
        public static SqlParameter[] GetDeleteSQLParameters(Site404LogInfo deleteObject)
        {
            SqlParameter[] arParams = new SqlParameter[1];

            arParams[0] = new SqlParameter("@Site404Id", SqlDbType.UniqueIdentifier);
            arParams[0].Direction = ParameterDirection.Input;
            arParams[0].Value = deleteObject.Site404Id;

            return arParams;
        }

        /// <summary>
        /// Reads every remaining row of the reader, creating one entity per row with fillCol passed
        /// to its constructor and appending it in reader order; when no rows remain, nothing is
        /// added.
        /// </summary>
        public static void Fill(SqlDataReader dbReader, Site404LogInfoCol fillCol)
        {
            if (fillCol == null) fillCol = new Site404LogInfoCol();
            while (dbReader.Read())
            {
                Site404LogInfo fillObject = new Site404LogInfo(fillCol);
                Fill(dbReader, fillObject);
                fillCol.Add(fillObject);
            }
        }

        /// <summary>
        /// Copies one row into the object. A DBNull column leaves the matching property at whatever
        /// value the object already held, and a non-null value must already be of the cast type or
        /// the cast throws InvalidCastException.
        /// </summary>
        public static void Fill(SqlDataReader dbReader, Site404LogInfo fillObject)
        {
            if (!Convert.IsDBNull(dbReader["Site404Id"]))
                fillObject.Site404Id = (Guid)dbReader["Site404Id"];

            if (!Convert.IsDBNull(dbReader["RequestDateTime"]))
                fillObject.RequestDateTime = (DateTime)dbReader["RequestDateTime"];

            if (!Convert.IsDBNull(dbReader["SequenceNum"]))
                fillObject.SequenceNum = (int)dbReader["SequenceNum"];

            if (!Convert.IsDBNull(dbReader["PortalId"]))
                fillObject.PortalId = (int)dbReader["PortalId"];

            if (!Convert.IsDBNull(dbReader["PortalAliasId"]))
                fillObject.PortalAliasId = (int)dbReader["PortalAliasId"];

            if (!Convert.IsDBNull(dbReader["Referer"]))
                fillObject.Referer = (string)dbReader["Referer"];

            if (!Convert.IsDBNull(dbReader["Url"]))
                fillObject.Url = (string)dbReader["Url"];

            if (!Convert.IsDBNull(dbReader["OriginalUrl"]))
                fillObject.OriginalUrl = (string)dbReader["OriginalUrl"];

            if (!Convert.IsDBNull(dbReader["UserAgent"]))
                fillObject.UserAgent = (string)dbReader["UserAgent"];

            if (!Convert.IsDBNull(dbReader["HostAddress"]))
                fillObject.HostAddress = (string)dbReader["HostAddress"];

            if (!Convert.IsDBNull(dbReader["HostName"]))
                fillObject.HostName = (string)dbReader["HostName"];

            if (!Convert.IsDBNull(dbReader["TabId"]))
                fillObject.TabId = (int)dbReader["TabId"];
                
            // TabName and HttpAlias are read only when SqlDataProvider.CheckColumnExists is true
            // for them, because the reader's name indexer throws IndexOutOfRangeException for a
            // column the result set lacks.
            if( SqlDataProvider.CheckColumnExists( dbReader, "TabName" ) && !Convert.IsDBNull( dbReader["TabName"] ) )
                fillObject.TabName = (string)dbReader["TabName"];

            if( SqlDataProvider.CheckColumnExists( dbReader, "HttpAlias" ) && !Convert.IsDBNull( dbReader["HttpAlias"] ) )
                fillObject.HttpAlias = (string)dbReader["HttpAlias"];

			// Resetting both flags marks the object as a stored, unchanged row; with IsNew false,
			// GetSpName then yields UpdateSite404Log rather than AddSite404Log.
			fillObject.IsDirty = false;
			fillObject.IsNew = false;
        }
        
        public static Dictionary<string, string> GetOutputParameterNames(Site404LogInfo saveObject)
        {
            Dictionary<string, string> oParameterNames = new Dictionary<string, string>();
            oParameterNames.Add("@SequenceNum", "SequenceNum");
            return oParameterNames;
        }

        /// <summary>
        /// MarkedDelete is tested first, so an object that is both new and marked for deletion
        /// still maps to DeleteSite404Log; otherwise IsNew true gives AddSite404Log and IsNew false
        /// gives UpdateSite404Log.
        /// </summary>
        public static string GetSpName(Site404LogInfo saveObject)
        {
            if (saveObject.MarkedDelete)
            {
                return "DeleteSite404Log";
            }
            
            if (saveObject.IsNew)
            {
                return "AddSite404Log";
            }
            else
            {
                return "UpdateSite404Log";
            }
          }

    }
}
