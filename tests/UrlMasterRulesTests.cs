/*
 * Checks the parts of the URL data provider that run without a database. These are how each record
 * type chooses its stored procedure, which parameters it sends and in which direction, how change
 * tracking behaves, the clamping of dates, and the write-back of output parameters by property
 * name. Records are built with a null collection so that they stand alone.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using branoRo.DNN.Modules.UrlMaster.Data;
using branoRo.DNN.Modules.UrlMaster.DBClasses;
using branoRo.DNN.Modules.UrlMaster.Entities;
using Xunit;

// The rules of the URL data provider that need no database.
public class UrlMasterRulesTests
{
    /// <summary>
    /// The new and delete flags are set after the initializer, and those two flags decide both the
    /// procedure name and the shape of the parameters.
    /// </summary>
    static TabRedirectInfo Redirect(bool isNew, bool delete = false)
    {
        var tr = new TabRedirectInfo(null) { TabId = 5, SeqNum = 2, HttpStatus = "301", CultureCode = "en-US" };
        tr.IsNew = isNew;
        tr.MarkedDelete = delete;
        return tr;
    }

    [Fact]
    public void ProcedureNamesPutDeleteFirst()
    {
        // The delete mark wins even on a record that was never saved, so MarkedDelete is checked
        // before IsNew.
        Assert.Equal("AddTabRedirect", TabRedirectInfoSql.GetSpName(Redirect(true)));
        Assert.Equal("UpdateTabRedirect", TabRedirectInfoSql.GetSpName(Redirect(false)));
        Assert.Equal("DeleteTabRedirect", TabRedirectInfoSql.GetSpName(Redirect(true, true)));
        // A fresh alias skin starts out new, so Add is chosen without setting IsNew.
        var tas = new TabAliasSkinInfo(null);
        Assert.Equal("AddTabAliasSkin", TabAliasSkinInfoSql.GetSpName(tas));
        tas.IsNew = false;
        Assert.Equal("UpdateTabAliasSkin", TabAliasSkinInfoSql.GetSpName(tas));
        tas.MarkedDelete = true;
        Assert.Equal("DeleteTabAliasSkin", TabAliasSkinInfoSql.GetSpName(tas));
        var log = new Site404LogInfo(null) { MarkedDelete = true };
        Assert.Equal("DeleteSite404Log", Site404LogInfoSql.GetSpName(log));
        var action = new UserProfileAction(null);
        Assert.Equal("AddUserProfileAction", UserProfileActionSql.GetSpName(action));
        action.IsNew = false;
        Assert.Equal("UpdateUserProfileAction", UserProfileActionSql.GetSpName(action));
        action.MarkedDelete = true;
        Assert.Equal("DeleteUserProfileAction", UserProfileActionSql.GetSpName(action));
    }

    [Fact]
    public void SequenceNumbersAreInputOutputOnlyForNewRecords()
    {
        // A new redirect sends eight parameters, with @SeqNum at index 1 as InputOutput so that
        // the procedure can return the assigned number. Its unset value at index 2 goes out as an
        // empty string.
        var added = TabRedirectInfoSql.GetSaveSQLParameters(Redirect(true));
        Assert.Equal(8, added.Length);
        Assert.Equal(ParameterDirection.InputOutput, added[1].Direction);
        Assert.Equal("", added[2].Value);
        Assert.Equal(ParameterDirection.Input, TabRedirectInfoSql.GetSaveSQLParameters(Redirect(false))[1].Direction);
        // A delete sends only the key pair, the tab id and the sequence number.
        Assert.Equal(new[] { "@TabId", "@SeqNum" }, TabRedirectInfoSql.GetSaveSQLParameters(Redirect(true, true)).Select(p => p.ParameterName));
        Assert.Equal("SeqNum", TabRedirectInfoSql.GetOutputParameterNames(Redirect(true))["@SeqNum"]);
        // Existing records have no output parameters, so nothing is written back onto them.
        Assert.Empty(TabRedirectInfoSql.GetOutputParameterNames(Redirect(false)));

        var log = new Site404LogInfo(null);
        // For a 404 log, the sequence number sits at index 2.
        Assert.Equal(ParameterDirection.InputOutput, Site404LogInfoSql.GetSaveSQLParameters(log)[2].Direction);
        log.IsNew = false;
        Assert.Equal(ParameterDirection.Input, Site404LogInfoSql.GetSaveSQLParameters(log)[2].Direction);
        Assert.Equal("SequenceNum", Site404LogInfoSql.GetOutputParameterNames(log)["@SequenceNum"]);

        Assert.Equal(7, UserProfileActionSql.GetSaveSQLParameters(new UserProfileAction(null)).Length);
        // Profile actions are deleted by portal id alone, which is also the key
        // GetUserProfileActions uses.
        Assert.Equal("@PortalID", UserProfileActionSql.GetDeleteSQLParameters(new UserProfileAction(null))[0].ParameterName);
    }

    [Fact]
    public void RecordsAreNewUntilSavedAndDirtyOnceChanged()
    {
        var tr = new TabRedirectInfo(null);
        Assert.True(tr.IsNew);
        Assert.False(tr.IsDirty);
        tr.Url = "/old";
        Assert.True(tr.IsDirty);

        var table = new DataTable();
        foreach (var c in new[] { "TabId", "SeqNum", "RedirectTabId", "PortalAliasId", "PortalAliasUsage" })
            table.Columns.Add(c, typeof(int));
        foreach (var c in new[] { "Url", "HttpStatus", "CultureCode" })
            table.Columns.Add(c, typeof(string));
        // The row holds a null PortalAliasId and a null CultureCode to exercise the defaults that
        // Fill applies.
        table.Rows.Add(7, 3, -1, DBNull.Value, 1, "/a", "200", DBNull.Value);
        var reader = table.CreateDataReader();
        reader.Read();
        TabRedirectInfoSql.Fill(reader, tr);
        // A null culture becomes "Default" and a null alias id becomes -1. Filling clears IsDirty
        // and IsNew even though Url had been changed before.
        Assert.Equal("Default", tr.CultureCode);
        Assert.Equal(-1, tr.PortalAliasId);
        Assert.Equal(1, (int)tr.PortalAliasUsage);
        Assert.False(tr.IsDirty);
        Assert.False(tr.IsNew);
    }

    [Fact]
    public void SafeSqlDateMovesDatesBeforeSqlServersRange()
    {
        // DateTime.MinValue lies below SQL Server's datetime range, so it is clamped up to the
        // date in the assertion. Dates inside the range pass through unchanged.
        Assert.Equal(new DateTime(1900, 1, 1), SqlDataProvider.SafeSqlDate(DateTime.MinValue));
        Assert.Equal(new DateTime(2020, 5, 1), SqlDataProvider.SafeSqlDate(new DateTime(2020, 5, 1)));
        var tas = new TabAliasSkinInfo(null);
        // An alias skin with an unset CreatedOnDate sends the clamped date as its fifth parameter.
        Assert.Equal(new DateTime(1900, 1, 1), TabAliasSkinInfoSql.GetSaveSQLParameters(tas)[4].Value);
    }

    [Fact]
    public void OutputParametersAreWrittenBackByName()
    {
        var provider = new SqlDataProvider();
        var tr = Redirect(true);
        var seq = new SqlParameter("@SeqNum", 9) { Direction = ParameterDirection.InputOutput };
        var url = new SqlParameter("@Url", "/x");
        // Only parameters named in the map and marked for output are copied back. @SeqNum sets
        // SeqNum to 9, the input-only @Url is skipped, and the null entry is passed over.
        provider.WriteBackOutputParameters(tr, new Dictionary<string, string> { { "@SeqNum", "SeqNum" }, { "@Url", "Url" } }, new IDbDataParameter[] { seq, url, null });
        Assert.Equal(9, tr.SeqNum);
        Assert.Null(tr.Url);

        // An unknown property name throws PropertyNotFoundException, both when looked up directly
        // and when a map entry names it.
        Assert.Throws<PropertyNotFoundException>(() => provider.GetPropertyInfo(tr, "NoSuchProperty"));
        Assert.Throws<PropertyNotFoundException>(() => provider.WriteBackOutputParameters(tr, new Dictionary<string, string> { { "@SeqNum", "Missing" } }, new IDbDataParameter[] { seq }));
    }
}
