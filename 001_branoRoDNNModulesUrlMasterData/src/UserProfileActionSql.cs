/*
 * Maps UserProfileAction entities, one per portal, to SQL Server stored procedure parameters and
 * reads them back from a SqlDataReader. All save parameters are input only and
 * GetOutputParameterNames returns an empty map, so saving writes nothing back into the object. The
 * collection overload of Fill keys the results by portal id. The single-row overload clears
 * IsDirty and IsNew, so GetSpName later maps a loaded object to the update procedure rather than
 * the add procedure. The class is internal, so only its own assembly can call it.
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
    internal static class UserProfileActionSql
    {
        /// <summary>
        /// Builds seven input parameters in a fixed order; the two Bit parameters take the boolean
        /// flags directly.
        /// </summary>
        public static SqlParameter[] GetSaveSQLParameters( UserProfileAction saveObject )
        {
            SqlParameter[] arParams = new SqlParameter[7];

            // Add Named Parameters For The SQL Stored Procedure
            arParams[0] = new SqlParameter( "@PortalID", SqlDbType.Int );
            arParams[0].Direction = ParameterDirection.Input;
            arParams[0].Value = saveObject.PortalId;

            arParams[1] = new SqlParameter( "@DestinationTabID", SqlDbType.Int );
            arParams[1].Direction = ParameterDirection.Input;
            arParams[1].Value = saveObject.DestinationTabId;

            arParams[2] = new SqlParameter( "@ParameterName", SqlDbType.NVarChar, 100 );
            arParams[2].Direction = ParameterDirection.Input;
            arParams[2].Value = saveObject.ParameterName;

            arParams[3] = new SqlParameter( "@DoRedirect", SqlDbType.Bit );
            arParams[3].Direction = ParameterDirection.Input;
            arParams[3].Value = saveObject.DoRedirect;

            arParams[4] = new SqlParameter( "@AllowOtherParameters", SqlDbType.Bit );
            arParams[4].Direction = ParameterDirection.Input;
            arParams[4].Value = saveObject.AllowOtherParameters;

            arParams[5] = new SqlParameter( "@OtherParameters", SqlDbType.NVarChar, 100 );
            arParams[5].Direction = ParameterDirection.Input;
            arParams[5].Value = saveObject.OtherParameters;

            arParams[6] = new SqlParameter( "@ProfileType", SqlDbType.NVarChar, 20 );
            arParams[6].Direction = ParameterDirection.Input;
            arParams[6].Value = saveObject.ProfileType;

            return arParams;
        }


        /// <summary>
        /// The portal id is the only key value sent for deletion.
        /// </summary>
        public static SqlParameter[] GetDeleteSQLParameters( UserProfileAction deleteObject )
        {
            SqlParameter[] arParams = new SqlParameter[2];

            arParams[0] = new SqlParameter( "@PortalID", SqlDbType.Int );
            arParams[0].Direction = ParameterDirection.Input;
            arParams[0].Value = deleteObject.PortalId;

            return arParams;
        }

        /// <summary>
        /// Each row becomes a new action created with a null argument and stored under its
        /// PortalId. Dictionary.Add throws ArgumentException if two rows carry the same portal id,
        /// so loading succeeds only when each portal appears at most once.
        /// </summary>
        public static void Fill( SqlDataReader dbReader, Dictionary<int, UserProfileAction> actions )
        {
            if( actions == null )
            {
                actions = new Dictionary<int, UserProfileAction>();
            }
            while( dbReader.Read() )
            {
                UserProfileAction fillObject = new UserProfileAction( null );
                Fill( dbReader, fillObject );
                actions.Add( fillObject.PortalId, fillObject );
            }
        }

        /// <summary>
        /// DBNull columns leave properties unchanged; DoRedirect and AllowOtherParameters are
        /// unboxed as bool, matching the Bit type used on save.
        /// </summary>
        public static void Fill( SqlDataReader dbReader, UserProfileAction fillObject )
        {
            if( !Convert.IsDBNull( dbReader["PortalID"] ) )
                fillObject.PortalId = (int) dbReader["PortalID"];

            if( !Convert.IsDBNull( dbReader["DestinationTabID"] ) )
                fillObject.DestinationTabId = (int) dbReader["DestinationTabID"];

            if( !Convert.IsDBNull( dbReader["ParameterName"] ) )
                fillObject.ParameterName = (string) dbReader["ParameterName"];

            if( !Convert.IsDBNull( dbReader["DoRedirect"] ) )
                fillObject.DoRedirect = (bool) dbReader["DoRedirect"];

            if( !Convert.IsDBNull( dbReader["AllowOtherParameters"] ) )
                fillObject.AllowOtherParameters = (bool) dbReader["AllowOtherParameters"];

            if( !Convert.IsDBNull( dbReader["OtherParameters"] ) )
                fillObject.OtherParameters = (string) dbReader["OtherParameters"];

            if( !Convert.IsDBNull( dbReader["ProfileType"] ) )
                fillObject.ProfileType = (string) dbReader["ProfileType"];

            // Marks the object as stored and unchanged, which steers GetSpName to
            // UpdateUserProfileAction.
            fillObject.IsDirty = false;
            fillObject.IsNew = false;
        }

        public static Dictionary<string, string> GetOutputParameterNames( UserProfileAction saveObject )
        {
            Dictionary<string, string> oParameterNames = new Dictionary<string, string>();

            return oParameterNames;
        }

        /// <summary>
        /// MarkedDelete takes precedence over IsNew, so a new action marked for deletion returns
        /// DeleteUserProfileAction.
        /// </summary>
        public static string GetSpName( UserProfileAction saveObject )
        {
            if( saveObject.MarkedDelete )
            {
                return "DeleteUserProfileAction";
            }

            if( saveObject.IsNew )
            {
                return "AddUserProfileAction";
            }
            else
            {
                return "UpdateUserProfileAction";
            }
        }
    }
}
