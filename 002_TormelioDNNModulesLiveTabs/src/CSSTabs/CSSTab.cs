/*
 * CSSTab holds the settings of one tab and renders that tab as an HTML list item. It has two
 * rendering paths. GenerateCode, read through Code, builds an anchor that either points at the
 * external Link or carries a rel naming a content block by module and tab ID. GenerateAjaxCode,
 * read through AjaxCode, first applies a role check through DotNetNuke PortalSecurity, then builds
 * an anchor that loads the tab through a query string on the base page. Both read the fields when
 * called, so properties must be set before Code or AjaxCode is read.
 */
using System;
using System.Collections;

namespace Tormelio.DNN.Modules.LiveTabs.CSSTabs
{
	[Serializable]
	public class CSSTab
	{
		#region Public
		/// <summary>
		/// Starts with an empty Permissions list, so GenerateAjaxCode skips its role check until
		/// roles are added.
		/// </summary>
		public CSSTab()
		{
			_Permissions = new ArrayList();
		}

		/// <summary>
		/// Sets only these seven fields. Permissions stays null here, which GenerateAjaxCode also
		/// treats as visible to everyone. The iframe sizes keep their field initializer defaults.
		/// </summary>
		public CSSTab(string TabName, bool ShowTextHtml, bool ShowExistingModule, bool ShowExistingContent, bool ShowExternalLink, string BasePageURL, int ModuleID)
		{
			_TabName = TabName;
			_ShowTextHtml = ShowTextHtml;
			_ShowExistMod = ShowExistingModule;
			_ShowExistContent = ShowExistingContent;
			_LinkExtResource = ShowExternalLink;
			_BasePageLink = BasePageURL;
			_ModuleID = ModuleID;

		}

		public string SearchSummary
		{
			get { return _SearchSummary; }
			set { _SearchSummary = value; }

		}

		public string ContainerSrc
		{
			get { return _ContainerSrc; }
			set { _ContainerSrc = value;}
		}

		public ArrayList Permissions
		{
			get { return _Permissions; }
			set { _Permissions = value;}
		}

		public string ContainerSkin
		{
			get { return _ContainerSkin; }
			set { _ContainerSkin = value;}
		}

		public bool UseIFRM
		{
			get { return _UseIFRM; }
			set { _UseIFRM = value;}
		}

		public string IFRMHeight
		{
			get { return _IFRMHeight; }
			set { _IFRMHeight = value;}
		}

		public string IFRMWidth
		{
			get { return _IFRMWidth; }
			set { _IFRMWidth = value;}
		}

		public string IFRMScroll
		{
			get { return _IFRMScroll; }
			set { _IFRMScroll = value;}
		}

		

		public bool Selected
		{
			get { return _Selected; }
			set { _Selected = value;}
		}

		public bool ShowContainer
		{
			get { return _ShowContainer; }
			set { _ShowContainer = value;}
		}

		public bool OpenNewWindow
		{
			get { return _OpenNewWindow; }
			set { _OpenNewWindow = value;}
		}
		public int TabModuleID 
		{
			get {return _TabModuleID;}
			set {_TabModuleID = value;}
		
		}
		public int ModuleID
		{
			get {return _ModuleID;}
			set {_ModuleID = value;}
		
		}

		public int ExistModuleID 
		{
			get {return _ExistModuleID;}
			set {_ExistModuleID = value;}
		
		}


		public int PortalID 
		{
			get {return _PortalID;}
			set {_PortalID = value;}
		
		}

		public int PageID 
		{
			get {return _PageID;}
			set {_PageID = value;}
		
		}

		public bool LinkExtResource 
		{
			get {return _LinkExtResource;}
			set {_LinkExtResource = value;}
		
		}

		public bool ShowExistMod 
		{
			get {return _ShowExistMod;}
			set {_ShowExistMod = value;}
		
		}

		public bool ShowExistContent 
		{
			get {return _ShowExistContent;}
			set {_ShowExistContent = value;}
		
		}

		public bool ShowTextHtml 
		{
			get {return _ShowTextHtml;}
			set {_ShowTextHtml = value;}
		
		}

		public string TabName 
		{
			get {return _TabName;}
			set {_TabName = value;}
				
		}

		public string Link 
		{
			get {return _Link;}
			set {_Link = value;}
		
		}

		public string ExistContentLink 
		{
			get {return _ExistContentLink;}
			set {_ExistContentLink = value;}
		
		}

		public string BasePageLink 
		{
			get {return _BasePageLink;}
			set {_BasePageLink = value;}
		
		}

		public int TabID 
		{
			get {return _TabID;}
			set {_TabID = value;}
		
		}
		
		/// <summary>
		/// Rebuilds the markup on every read, so later property changes show up without any refresh
		/// step.
		/// </summary>
		public string Code 
		{
			get {return GenerateCode();}
		}
		
		/// <summary>
		/// Returns an empty string when the current user fails the role check, so callers can
		/// append the result for every tab.
		/// </summary>
		public string AjaxCode
		{
			get {return GenerateAjaxCode();}
		}
		
		public string HTML
		{
			get {return _HTML;}
			set {_HTML = value;}
		}
		
		public string ExistModHTML
		{
			get {return _ExistModHTML;}
			set {_ExistModHTML = value;}
		}
		
		public string ExistModIFRMHTML
		{
			get {return _ExistModIFRMHTML;}
			set {_ExistModIFRMHTML = value;}
		}

		public string ExistContentHTML
		{
			get {return _ExistContentHTML;}
			set {_ExistContentHTML = value;}
		}
		#endregion
		
		#region Private
		/// <summary>
		/// Builds the li opening tag, then one of three anchors, then the span with the name. The
		/// selected state only adds a class and does not change the anchor.
		/// </summary>
		public string GenerateCode()
		{
			// For example, TabID 5 gives id="CSSTabID5".
			string ReturnString = "<li id=\"CSSTabID" + _TabID.ToString() + "\"";
			if (_Selected)
			{
				ReturnString += " class=\"selected\">";
			}
			else
			{
				ReturnString += ">";
			}

			// External links use Link as the href, and OpenNewWindow adds a _blank target.
			// Otherwise the href is "#" and the rel identifies in-page content.
			if (_LinkExtResource)
			{
				if (_OpenNewWindow)
				{
					ReturnString = ReturnString + "<a href=\"" + _Link + "\"target=\"_blank\">";
				}
				else
				{
					ReturnString = ReturnString + "<a href=\"" + _Link + "\">";
				}
			}
			else
			{
				// The IDs are concatenated with no separator: ModuleID 12 and TabID 3 give
				// rel="tcontent123".
				ReturnString = ReturnString + "<a href=\"#\" rel=\"tcontent" + ModuleID.ToString() + TabID.ToString() + "\">";

			}

			// Each item ends with a newline, so consecutive tabs can be appended one after
			// another.
			ReturnString = ReturnString + "<span>" + _TabName + "</span></a></li>\n";
			return ReturnString;
		}

		private string GenerateAjaxCode()
		{
			// Builds a string such as ";Admins;Editors;" from the Permissions entries. An empty
			// string is returned when IsInRoles rejects the user.
			if (Permissions != null && Permissions.Count > 0)
			{
				string roles = ";";
				for (int i=0;i<Permissions.Count;i++)
					roles = roles + Permissions[i].ToString() + ";";

				// if the current user is in one of the roles allowed to view this tab
				if (!DotNetNuke.Security.PortalSecurity.IsInRoles(roles))
					return "";
			}

			string ReturnString = "<li id=\"CSSTabID" + _TabID.ToString() + "\"";
			if (_Selected)
			{
				// The selected tab always gets href "#default", even when it links externally, and
				// its rel targets the module's content area.
				ReturnString = ReturnString + " class=\"selected\"><a href=\"#default\" rel=\"CSSTabContentArea" + ModuleID.ToString() + "\"><span>" + _TabName + "</span></a></li>\n";
			}
			else
			{
				ReturnString = ReturnString + ">";
				if (_LinkExtResource)
				{
					if (_OpenNewWindow)
					{
						ReturnString = ReturnString + "<a href=\"" + _Link + "\"target=\"_blank\">";
					}
					else
					{
						ReturnString = ReturnString + "<a href=\"" + _Link + "\">";
					}
				}
				else
				{
					// With BasePageLink "/Page.aspx", ModuleID 12 and TabID 3, the href is
					// "/Page.aspx?CSSModuleID=12&CSSTabID=3".
					ReturnString = ReturnString + "<a href=\"" + _BasePageLink + "?CSSModuleID=" + _ModuleID.ToString() + "&CSSTabID=" + _TabID.ToString() + "\" rel=\"CSSTabContentArea" + ModuleID.ToString() + "\">";
				}
				ReturnString = ReturnString + "<span>" + _TabName + "</span></a></li>\n";

			}

	
			return ReturnString;
		}
		#endregion

		#region Fields
		int _TabID;
		int _TabModuleID;
		int _PortalID;
		int _PageID;
		int _ModuleID;
		int _ExistModuleID;

		string _TabName;
		string _Link;
		string _ExistContentLink;
		string _HTML;
		string _ExistModHTML;
		string _ExistContentHTML;
		string _ExistModIFRMHTML;
		string _BasePageLink;
		string _ContainerSkin;
		string _ContainerSrc;
		/// <summary>
		/// These iframe defaults apply under both constructors until the properties are set.
		/// </summary>
		string _IFRMHeight = "100%";
		string _IFRMWidth= "100%";
		string _IFRMScroll = "Auto";
	

		bool _Selected;
		bool _LinkExtResource;
		bool _ShowExistMod;
		bool _ShowExistContent;
		bool _ShowTextHtml;
		bool _OpenNewWindow;
		bool _ShowContainer;
	
		bool _UseIFRM;
	
		/// <summary>
		/// Each entry's ToString() is used as a role name in GenerateAjaxCode.
		/// </summary>
		ArrayList _Permissions;
		string _SearchSummary;
		#endregion

		
	}
}
