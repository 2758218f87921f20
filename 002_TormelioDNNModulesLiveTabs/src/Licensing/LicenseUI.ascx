<%@ Control Language="C#" AutoEventWireup="true" Inherits="Tormelio.DNN.Modules.LiveTabs.Licensing.LicenseUI" %>
<div class="LiveTabsLicense">
    <h2><asp:Label ID="lTitle" runat="server" /></h2>
    <p><asp:Label ID="lStatus" runat="server" /></p>
    <asp:ImageButton ID="bContinue" runat="server" AlternateText="Continue" Visible="false" />
    <asp:MultiView ID="mView" runat="server" ActiveViewIndex="0">
        <asp:View ID="viewMenu" runat="server">
            <asp:ImageButton ID="bPurchaseKey" runat="server" AlternateText="Purchase License" />
            <asp:ImageButton ID="bRequestKey" runat="server" AlternateText="Request Activation Key" />
            <asp:ImageButton ID="bApplyKey" runat="server" AlternateText="Apply Activation Key" />
            <p><asp:Label ID="lEdition" runat="server" CssClass="Normal" /></p>
        </asp:View>
        <asp:View ID="viewRequestKey" runat="server">
            <asp:Label ID="Label1" runat="server" CssClass="SubHead" AssociatedControlID="tbEmail" Text="Email:" />
            <asp:TextBox ID="tbEmail" runat="server" Columns="40" />
            <asp:ImageButton ID="bRequestKeySubmit" runat="server" AlternateText="Submit" />
            <asp:ImageButton ID="bRequestKeyCancel" runat="server" AlternateText="Cancel" />
        </asp:View>
        <asp:View ID="viewApplyKey" runat="server">
            <asp:Label ID="Label2" runat="server" CssClass="SubHead" AssociatedControlID="tbActivationKey" Text="Activation Key:" />
            <asp:TextBox ID="tbActivationKey" runat="server" Columns="40" />
            <asp:ImageButton ID="bApplyKeySubmit" runat="server" AlternateText="Submit" />
            <asp:ImageButton ID="bApplyKeyCancel" runat="server" AlternateText="Cancel" />
        </asp:View>
    </asp:MultiView>
</div>
