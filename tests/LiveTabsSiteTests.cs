/*
 * Drives the example site over HTTP through the shared SiteFixture and checks the HTML that the
 * tab module produces for different cultures, users, cookies and postbacks. TabHeaders pulls one
 * module's tab header texts out of a page, and Count counts literal occurrences, so most
 * assertions compare exact fragments of markup. The licence test rewrites the fixture's licence
 * file and always restores it in a finally block, because the other tests expect the fresh trial
 * state.
 */
using System;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using Xunit;

// The tabbed-content module as the example site serves it.
[Collection("site")]
public class LiveTabsSiteTests
{
    readonly SiteFixture _site;

    /// <summary>
    /// xUnit passes in the single fixture that the whole site collection shares.
    /// </summary>
    public LiveTabsSiteTests(SiteFixture site) { _site = site; }

    /// <summary>
    /// Captures the anchor text of list items whose id is LiveTab followed by the module id and
    /// more digits. This only separates modules when no module id on the page is a prefix of
    /// another, which holds for 10 and 16.
    /// </summary>
    static string[] TabHeaders(string html, int moduleId)
    {
        MatchCollection m = Regex.Matches(html, "<li id=\"LiveTab" + moduleId + "\\d+\"><a [^>]*>([^<]*)</a>");
        string[] headers = new string[m.Count];
        for (int i = 0; i < m.Count; i++) headers[i] = m[i].Groups[1].Value;
        return headers;
    }

    /// <summary>
    /// Escapes the text so that characters such as '.' or '?' are counted literally.
    /// </summary>
    static int Count(string html, string text) { return Regex.Matches(html, Regex.Escape(text)).Count; }

    [Fact]
    public void TheLayoutRendersForTheReadersCultureAndRoles()
    {
        string html = _site.Get("tabid=1").Html;
        // The first header embeds its position and the number of tabs shown, so it reads 1/4 for
        // the default culture and 1/5 in German, where one more tab appears.
        Assert.Equal(new[] { "Welcome 1/4", "Later", "Modules", "Wrapped" }, TabHeaders(html, 10));
        // The double space is where an anonymous reader's name would go. The admin page fills that
        // spot with the display name.
        Assert.Contains("<p>Hello  on Example Portal, tab Welcome</p>", html);
        Assert.Contains("href=\"/desktopmodules/LiveTabs/Themes/Default/Default.css\"", html);
        Assert.Equal(2, Count(html, "/WebResource.axd?d="));
        // The tabs call keeps the selected tab in a cookie named after the wrapper. The cookie
        // test later sends that cookie back.
        Assert.Contains("jQuery(\"#LiveTabsWrapper10\").tabs({cookie:{name:\"LiveTabsWrapper10\",expires:30,path:\"/\"},fx:{opacity:\"toggle\"}});", html);
        Assert.Contains("<div style=\"width:600px\" class=\"livetabsdefaultdefault\">", html);
        Assert.Contains("<div style=\"height:300px; overflow:auto;\" id=\"LiveTabsContent100\"", html);
        Assert.Contains("<p class=\"LiveTabsFooter\">Skin template footer</p>", html);
        // The second module has only a German tab: the "fall" tab stands in, alone, with its header hidden.
        Assert.Contains("<ul id=\"LiveTabs16\" style=\"display:none;\">", html);
        Assert.Equal(new[] { "Fall back" }, TabHeaders(html, 16));
        // Both modules track clicks.
        Assert.Contains("jQuery('#LiveTabsWrapper10').bind('tabsshow'", html);
        Assert.Contains("jQuery('#LiveTabsWrapper16').bind('tabsshow'", html);

        string german = _site.Get("tabid=1&language=de-DE").Html;
        Assert.Equal(new[] { "Welcome 1/5", "Deutsch", "Later", "Modules", "Wrapped" }, TabHeaders(german, 10));
        Assert.Equal(new[] { "Nur Deutsch" }, TabHeaders(german, 16));

        // An ordinary user does not see the Subscribers tab, while the admin does.
        Assert.DoesNotContain("Subscribers", string.Join(",", TabHeaders(_site.Get("tabid=1&user=user").Html, 10)));
        string admin = _site.Get("tabid=1&user=admin").Html;
        Assert.Contains("Subscribers", TabHeaders(admin, 10));
        Assert.Contains("Hello Administrator Account", admin);
    }

    [Fact]
    public void ModulesAreInjectedIntoTabsAndHiddenFromTheirPanes()
    {
        string html = _site.Get("tabid=1").Html;
        // The injected module's content appears exactly once, inside its tab, and its container
        // heading is gone from its own pane.
        Assert.Equal(1, Count(html, "Local HTML content"));
        Assert.DoesNotContain("<h2 class=\"Head\">Local HTML</h2>", html);
        Assert.Contains("Other page HTML content", html);
        // Expired content is shown only to the admin, as the admin page below confirms.
        Assert.DoesNotContain("Expired HTML content", html);
        // Newlines are stripped so that the pattern can span the wrapped module's markup between
        // the Before text and its content.
        Assert.Matches("Before <div id=\"ctr10_LiveTabsiMod13\">.*Wrapped HTML content", html.Replace("\n", ""));
        Assert.Contains(" middle  after ", html);

        string admin = _site.Get("tabid=1&user=admin").Html;
        Assert.Contains("Expired HTML content", admin);
        Assert.Contains("Secret HTML content", admin);
        // For the admin, the secret module is rendered once, not both in its tab and in its pane.
        Assert.Equal(1, Count(admin, "Secret HTML content"));
    }

    [Fact]
    public void StaticLinksAndLoadOnDemandOpenTheirTab()
    {
        SiteFixture.Page page = _site.Get("tabid=1");
        // A load-on-demand tab first renders only a loading image and a postback call that names
        // its content control.
        Assert.Contains("<img src=\"/DesktopModules/LiveTabs/Resources/Images/LoadOnDemand.gif\" />", page.Html);
        Assert.DoesNotContain("Loaded on demand content", page.Html);
        Assert.Contains("__doPostBack('LiveTabsContent104')", page.Html);

        // Posting that event target renders the content and reopens the module with the second
        // tab, index 1, selected.
        string posted = _site.PostBack(page, "__EVENTTARGET", "LiveTabsContent104").Html;
        Assert.Contains("Loaded on demand content", posted);
        Assert.Contains("tabs({selected:1,", posted);

        // LiveTabId in the query selects the same tab without a postback and also scrolls the page
        // to the module.
        string linked = _site.Get("tabid=1&LiveTabId=104").Html;
        Assert.Contains("Loaded on demand content", linked);
        Assert.Contains("tabs({selected:1,", linked);
        Assert.Contains("jQuery.scrollTo(\"#LiveTabsWrapper10\",3e3,{offset:{top:-150}});", linked);

        // A wrapper cookie value of 2 selects the third tab when neither a postback nor a
        // LiveTabId chooses one.
        Assert.Contains("tabs({selected:2,", _site.Get("tabid=1", cookie: "LiveTabsWrapper10=2").Html);

        // Module 22 with a tab id that repeats the module id: tab 22 is "2222".
        SiteFixture.Page form = _site.Get("tabid=5&mid=22&ctl=ImportModule&user=admin");
        // The import posts the XML and the Import button through the admin form. Selecting index 1
        // afterwards shows that the combined id resolved to the second imported tab.
        _site.PostBack(form, "txtContent", "<LiveTabs><Tabs><Tab><TabId>2</TabId><TabName>Two</TabName><Locale>all</Locale></Tab><Tab><TabId>22</TabId><TabName>Twenty-two</TabName><Locale>all</Locale></Tab></Tabs></LiveTabs>", "cmdImport", "Import");
        Assert.Contains("#LiveTabsWrapper22\").tabs({selected:1", _site.Get("tabid=5&LiveTabId=2222").Html);
    }

    [Fact]
    public void TheLicenceGatesTheModule()
    {
        // The finally block restores the licence file whichever assertion fails, because the other
        // site tests assume a fresh trial.
        try
        {
            string host = _site.Get("tabid=1&user=host").Html;
            // Only the host sees the trial status and the licence link. Anonymous readers see
            // nothing of it.
            Assert.Contains("Status: Trial - 14 Days Remaining</span> <a class=\"NormalRed\" href=\"/Default.aspx?tabid=1&ctl=License&mid=10\">", host);
            Assert.DoesNotContain("Days Remaining", _site.Get("tabid=1").Html);

            // A trial start fifteen days back is past the fourteen days shown above, so the module
            // is replaced by the expired notice and its wrapper disappears.
            File.WriteAllText(SiteFixture.LicenseFile, "TrialStart=" + DateTime.UtcNow.AddDays(-15).ToString("o") + "\n");
            string expired = _site.Get("tabid=1").Html;
            Assert.Contains("Live Tabs Trial Expired!", expired);
            Assert.DoesNotContain("LiveTabsWrapper10", expired);
            Assert.Contains("Activate License", _site.Get("tabid=1&user=host").Html);

            SiteFixture.ResetLicense();
            // A directory at the licence file's path makes reading the licence fail. The page must
            // still answer 200, with an error message in place of the module.
            Directory.CreateDirectory(SiteFixture.LicenseFile);
            SiteFixture.Page failing = _site.Get("tabid=1");
            Assert.Equal(HttpStatusCode.OK, failing.Status);
            Assert.Contains("Error: the module is currently unavailable.", failing.Html);
            Assert.DoesNotContain("LiveTabsWrapper10", failing.Html);
        }
        finally
        {
            SiteFixture.ResetLicense();
        }
    }

    [Fact]
    public void TheActionMenuOffersOptionsTabsAndForTheHostTheLicenceManager()
    {
        string admin = _site.Get("tabid=1&user=admin").Html;
        // Admins get the Options and Manage Tabs entries, but the License Manager entry appears
        // only for the host, and anonymous pages get no Options entry.
        Assert.Contains("<a href=\"/Default.aspx?tabid=1&amp;ctl=Options&amp;mid=10\">Options</a>", admin);
        Assert.Contains("<a href=\"/Default.aspx?tabid=1&amp;ctl=Edit&amp;mid=10\">Manage Tabs</a>", admin);
        Assert.DoesNotContain("License Manager", admin);
        Assert.DoesNotContain("ctl=Options", _site.Get("tabid=1").Html);
        Assert.Contains("<a href=\"/Default.aspx?tabid=1&amp;ctl=License&amp;mid=10\">License Manager</a>", _site.Get("tabid=1&user=host").Html);
    }

    [Fact]
    public void TheLicenceScreenRequestsAndAppliesKeysThatTheServerRefuses()
    {
        SiteFixture.Page menu = _site.Get("tabid=1&mid=10&ctl=License&user=host");
        Assert.Contains("Status: Trial - 14 Days Remaining", menu.Html);
        Assert.Contains("Product: Live Tabs | DevBuild Edition", menu.Html);
        Assert.Contains("alt=\"Request Activation Key\"", menu.Html);

        SiteFixture.Page request = _site.Click(menu, "bRequestKey");
        // The email box's posted name is read from the returned form so that the next click can
        // fill that field.
        string email = SiteFixture.Name(request, "tbEmail");
        Assert.Contains("Please enter a valid email address.", _site.Click(request, "bRequestKeySubmit", email, "not-an-email").Html);
        Assert.Contains("Localhost domain names cannot be activated.", _site.Click(request, "bRequestKeySubmit", email, "buyer@example.com").Html);
        SiteFixture.Page byAddress = _site.Click(_site.Get("tabid=1&mid=10&ctl=License&user=host", "127.0.0.1"), "bRequestKey");
        Assert.Contains("We were unable to locate a valid license", _site.Click(byAddress, "bRequestKeySubmit", email, "buyer@example.com").Html);
        Assert.Contains("alt=\"Purchase License\"", _site.Click(request, "bRequestKeyCancel").Html);

        SiteFixture.Page apply = _site.Click(menu, "bApplyKey");
        string key = SiteFixture.Name(apply, "tbActivationKey");
        // A key of the wrong shape and a well-formed key that the server refuses both give the
        // same error, and neither shows the success message.
        Assert.Contains("Invalid Activation Key", _site.Click(apply, "bApplyKeySubmit", key, "SHORT").Html);
        string refused = _site.Click(apply, "bApplyKeySubmit", key, "ABCD-EFGH-IJKL-MNOP-QRST-UVWX-YZ01-2345").Html;
        Assert.Contains("Invalid Activation Key", refused);
        Assert.DoesNotContain("successfully activated", refused);

        SiteFixture.Page purchase = _site.Click(menu, "bPurchaseKey");
        // Purchase answers with a redirect (302 Found) instead of a page.
        Assert.Equal(HttpStatusCode.Found, purchase.Status);
        Assert.Equal("http://store.example/store.aspx?addcart=00000000-0000-0000-0000-000000000000", purchase.Location);
    }
}
