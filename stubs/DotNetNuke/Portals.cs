// Stand-in for DotNetNuke's portal, user, role and host-settings entities and controllers:
// the current portal settings and user come from the request, where the host page puts them;
// the controllers read the host's tables through SqlHelper.
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.Web;
using DotNetNuke.Common.Utilities;
using DotNetNuke.Entities.Tabs;
using DotNetNuke.Entities.Users;
using Microsoft.ApplicationBlocks.Data;

namespace DotNetNuke.Entities.Portals
{
    public class PortalAliasInfo
    {
        public int PortalID { get; set; }
        public string HTTPAlias { get; set; }
    }

    public class PortalSettings
    {
        public int PortalId { get; set; }
        public string PortalName { get; set; }
        public Guid GUID { get; set; }
        public string HomeDirectory { get; set; }
        public TabInfo ActiveTab { get; set; }
        public PortalAliasInfo PortalAlias { get; set; }

        /// <summary>The DNN version the host reports.</summary>
        public string Version { get { return "05.06.03"; } }

        /// <summary>
        /// This stub queries the HostSettings table on every read of the property, whereas DNN
        /// serves host settings from its cache.
        /// </summary>
        public Hashtable HostSettings { get { return DotNetNuke.Entities.Controllers.HostController.GetHostSettings(); } }

        /// <summary>The settings the host page put on the current request.</summary>
        public static PortalSettings Current
        {
            get { return HttpContext.Current == null ? null : (PortalSettings)HttpContext.Current.Items["PortalSettings"]; }
        }
    }
}

namespace DotNetNuke.Entities.Controllers
{
    public class HostController
    {
        public static Hashtable GetHostSettings()
        {
            Hashtable settings = new Hashtable();
            using (IDataReader dr = SqlHelper.ExecuteReader(Config.GetConnectionString(), CommandType.Text,
                "SELECT SettingName, SettingValue FROM " + Config.GetDataBaseOwner() + Config.GetObjectQualifer() + "HostSettings"))
            {
                while (dr.Read())
                    settings[dr.GetString(0)] = dr.IsDBNull(1) ? "" : dr.GetString(1);
            }
            return settings;
        }
    }
}

namespace DotNetNuke.Entities.Users
{
    public class UserInfo
    {
        public UserInfo()
        {
            UserID = -1;
            Roles = new string[0];
        }

        public int UserID { get; set; }
        public string Username { get; set; }
        public string DisplayName { get; set; }
        public bool IsSuperUser { get; set; }
        public string[] Roles { get; set; }

        /// <summary>A superuser is in every role.</summary>
        public bool IsInRole(string role)
        {
            return IsSuperUser || Array.IndexOf(Roles, role) >= 0;
        }

        /// <summary>The user the host's sign-in put on the current request; anonymous when none.</summary>
        public static UserInfo Current
        {
            get { return (HttpContext.Current == null ? null : (UserInfo)HttpContext.Current.Items["UserInfo"]) ?? new UserInfo(); }
        }
    }
}

namespace DotNetNuke.Security.Roles
{
    public class RoleInfo
    {
        public int RoleID { get; set; }
        public string RoleName { get; set; }
    }

    public class RoleController
    {
        private static string Table(string name)
        {
            return Config.GetDataBaseOwner() + Config.GetObjectQualifer() + name;
        }

        public RoleInfo GetRoleByName(int portalId, string roleName)
        {
            return CBO.FillObject<RoleInfo>(SqlHelper.ExecuteReader(Config.GetConnectionString(), CommandType.Text,
                "SELECT * FROM " + Table("Roles") + " WHERE PortalID = @PortalID AND RoleName = @RoleName",
                new SqlParameter("@PortalID", portalId), new SqlParameter("@RoleName", roleName)), true);
        }

        /// <summary>
        /// In this stub, includePrivate is ignored and every role the user holds is returned. DNN
        /// uses it to decide whether private roles are included, and returns user-role records
        /// rather than RoleInfo.
        /// </summary>
        public ArrayList GetUserRoles(int portalId, int userId, bool includePrivate)
        {
            return CBO.FillCollection(SqlHelper.ExecuteReader(Config.GetConnectionString(), CommandType.Text,
                "SELECT r.* FROM " + Table("Roles") + " r INNER JOIN " + Table("UserRoles") + " ur ON ur.RoleID = r.RoleID WHERE r.PortalID = @PortalID AND ur.UserID = @UserID",
                new SqlParameter("@PortalID", portalId), new SqlParameter("@UserID", userId)), typeof(RoleInfo));
        }
    }
}

namespace DotNetNuke.Security
{
    using DotNetNuke.Entities.Users;

    public enum SecurityAccessLevel
    {
        Anonymous = -1,
        View = 0,
        Edit = 1,
        Admin = 2,
        Host = 3
    }

    public class PortalSecurity
    {
        /// <summary>
        /// True when the current user is in one of the ";"-separated roles; "All Users" admits
        /// everyone and "Unauthenticated Users" the anonymous user.
        /// </summary>
        public static bool IsInRoles(string roles)
        {
            UserInfo user = UserInfo.Current;
            foreach (string role in roles.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (role == "All Users" || (role == "Unauthenticated Users" && user.UserID == -1) || user.IsInRole(role))
                    return true;
            }
            return false;
        }
    }
}
