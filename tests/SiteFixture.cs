using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using Xunit;

/// <summary>
/// Starts the example site as the README does, on free ports: the SQL Server stand-in with an empty
/// database and the web server stand-in over a copy of the site whose web.config points at it. The
/// module starts a fresh trial. Requests are made as a browser would, postbacks with the page's
/// hidden fields.
/// </summary>
public class SiteFixture : SqlServerFixture
{
    readonly Process _web;
    readonly string _siteDir = Path.Combine(Path.GetTempPath(), "dnn-site-" + Guid.NewGuid().ToString("N"));
    public readonly int WebPort = FreePort();
    public static readonly string LicenseFile = Path.Combine(Root, "002_TormelioDNNModulesLiveTabs/src/License.lic");

    public SiteFixture() : base(false)
    {
        string site = Path.Combine(Root, "stubs/DotNetNuke/Site");
        Directory.CreateDirectory(_siteDir);
        foreach (string entry in Directory.GetFileSystemEntries(site).Where(e => Path.GetFileName(e) != "web.config"))
            Process.Start("ln", "-s \"" + entry + "\" \"" + Path.Combine(_siteDir, Path.GetFileName(entry)) + "\"").WaitForExit();
        File.WriteAllText(Path.Combine(_siteDir, "web.config"), Regex.Replace(File.ReadAllText(Path.Combine(site, "web.config")), @"127\.0\.0\.1,\d+", "127.0.0.1," + Port));
        ResetLicense();
        _web = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(site, "bin/WebHost.exe") + "\" \"" + _siteDir + "\" " + WebPort) { UseShellExecute = false, RedirectStandardOutput = true });
        if (_web.StandardOutput.ReadLine() == null)
            throw new InvalidOperationException("The web server stand-in did not start");
    }

    /// <summary>A fresh install: the next licence check begins the trial.</summary>
    public static void ResetLicense()
    {
        if (Directory.Exists(LicenseFile)) Directory.Delete(LicenseFile);
        if (File.Exists(LicenseFile)) File.Delete(LicenseFile);
    }

    public class Page
    {
        public HttpStatusCode Status;
        public string Html, Location, Url;
    }

    public Page Get(string query, string host = "localhost", string cookie = null)
    {
        return Send(new HttpRequestMessage(HttpMethod.Get, Url(host, query)), cookie);
    }

    /// <summary>Posts the page's form back with its hidden fields and the given ones.</summary>
    public Page PostBack(Page page, params string[] fields)
    {
        var values = new Dictionary<string, string>();
        foreach (Match m in Regex.Matches(page.Html, "<input type=\"hidden\" name=\"([^\"]*)\" id=\"[^\"]*\" value=\"([^\"]*)\""))
            values[m.Groups[1].Value] = WebUtility.HtmlDecode(m.Groups[2].Value);
        for (int i = 0; i < fields.Length; i += 2)
            values[fields[i]] = fields[i + 1];
        return Send(new HttpRequestMessage(HttpMethod.Post, page.Url) { Content = new FormUrlEncodedContent(values) }, null);
    }

    /// <summary>Clicks an image button: posts the page back with the button's click position.</summary>
    public Page Click(Page page, string id, params string[] fields)
    {
        string name = Name(page, id);
        return PostBack(page, fields.Concat(new[] { name + ".x", "1", name + ".y", "1" }).ToArray());
    }

    /// <summary>The form name of the control whose name ends with the id, e.g. ctr10$bApplyKey.</summary>
    public static string Name(Page page, string id)
    {
        return Regex.Match(page.Html, "name=\"([^\"]*\\$" + Regex.Escape(id) + ")\"").Groups[1].Value;
    }

    string Url(string host, string query) { return "http://" + host + ":" + WebPort + "/Default.aspx?" + query; }

    Page Send(HttpRequestMessage request, string cookie)
    {
        if (cookie != null)
            request.Headers.Add("Cookie", cookie);
        using (var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { Timeout = TimeSpan.FromMinutes(3) })
        {
            HttpResponseMessage response = client.SendAsync(request).Result;
            return new Page
            {
                Status = response.StatusCode,
                Html = response.Content.ReadAsStringAsync().Result,
                Location = response.Headers.Location == null ? null : response.Headers.Location.ToString(),
                Url = request.RequestUri.ToString()
            };
        }
    }

    public override void Dispose()
    {
        _web.Kill();
        _web.WaitForExit();
        Process.Start("rm", "-rf \"" + _siteDir + "\"").WaitForExit();
        ResetLicense();
        base.Dispose();
    }
}

[CollectionDefinition("site")]
public class SiteCollection : ICollectionFixture<SiteFixture>
{
}
