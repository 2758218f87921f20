/*
 * Maps TabAliasSkinInfo entities to SQL Server stored procedure parameters and reads them back
 * from reader rows, with each row keyed by the pair of tab id and portal alias id. The save
 * builder sends all seven stored properties as input only and passes both dates through
 * SqlDataProvider.SafeSqlDate, while the delete builder sends just the two-part key. GetSpName
 * chooses delete, add or update from the object's flags. Fill clears IsNew and IsDirty after
 * loading, so a reloaded object maps to update. No output parameters are declared for this entity.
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
    public class TabAliasSkinInfoSql
    {
        /// <summary>
        /// Every parameter is Input, so nothing flows back from the procedure into the object after
        /// a save; the two dates go through SqlDataProvider.SafeSqlDate instead of being sent
        /// directly.
        /// </summary>
        public static SqlParameter[] GetSaveSQLParameters(TabAliasSkinInfo saveObject)
        {
            SqlParameter[] arParams = new SqlParameter[7];

            // Add Named Parameters For The SQL Stored Procedure
            arParams[0] = new SqlParameter("@TabId", SqlDbType.Int);
            arParams[0].Direction = ParameterDirection.Input;
            arParams[0].Value = saveObject.TabId;

            arParams[1] = new SqlParameter("@PortalAliasId", SqlDbType.Int);
            arParams[1].Direction = ParameterDirection.Input;
            arParams[1].Value = saveObject.PortalAliasId;

            arParams[2] = new SqlParameter("@SkinSrc", SqlDbType.NVarChar, 400);
            arParams[2].Direction = ParameterDirection.Input;
            arParams[2].Value = saveObject.SkinSrc;

            arParams[3] = new SqlParameter("@CreatedByUserId", SqlDbType.Int);
            arParams[3].Direction = ParameterDirection.Input;
            arParams[3].Value = saveObject.CreatedByUserId;

            arParams[4] = new SqlParameter("@CreatedOnDate", SqlDbType.DateTime);
            arParams[4].Direction = ParameterDirection.Input;
            arParams[4].Value = SqlDataProvider.SafeSqlDate( saveObject.CreatedOnDate );

            arParams[5] = new SqlParameter("@LastModifiedByUserId", SqlDbType.Int);
            arParams[5].Direction = ParameterDirection.Input;
            arParams[5].Value = saveObject.LastModifiedByUserId;

            arParams[6] = new SqlParameter("@LastModifiedOnDate", SqlDbType.DateTime);
            arParams[6].Direction = ParameterDirection.Input;
            arParams[6].Value = SqlDataProvider.SafeSqlDate( saveObject.LastModifiedOnDate );
            return arParams;
        }


        /// <summary>
        /// TabId and PortalAliasId together identify the row, so both are sent for deletion.
        /// </summary>
        public static SqlParameter[] GetDeleteSQLParameters(TabAliasSkinInfo deleteObject)
        {
            SqlParameter[] arParams = new SqlParameter[2];
                    arParams[0] = new SqlParameter("@TabId", SqlDbType.Int);
            arParams[0].Direction = ParameterDirection.Input;
            arParams[0].Value = deleteObject.TabId;

            arParams[1] = new SqlParameter("@PortalAliasId", SqlDbType.Int);
            arParams[1].Direction = ParameterDirection.Input;
            arParams[1].Value = deleteObject.PortalAliasId;

            return arParams;
        }

        /// <summary>
        /// Adds one entity per row read, each created with the target collection, in reader order.
        /// </summary>
        public static void Fill(SqlDataReader dbReader, TabAliasSkinInfoCol fillCol)
        {
            if (fillCol == null) fillCol = new TabAliasSkinInfoCol();
            while (dbReader.Read())
            {
                TabAliasSkinInfo fillObject = new TabAliasSkinInfo(fillCol);
                Fill(dbReader, fillObject);
                fillCol.Add(fillObject);
            }
        }

        /// <summary>
        /// TabId, PortalAliasId and SkinSrc are read directly and must be in the result set. The
        /// audit columns and HttpAlias are read only when SqlDataProvider.CheckColumnExists is
        /// true, since asking the reader for a missing column name throws IndexOutOfRangeException.
        /// DBNull values leave the property as it was.
        /// </summary>
        public static void Fill(SqlDataReader rdr, TabAliasSkinInfo fillObject)
        {
            if (!Convert.IsDBNull(rdr["TabId"]))
                fillObject.TabId = (int)rdr["TabId"];

            if (!Convert.IsDBNull(rdr["PortalAliasId"]))
                fillObject.PortalAliasId = (int)rdr["PortalAliasId"];

            if (!Convert.IsDBNull(rdr["SkinSrc"]))
                fillObject.SkinSrc = (string)rdr["SkinSrc"];

            if( SqlDataProvider.CheckColumnExists( rdr, "CreatedByUserId" ) && !Convert.IsDBNull( rdr["CreatedByUserId"] ) )
                fillObject.CreatedByUserId = (int) rdr["CreatedByUserId"];

            if( SqlDataProvider.CheckColumnExists( rdr, "CreatedOnDate" ) && !Convert.IsDBNull( rdr["CreatedOnDate"] ) )
                fillObject.CreatedOnDate = (DateTime) rdr["CreatedOnDate"];

            if( SqlDataProvider.CheckColumnExists( rdr, "LastModifiedByUserId" ) && !Convert.IsDBNull( rdr["LastModifiedByUserId"] ) )
                fillObject.LastModifiedByUserId = (int) rdr["LastModifiedByUserId"];

            if( SqlDataProvider.CheckColumnExists( rdr, "LastModifiedOnDate" ) && !Convert.IsDBNull( rdr["LastModifiedOnDate"] ) )
                fillObject.LastModifiedOnDate = (DateTime) rdr["LastModifiedOnDate"];

            if( SqlDataProvider.CheckColumnExists( rdr, "HttpAlias" ) && !Convert.IsDBNull( rdr["HttpAlias"] ) )
                fillObject.HttpAlias = (string) rdr["HttpAlias"];

			// Marks the loaded object as stored and unchanged, so GetSpName returns
			// UpdateTabAliasSkin for it.
			fillObject.IsDirty = false;
			fillObject.IsNew = false;
        }

        /// <summary>
        /// Returns an empty map, since none of the save parameters is an output or in-out
        /// parameter.
        /// </summary>
        public static Dictionary<string, string> GetOutputParameterNames(TabAliasSkinInfo saveObject)
        {
            Dictionary<string, string> oParameterNames = new Dictionary<string, string>();

            return oParameterNames;
        }

        /// <summary>
        /// MarkedDelete outranks IsNew, so a new object marked for deletion gives
        /// DeleteTabAliasSkin.
        /// </summary>
        public static string GetSpName(TabAliasSkinInfo saveObject)
        {
            if (saveObject.MarkedDelete)
            {
                return "DeleteTabAliasSkin";
            }
            
            if (saveObject.IsNew)
            {
                return "AddTabAliasSkin";
            }
            else
            {
                return "UpdateTabAliasSkin";
            }
          }

    }
}
