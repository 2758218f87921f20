using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Web;

using Microsoft.ApplicationBlocks.Data;

using DotNetNuke.Common;
using DotNetNuke.Common.Utilities;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Entities.Tabs;
using DotNetNuke.Framework.Providers;

using branoRo.DNN.Modules.UrlMaster.Entities;
using branoRo.DNN.Modules.UrlMaster.DBClasses;
using DotNetNuke.Data;

namespace branoRo.DNN.Modules.UrlMaster.Data
{
    public partial class SqlDataProvider : DataProvider
    {
        #region private members
        private const string ProviderType = "data";
        private const string ModuleQualifier = "";

        private ProviderConfiguration _providerConfiguration = ProviderConfiguration.GetProviderConfiguration(ProviderType);

        private string _connectionString;
        private string _providerPath;
        private string _objectQualifier;
        private string _databaseOwner;

        #endregion

        #region constructors and properties
        /// <summary>
        /// Reads the default data provider's configuration; the connection string from the site
        /// configuration wins over the provider's own connectionString attribute.
        /// </summary>
        public SqlDataProvider()
        {
            //Read the configuration specific information for this provider
            Provider objProvider = ((Provider)(_providerConfiguration.Providers[_providerConfiguration.DefaultProvider]));

            //Connection string
            _connectionString = DotNetNuke.Common.Utilities.Config.GetConnectionString();
            if (_connectionString.Length == 0)
            {
                _connectionString = objProvider.Attributes["connectionString"];
            }

            //Provider Path
            _providerPath = objProvider.Attributes["providerPath"];

            //Object Qualifier
            _objectQualifier = "ifty_";

            //Database Owner
            _databaseOwner = objProvider.Attributes["databaseOwner"];
            // Appends a dot so the owner can be joined straight onto a table or procedure name; an
            // empty owner is left empty so names stay unqualified.
            if (_databaseOwner != "" && !_databaseOwner.EndsWith("."))
            {
                _databaseOwner += ".";
            }
        }

        public string ConnectionString
        {
            get
            {
                return _connectionString;
            }
        }

        public string ProviderPath
        {
            get
            {
                return _providerPath;
            }
        }

        public string ObjectQualifier
        {
            get
            {
                return _objectQualifier;
            }
        }

        public string DatabaseOwner
        {
            get
            {
                return _databaseOwner;
            }
        }
        #endregion

        #region DataProvider Overrides
        #region Saving Methods
        /// <summary>
        /// Saves each redirect that is not a fixed address and returns the largest result seen, or
        /// -1 when nothing was saved or the collection is empty.
        /// </summary>
        public override int Save(TabRedirectInfoCol tabRedirects)
        {
            int retVal = -1;
            int redirectRetVal;

            foreach (TabRedirectInfo tr in tabRedirects)
            {
                if (!tr.FixedUrl)
                {
                    redirectRetVal = Save(tr);
                    if (redirectRetVal > retVal)
                    {
                        retVal = redirectRetVal;
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Saves dirty alias skins over one shared open connection, which is only opened when the
        /// collection has entries.
        /// </summary>
        public override int Save(TabAliasSkinInfoCol tabAliasSkins)
        {
            int retVal = -1;
            using SqlConnection connection = new SqlConnection(_connectionString);
            if (tabAliasSkins != null && tabAliasSkins.Count > 0)
            {
                connection.Open();
                List<string> markDeleteKeys = new List<string>();

                foreach (TabAliasSkinInfo tas in tabAliasSkins)
                {
                    // An entry that is both new and marked for deletion has no stored row, so
                    // nothing is sent to the database for it.
                    if (tas.IsNew && tas.MarkedDelete)
                    {
                        markDeleteKeys.Add(tas.Key);
                    }
                    else
                    {
                        if (tas.IsDirty)
                        {
                            Save(tas, connection);
                        }

                        if (tas.MarkedDelete)
                        {
                            markDeleteKeys.Add(tas.Key);
                        }
                    }
                }

                connection.Close();
                connection.Dispose();
            }
            // Always returns -1; results of the individual saves are not passed back.
            return retVal;
        }
        #endregion

        #region Fetching Methods
        /// <summary>
        /// Counts the portal's redirects in one query. Coalesce makes each sum 0 instead of NULL
        /// when the portal has no redirects.
        /// </summary>
        public override void GetRedirectCounts(int portalId, out int customUrlCount, out int redirectUrlCount, out int customAliasCount, out int cultureCodeCount, out int totalCount)
        {
            customUrlCount = 0;
            redirectUrlCount = 0;
            customAliasCount = 0;
            cultureCodeCount = 0;
            totalCount = 0;

            // A status of '200' is counted as a custom address, served in place, and any other status
            // as a redirect address.
            string sqlStatement = "select Coalesce(sum(case when HttpStatus <> '200' then 1 else 0 end),0) as RedirectUrlCount "
				+ ", Coalesce(sum(case when HttpStatus = '200' then 1 else 0 end),0) as CustomUrlCount "
				+ ", Coalesce(sum(case when Coalesce(PortalALiasUsage, 0) > 0 then 1 else 0 end),0) as CustomAliasCount "
				+ ", count(*) as TotalCount "
				+ ", count(distinct tr.cultureCode) as CultureCodeCount "
				+ "from " + this._databaseOwner + " ifty_TabRedirect tr "
				+ "inner join " + this._databaseOwner
				+ "{objectQualifier}Tabs t on t.TabId = tr.TabId " +
				" and t.PortalId = " + portalId.ToString();

            // Runs through the core data provider, which replaces the {objectQualifier} token in
            // the joined table name.
            using IDataReader rdr = DotNetNuke.Data.DataProvider.Instance().ExecuteSQL(sqlStatement);
            if (rdr != null && rdr.Read())
            {
                redirectUrlCount = (int)rdr["RedirectUrlCount"];
                customUrlCount = (int)rdr["CustomUrlCount"];
                customAliasCount = (int)rdr["CustomAliasCount"];
                totalCount = (int)rdr["TotalCount"];

                cultureCodeCount = (int)rdr["CultureCodeCount"];
            }
            // All counts stay 0 when the query returns no reader or no row.
            if (rdr != null)
            {
                rdr.Close();
                rdr.Dispose();
            }
        }
        #endregion
        #endregion

        #region private methods
        /// <summary>
        /// Builds owner + qualifier + name; for example owner "dbo." and name "SearchTabs" give
        /// "dbo.ifty_SearchTabs".
        /// </summary>
        private string GetFullyQualifiedName(string name)
        {
            return this.DatabaseOwner + this.ObjectQualifier + name;
        }
        #endregion

        #region Common data provider methods

        /// <summary>
        /// Call a stored procedure using the standard save parms to save a business object
        /// </summary>
        /// <param name="objectToSave">The dbobject to save</param>
        /// <param name="spName">Name of the stored procedure</param>
        /// <param name="saveParms">Array of sqlparameters for the saveproc</param>
        /// <returns>
        /// Zero means success.  Otherwise it is an error code
        /// </returns>
        /// <remarks>
        /// Only attempt to save if the object is dirty.  After the stored procedure has run
        /// the object is marked as no longer new and no longer dirty.
        /// </remarks>
        internal int Save(DBClass objectToSave, string spName, IDbDataParameter[] saveParms)
        {
            // Returns -1 without touching the database when the object is not dirty.
            int retVal = -1;
            if (objectToSave.IsDirty == true)
            {
                //add "return value" to the front of parms
                SqlParameter[] parms = new SqlParameter[saveParms.GetLength(0) + 1];
                parms[0] = new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4);
                parms[0].Direction = ParameterDirection.ReturnValue;
                saveParms.CopyTo(parms, 1);

                retVal = SqlHelper.ExecuteNonQuery(ConnectionString, CommandType.StoredProcedure, spName, parms);

                objectToSave.IsDirty = false;
                if (objectToSave.IsNew)
                {
                    objectToSave.IsNew = false;
                }

                //Return any errors that might occur on the Server
                retVal = (int)parms[0].Value;

            }
            return retVal;

        }

        /// <summary>
        /// Runs a stored procedure with the given parameters and returns its return value
        /// </summary>
        /// <param name="spName">Name of the stored procedure</param>
        /// <param name="parms">Array of sqlparameters for the stored procedure</param>
        /// <returns>
        /// Zero means success.  Otherwise it is an error code
        /// </returns>
        internal int ActionSql(string spName, IDbDataParameter[] parms)
        {
            //add "return value" to the front of parms
            SqlParameter[] myParams = new SqlParameter[parms.GetLength(0) + 1];
            myParams[0] = new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4);
            myParams[0].Direction = ParameterDirection.ReturnValue;
            parms.CopyTo(myParams, 1);

            int retVal = SqlHelper.ExecuteNonQuery(ConnectionString, CommandType.StoredProcedure, spName, myParams);
            retVal = (int)myParams[0].Value;
            return retVal;
        }

        /// <summary>
        /// Call a stored procedure using the standard save parms to save a business object
        /// </summary>
        /// <param name="objectToSave">The dbobject to save</param>
        /// <param name="spName">Name of the stored procedure</param>
        /// <param name="saveParms">Array of sqlparameters for the saveproc</param>
        /// <param name="outputParmNames">Collection of names that represents parms that come back from the sproc</param>
        /// <returns>
        /// Zero means success.  Otherwise it is an error code
        /// </returns>
        /// <remarks>
        /// If the save succeeds, the output parameter values are written back to the object
        /// and the object is marked as no longer dirty.
        /// </remarks>
        internal int Save(DBClass objectToSave, string spName, IDbDataParameter[] saveParms, Dictionary<string, string> outputParmNames)
        {
            int retVal = Save(objectToSave, spName, saveParms);
            // A result below 1 (0 or negative) counts as success here, so output values are copied
            // back onto the object.
            if (retVal < 1)
            {
                WriteBackOutputParameters(objectToSave, outputParmNames, saveParms);
                objectToSave.IsDirty = false;
            }
            return retVal;
        }

        /// <summary>
        /// Same as the other stored procedure save, but on a connection the caller opened and
        /// closes, so many rows can share one connection.
        /// </summary>
        internal int Save(DBClass objectToSave, string spName, IDbDataParameter[] saveParms, Dictionary<string, string> outputParmNames, SqlConnection connection)
        {
            int retVal = -1;
            if (objectToSave.IsDirty == true)
            {

                // A new object marked for deletion was never stored, so the procedure is skipped
                // and -1 is returned.
                if (objectToSave.MarkedDelete == false || objectToSave.IsNew == false)
                {
                    //add "return value" to the front of parms
                    SqlParameter[] parms = new SqlParameter[saveParms.GetLength(0) + 1];
                    parms[0] = new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4);
                    parms[0].Direction = ParameterDirection.ReturnValue;
                    saveParms.CopyTo(parms, 1);

                    SqlHelper.ExecuteNonQuery(connection, CommandType.StoredProcedure, spName, parms);

                    //Return any errors that might occur on the Server
                    retVal = (int)parms[0].Value;
                    // Dirty and new flags are only cleared on success, so a failed row stays dirty
                    // and will be sent again on the next save.
                    if (retVal < 1)
                    {
                        if (outputParmNames != null)
                        {
                            WriteBackOutputParameters(objectToSave, outputParmNames, parms);
                        }
                        objectToSave.IsDirty = false;
                        if (objectToSave.IsNew)
                        {
                            objectToSave.IsNew = false;
                        }

                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Copies output and input-output parameter values onto the object properties mapped by
        /// name; parameters without a mapping or with an empty property name are skipped.
        /// </summary>
        internal void WriteBackOutputParameters(DBClass saveObject, Dictionary<string, string> outputParameters, IDbDataParameter[] sqlParams)
        {
            if (outputParameters != null && sqlParams != null && outputParameters.Count > 0)
            {
                SqlParameter p;
                string propertyName;
                object paramValue;
                System.Reflection.PropertyInfo propertyInfo;

                foreach (IDbDataParameter parm in sqlParams)
                {
                    p = (SqlParameter)parm;
                    if (p != null)
                    {
                        if (p.Direction == ParameterDirection.InputOutput || p.Direction == ParameterDirection.Output)
                        {
                            propertyName = "";
                            if (outputParameters.ContainsKey(p.ParameterName))
                            {
                                propertyName = outputParameters[p.ParameterName];
                                paramValue = p.Value;
                                if (propertyName.Length > 0)
                                {
                                    propertyInfo = GetPropertyInfo(saveObject, propertyName);
                                    // A database NULL comes back as DBNull.Value, which only a
                                    // property of type object can hold.
                                    propertyInfo.SetValue(saveObject, paramValue, null);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Throws PropertyNotFoundException rather than returning null, so a bad mapping fails
        /// loudly.
        /// </summary>
        internal System.Reflection.PropertyInfo GetPropertyInfo(object item,
                                                                string propertyName)
        {
            System.Reflection.PropertyInfo propertyInfo;
            try
            {
                propertyInfo = item.GetType().GetProperty(propertyName);
                if (propertyInfo == null)
                {
                    throw new PropertyNotFoundException(item.GetType().ToString(), propertyName);
                }
            }
            catch (NullReferenceException)
            {
                throw new PropertyNotFoundException(item.GetType().ToString(), propertyName);
            }
            return propertyInfo;
        }
        #endregion
        /// <summary>  
        /// Determines whether a column name exists in a data reader or not
        /// </summary>  
        /// <returns>True if the column exists in the data reader</returns> 
        public static bool CheckColumnExists(IDataReader rdr, string colName)
        {
            if (rdr == null) return false;
            // The column name is placed inside a filter expression, so a name containing a single
            // quote breaks the filter.
            rdr.GetSchemaTable().DefaultView.RowFilter = "ColumnName = '" + colName + "'";
            return (rdr.GetSchemaTable().DefaultView.Count > 0);
        }

        // The sqldatetime datatype in SQL server only supports between 1/1/1753 and 31/12/9999. 
        internal static DateTime SafeSqlDate(DateTime dateTime)
        {
            if (dateTime < DateTime.Parse("1753-01-01"))
            {
                dateTime = DateTime.Parse("1900-01-01");
            }
            return dateTime;
        }
    }
}
