<%@ Control Language="C#" AutoEventWireup="true" Inherits="Tormelio.DNN.Modules.LiveTabs.Settings" %>
<%@ Register TagPrefix="dnn" TagName="Label" Src="~/controls/LabelControl.ascx" %>
<table class="LiveTabsSettings">
    <tr>
        <td><dnn:Label ID="lUseDNNJquery" runat="server" Text="Use DNN jQuery:" HelpText="Use the jQuery that DNN registers instead of the module's own." ControlName="cbUseDNNJquery" Visible="false" /></td>
        <td><asp:CheckBox ID="cbUseDNNJquery" runat="server" Visible="false" /></td>
    </tr>
    <tr>
        <td><dnn:Label ID="lImportCSSTabs" runat="server" Text="Import CSS Tabs:" HelpText="Import the tabs of a CSS Tabs module of this portal." ControlName="cbImportCSSTabs" Visible="false" /></td>
        <td><asp:CheckBox ID="cbImportCSSTabs" runat="server" AutoPostBack="true" OnCheckedChanged="cbImportCSSTabs_CheckedChanged" Visible="false" /></td>
    </tr>
</table>
<asp:Panel ID="panImportCSSTabs" runat="server" Visible="false">
    <dnn:Label ID="lCSSTabsModule" runat="server" Text="CSS Tabs module:" HelpText="The module whose tabs are imported." ControlName="ddlCSSTabs" />
    <asp:DropDownList ID="ddlCSSTabs" runat="server" />
    <asp:LinkButton ID="bImportModule" runat="server" CssClass="CommandButton" Text="Import" OnClick="bImportModule_Click" />
</asp:Panel>
