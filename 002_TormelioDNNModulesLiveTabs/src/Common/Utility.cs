using System.Web;
using System.Web.UI;

namespace Tormelio.DNN.Modules.LiveTabs.Common
{
    public class Utility
    {
        /// <summary>
        /// Shows the message to the user as a browser alert when the page loads.
        /// </summary>
        public static void AlertMsg(Control control, string message)
        {
            control.Page.ClientScript.RegisterStartupScript(typeof(Utility), "AlertMsg" + control.ClientID, "alert(" + HttpUtility.JavaScriptStringEncode(message, true) + ");", true);
        }
    }
}
