using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using Microsoft.ApplicationBlocks.Data;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using Xunit;

/// <summary>
/// Starts the SQL Server stand-in (built with the solution) on a free port with a new database file, points the
/// SiteSqlServer connection string at it, and stops it at the end.
/// </summary>
public class SqlServerFixture : IDisposable
{
    readonly Process _server;
    public readonly string DatabaseFile = Path.Combine(Path.GetTempPath(), "dnn-tests-" + Guid.NewGuid().ToString("N") + ".db");
    public readonly int Port;
    public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));

    public SqlServerFixture() : this(true) { }

    /// <summary>With install, the test process itself uses the database: its schemas are installed.</summary>
    protected SqlServerFixture(bool install)
    {
        string dll = Path.Combine(Root, "stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll");
        Port = FreePort();
        _server = Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\" --port " + Port + " --database \"" + DatabaseFile + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
        if (_server.StandardOutput.ReadLine() == null)
            throw new InvalidOperationException("The SQL Server stand-in did not start");
        if (!install)
            return;

        // The configuration is read only once loaded; the test run lifts that for its own connection string.
        ConnectionStringSettings settings = ConfigurationManager.ConnectionStrings["SiteSqlServer"];
        (typeof(ConfigurationElement).GetField("readOnly", BindingFlags.NonPublic | BindingFlags.Instance)
            ?? typeof(ConfigurationElement).GetField("_bReadOnly", BindingFlags.NonPublic | BindingFlags.Instance)).SetValue(settings, false);
        settings.ConnectionString = Regex.Replace(settings.ConnectionString, @"127\.0\.0\.1,\d+", "127.0.0.1," + Port);

        DotNetNuke.Data.DataProvider.Instance().InstallCoreSchema();
        DotNetNuke.Data.DataProvider.Instance().ExecuteScript(File.ReadAllText(Path.Combine(Root, "001_branoRoDNNModulesUrlMasterData/src/Providers/DataProviders/SqlDataProvider/01.00.00.SqlDataProvider")));
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Runs SQL with the values bound as @p0, @p1, ...; owner and qualifier tokens are replaced.</summary>
    public static void Exec(string sql, params object[] values)
    {
        var parms = new SqlParameter[values.Length];
        for (int i = 0; i < values.Length; i++)
            parms[i] = new SqlParameter("@p" + i, values[i] ?? DBNull.Value);
        SqlHelper.ExecuteNonQuery(DotNetNuke.Common.Utilities.Config.GetConnectionString(), CommandType.Text, sql.Replace("{databaseOwner}", "dbo.").Replace("{objectQualifier}", ""), parms);
    }

    public virtual void Dispose()
    {
        _server.Kill();
        _server.WaitForExit();
        File.Delete(DatabaseFile);
    }
}

[CollectionDefinition("database")]
public class DatabaseCollection : ICollectionFixture<SqlServerFixture>
{
}
