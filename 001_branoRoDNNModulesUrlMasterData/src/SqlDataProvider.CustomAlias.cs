/*
 * Part of the SQL data provider that handles custom aliases, tab redirects and tab alias skins.
 * Each method resolves a stored procedure name through GetFullyQualifiedName. It then either reads
 * rows into a list or passes parameters built by the entity helper classes to the shared Save
 * overloads in the main provider file. Those overloads run the procedure and reset the entity's
 * dirty and new flags.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;

using Microsoft.ApplicationBlocks.Data;
using DotNetNuke.Common.Utilities;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Entities.Tabs;
using DotNetNuke.Framework.Providers;
using DotNetNuke.Data;

using branoRo.DNN.Modules.UrlMaster.Entities;

namespace branoRo.DNN.Modules.UrlMaster.Data
{
    public partial class SqlDataProvider
    {
        #region Custom Url Methods
        public override List<string> GetCustomAliasesForTabs()
        {
            List<string> aliases = new List<string>();

            // Each alias is lowercased so that callers can compare aliases without regard to case.
            // The list is not de-duplicated.
            string sql = this.GetFullyQualifiedName("GetCustomAliasesForTabs");
            using SqlDataReader rdr = SqlHelper.ExecuteReader(this._connectionString, CommandType.StoredProcedure, sql);
            while (rdr.Read())
            {
                string alias = (string)rdr["httpAlias"];
                aliases.Add(alias.ToLower());
            }
            rdr.Close();
            rdr.Dispose();

            return aliases;
        }

        // Tab Redirect Methods
        private int Save(TabRedirectInfo tabRedirect)
        {
            int retVal = -1;
            // The redirect itself supplies the procedure name. The output parameter names let the
            // four-argument Save copy values returned by the procedure back onto the redirect when
            // the result is below 1.
            string spName = this.GetFullyQualifiedName(TabRedirectInfoSql.GetSpName(tabRedirect));

            // Do the guts of the save
            var parms = TabRedirectInfoSql.GetSaveSQLParameters(tabRedirect);
            Dictionary<string, string> outputParms = TabRedirectInfoSql.GetOutputParameterNames(tabRedirect);

            retVal = Save(tabRedirect, spName, parms, outputParms);

            return retVal;
        }

        #endregion

        #region Tab Alias Skin Methods
        private int Save(TabAliasSkinInfo tas, SqlConnection connection)
        {
            int retVal = -1;

            if (tas != null)
            {
                string spName = this.GetFullyQualifiedName(TabAliasSkinInfoSql.GetSpName(tas));
                SqlParameter[] parms = null;
                // An entry marked for deletion gets delete parameters but uses the same
                // procedure-name path. A null entry returns -1 without touching the database.
                if (tas.MarkedDelete)
                {
                    parms = TabAliasSkinInfoSql.GetDeleteSQLParameters(tas);
                }
                else
                {
                    parms = TabAliasSkinInfoSql.GetSaveSQLParameters(tas);
                }
                // Runs on the caller's already open connection and passes no output names, so
                // nothing is written back. A clean entry, or a new entry marked for deletion, is
                // skipped and yields -1.
                retVal = Save(tas, spName, parms, null, connection);
            }

            return retVal;

        }
        #endregion

    }
}
