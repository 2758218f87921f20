/*
 * Reads and saves user profile actions, and looks up users by username or display name for use in
 * friendly URLs. Lookups pass both the name as given and a form with the space replacement turned
 * back into spaces. They return -1 or null when no row comes back. The two name getters report
 * through an out flag whether the name may appear in a URL, based on text status columns returned
 * by the procedure.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

using Microsoft.ApplicationBlocks.Data;
using DotNetNuke.Common.Utilities;
using DotNetNuke.Entities.Users;

using branoRo.DNN.Modules.UrlMaster.Entities;
using branoRo.DNN.Modules.UrlMaster.DBClasses;

namespace branoRo.DNN.Modules.UrlMaster.Data
{
    public partial class SqlDataProvider
    {
        public override Dictionary<int, UserProfileAction> GetUserProfileActions(int portalId)
        {
            string sql = this.GetFullyQualifiedName("GetUserProfileActions");
            using SqlDataReader rdr = SqlHelper.ExecuteReader(this._connectionString, sql, portalId);

            Dictionary<int, UserProfileAction> userActionList = new Dictionary<int, UserProfileAction>();
            // Fills the dictionary from the reader; UserProfileActionSql.Fill decides the keys.
            UserProfileActionSql.Fill(rdr, userActionList);
            
            rdr.Close();
            rdr.Dispose();
            return userActionList;
        }

        public override int Save(UserProfileAction action)
        {
            int retVal = -1;

            string spName = this.GetFullyQualifiedName(UserProfileActionSql.GetSpName(action));
            SqlParameter[] parms;

            // Deletes go through ActionSql, which always runs the procedure. Saves go through the
            // three-argument Save, which runs only for a dirty action and otherwise returns -1.
            if (action.MarkedDelete)
            {
                parms = UserProfileActionSql.GetDeleteSQLParameters(action);
                retVal = ActionSql(spName, parms);
            }
            else
            {
                parms = UserProfileActionSql.GetSaveSQLParameters(action);
                retVal = Save(action, spName, parms);
            }
            return retVal;
        }

        public override int GetUserIdForDisplayName(int portalId, string displayName, string spaceReplacement)
        {
            string sql = this.GetFullyQualifiedName("GetUserByDisplayName");
            // With "-" as the replacement, "john-smith" is sent along with "john smith". An empty
            // replacement makes string.Replace throw.
            string tempDisplayName = displayName.Replace(spaceReplacement, " ");

            using SqlDataReader rdr = SqlHelper.ExecuteReader(this._connectionString, sql, portalId, displayName, tempDisplayName);

            // Stays -1 when no user matches. Only the first row is read.
            int userId = -1;
            if (rdr.Read())
            {
                userId = (int)rdr["UserId"];
                string dBDisplayName = (string)rdr["DisplayName"];
                string matchType = (string)rdr["MatchType"];
            }
            rdr.Close();
            rdr.Dispose();

            return userId;
        }

        /// <summary>
        /// Gets the username for a user.  Also checks if this username is used as a page name
        /// </summary>
        public override string GetUsernameForUser(int userId, string spaceReplacement, out bool canBeUsedForUrl)
        {
            string sql = this.GetFullyQualifiedName("GetUsernameForUser");
            using SqlDataReader rdr = SqlHelper.ExecuteReader(this._connectionString, sql, userId, spaceReplacement);
            string username = null;

            string hasPageDuplicate = "Duplicate";
            // Starts as "Duplicate" so that a missing row or a null username leaves
            // canBeUsedForUrl false.
            canBeUsedForUrl = false;

            if (rdr.Read() && !Convert.IsDBNull(rdr["Username"]))
            {
                username = (string)rdr["Username"];
                hasPageDuplicate = (string)rdr["HasPageDuplicate"];
            }

            // Only the exact text "Unique" marks the username as free of a clash with a page name.
            if (hasPageDuplicate == "Unique")
            {
                canBeUsedForUrl = true;
            }

            rdr.Close();
            rdr.Dispose();

            return username;
        }

        public override string GetDisplayNameForUser(int userId, string spaceReplacement, out bool canBeUsedForUrl)
        {
            string sql = this.GetFullyQualifiedName("GetDisplayNameForUser");
            using SqlDataReader rdr = SqlHelper.ExecuteReader(this._connectionString, sql, userId, spaceReplacement);
            string displayName = null;

            string canUseAsUrl = "Duplicate";
            // Both defaults fail the check below, so no row, or a null display name, gives false.
            string hasPageDuplicate = "Duplicate";
            canBeUsedForUrl = false;

            if (rdr.Read() && !Convert.IsDBNull(rdr["DisplayName"]))
            {
                displayName = (string)rdr["DisplayName"];

                canUseAsUrl = (string)rdr["CanUseAsUrl"];
                hasPageDuplicate = (string)rdr["HasPageDuplicate"];
            }
            // The display name is usable only when the procedure reports it as "Original" and with
            // no page clash. Any other pair of values gives false.
            if (canUseAsUrl == "Original" && hasPageDuplicate == "Unique")
            {
                canBeUsedForUrl = true;
            }

            rdr.Close();
            rdr.Dispose();

            return displayName;
        }

        public override int GetUserIdForUserName(string username, string spaceReplacement)
        {
            string sql = this.GetFullyQualifiedName("GetUserByUsername");
            // Uses the same two name forms as the display-name lookup, but this procedure takes no
            // portal id.
            string tempUsername = username.Replace(spaceReplacement, " ");

            using SqlDataReader rdr = SqlHelper.ExecuteReader(this._connectionString, sql, username, tempUsername);

            int userId = -1;
            if (rdr.Read())
            {
                userId = (int)rdr["UserId"];
                string dbUsername = (string)rdr["Username"];
                string matchType = (string)rdr["MatchType"];
            }
            rdr.Close();
            rdr.Dispose();

            return userId;
        }
    }
}
