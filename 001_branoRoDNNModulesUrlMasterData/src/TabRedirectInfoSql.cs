/*
 * Maps TabRedirectInfo entities, keyed by tab id and a sequence number, to SQL Server stored
 * procedure parameters and fills them from any IDataReader. GetSaveSQLParameters itself checks
 * MarkedDelete and returns only the two key parameters in that case, so one call gives the right
 * parameter set for whichever procedure GetSpName picks. For a new row the sequence number is an
 * in-out parameter, and GetOutputParameterNames lists it only then, which keeps the two in step.
 * Fill supplies fixed defaults for null culture and portal alias columns, then clears the state
 * flags so a loaded object maps to update.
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
    public static class TabRedirectInfoSql
    {
        /// <summary>
        /// The declared return type is IDbDataParameter[], but the array built is a SqlParameter[],
        /// which is why the delete result can be cast back to SqlParameter[] without failing.
        /// </summary>
        public static IDbDataParameter[] GetSaveSQLParameters( TabRedirectInfo saveObject )
        {
            SqlParameter[] arParams = null;
            if( !saveObject.MarkedDelete )
            {
                arParams = new SqlParameter[8];

                // Add Named Parameters For The SQL Stored Procedure
                arParams[0] = new SqlParameter( "@TabId", SqlDbType.Int );
                arParams[0].Direction = ParameterDirection.Input;
                arParams[0].Value = saveObject.TabId;

                arParams[1] = new SqlParameter( "@SeqNum", SqlDbType.Int );
                // For a new redirect the sequence number is InputOutput, so the number the add
                // procedure writes can be read back; GetOutputParameterNames adds @SeqNum under
                // the same IsNew condition.
                if( saveObject.IsNew )
                {
                    arParams[1].Direction = ParameterDirection.InputOutput;
                }
                else
                {
                    arParams[1].Direction = ParameterDirection.Input;
                }
                arParams[1].Value = saveObject.SeqNum;

                arParams[2] = new SqlParameter( "@Url", SqlDbType.NVarChar, 400 );
                arParams[2].Direction = ParameterDirection.Input;
                // A null Url is sent as an empty string.
                if( saveObject.Url == null )
                    arParams[2].Value = "";
                else
                    arParams[2].Value = saveObject.Url;

                arParams[3] = new SqlParameter( "@HttpStatus", SqlDbType.NVarChar, 100 );
                arParams[3].Direction = ParameterDirection.Input;
                arParams[3].Value = saveObject.HttpStatus;

                arParams[4] = new SqlParameter( "@RedirectTabId", SqlDbType.Int );
                arParams[4].Direction = ParameterDirection.Input;
                arParams[4].Value = saveObject.RedirectTabId;

                arParams[5] = new SqlParameter( "@CultureCode", SqlDbType.NVarChar, 50 );
                arParams[5].Direction = ParameterDirection.Input;
                arParams[5].Value = saveObject.CultureCode;

                arParams[6] = new SqlParameter( "@PortalAliasId", SqlDbType.Int );
                arParams[6].Direction = ParameterDirection.Input;
                arParams[6].Value = saveObject.PortalAliasId;

                arParams[7] = new SqlParameter( "@PortalAliasUsage", SqlDbType.Int );
                arParams[7].Direction = ParameterDirection.Input;
                arParams[7].Value = saveObject.PortalAliasUsage;
            }
            else
            {
                // A row marked for deletion gets only the @TabId and @SeqNum key parameters,
                // matching DeleteTabRedirect.
                arParams = (SqlParameter[])GetDeleteSQLParameters( saveObject );
            }
            return arParams;
        }

        public static IDbDataParameter[] GetDeleteSQLParameters( TabRedirectInfo deleteObject )
        {
            SqlParameter[] arParams = new SqlParameter[2];

            arParams[0] = new SqlParameter( "@TabId", SqlDbType.Int );
            arParams[0].Direction = ParameterDirection.Input;
            arParams[0].Value = deleteObject.TabId;

            arParams[1] = new SqlParameter( "@SeqNum", SqlDbType.Int );
            arParams[1].Direction = ParameterDirection.Input;
            arParams[1].Value = deleteObject.SeqNum;

            return arParams;
        }

        public static void Fill( IDataReader dbReader, TabRedirectInfoCol fillCol )
        {
            if( fillCol == null ) fillCol = new TabRedirectInfoCol();
            while( dbReader.Read() )
            {
                TabRedirectInfo fillObject = new TabRedirectInfo( fillCol );
                Fill( dbReader, fillObject );
                fillCol.Add( fillObject );
            }
        }

        /// <summary>
        /// Copies one row; a non-null value must match its cast type or the cast throws.
        /// </summary>
        public static void Fill( IDataReader dbReader, TabRedirectInfo fillObject )
        {
            if( !Convert.IsDBNull( dbReader["TabId"] ) )
                fillObject.TabId = (int) dbReader["TabId"];

            if( !Convert.IsDBNull( dbReader["SeqNum"] ) )
                fillObject.SeqNum = (int) dbReader["SeqNum"];

            if( !Convert.IsDBNull( dbReader["Url"] ) )
                fillObject.Url = (string) dbReader["Url"];

            if( !Convert.IsDBNull( dbReader["HttpStatus"] ) )
                fillObject.HttpStatus = (string) dbReader["HttpStatus"];

            if( !Convert.IsDBNull( dbReader["RedirectTabId"] ) )
                fillObject.RedirectTabId = (int) dbReader["RedirectTabId"];

            // A null culture becomes the literal "Default" rather than staying null.
            if( !Convert.IsDBNull( dbReader["CultureCode"] ) )
                fillObject.CultureCode = (string) dbReader["CultureCode"];
            else
            {
                fillObject.CultureCode = "Default";
            }

            // The portal alias columns are optional in the result set. If a column is absent, the
            // property keeps its prior value. If it is present but DBNull, the property is reset:
            // the alias id to -1 and the usage to PortalAliasUsageTypes.Default.
            if (SqlDataProvider.CheckColumnExists(dbReader, "PortalAliasId"))
            {
                if (!Convert.IsDBNull(dbReader["PortalAliasId"]))
                    fillObject.PortalAliasId = (int)dbReader["PortalAliasId"];
                else
                    fillObject.PortalAliasId = -1;
            }
            if (SqlDataProvider.CheckColumnExists(dbReader, "PortalAliasUsage"))
            {
                if (!Convert.IsDBNull(dbReader["PortalAliasUsage"]))
                    fillObject.PortalAliasUsage = (PortalAliasUsageTypes)dbReader["PortalAliasUsage"];
                else
                    fillObject.PortalAliasUsage = PortalAliasUsageTypes.Default;
            }

            fillObject.IsDirty = false;
            fillObject.IsNew = false;
        }

        public static Dictionary<string, string> GetOutputParameterNames( TabRedirectInfo saveObject )
        {
            Dictionary<string, string> oParameterNames = new Dictionary<string, string>();
            if( saveObject.IsNew ) oParameterNames.Add( "@SeqNum", "SeqNum" );
            return oParameterNames;
        }

        /// <summary>
        /// Delete is checked before IsNew, so a new object marked for deletion yields
        /// DeleteTabRedirect.
        /// </summary>
        public static string GetSpName( TabRedirectInfo saveObject )
        {
            if( saveObject.MarkedDelete )
            {
                return "DeleteTabRedirect";
            }

            if( saveObject.IsNew )
            {
                return "AddTabRedirect";
            }
            else
            {
                return "UpdateTabRedirect";
            }
        }
    }
}
