/*
 * Stores each module's LiveTabs layout as one XML string in the Data column of the LiveTabs table,
 * keyed by modID. GetModule turns that text into a LiveTabs object with XmlSerializer. WriteModule
 * either serializes an object first or takes ready-made text, and then chooses between insert and
 * update by reading the row first. Every command goes through SqlHelper with the connection string
 * read once in the constructor. The table name is built by putting the database owner and object
 * qualifier in front of "LiveTabs".
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using DotNetNuke.Common.Utilities;


using System.Web;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using Microsoft.ApplicationBlocks.Data;


namespace Tormelio.DNN.Modules.LiveTabs
{
    public class DataAccess
    {
        private string ConnectionString;
        /// <summary>
        /// This prefix is concatenated into the SQL text of every query, while the module id and
        /// the data always travel as parameters.
        /// </summary>
        private string dboq;

        #region Constructors
        public DataAccess()
        {
            dboq = Config.GetDataBaseOwner() + Config.GetObjectQualifer();

            ConnectionString = Config.GetConnectionString();
        }

        #endregion
        #region Public Methods

        /// <summary>
        /// A database error is thrown to the caller. A failure to read the stored XML is logged and
        /// returns an empty LiveTabs; saving that object back replaces the stored layout.
        /// </summary>
        public LiveTabs GetModule(int ModuleId)
        {
            string res = GetLiveTabsByModuleId(ModuleId);
            try
            {
                if (!String.IsNullOrEmpty(res))
                {
                    XmlSerializer ser = new XmlSerializer(typeof(LiveTabs));
                    StringReader reader = new StringReader(res);

                    XmlReaderSettings settings = new XmlReaderSettings();
                    // DTDs are skipped and no resolver is set, so reading the stored XML does not
                    // load external entities or documents it refers to.
                    settings.DtdProcessing = DtdProcessing.Ignore;
                    settings.XmlResolver = null;
                    return (LiveTabs)ser.Deserialize(XmlReader.Create(reader, settings));
                }
                else
                {
                    // A missing row (null) and a NULL Data column (empty string) both end here and
                    // return the default layout without logging.
                    return new LiveTabs();
                }

            }
            catch (Exception ex)
            {
                DotNetNuke.Services.Exceptions.Exceptions.LogException(ex);
                return new LiveTabs();
            }

        }

        public string GetModuleSerialized(int ModuleId)
        {
            return GetLiveTabsByModuleId(ModuleId);
        }

        public void WriteModule(int ModuleId, LiveTabs livetabs)
        {
            // Serializes using the argument's runtime type; a null livetabs throws here before any
            // database call. StringWriter reports UTF-16, so the XML declaration names utf-16.
            XmlSerializer ser = new XmlSerializer(livetabs.GetType());
            StringBuilder sb = new StringBuilder();
            StringWriter writer = new StringWriter(sb);
            ser.Serialize(writer, livetabs);

            // The whole stored text is fetched only to test whether a row exists for this module.
            string res = GetLiveTabsByModuleId(ModuleId);
            if (res == null)
            {
                InsertLiveTabsByModuleId(ModuleId, sb.ToString());
            }
            else
            {
                UpdateLiveTabsByModuleId(ModuleId, sb.ToString());
            }
        }

        public void WriteModule(int ModuleId, String SerializedData)
        {
            // A null SerializedData is stored as SQL NULL by both helpers, which a later GetModule
            // reads back as the default layout.
            string res = GetLiveTabsByModuleId(ModuleId);
            if (res == null)
            {
                InsertLiveTabsByModuleId(ModuleId, SerializedData);
            }
            else
            {
                UpdateLiveTabsByModuleId(ModuleId, SerializedData);
            }
        }

        #endregion


        #region Database Logic

        /// <summary>
        /// A SQL NULL arrives as DBNull.Value rather than null, and ToString turns it into "".
        /// So null means no row, which WriteModule inserts; a row with no data is updated.
        /// </summary>
        private string GetLiveTabsByModuleId(int ModuleId)
        {
            string query = "SELECT Data FROM " + dboq + "LiveTabs WHERE modID = @ModuleId";
            // Tables[0] is the single result set of this SELECT. Only its first row is read, so if
            // several rows share a modID the first one returned wins.
            DataTable Datatable = SqlHelper.ExecuteDataset(ConnectionString, CommandType.Text, query, new SqlParameter("@ModuleId", ModuleId)).Tables[0];
            if (Datatable.Rows.Count > 0)
            {
                if (Datatable.Rows[0]["Data"] != null)
                {
                    return Datatable.Rows[0]["Data"].ToString();
                }
                return null;
            }
            return null;
        }

        private int UpdateLiveTabsByModuleId(int ModuleId, string ModuleData)
        {
            string query = "UPDATE " + dboq + "LiveTabs SET Data = @Data WHERE modID = @ModuleId";
            // Size -1 sends the value as nvarchar(max), so long layouts are not cut off. Every row
            // with this modID is overwritten, and the returned count of changed rows is ignored by
            // WriteModule.
            return SqlHelper.ExecuteNonQuery(ConnectionString, CommandType.Text, query, new SqlParameter("@Data", SqlDbType.NVarChar, -1) { Value = (object)ModuleData ?? DBNull.Value }, new SqlParameter("@ModuleId", ModuleId));
        }

        private void InsertLiveTabsByModuleId(int ModuleId, string ModuleData)
        {
            string query = "INSERT INTO " + dboq + "LiveTabs (modID,Data) VALUES (@ModuleId,@Data)";
            // ExecuteScalar is used only to run the INSERT; its result is discarded.
            SqlHelper.ExecuteScalar(ConnectionString, CommandType.Text, query, new SqlParameter("@ModuleId", ModuleId), new SqlParameter("@Data", SqlDbType.NVarChar, -1) { Value = (object)ModuleData ?? DBNull.Value });
        }

        #endregion
    }
}
