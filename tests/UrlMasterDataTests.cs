/*
 * Exercises the URL data provider end to end. Helpers insert pages, aliases, portals and users
 * with raw SQL through the fixture's Exec, while redirects, alias skins, 404 logs and profile
 * actions are saved through DataProvider.Instance() and read back through its getters. Each test
 * uses its own tab, portal and alias ids, so the tests share one database without seeing each
 * other's rows. Saves work on change-tracked records: new ones are added, dirty ones updated and
 * those marked for deletion removed, and generated sequence numbers are written back onto the
 * records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using branoRo.DNN.Modules.UrlMaster.Data;
using branoRo.DNN.Modules.UrlMaster.Entities;
using DotNetNuke.Entities.Tabs;
using Xunit;
using static SqlServerFixture;

// The URL data provider's jobs, through DataProvider.Instance() against the SQL Server stand-in.
[Collection("database")]
public class UrlMasterDataTests
{
    /// <summary>
    /// The fixture is requested only so that xUnit prepares the collection's database first. The
    /// tests then reach it through the static Exec.
    /// </summary>
    public UrlMasterDataTests(SqlServerFixture fixture) { }

    /// <summary>
    /// The tab id doubles as the tab order. A null portal id makes a host page, which one of the
    /// GetTabs cases relies on.
    /// </summary>
    static void Page(int tabId, int? portalId, string name, int? parentId = null, bool deleted = false, string culture = "en-US") =>
        Exec("INSERT INTO {databaseOwner}{objectQualifier}Tabs (TabID, TabOrder, PortalID, TabName, ParentId, IsDeleted, CultureCode) VALUES (@p0, @p0, @p1, @p2, @p3, @p4, @p5)", tabId, portalId, name, parentId, deleted, culture);

    static void Alias(int aliasId, int portalId, string alias) =>
        Exec("INSERT INTO {databaseOwner}{objectQualifier}PortalAlias (PortalAliasID, PortalID, HTTPAlias) VALUES (@p0, @p1, @p2)", aliasId, portalId, alias);

    /// <summary>
    /// Adds the redirect to the collection it was built for, so a single Save call writes all of
    /// them in the order they were added.
    /// </summary>
    static TabRedirectInfo Redirect(TabRedirectInfoCol col, int tabId, string url, string status = "301", string culture = "en-US", int aliasId = -1, int usage = 0)
    {
        var tr = new TabRedirectInfo(col) { TabId = tabId, Url = url, HttpStatus = status, CultureCode = culture, PortalAliasId = aliasId, PortalAliasUsage = (PortalAliasUsageTypes)usage };
        col.Add(tr);
        return tr;
    }

    /// <summary>
    /// Builds a detached log entry with fixed client fields and no tab (-1). Only the portal, the
    /// time and the URL vary between entries.
    /// </summary>
    static Site404LogInfo Log(int portalId, DateTime when, string url) =>
        new Site404LogInfo(null) { PortalId = portalId, RequestDateTime = when, Url = url, Referer = "", OriginalUrl = url, UserAgent = "test", HostAddress = "127.0.0.1", HostName = "localhost", TabId = -1 };

    [Fact]
    public void SavesRedirectsOfAPage()
    {
        Page(100, 10, "Redirects");
        var col = new TabRedirectInfoCol();
        var first = Redirect(col, 100, "/first");
        var second = Redirect(col, 100, "/second");
        Redirect(col, 100, "/fixed").FixedUrl = true;
        // Save returns 0, and the new redirects get sequence numbers 1 and 2 in the order they
        // were added. After the save they are neither new nor dirty.
        Assert.Equal(0, DataProvider.Instance().Save(col));
        Assert.Equal(1, first.SeqNum);
        Assert.Equal(2, second.SeqNum);
        Assert.False(first.IsNew || first.IsDirty);

        first.Url = "/changed";
        second.MarkedDelete = true;
        // This save updates the changed record and deletes the marked one. GetTab then returns
        // neither the deleted redirect nor the one flagged FixedUrl, leaving only /changed.
        DataProvider.Instance().Save(col);
        var stored = DataProvider.Instance().GetTab(100).TabRedirects;
        Assert.Equal(new[] { "/changed" }, stored.Select(r => r.Url));
    }

    [Fact]
    public void SavesAliasSkinsAndKeepsAFailedAddDirty()
    {
        Page(110, 11, "Skins");
        Alias(110, 11, "skins.example");
        var col = new TabAliasSkinInfoCol();
        col.Add(new TabAliasSkinInfo(col) { TabId = 110, PortalAliasId = 110, SkinSrc = "[G]Skins/A.ascx", CreatedOnDate = DateTime.Now });
        DataProvider.Instance().Save(col);
        TabAliasSkinInfo loaded = DataProvider.Instance().GetTab(110).AliasSkins.Single();
        // The loaded skin carries the alias name of the alias row with the same PortalAliasId.
        Assert.Equal("skins.example", loaded.HttpAlias);

        var again = new TabAliasSkinInfoCol();
        var duplicate = new TabAliasSkinInfo(again) { TabId = 110, PortalAliasId = 110, SkinSrc = "[G]Skins/B.ascx" };
        again.Add(duplicate);
        DataProvider.Instance().Save(again);
        // A second skin for the same tab and alias is not stored, and the record stays new and
        // dirty, so it does not look saved.
        Assert.True(duplicate.IsDirty && duplicate.IsNew);

        loaded.SkinSrc = "[G]Skins/C.ascx";
        DataProvider.Instance().Save(new TabAliasSkinInfoCol { loaded });
        Assert.Equal("[G]Skins/C.ascx", DataProvider.Instance().GetTab(110).AliasSkins.Single().SkinSrc);
        loaded.MarkedDelete = true;
        DataProvider.Instance().Save(new TabAliasSkinInfoCol { loaded });
        // Once the last skin is deleted, AliasSkins comes back null, not empty.
        Assert.Null(DataProvider.Instance().GetTab(110).AliasSkins);
    }

    [Fact]
    public void CountsRedirectsAndListsCustomAliases()
    {
        Page(120, 12, "Counted");
        Alias(120, 12, "Custom.Example");
        Alias(121, 12, "unused.example");
        var col = new TabRedirectInfoCol();
        Redirect(col, 120, "/a", "200", "en-US");
        Redirect(col, 120, "/b", "301", "de-DE", 120, 1);
        Redirect(col, 120, "/c", "301", "de-DE");
        DataProvider.Instance().Save(col);

        int custom, redirect, alias, cultures, total;
        DataProvider.Instance().GetRedirectCounts(12, out custom, out redirect, out alias, out cultures, out total);
        // The three redirects on portal 12 count as one custom status (the 200), two 301s, one
        // tied to an alias, two cultures (en-US and de-DE) and three in total.
        Assert.Equal(new[] { 1, 2, 1, 2, 3 }, new[] { custom, redirect, alias, cultures, total });
        DataProvider.Instance().GetRedirectCounts(99, out custom, out redirect, out alias, out cultures, out total);
        // A portal without redirects gives zero for every count.
        Assert.Equal(0, total + custom);

        List<string> aliases = DataProvider.Instance().GetCustomAliasesForTabs();
        // Alias names come back lower-cased, and only aliases that some redirect uses are listed,
        // so unused.example is missing.
        Assert.Contains("custom.example", aliases);
        Assert.DoesNotContain("unused.example", aliases);
    }

    [Fact]
    public void Logs404RequestsTrimmedToTheMaximum()
    {
        var start = new DateTime(2024, 3, 1, 10, 0, 0);
        var first = Log(14, start, "/missing0");
        // The second argument caps the log at three rows for the portal. The first entry gets
        // sequence number 1 written back onto it.
        DataProvider.Instance().Save404Log(first, 3);
        Assert.Equal(1, first.SequenceNum);
        for (int i = 1; i < 5; i++)
            DataProvider.Instance().Save404Log(Log(14, start.AddMinutes(i), "/missing" + i), 3);

        var paging = new PagingInfo(1, 10);
        Site404LogInfoCol logs = DataProvider.Instance().GetSite404LogsForPortal(14, start, start, ref paging);
        // After five saves only the newest three remain, returned newest first with sequence
        // numbers 5, 4 and 3. A range whose start and end are the same moment still returns
        // entries logged later that day.
        Assert.Equal(new[] { "/missing4", "/missing3", "/missing2" }, logs.Select(l => l.Url));
        Assert.Equal(new[] { 5, 4, 3 }, logs.Select(l => l.SequenceNum));
    }

    [Fact]
    public void PagesThroughA404LogBetweenTwoDates()
    {
        var day = new DateTime(2024, 5, 10, 12, 0, 0);
        for (int i = 0; i < 5; i++)
            DataProvider.Instance().Save404Log(Log(15, day.AddHours(i), "/p" + i), 100);
        DataProvider.Instance().Save404Log(Log(15, day.AddDays(3), "/later"), 100);

        var paging = new PagingInfo(2, 2);
        Site404LogInfoCol page = DataProvider.Instance().GetSite404LogsForPortal(15, day, day, ref paging);
        // Newest first, the five same-day entries run p4, p3, p2, p1, p0. Page 2 of size 2 is rows
        // 3 and 4, which are p2 and p1, and five rows make three pages.
        Assert.Equal(new[] { "/p2", "/p1" }, page.Select(l => l.Url));
        Assert.Equal(new[] { 3, 4, 5, 3 }, new[] { paging.FirstRow, paging.LastRow, paging.TotalRows, paging.TotalPages });

        var last = new PagingInfo(3, 2);
        // Page 3 holds only row 5, which is p0, so LastRow stops at the total instead of 6. The
        // entry three days later falls outside this range as well.
        Assert.Equal("/p0", DataProvider.Instance().GetSite404LogsForPortal(15, day, day.AddDays(1), ref last).Single().Url);
        Assert.Equal(5, last.LastRow);
        var none = new PagingInfo(1, 2);
        // A range with no entries gives an empty collection.
        Assert.Empty(DataProvider.Instance().GetSite404LogsForPortal(15, day.AddDays(5), day.AddDays(6), ref none));
    }

    [Fact]
    public void LoadsOnePageWithRedirectsTakingThePagesCulture()
    {
        Page(130, 13, "Cultured", culture: "fr-FR");
        var col = new TabRedirectInfoCol();
        Redirect(col, 130, "/x", culture: "");
        Redirect(col, 130, "/y", culture: "Default");
        Redirect(col, 130, "/z", culture: "de-DE");
        DataProvider.Instance().Save(col);
        // Inserted with raw SQL so that its CultureCode column is left unset, a case the earlier
        // Save never produces.
        Exec("INSERT INTO {databaseOwner}ifty_TabRedirect (TabId, SeqNum, Url, HttpStatus, RedirectTabId) VALUES (@p0, @p1, @p2, @p3, @p4)", 130, 9, "/null", "301", -1);

        TabInfoEx tab = DataProvider.Instance().GetTab(130);
        Assert.Equal("Cultured", tab.Tab.TabName);
        // An empty culture, "Default" and an unset culture all take the page's fr-FR on load,
        // while an explicit de-DE is kept.
        Assert.Equal(new[] { "fr-FR", "fr-FR", "de-DE", "fr-FR" }, tab.TabRedirects.Select(r => r.CultureCode));
    }

    [Fact]
    public void LoadsAPortalsPagesWithAndWithoutAdminAndHostPages()
    {
        Exec("INSERT INTO {databaseOwner}{objectQualifier}Portals (PortalID, PortalName, AdminTabId) VALUES (@p0, @p1, @p2)", 16, "Sixteen", 161);
        Page(160, 16, "Home", culture: "en-US");
        Page(161, 16, "Admin");
        Page(162, 16, "Site Settings", 161);
        Page(163, 16, "Gone", deleted: true);
        Page(164, null, "Host");
        Page(165, 17, "Other portal");
        Alias(160, 16, "sixteen.example");
        var col = new TabRedirectInfoCol();
        Redirect(col, 160, "/home", culture: "EN-us", aliasId: 160, usage: 1);
        Redirect(col, 160, "/home2", culture: "en-US", aliasId: 160, usage: 1);
        Redirect(col, 165, "/other");
        DataProvider.Instance().Save(col);
        var skins = new TabAliasSkinInfoCol();
        skins.Add(new TabAliasSkinInfo(skins) { TabId = 160, PortalAliasId = 160, SkinSrc = "s" });
        DataProvider.Instance().Save(skins);

        Dictionary<string, string> custom;
        // Without admin or host pages, portal 16 lists only Home. The admin tab, its child Site
        // Settings, the deleted page, the host page and portal 17's page are all left out.
        Dictionary<int, TabInfoEx> tabs = DataProvider.Instance().GetTabs(16, false, false, out custom);
        Assert.Equal(new[] { 160 }, tabs.Keys);
        Assert.Equal(2, tabs[160].TabRedirects.Count);
        Assert.Equal("sixteen.example", tabs[160].AliasSkins.Single().HttpAlias);
        // Each alias-bound redirect is keyed by tab id and lower-cased culture, so both Home
        // redirects, EN-us and en-US, collapse into the single key 160:en-us.
        Assert.Equal(new Dictionary<string, string> { { "160:en-us", "sixteen.example" } }, custom);

        // Including admin pages adds the admin tab and its child. Including host pages adds the
        // page that has no portal.
        Assert.Equal(new[] { 160, 161, 162 }, DataProvider.Instance().GetTabs(16, true, false).Keys.OrderBy(k => k));
        Assert.Contains(164, DataProvider.Instance().GetTabs(16, false, true).Keys);
        Page(166, 23, "Portal without admin page");
        // Portal 23 has no Portals row, and so no admin tab id, yet its page is still listed.
        Assert.Equal(new[] { 166 }, DataProvider.Instance().GetTabs(23, false, false).Keys);
    }

    [Fact]
    public void SearchesAPortalsPagesByName()
    {
        Page(170, 18, "Products Overview");
        Page(171, 18, "Old products", deleted: true);
        Page(172, 19, "Products elsewhere");
        Page(173, 18, "Contact");
        // Matching ignores case and skips deleted pages and pages of other portals.
        Assert.Equal(new[] { 170 }, DataProvider.Instance().SearchTabs(18, "PRODUCTS").Cast<TabInfo>().Select(t => t.TabID));
        // An empty search term matches nothing rather than every page.
        Assert.Empty(DataProvider.Instance().SearchTabs(18, ""));
    }

    [Fact]
    public void ReadsSavesAndDeletesAUserProfileAction()
    {
        Assert.Empty(DataProvider.Instance().GetUserProfileActions(20));
        var action = new UserProfileAction(null) { PortalId = 20, DestinationTabId = 5, ParameterName = "user", DoRedirect = true, ProfileType = "Username" };
        // Saving a new action returns 0. The result of GetUserProfileActions is keyed by portal
        // id, so portal 20's action is read at [20].
        Assert.Equal(0, DataProvider.Instance().Save(action));
        UserProfileAction stored = DataProvider.Instance().GetUserProfileActions(20)[20];
        Assert.True(stored.DoRedirect);
        stored.ParameterName = "member";
        DataProvider.Instance().Save(stored);
        Assert.Equal("member", DataProvider.Instance().GetUserProfileActions(20)[20].ParameterName);
        stored.MarkedDelete = true;
        DataProvider.Instance().Save(stored);
        // After the delete, portal 20 has no actions again.
        Assert.Empty(DataProvider.Instance().GetUserProfileActions(20));
    }

    [Fact]
    public void FindsUsersAndTellsWhetherTheirNamesCanBeUrls()
    {
        // Each row gives a user id, a username and a display name. User 212 has neither name, and
        // every user joins portal 21.
        foreach (object[] user in new[] { new object[] { 210, "john smith", "John Smith" }, new object[] { 211, "jane", "Jane/Doe" }, new object[] { 212, null, null }, new object[] { 213, "news", "News" } })
        {
            Exec("INSERT INTO {databaseOwner}{objectQualifier}Users (UserID, Username, DisplayName, IsSuperUser) VALUES (@p0, @p1, @p2, 0)", user);
            Exec("INSERT INTO {databaseOwner}{objectQualifier}UserPortals (UserID, PortalID) VALUES (@p0, @p1)", user[0], 21);
        }
        Page(214, 21, "news");
        var provider = DataProvider.Instance();
        // The URL form John_Smith, with '_' standing for the space, matches the display name John
        // Smith, but only within portal 21.
        Assert.Equal(210, provider.GetUserIdForDisplayName(21, "John_Smith", "_"));
        Assert.Equal(-1, provider.GetUserIdForDisplayName(22, "John_Smith", "_"));
        // The user name lookup takes no portal and matches john smith through the same '_'
        // replacement.
        Assert.Equal(210, provider.GetUserIdForUserName("john_smith", "_"));
        Assert.Equal(-1, provider.GetUserIdForUserName("nobody", "_"));

        bool usable;
        Assert.Equal("john smith", provider.GetUsernameForUser(210, "_", out usable));
        Assert.True(usable);
        // The name news is returned, but it is flagged unusable because portal 21 has a page named
        // news.
        Assert.Equal("news", provider.GetUsernameForUser(213, "_", out usable));
        Assert.False(usable);
        // A user without a username gives null and is not usable.
        Assert.Null(provider.GetUsernameForUser(212, "_", out usable));
        Assert.False(usable);
        Assert.Equal("John Smith", provider.GetDisplayNameForUser(210, "_", out usable));
        Assert.True(usable);
        // The display name is returned, but the '/' in it makes it unusable.
        Assert.Equal("Jane/Doe", provider.GetDisplayNameForUser(211, "_", out usable));
        Assert.False(usable);
    }
}
