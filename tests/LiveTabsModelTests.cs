/*
 * Checks the in-memory rules of the LiveTabs layout model and the markup of a CSS tab, plus one
 * database call. Each test builds a fresh LiveTabs or tab, so no state passes from one test to the
 * next. The Layout helper numbers tabs through GetNextTabId, and the id and index tests depend on
 * that numbering.
 */
using System;
using System.Collections;
using System.Data.SqlClient;
using Tormelio.DNN.Modules.LiveTabs;
using Tormelio.DNN.Modules.LiveTabs.CSSTabs;
using Xunit;

// The rules of the layout model that View, Settings and Business rest on.
[Collection("database")]
public class LiveTabsModelTests
{
    /// <summary>
    /// Adds one tab per flag and takes each id from GetNextTabId before the add, so Layout(true,
    /// false, true) yields ids 0, 1 and 2 with the middle tab hidden.
    /// </summary>
    static LiveTabs Layout(params bool[] visible)
    {
        var lt = new LiveTabs();
        foreach (bool v in visible)
            lt.Tabs.Add(new Tab(lt.GetNextTabId(), "T", "all") { Visible = v });
        return lt;
    }

    [Fact]
    public void TabIdsCountFromZeroAndVisibleIndexSkipsHiddenTabs()
    {
        var lt = Layout(true, false, true);
        Assert.Equal(new[] { 0, 1, 2 }, lt.Tabs.ConvertAll(t => t.TabId));
        Assert.Equal(3, lt.GetNextTabId());
        // Tab 2 sits at position 2 in Tabs but is only the second visible tab, so its visible
        // index is 1. The hidden tab 1 has no visible index and gives -1.
        Assert.Equal(1, lt.GetVisibleTabIndex(2));
        Assert.Equal(2, lt.GetTabIndex(2));
        Assert.Equal(-1, lt.GetVisibleTabIndex(1));
    }

    [Fact]
    public void UpdateAndRemoveTabs()
    {
        var lt = Layout(true, true);
        lt.UpdateTab(new Tab(1, "New", "en-US"));
        Assert.Equal("New", lt.Tabs[1].TabName);
        // UpdateTab finds its target by TabId. Id 9 matches neither tab in this two-tab layout, so
        // the call throws rather than adding a tab.
        Assert.Throws<ArgumentOutOfRangeException>(() => lt.UpdateTab(new Tab(9, "X", "all")));

        Tab clone = lt.Tabs[0].Clone();
        Assert.NotSame(lt.Tabs[0], clone);
        Assert.Equal(lt.Tabs[0].TabName, clone.TabName);
        // The clone is a separate object, so removing it leaves both tabs in place. Removal by
        // object goes by the instance, not by an equal TabId.
        lt.RemoveTab(clone);
        Assert.Equal(2, lt.Tabs.Count);
        lt.RemoveTab(lt.Tabs[0]);
        // The int overload goes by TabId. Only index 0 remains here, yet passing 1 still empties
        // the list.
        lt.RemoveTab(1);
        Assert.Empty(lt.Tabs);
    }

    [Fact]
    public void SkinOptionsAreKeptOncePerThemeAndSkin()
    {
        var lt = new LiveTabs();
        Assert.Null(lt.SkinInfo.Theme);
        // A new model has no theme yet but already carries the default template, which places the
        // tabs before the content.
        Assert.Equal("[TABS][CONTENT]", lt.SkinInfo.Template);
        lt.SetSkinOptions("Default", "Default", new SkinOptions { Template = "A" });
        // A second call for the same theme and skin pair replaces the stored options instead of
        // adding an entry, and SkinInfo reflects the latest call.
        lt.SetSkinOptions("Default", "Default", new SkinOptions { Template = "B" });
        Assert.Single(lt.SkinsInfoList);
        Assert.Equal("B", lt.SkinInfo.Template);
        lt.RemoveSkinOptions("Default", "Default");
        Assert.Empty(lt.SkinsInfoList);
    }

    /// <summary>
    /// GetModule must let the SqlException from the missing table through instead of returning an
    /// empty layout.
    /// </summary>
    [Fact]
    public void ADatabaseErrorIsNotTakenForAnEmptyLayout()
    {
        // The test database has no LiveTabs table.
        Assert.Throws<SqlException>(() => LiveTabs.GetModule(10));
    }

    [Fact]
    public void TabPermissionsForEveryoneAndAnonymous()
    {
        var tab = new Tab();
        // A tab with no permission list admits any caller, here user id 5.
        Assert.True(tab.HasPermission(0, 5));
        tab.Permissions = new ArrayList { "-2" };
        // Both "-2" and "-1" in the list admit a caller whose second argument is -1. A list
        // holding only "3" turns away -1 and -5.
        Assert.True(tab.HasPermission(0, -1));
        tab.Permissions = new ArrayList { "-1" };
        Assert.True(tab.HasPermission(0, -1));
        tab.Permissions = new ArrayList { "3" };
        Assert.False(tab.HasPermission(0, -1));
        Assert.False(tab.HasPermission(0, -5));
    }

    [Fact]
    public void CssTabMarkup()
    {
        var tab = new CSSTab("Name", true, false, false, false, "Default.aspx", 12) { TabID = 3 };
        // The plain markup uses a '#' link whose rel joins tcontent, tab id 3 and module id 12
        // into tcontent123. The AJAX markup links back to the page with the module and tab ids in
        // the query and targets the module's content area.
        Assert.Equal("<li id=\"CSSTabID3\"><a href=\"#\" rel=\"tcontent123\"><span>Name</span></a></li>\n", tab.Code);
        Assert.Equal("<li id=\"CSSTabID3\"><a href=\"Default.aspx?CSSModuleID=12&CSSTabID=3\" rel=\"CSSTabContentArea12\"><span>Name</span></a></li>\n", tab.AjaxCode);
        tab.Selected = true;
        Assert.StartsWith("<li id=\"CSSTabID3\" class=\"selected\">", tab.Code);
        Assert.Contains("href=\"#default\"", tab.AjaxCode);
        tab.Selected = false;
        tab.LinkExtResource = true;
        tab.Link = "http://x";
        tab.OpenNewWindow = true;
        Assert.Contains("<a href=\"http://x\"target=\"_blank\">", tab.Code);

        var restricted = new CSSTab { TabID = 4, TabName = "R" };
        restricted.Permissions.Add("Administrators");
        // A tab restricted to Administrators yields no AJAX markup, though its plain markup still
        // appears. Adding Unauthenticated Users to its permissions brings the AJAX markup back.
        Assert.Equal("", restricted.AjaxCode);
        Assert.Contains("CSSTabID4", restricted.Code);
        restricted.Permissions.Add("Unauthenticated Users");
        Assert.Contains("CSSTabID4", restricted.AjaxCode);
    }
}
