/*
 * Exercises the module's data layer against a fresh database. First it installs the DNN core
 * schema and the module's 01.00.00 script. It then inserts two pages straight into the Tabs table
 * and saves a 301 redirect for page 2 through the provider. Last, it reads portal 0's pages back
 * with their redirects and prints the portal's redirect counts. The page inserts come before
 * GetTab(2) so that page 2 is already in the table when the provider reads it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using branoRo.DNN.Modules.UrlMaster.Data;
using branoRo.DNN.Modules.UrlMaster.Entities;
using DotNetNuke.Common.Utilities;
using Microsoft.ApplicationBlocks.Data;

// Uses the URL data provider as the module does: installs the scripts into an empty database,
// saves a redirect for a page, then loads the portal's pages with their redirects and counts.
class Program
{
    static void Main()
    {
        DotNetNuke.Data.DataProvider core = DotNetNuke.Data.DataProvider.Instance();
        core.InstallCoreSchema();
        // The script is read from the application base directory, so it must be copied next to the
        // executable; if it is absent, File.ReadAllText throws FileNotFoundException before
        // anything else runs.
        core.ExecuteScript(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "01.00.00.SqlDataProvider")));
        // The table name gets the same owner and qualifier prefix that the providers put on every
        // table they query.
        string tabs = Config.GetDataBaseOwner() + Config.GetObjectQualifer() + "Tabs";
        foreach (string name in new[] { "Home", "Products" })
        {
            // Home gets TabID 1 and Products gets 2. TabOrder reuses the id, so the pages sort in
            // that order, and the columns left out take the table's defaults.
            SqlHelper.ExecuteNonQuery(Config.GetConnectionString(), CommandType.Text,
                "INSERT INTO " + tabs + " (TabID, TabOrder, PortalID, TabName, IsDeleted, CultureCode) VALUES (@TabID, @TabID, 0, @TabName, 0, 'en-US')",
                new SqlParameter("@TabID", name == "Home" ? 1 : 2), new SqlParameter("@TabName", name));
        }

        DataProvider provider = DataProvider.Instance();
        TabRedirectInfoCol redirects = provider.GetTab(2).TabRedirects;
        // The redirect is built with its own list as parent, then added to that list, and the
        // whole list is saved in one call; CultureCode is an empty string rather than null.
        TabRedirectInfo redirect = new TabRedirectInfo(redirects) { TabId = 2, Url = "/products.aspx", HttpStatus = "301", CultureCode = "" };
        redirects.Add(redirect);
        provider.Save(redirects);
        Console.WriteLine("Saved redirect " + redirect.SeqNum + " for page 2: " + redirect.Url);

        // The two false arguments are the includeAdminTabs and includeHostTabs parameters declared
        // on DataProvider.
        foreach (KeyValuePair<int, TabInfoEx> tab in provider.GetTabs(0, false, false))
        {
            Console.WriteLine("Page " + tab.Key + " " + tab.Value.Tab.TabName + ": " + tab.Value.TabRedirects.Count + " redirect(s)");
            foreach (TabRedirectInfo tr in tab.Value.TabRedirects)
                Console.WriteLine("  " + tr.SeqNum + " " + tr.HttpStatus + " " + tr.Url + " (" + tr.CultureCode + ")");
        }

        int customUrls, redirectUrls, customAliases, cultureCodes, total;
        // The out arguments follow the declared order: custom urls, redirect urls, custom aliases,
        // culture codes, then the total.
        provider.GetRedirectCounts(0, out customUrls, out redirectUrls, out customAliases, out cultureCodes, out total);
        Console.WriteLine("Counts: custom urls " + customUrls + ", redirect urls " + redirectUrls + ", custom aliases " + customAliases + ", cultures " + cultureCodes + ", total " + total);
    }
}
