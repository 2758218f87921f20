/*
 * Each test asks the shared SiteFixture for pages by query string, posts forms back through
 * PostBack and asserts on fragments of the returned HTML. The "site" collection shares one site
 * and database across tests, so anything a test changes stays changed for the tests that follow.
 * This includes module 21's settings and tabs and module 22's imported content. Some checks depend
 * on state that is already there, such as tab ids 100 to 102 and module 20 on another page.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

// The tabbed-content module's settings, search indexing, export and import, through the host's screens.
[Collection("site")]
public class LiveTabsHostScreensTests
{
    readonly SiteFixture _site;

    public LiveTabsHostScreensTests(SiteFixture site) { _site = site; }

    /// <summary>
    /// Only the first textarea on the page is used. Its content is HTML-decoded and the line break
    /// right after the opening tag is dropped. A page with no textarea gives an empty string,
    /// because the unmatched group's value is empty.
    /// </summary>
    static string TextArea(SiteFixture.Page page)
    {
        return WebUtility.HtmlDecode(Regex.Match(page.Html, "<textarea[^>]*>(.*?)</textarea>", RegexOptions.Singleline).Groups[1].Value).TrimStart('\r', '\n');
    }

    [Fact]
    public void SettingsSaveAndImportACssTabsModule()
    {
        SiteFixture.Page settings = _site.Get("tabid=5&mid=21&ctl=Module&user=admin");
        Assert.Contains("Use DNN jQuery:", settings.Html);
        // This requires fresh state: no checkbox on the settings screen is checked before this
        // test saves one.
        Assert.DoesNotContain("checked=\"checked\"", settings.Html);
        Assert.Equal(HttpStatusCode.Found, _site.PostBack(settings, "ctr21$cbUseDNNJquery", "on", "__EVENTTARGET", "cmdUpdate").Status);
        Assert.Contains("id=\"ctr21_cbUseDNNJquery\" type=\"checkbox\" name=\"ctr21$cbUseDNNJquery\" checked=\"checked\"", _site.Get("tabid=5&mid=21&ctl=Module&user=admin").Html);

        // Ticking the import box posts back with the box itself as the event target. The answer is
        // a page listing the CSS Tabs modules that can be imported, including module 20.
        SiteFixture.Page import = _site.PostBack(settings, "ctr21$cbImportCSSTabs", "on", "__EVENTTARGET", "ctr21$cbImportCSSTabs");
        Assert.Contains("<option value=\"20\">Other page &gt; Old CSS Tabs</option>", import.Html);
        string done = _site.PostBack(import, "ctr21$ddlCSSTabs", "20", "__EVENTTARGET", "ctr21$bImportModule").Html;
        Assert.Contains("CSS Tabs module successfully imported...", done);
        Assert.Contains("alert(\"CSS Tabs module successfully imported...\");", done);

        string page = _site.Get("tabid=5&user=admin").Html;
        Assert.Contains("<a href=\"#LiveTabsContent210\">About</a>", page);
        Assert.Contains("<b>About us</b>", page);
        Assert.Contains("<a href=\"#LiveTabsContent211\">News</a>", page);
        Assert.Matches("LiveTabsContent212.*Other page HTML content", page.Replace("\n", ""));
        Assert.Contains("tabs({cookie:{name:\"LiveTabsWrapper21\",expires:30,path:\"/\"},event:\"mouseover\"});", page);

        // The export is wrapped in CDATA and declares utf-16 for a string that is already decoded.
        // Both are stripped so that XElement.Parse accepts it.
        XElement about = XElement.Parse(TextArea(_site.Get("tabid=5&mid=21&ctl=ExportModule&user=admin")).Replace("<![CDATA[", "").Replace("]]>", "").Replace("encoding=\"utf-16\"", ""))
            .Descendants("Tab").First(t => (string)t.Element("TabName") == "About");
        Assert.Equal(new[] { "3" }, about.Element("Permissions").Elements().Select(e => e.Value));
        // The About tab's permission list holds only 3, so the page requested without user=admin
        // must not show it.
        Assert.DoesNotContain(">About</a>", _site.Get("tabid=5").Html);
        Assert.Equal("true", (string)about.Element("Searchable"));
        Assert.Contains("<td>21</td><td>About</td><td>About - About summary</td>", _site.Get("tabid=1&ctl=SearchIndex").Html);

        // A module that already has tabs offers no import.
        Assert.DoesNotContain("Import CSS Tabs:", _site.Get("tabid=5&mid=21&ctl=Module&user=admin").Html);
    }

    [Fact]
    public void SearchableTabsBecomeSearchItemsWithTheirLanguage()
    {
        string index = _site.Get("tabid=1&ctl=SearchIndex").Html;
        Assert.Contains("<td>10</td><td>Welcome</td><td>Welcome - Welcome summary</td><td>100</td><td>/Default.aspx?tabid=1&amp;LiveTabId=100</td>", index);
        // Tab 101 carries its language in the search URL, while tabs 100 and 102 have none.
        Assert.Contains("<td>101</td><td>/Default.aspx?tabid=1&amp;language=de-DE&amp;LiveTabId=101</td>", index);
        Assert.Contains("<td>102</td><td>/Default.aspx?tabid=1&amp;LiveTabId=102</td>", index);
        Assert.DoesNotContain("<td>Later</td>", index);
    }

    [Fact]
    public void ExportedLayoutsImportIntoAnotherModule()
    {
        string menu = _site.Get("tabid=1&user=admin").Html;
        Assert.Contains("<a href=\"/Default.aspx?tabid=1&amp;ctl=ExportModule&amp;mid=10\">Export Content</a>", menu);
        Assert.Contains("<a href=\"/Default.aspx?tabid=1&amp;ctl=ImportModule&amp;mid=10\">Import Content</a>", menu);

        string exported = TextArea(_site.Get("tabid=1&mid=10&ctl=ExportModule&user=admin"));
        Assert.StartsWith("<![CDATA[<?xml", exported);
        Assert.EndsWith("</LiveTabs>]]>", exported);
        // Module 23 has nothing to export, so its textarea is empty.
        Assert.Equal("", TextArea(_site.Get("tabid=5&mid=23&ctl=ExportModule&user=admin")));

        Func<string, string> import = content =>
        {
            SiteFixture.Page form = _site.Get("tabid=5&mid=22&ctl=ImportModule&user=admin");
            Assert.Contains("Imported.", _site.PostBack(form, "txtContent", content, "cmdImport", "Import").Html);
            return _site.Get("tabid=5").Html;
        };
        Assert.Contains("<a href=\"#LiveTabsContent220\">Welcome 1/4</a>", import(exported));
        string unwrapped = TextArea(_site.Get("tabid=1&mid=16&ctl=ExportModule&user=admin"));
        // Substring(9, Length - 12) cuts the leading "<![CDATA[" (9 characters) and the trailing
        // "]]>" (3 characters), so 9 + 3 = 12. This shows that unwrapped XML imports too.
        Assert.Contains("<a href=\"#LiveTabsContent221\">Fall back</a>", import(unwrapped.Substring(9, unwrapped.Length - 12)));

        string log = Path.Combine(SqlServerFixture.Root, "stubs/DotNetNuke/Site/App_Data/Exceptions.log");
        // The log's current length is recorded first, so that only text written by the failing
        // import below is searched.
        long logged = File.Exists(log) ? new FileInfo(log).Length : 0;
        // Content that is not a layout still reports "Imported." through the lambda. It renders no
        // tabs wrapper, is exported back exactly as given, and leaves an InvalidOperationException
        // in the log.
        Assert.DoesNotContain("LiveTabsWrapper22", import("not a layout"));
        Assert.Equal("<![CDATA[not a layout]]>", TextArea(_site.Get("tabid=5&mid=22&ctl=ExportModule&user=admin")));
        Assert.Contains("System.InvalidOperationException", File.ReadAllText(log).Substring((int)logged));
    }
}
