/*
 * Renders and drives the license screen of a DNN module: each request builds a LicenseManager from
 * the host GUID, portal GUID, portal alias, app id and license file path, reads its status, wires
 * the button handlers and sets images and confirm prompts. A MultiView switches between a menu, a
 * request-key form and an apply-key form. The click handlers move between these by ActiveViewIndex
 * and write their results into lStatus and lTitle. Requesting or applying a key goes through the
 * LicenseManager. On success the form is hidden and a Continue button either steps on to applying
 * the key or reloads the tab.
 */
using System;
namespace Tormelio.DNN.Modules.LiveTabs.Licensing
{
    public class LicenseUI : DotNetNuke.Entities.Modules.PortalModuleBase
    {
        protected System.Web.UI.WebControls.Label lTitle;
        protected System.Web.UI.WebControls.Label lStatus;
        protected System.Web.UI.WebControls.ImageButton bContinue;
        protected System.Web.UI.WebControls.MultiView mView;
        protected System.Web.UI.WebControls.View viewMenu;
        protected System.Web.UI.WebControls.ImageButton bPurchaseKey;
        protected System.Web.UI.WebControls.ImageButton bRequestKey;
        protected System.Web.UI.WebControls.ImageButton bApplyKey;
        protected System.Web.UI.WebControls.Label lEdition;
        protected System.Web.UI.WebControls.View viewRequestKey;
        protected System.Web.UI.WebControls.Label Label1;
        protected System.Web.UI.WebControls.TextBox tbEmail;
        protected System.Web.UI.WebControls.ImageButton bRequestKeySubmit;
        protected System.Web.UI.WebControls.ImageButton bRequestKeyCancel;
        protected System.Web.UI.WebControls.View viewApplyKey;
        protected System.Web.UI.WebControls.Label Label2;
        protected System.Web.UI.WebControls.TextBox tbActivationKey;
        protected System.Web.UI.WebControls.ImageButton bApplyKeySubmit;
        protected System.Web.UI.WebControls.ImageButton bApplyKeyCancel;

        /// <summary>
        /// Used only to build the button image paths; LicenseFilePath holds its own literal folder,
        /// so changing one does not change the other.
        /// </summary>
        private string DesktopModuleFolderName = "LiveTabs";

        //module specific settings
        public static string LicenseFilePath = "desktopmodules/LiveTabs/License.lic";
        /// <summary>
        /// These public static settings are shared by every instance and request in the
        /// application, and Initialize reads them on each load, so a change at runtime affects all
        /// later page loads.
        /// </summary>
        public static string AppID = "00000000-0000-0000-0000-000000000000";
        public static string ModuleName = "Live Tabs";
        public static string ModuleRuntimeVersion = "3.0.0";
        public static string PurchaseURL = "http://store.example/store.aspx";
        public static string ActivationHelpURL = "http://store.example/contact+us.aspx";
        /// <summary>
        /// Both day counts go unchanged to the LicenseManager constructor; this class only reads
        /// back TrialDaysRemaining.
        /// </summary>
        public static int TrialDays = 14;
        public static int ValidateDays = 7;
        
        //set this to determine which edition this module is, domain specific / localhost / development version,...etc
        public static Tormelio.DNN.Modules.Licensing.LicenseManager.LicenseType Edition = Tormelio.DNN.Modules.Licensing.LicenseManager.LicenseType.DevBuild;
        //end module specific settings

        private Tormelio.DNN.Modules.Licensing.LicenseManager lm;
        /// <summary>
        /// Set by Initialize on every request and then read by Page_Load; it is not kept between
        /// postbacks.
        /// </summary>
        private Tormelio.DNN.Modules.Licensing.LicenseManager.LicenseStatus Status;
        
        protected void Page_Load(object sender, System.EventArgs e)
        {
            // Initialize must run before the status check because it creates lm and sets Status.
            // It also wires the click handlers, which ASP.NET raises after Page_Load on a
            // postback, so running it on every request is what lets those handlers fire.
            Initialize();//initialize and configure settings

            if (Status == Tormelio.DNN.Modules.Licensing.LicenseManager.LicenseStatus.TrialExpired)
            {
                lStatus.Text = "<span class=\"SubHead\">Status: Trial Expired - Please activate license to resume functionality.</span>";
            }
            else if (Status == Tormelio.DNN.Modules.Licensing.LicenseManager.LicenseStatus.Trial)
            {
                lStatus.Text = "<span class=\"SubHead\">Status: Trial - " + lm.TrialDaysRemaining.ToString() + " Days Remaining</span>";
            }
            // The click handlers run later in the same request and overwrite this title when they
            // show a form.
            lTitle.Text = "Licensing";
        }

        private void Initialize()
        {
            string LicenseFile = "";

            // ResolveUrl turns the relative path into an application URL, and MapPath turns that
            // into the physical path handed to the LicenseManager.
            LicenseFile = Request.MapPath(Page.ResolveUrl(LicenseFilePath));
            lm = new Tormelio.DNN.Modules.Licensing.LicenseManager(Edition, PortalSettings.HostSettings["GUID"].ToString(), PortalSettings.GUID.ToString(), PortalAlias.HTTPAlias, AppID, LicenseFile, TrialDays, ValidateDays);
            Status = lm.GetStatus();
            
            bPurchaseKey.Click += new System.Web.UI.ImageClickEventHandler(this.bPurchaseKey_Click);
            bRequestKey.Click += new System.Web.UI.ImageClickEventHandler(this.bRequestKey_Click);
            bApplyKey.Click += new System.Web.UI.ImageClickEventHandler(this.bApplyKey_Click);
            
            bRequestKeySubmit.Click += new System.Web.UI.ImageClickEventHandler(this.bRequestSubmit_Click);
            bRequestKeyCancel.Click += new System.Web.UI.ImageClickEventHandler(this.bCancel_Click);

            bApplyKeySubmit.Click += new System.Web.UI.ImageClickEventHandler(this.bApplyKeySubmit_Click);
            bApplyKeyCancel.Click += new System.Web.UI.ImageClickEventHandler(this.bCancel_Click);

            bContinue.Click += new System.Web.UI.ImageClickEventHandler(this.bContinue_Click);


            // Clearing first keeps a single onClick attribute. If confirm returns false, the image
            // button's postback is cancelled, so bPurchaseKey_Click runs only when the user
            // agrees.
            bPurchaseKey.Attributes.Clear();
            bPurchaseKey.Attributes.Add("onClick", "return confirm('Redirect to store.example to purchase license?');");


            bRequestKeySubmit.Attributes.Clear();
            // The confirm text depends on Edition: Domain and the default case show
            // lm.LicenseInfo.Domain, Portal shows the portal name and id, and Install and DevBuild
            // share the install wording. The \\n in the C# literal becomes \n in the JavaScript
            // string, so the dialog shows line breaks.
            switch(Edition)
            {
                case Tormelio.DNN.Modules.Licensing.LicenseManager.LicenseType.Domain:
                    bRequestKeySubmit.Attributes.Add("onClick", "return confirm('Your license is domain specific and non-transferable. Please ensure that the domain for which you are requesting an activation key is correct.\\n\\nDomain: " + lm.LicenseInfo.Domain + "');");
                    break;

                case Tormelio.DNN.Modules.Licensing.LicenseManager.LicenseType.Install:
                    bRequestKeySubmit.Attributes.Add("onClick", "return confirm('Your license is DNN Install specific and non-transferable. Please confirm that you would like to request an activation key for this install.');");
                    break;
                case Tormelio.DNN.Modules.Licensing.LicenseManager.LicenseType.Portal:
                    bRequestKeySubmit.Attributes.Add("onClick", "return confirm('Your license is DNN Portal specific and non-transferable. Please confirm that you would like to request an activation key for this portal.\\n\\nPortal Name: " + PortalSettings.PortalName + "\\nPortal Id: " + PortalSettings.PortalId.ToString() + "');");
                    break;
                case Tormelio.DNN.Modules.Licensing.LicenseManager.LicenseType.DevBuild:
                    bRequestKeySubmit.Attributes.Add("onClick", "return confirm('Your license is DNN Install specific and non-transferable. Please confirm that you would like to request an activation key for this install.');");
                    break;

                default:
                    bRequestKeySubmit.Attributes.Add("onClick", "return confirm('Licenses are domain specific and non-transferable. Please ensure that the domain for which you are requesting an activation key is correct.\\n\\nDomain: " + lm.LicenseInfo.Domain + "');");
                    break;
            }


            // All images are resolved relative to the page from one LicenseUI/Images folder, and
            // the two Submit and two Cancel buttons each share an image.
            bPurchaseKey.ImageUrl = Page.ResolveUrl("desktopmodules/" + DesktopModuleFolderName + "/LicenseUI/Images/PurchaseKey.gif");
            bRequestKey.ImageUrl = Page.ResolveUrl("desktopmodules/" + DesktopModuleFolderName + "/LicenseUI/Images/RequestKey.gif");
            bApplyKey.ImageUrl = Page.ResolveUrl("desktopmodules/" + DesktopModuleFolderName + "/LicenseUI/Images/ApplyKey.gif");
            bRequestKeySubmit.ImageUrl = Page.ResolveUrl("desktopmodules/" + DesktopModuleFolderName + "/LicenseUI/Images/Submit.gif");
            bRequestKeyCancel.ImageUrl = Page.ResolveUrl("desktopmodules/" + DesktopModuleFolderName + "/LicenseUI/Images/Cancel.gif");
            bApplyKeySubmit.ImageUrl = Page.ResolveUrl("desktopmodules/" + DesktopModuleFolderName + "/LicenseUI/Images/Submit.gif");
            bApplyKeyCancel.ImageUrl = Page.ResolveUrl("desktopmodules/" + DesktopModuleFolderName + "/LicenseUI/Images/Cancel.gif");
            bContinue.ImageUrl = Page.ResolveUrl("desktopmodules/" + DesktopModuleFolderName + "/LicenseUI/Images/Continue.gif");

            // Edition.ToString() gives the enum member name, so DevBuild yields "Product:
            // <ModuleName> | DevBuild Edition".
            lEdition.Text = "Product: " + ModuleName + " | " + Edition.ToString() + " Edition";
        }

        private void bContinue_Click(object sender, System.Web.UI.ImageClickEventArgs e)
        {
            // Undoes the success state left by both submit handlers, which hid mView and showed
            // this button.
            bContinue.Visible = false;
            mView.Visible = true;
            // ActiveViewIndex is still the view the user submitted from. It is 1 after a
            // successful key request, which sends the user on to the apply form, and 2 after a
            // successful activation.
            if (mView.ActiveViewIndex == 1)//coming from request activation key screen
            {
                lStatus.Text = "<span class=\"Normal\">Enter the activation key and click submit.</span>";
                lTitle.Text = "Apply Activation Key";
                mView.ActiveViewIndex = 2;
            }
            else if (mView.ActiveViewIndex == 2)//coming from apply activation key screen
            {
                // Redirecting to the tab starts a fresh request, so the page is rebuilt with a new
                // LicenseManager and status.
                Response.Redirect(DotNetNuke.Common.Globals.NavigateURL(TabId));
            }
        }

        private void bApplyKeySubmit_Click(object sender, System.Web.UI.ImageClickEventArgs e)
        {
            lTitle.Text = "Apply Activation Key";
            // Hyphens and surrounding spaces are ignored. For example, a 36-character key in
            // 8-4-4-4-12 groups loses its 4 hyphens and passes with 32. Only the count is checked,
            // not which characters appear. lm.Activate still receives the trimmed text with its
            // hyphens.
            if ((tbActivationKey.Text.Trim().Replace("-", "").Length != 32))
            {
                lStatus.Text = "<span class=\"NormalRed\">Invalid Activation Key</span>";
            }
            else if (lm.Activate(tbActivationKey.Text.Trim()))
            {
                lStatus.Text = "<span class=\"NormalBold\">Your license has been successfully activated!</span>";
                // Only Continue remains visible; its handler sees view 2 and redirects.
                bContinue.Visible = true;
                mView.Visible = false;
            }
            else
            {
                // This is the same message as for a malformed key, so the user is not told which
                // check failed.
                lStatus.Text = "<span class=\"NormalRed\">Invalid Activation Key</span>";
            }
        }

        private void bCancel_Click(object sender, System.Web.UI.ImageClickEventArgs e)
        {
            // Both Cancel buttons share this handler, and it returns to the menu view without
            // changing lStatus or lTitle.
            this.mView.ActiveViewIndex = 0;
        }

        private void bRequestSubmit_Click(object sender, System.Web.UI.ImageClickEventArgs e)
        {
            lTitle.Text = "Request Activation Key";
            // The checks run in order: email format, then a localhost domain, and only then the
            // LicenseManager request.
            if (IsEmail(this.tbEmail.Text.Trim()) == false)
            {
                lStatus.Text = "<span class=\"NormalRed\">Please enter a valid email address.</span>";
            }
            else if (lm.LicenseInfo.Domain.ToUpper().IndexOf("LOCALHOST") > -1)
            {
                // The match is case-insensitive and by substring, so an alias such as
                // dev.localhost:8080 is refused as well.
                lStatus.Text = "<span class=\"NormalRed\">Localhost domain names cannot be activated. Please <a href=\"" + ActivationHelpURL + "\">Contact Us</a> if you need further assistance. Thanks</span>";
            }
            else if (lm.RequestActivationKey(Edition, tbEmail.Text.Trim()) == true)
            {
                
                lStatus.Text = "<span class=\"NormalBold\">Your activation key has been emailed to you. Thanks</span>";
                // As with activation, the forms are hidden and Continue appears; its handler sees
                // view 1 and moves to the apply form.
                bContinue.Visible = true;
                mView.Visible = false;
            }
            else
            {
                // Any false return from RequestActivationKey produces this message.
                lStatus.Text = "<span class=\"NormalRed\">We were unable to locate a valid license with provided email address. Please <a href=\"" + ActivationHelpURL + "\">Contact Us</a> if you've verified your email address is the same address used to purchase the license.</span>";
            }
        }

        private void bApplyKey_Click(object sender, System.Web.UI.ImageClickEventArgs e)
        {
            lStatus.Text = "<span class=\"Normal\">Enter the activation key and click submit.</span>";
            lTitle.Text = "Apply Activation Key";
            // Index 2 is the apply-key form, which Continue also reaches after a key request.
            this.mView.ActiveViewIndex = 2;
        }

        private void bRequestKey_Click(object sender, System.Web.UI.ImageClickEventArgs e)
        {
            lStatus.Text = "<span class=\"Normal\">To request an activation key you must have purchased a license for this module. If you have not yet purchased a license then click the Purchase link otherwise <strong>enter the email address used to purchase the license below.</strong></span>";
            lTitle.Text = "Request Activation Key";
            // Index 1 is the request-key form; bContinue_Click relies on this index to know that
            // the request step came first.
            this.mView.ActiveViewIndex = 1;
        }

        private void bPurchaseKey_Click(object sender, System.EventArgs e)
        {
            // The app id from lm.LicenseInfo is passed as the addcart query value.
            Response.Redirect(PurchaseURL + "?addcart=" + lm.LicenseInfo.AppID);
        }
        
        private bool IsEmail(string EmailAddress)
        {
            // Null becomes an empty string, which the pattern rejects, so IsMatch never receives
            // null.
            if (EmailAddress == null)
            {
                EmailAddress = "";
            }
            System.Text.RegularExpressions.Regex pattern = new System.Text.RegularExpressions.Regex("^([a-zA-Z0-9_\\-\\.]+)@((\\[[0-9]{1,3}\\.[0-9]{1,3}\\.[0-9]{1,3}\\.)|(([a-zA-Z0-9\\-]+\\.)+))([a-zA-Z]{2,4}|[0-9]{1,3})(\\]?)$");
            if (pattern.IsMatch(EmailAddress))
                return true;
            else
                return false;
        }
        
    }
}
