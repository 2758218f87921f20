// Stand-in for DotNetNuke's core data provider: runs SQL text and install scripts against the
// site database, with DNN's {databaseOwner} and {objectQualifier} tokens replaced.
using System.Data;
using System.Text.RegularExpressions;
using DotNetNuke.Common.Utilities;
using Microsoft.ApplicationBlocks.Data;

namespace DotNetNuke.Data
{
    public class DataProvider
    {
        private static DataProvider _instance = new DataProvider();

        public static DataProvider Instance()
        {
            return _instance;
        }

        public string ConnectionString { get { return Config.GetConnectionString(); } }

        private string ReplaceTokens(string sql)
        {
            return sql.Replace("{databaseOwner}", Config.GetDataBaseOwner()).Replace("{objectQualifier}", Config.GetObjectQualifer());
        }

        public IDataReader ExecuteSQL(string sql)
        {
            return SqlHelper.ExecuteReader(ConnectionString, CommandType.Text, ReplaceTokens(sql));
        }

        /// <summary>Installs the host's core tables.</summary>
        public void InstallCoreSchema()
        {
            using (System.IO.StreamReader reader = new System.IO.StreamReader(typeof(DataProvider).Assembly.GetManifestResourceStream("DotNetNuke.Core.SqlDataProvider")))
                ExecuteScript(reader.ReadToEnd());
        }

        /// <summary>Runs a script batch by batch; batches are split on lines that hold only GO.</summary>
        public void ExecuteScript(string script)
        {
            foreach (string batch in Regex.Split(script, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
            {
                if (batch.Trim().Length > 0)
                    SqlHelper.ExecuteNonQuery(ConnectionString, CommandType.Text, ReplaceTokens(batch));
            }
        }
    }
}
