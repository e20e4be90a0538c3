using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using BrariVan.Tool.GridViewLoaderTool.LoaderDataSetTableAdapters;
using BrariVan.Tool.GridViewLoaderTool.Properties;
using BrariVan.Utility.Common;
using BrariVan.Utility.Encryption;

namespace BrariVan.Tool.GridViewLoaderTool
{
    class GridViewLoaderTool
    {
        private const string MissingInputFileMsg = "Input file {0} does not exist";
        #region params
        /// <summary>
        /// Name of the input file
        /// </summary>
        private const string FileParam = "/file";
        /// <summary>
        /// Name of the parameter that defines input mode. Requires no value. If absent, OutMode is assumed
        /// </summary>
        private const string InParam = "/in";
        /// <summary>
        /// Name of the parameter that defines Validate mode.
        /// </summary>
        private const string ValidateParam = "/validate";
        /// <summary>
        /// Name of the parameter that specifies tha the DB should be cleared before import.
        /// </summary>
        private const string ClearParam = "/clear";
        /// <summary>
        /// Name of the parameter that defines out mode. This mode is default and doesn't really require this parameter to be present
        /// </summary>
        private const string OutParam = "/out";
        /// <summary>
        /// Name of the parameter that makes a type of db to connect to. Values: SQL
        /// </summary>
        private const string DBParam = "/DB";
        /// <summary>
        /// Name of the file to redirect all console output to. If the file cannot be opened or this 
        /// parameter is not specified, output will go to console
        /// </summary>
        private const string LogParam = "/log";
        /// <summary>
        /// DB connection string
        /// </summary>
        private const string ConnStringParam = "/connectionString";
        /// <summary>
        /// Encrypted system password value
        /// </summary>
        private const string EncryptedPasswordParam = "/encryptedPassword";
        /// <summary>
        /// Default file extension
        /// </summary>
        private const string DefaultExtension = "xml";
        /// <summary>
        /// Exception when saving DS
        /// </summary>
        private const string SaveExceptionMsg = "Exception caught when saving DS to DB: ";
        /// <summary>
        /// Exception when loading DS
        /// </summary>
        private const string LoadExceptionMsg = "Exception caught when loading data from DB: ";
        /// <summary>
        /// Exception during export
        /// </summary>
        private const string ExportExceptionMsg = "Exception caught during export: ";
        /// <summary>
        /// Export Success message
        /// </summary>
        private const string ExportSuccessFmt = "Export finished: {0} rows exported to {1}";
        /// <summary>
        /// Exception during import
        /// </summary>
        private const string ImportExceptionMsg = "Exception caught during import: ";
        /// <summary>
        /// Import Success message
        /// </summary>
        private const string ImportSuccessFmt = "Import finished: \n\t{0} rows added;\n\t{1} rows updated\n\t{2} rows deleted";
        /// <summary>
        /// Name of the configuration section with the columns to ignore
        /// </summary>
        private const string SectionIgnoredColumns = "ignoredColumns";
        /// <summary>
        /// Name of the configuration section with the tables to ignore
        /// </summary>
        private const string SectionIgnoredTables = "ignoredTables";
        /// <summary>
        /// Name of the configuration section with a list of mappings between tables in XML files
        /// and tables in TI 8.0 database with different names
        /// </summary>
        private const string SectionTableNameMappings = "tableNameMappings";


        #endregion

        /// <summary>
        /// Generate Errors, but continue
        /// </summary>
        bool _isValidateMode;
        /// <summary>
        /// Clear DB before load
        /// </summary>
        bool _clearBeforeLoad;
        /// <summary>
        /// Connection string to use
        /// </summary>
        string _connectionString;
        /// <summary>
        /// name of the input file
        /// </summary>
        string _fileName;
        /// <summary>
        /// Type of DB to connect to.
        /// </summary>
        string _db;
        /// <summary>
        /// Mode of operation: true: outbound, false: inboud
        /// </summary>
        bool _isOutboundMode = true;
        /// <summary>
        /// Name of the log file if specified or null
        /// </summary>
        string _logFileName;
        /// <summary>
        /// Encrypted System password value. Can be absent in which case system password is already defined in the connection string
        /// </summary>
        string _encryptedSystemPassword; 

        /// <summary>
        /// if HasEncryptedPassword == true, appends password to connection strring
        /// </summary>
        private bool HasEncryptedPassword
        {
            get
            {
                return !string.IsNullOrEmpty(_encryptedSystemPassword);
            }
        }

        /// <summary>
        /// Appends password value to _connectionString
        /// </summary>
        void AppendPasswordToConnectionString()
        {
            string pwd = ComponentEncryption.DecryptData(_encryptedSystemPassword);
            bool isQuoted = false;
            // A literal trailing quote is kept at the end. The quote is taken off, ";" is added if
            // needed, the password is appended and the quote is put back. Example: Server=s;User
            // ID=u" becomes Server=s;User ID=u;Password=p;"
            if (_connectionString.EndsWith("\""))
            {
                _connectionString = _connectionString.Remove(_connectionString.Length - 1);
                isQuoted = true;
            }
            if (!_connectionString.EndsWith(";"))
            {
                _connectionString += ";";
            }
            _connectionString += string.Format("Password={0};", pwd);
            if(isQuoted) _connectionString += "\"";
        }
        #region Constructor

        public GridViewLoaderTool()
        {
        }
        #endregion

        #region BinShell-esque support methods
        /// <summary>
        /// file content template
        /// </summary>
        static string UsageString=
@"
USAGE:
/file:<filename>  [/in | /out | /validate  /DB:type /connectionString:<connection-string> [/log:<logfilename>] [/clear]
where:
	filename -- name of the input or output file
	in / out / validate-- input/output/validate processing mode
	DB type -- type of DB to connect to: SQL
	connection-string -- fully defined DB connection string.
	logfilename -- optional log file to use. If log file is not specified tool will log to console.
	 clear -- Used only in input mode. Clears table before merging data.	If connection string contains space characters, then the it should be quoted
EXAMPLE:
	GridViewLoaderTool /file:myfile.xml /out /DB:SQL /connectionString:""Server=someserver;User ID=someuser;Password=somepass;Initial Catalog=Bamboo_146S;""
";
        /// <summary>
        /// Error Message
        /// </summary>
        static string ConnectionErrorMsg = "Error connecting to the DB. Please verify your connection string";

        #region Message constants
        /// <summary>
        /// Message in case of missing parameter value
        /// </summary>
        static string MissingValueMsg = "Value of parameter {0} is missing.";
        /// <summary>
        /// Message in case of unrecognized parameter
        /// </summary>
        static string BadParamNameMsg = "Parameter {0} not recognized. Please check the spelling.";
        /// <summary>
        /// Message in case of missing required parameter
        /// </summary>
        static string MissingRequiredParamMsg = "Parameter {0} is missing.";
        /// <summary>
        /// Message prefix in case of error
        /// </summary>
        static string ErrorPrefix = "ERROR: ";
        #endregion
        #endregion
        #region Main method
        /// <summary>
        /// Main processing method
        /// </summary>
        /// <param name="args">command line arguments</param>
        static void Main(string[] args)
        {
            int result = 0;
            GridViewLoaderTool tool = new GridViewLoaderTool();
            if (!tool.ParseCmdLine(args))
            {
                tool.ShowMessage(UsageString);
                return;
            }

            // The password must be appended before TestConnection and Process, because every
            // adapter and command after this point is built from _connectionString.
            if (tool.HasEncryptedPassword)
            {
                tool.AppendPasswordToConnectionString();
            }

            if (!tool.TestConnection())
            {
                tool.ShowMessage(ConnectionErrorMsg);
                result = 1;
            }
            else
            {
                using (new TimerMessage("Total processing", true))
                {
                    result = tool.Process();
                }
            }
            Environment.Exit(result);
        }
        #endregion

        #region Command line arguments processing
        /// <summary>
        /// Parses the command line
        /// </summary>
        /// <param name="args">args from the Main method</param>
        /// <returns>true if command line did not have errors</returns>
        bool ParseCmdLine(string[] args)
        {
            foreach (string arg in args)
            {
                // Arguments not starting with "/" are ignored without a message.
                if (arg.StartsWith("/"))
                {
                    // Splitting at the first ':' only keeps values that contain colons whole:
                    // "/file:C:\data\v.xml" gives "/file" and "C:\data\v.xml".
                    string[] parts = arg.Split(new char[] { ':' }, 2);
                    if (!ProcessParam(parts))
                    {
                        return false;
                    }
                }
            }

            // check mandatory parameters
            if (!_isValidateMode)
            {
                if (IsEmpty(_fileName))
                {
                    ReportMissingParam(FileParam);
                    return false;
                }
            }
            if (IsEmpty(_connectionString))
            {
                ReportMissingParam(ConnStringParam);
                return false;
            }
            
            if(IsEmpty(_db))
            {
                ReportMissingParam(DBParam);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Parses a single parameter and value from the command line and updates global variables
        /// </summary>
        /// <param name="data">parsed command line parameter and value, if applicable. The arg
        ///  itself is split on ':' and parsed into max two elements. data[0] - parameter, data[1] - possible value</param>
        /// <returns>true if parameter has been correctly processed</returns>
        bool ProcessParam(string[] data)
        {
            if (data == null || data.Length == 0 || IsEmpty(data[0])) return true;
            // now parse parameter
            string param = data[0];
            // Names match case-sensitively, so "/db" is rejected and only "/DB" works. A later
            // switch overrides an earlier one, so "/in /out" exports. Switches that take no value
            // ignore any ":..." part.
            switch (param)
            {
                case FileParam:
                    if (!CheckParamValue(data)) return false;
                    _fileName = data[1];
                    break;
                case InParam:
                    _isOutboundMode = false;
                    break;
                case OutParam:
                    _isOutboundMode = true;
                    break;
                case ValidateParam:
                    _isOutboundMode = false;
                    _isValidateMode = true;
                    break;
                case ConnStringParam:
                    if (!CheckParamValue(data)) return false;
                    _connectionString = data[1];
                    break;
                case ClearParam:
                    _clearBeforeLoad = true;
                    break;
                case LogParam:
                    if (!CheckParamValue(data)) return false;
                    _logFileName = data[1];
                    break;
                case DBParam:
                    if (!CheckParamValue(data)) return false;
                    _db = data[1];
                    break;
                case EncryptedPasswordParam:
                    if (!CheckParamValue(data)) return false;
                    _encryptedSystemPassword = data[1];
                    break;
                default:
                    ShowError(string.Format(CultureInfo.CurrentCulture, BadParamNameMsg, data[0]));
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Checks if this parameter requires a value, and that this value is given
        /// </summary>
        /// <param name="data">data from the command line</param>
        /// <returns>true if value is OK</returns>
        bool CheckParamValue(string[] data)
        {
            // "/file:" yields an empty second part and "/file" yields a single part; both are
            // rejected.
            if (data.Length<2 || IsEmpty(data[1]))
            {
                ShowError(string.Format(CultureInfo.CurrentCulture, MissingValueMsg, data[0]));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Helper method to log proper message when a parameter is missing
        /// </summary>
        /// <param name="s">parameter name</param>
        void ReportMissingParam(string s)
        {
            ShowError(string.Format(CultureInfo.CurrentCulture, MissingRequiredParamMsg, s));
        }

        #endregion

        #region Logging support
        /// <summary>
        /// Outputs message to the console. In the future, this method may become static or external class may be created
        /// </summary>
        /// <param name="msg"></param>
        void ShowError(string msg)
        {
            ShowMessage(ErrorPrefix + msg);
        }

        /// <summary>
        /// Outputs message to the end point -- currently log file if one is specified or the console.
        /// </summary>
        /// <param name="msg">message to output</param>
        void ShowMessage(string msg)
        {
            ShowMessage(msg, true);
        }


        /// <summary>
        /// Outputs message to the end point -- 
        /// </summary>
        /// <param name="msg">message to output</param>
        /// <param name="endLine">if true, whole line is written. Otherwise another portion of line can be written later</param>
        void ShowMessage(string msg, bool endLine)
        {
            // Each message reopens and appends to the log file. If a write fails, that message
            // alone goes to the console and the next one tries the file again. Only the file path
            // needs the explicit "\r\n"; the console path uses WriteLine.
            bool ok = false;
            if (!IsEmpty(_logFileName))
            {
                try
                {
                    if (endLine)
                    {
                        msg += "\r\n";
                    }
                    File.AppendAllText(_logFileName, msg);
                    ok = true;
                }
                catch (Exception e)
                {
                    Console.WriteLine("Exception {0} caught when trying to write to log file {1}", e, _logFileName);
                }
            }

            if (!ok)
            {
                if (endLine)
                {
                    Console.WriteLine(msg);
                }
                else
                {
                    Console.Write(msg);
                }
            }
        }
        /// <summary>
        /// Overload of the ShowMessage that takes a format, and message params into account
        /// </summary>
        /// <param name="fmt"></param>
        /// <param name="args"></param>
        private void ShowMessage(string fmt, params object[] args)
        {
            // A call with a string and a bool binds to the (string, bool) overload, not this one.
            // A lone bool therefore cannot be passed as a format value.
            ShowMessage(string.Format(CultureInfo.CurrentCulture, fmt, args), true);
        }
        #endregion

        #region main processing
        /// <summary>
        /// Does the main processing
        /// </summary>
        /// <returns></returns>
        int Process()
        {
            // Validate is checked first, so it wins even when /out appears after /validate.
            if (_isValidateMode)
            {
                return ValidateData();
            }
            if (_isOutboundMode)
            {
                return DumpData();
            }
            else
            {
                return LoadData();
            }
        }

        /// <summary>
        /// Loads all data from the RAW data tables into dataset
        /// </summary>
        /// <returns></returns>
        LoaderDataSet LoadDS()
        {
            LoaderDataSet ds = new LoaderDataSet();
            try
            {
                LoaderDataSetTableAdapter ta = LoaderDataSetTableAdapterFactory.CreateTableAdapter(_connectionString, _db);
                ta.Fill(ds.GridView);
                // Layouts come back compressed and are decompressed here, so the dataset and the
                // exported XML hold plain text. A row that throws FormatException is not compressed
                // and stays as stored.
                DataTable table = ds.Tables[0];
                foreach (DataRow row in table.Rows)
                {
                    try
                    {
                        row[ds.GridView.LayoutColumn] = StringUtility.DecompressText(row[ds.GridView.LayoutColumn].ToString());
                    }
                    catch (FormatException)
                    {
                        continue;
                    }
                }
                // Decompressing marked the rows Modified; they stand as read, so an import can
                // tell the rows it leaves Unchanged.
                table.AcceptChanges();
            }
            catch (Exception e)
            {
                ShowError(LoadExceptionMsg + e.Message);
                // null signals any load failure, and callers must check for it.
                return null;
            }
            return ds;
        }

        /// <summary>
        /// Stores data from the DS into the DB
        /// </summary>
        /// <param name="ds"></param>
        /// <returns></returns>
        bool StoreDS(LoaderDataSet ds)
        {
            try
            {
                LoaderDataSetTableAdapter ta = LoaderDataSetTableAdapterFactory.CreateTableAdapter(_connectionString, _db);
                // Update sends inserts, updates and deletes according to each row's RowState. Rows
                // removed from the table are not sent.
                ta.Update(ds.GridView);
            }
            catch (Exception e)
            {
                ShowError(SaveExceptionMsg + e.Message);
                return false;
            }
            return true;
        }



        /// <summary>
        /// Dumps data from the DB into the file (out mode)
        /// </summary>
        /// <returns></returns>
        int DumpData()
        {
            try
            {
                LoaderDataSet ds;
                using (new TimerMessage("Loading from DB"))
                {
                    ds = LoadDS();
                }
                if (ds == null) return 1;
                // Never overwrites: if "views.xml" exists the name becomes "views0.xml", then
                // "views1.xml", and so on.
                string fileName = GenerateOutputFileName();
                using (new TimerMessage("Saving to file"))
                {
                    ds.WriteXml(fileName);
                }
                ShowMessage(ExportSuccessFmt, ds.GridView.Count, fileName);
                // finalize
                return 0;
            }
            catch (Exception e)
            {
                ShowError(ExportExceptionMsg + e.Message);
                return 1;
            }
        }

        /// <summary>
        /// Loads data from the file into the DB (in mode)
        /// </summary>
        /// <returns></returns>
        int LoadData()
        {
            if (!File.Exists(_fileName))
            {
                ShowError(string.Format(CultureInfo.CurrentCulture, MissingInputFileMsg, _fileName));
                return 1;
            }
            int rowsUpdated = 0, rowsInserted = 0, rowsDeleted = 0;

            // /clear removes only rows typed 'System', on its own connection, before the existing
            // rows are read, so matching file rows are then inserted as new. A failure here goes
            // to the console, not the log, and the import continues. This delete is not undone if
            // the merge below fails.
            if (_clearBeforeLoad)
            {
                const string sql = "DELETE FROM GridView WHERE (GridViewType = 'System')";
                DbCommand cmd = LoaderDataSetTableAdapterFactory.CreateCommand(_connectionString, sql, _db);
       			try
    			{
    				cmd.Connection.Open();
                    rowsDeleted += cmd.ExecuteNonQuery();
                }   
    			catch (Exception e)
    			{
    				Console.WriteLine(e);
    			}
    			finally
    			{
    				cmd.Connection.Close();
    			}
            }

            LoaderDataSet dsTables;
            using (new TimerMessage("Loading from DB"))
            {
                dsTables = LoadDS();
            }

            try
            {
                LoaderDataSetTableAdapter ta = LoaderDataSetTableAdapterFactory.CreateTableAdapter(_connectionString, _db);
                LoaderDataSet dsFile = new LoaderDataSet();
                Dictionary<string, LoaderDataSet.GridViewRow> existingRows = new Dictionary<string, LoaderDataSet.GridViewRow>();
                LoaderDataSet.GridViewDataTable existingTable = dsTables.GridView;
                foreach (LoaderDataSet.GridViewRow row in existingTable.Rows)
                {
                    // If two stored rows share a key, only the last one stays in the map. The
                    // earlier one is never matched, stays Unchanged and is deleted below.
                    existingRows[BuildRowKey(row)] = row;
                }
                using (new TimerMessage("Loading from file"))
                {
                    dsFile.ReadXml(_fileName);
                }
                using (new TimerMessage("Merging data"))
                {
                    LoaderDataSet.GridViewDataTable newTable = dsFile.GridView;
                    // start merging data and deleting obsolete
                    foreach (LoaderDataSet.GridViewRow fileRow in newTable.Rows)
                    {
                        // The file holds plain layout text, since export decompresses it, while
                        // the table keeps the compressed form. Each file row is compressed before
                        // being copied.
                        fileRow.Layout = StringUtility.CompressText(fileRow.Layout);
                        string key = BuildRowKey(fileRow);
                        // Inserted rows are not added to the map. Two file rows with the same new
                        // key are both inserted, and a repeated existing key updates the same row
                        // twice and counts it twice.
                        if (existingRows.ContainsKey(key))
                        {
                            // update
                            LoaderDataSet.GridViewRow row = existingRows[key];
                            UpdateRow(row, fileRow);
                            rowsUpdated++;
                        }
                        else
                        {
                            LoaderDataSet.GridViewRow row = (LoaderDataSet.GridViewRow)existingTable.NewRow();
                            // Each inserted row gets a distinct non-positive GridViewId: 0 for the
                            // first, then -1, -2 and so on. This means no two new rows share an
                            // id.
                            row.GridViewId = - rowsInserted;
                            UpdateRow(row, fileRow);
                            existingTable.AddGridViewRow(row);
                            rowsInserted++;
                        }
                    }
                    
                    // find and delete unchanged
                    existingTable.DefaultView.RowStateFilter = DataViewRowState.Unchanged;
                    foreach(DataRowView rowView in existingTable.DefaultView)
                    {
                        LoaderDataSet.GridViewRow row = rowView.Row as LoaderDataSet.GridViewRow;
                        if (row.RowState == DataRowState.Unchanged && existingTable.Rows.Contains(row.GridViewId))
                        {
                            // if it's still in the table, then it's unchanged and was not present in the TI7 file. If it's 
                            // not there, it was deleted in the operation above
                            ta.Delete(row);
                            rowsDeleted++;
                        }
                    }

                    // get rid of rows flagged for deletion
                    foreach (DataRowView rowView in existingTable.DefaultView)
                    {
                        LoaderDataSet.GridViewRow row = rowView.Row as LoaderDataSet.GridViewRow;
                        // Rows.Remove takes the row out of the table rather than marking it
                        // Deleted, so the later Update sends nothing for it. The DB row goes away
                        // only through ta.Delete in the loop above.
                        if (row.RowState == DataRowState.Unchanged && existingTable.Rows.Contains(row.GridViewId))
                        {
                            // see above for exact reason for this scenario
                            existingTable.Rows.Remove(row);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                ShowError(ImportExceptionMsg + e.Message);
                return 1;
            }

            // storing DS
            using (new TimerMessage("Storing to DB"))
            {
                if (!StoreDS(dsTables))
                {
                    return 1;
                }
            }

            ShowMessage(ImportSuccessFmt, rowsInserted, rowsUpdated, rowsDeleted);
            return 0;
        }
        /// <summary>
        /// Checks if the string is empty
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        bool IsEmpty(string s)
        {
            return s == null || s.Length == 0;
        }

        /// <summary>
        /// Tests connection
        /// </summary>
        /// <returns>true if the conenction can be opened</returns>
        bool TestConnection()
        {
            try
            {
                using (DbCommand cmd = LoaderDataSetTableAdapterFactory.CreateCommand(_connectionString, string.Empty, _db))
                using (DbConnection connection = cmd.Connection)
                {
                    connection.Open();
                    connection.Close();
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Generates the output file name. The file name is grabbed from the /file: and extension is added -- xml by default.
        /// </summary>
        /// <returns></returns>
        string GenerateOutputFileName()
        {
            int dotIndex = _fileName.LastIndexOf('.');
            string fileName, ext;
            // dotIndex > 0 treats a leading dot as part of the name, so ".cfg" becomes ".cfg.xml".
            // A name with no dot, such as "report", becomes "report.xml".
            if (dotIndex > 0)
            {
                fileName = _fileName.Substring(0, dotIndex);
                ext = _fileName.Substring(dotIndex + 1);
            }
            else
            {
                fileName = _fileName;
                ext = DefaultExtension;
            }

            string fileNameWithoutExt = fileName;
            int index = 0;
            while (File.Exists(fileNameWithoutExt + "." + ext))
            {
                fileNameWithoutExt = fileName + index.ToString(CultureInfo.CurrentCulture);
                index++;
            }

            return fileNameWithoutExt + "." + ext;
        }
        #endregion
        /// <summary>
        /// Updates all columns for the row
        /// </summary>
        /// <param name="row">original row</param>
        /// <param name="fileRow">new row</param>
        private void UpdateRow(LoaderDataSet.GridViewRow row, LoaderDataSet.GridViewRow fileRow)
        {
            // Copies every column except GridViewId, so a matched row keeps its DB id. Nullable
            // columns go through the IsXNull/SetXNull pairs because typed-row getters throw
            // StrongTypingException on DBNull. The columns read directly must be present in every
            // file row, or the import stops with that exception.
            row.ActiveFlag = fileRow.ActiveFlag;
            row.GridKey = fileRow.GridKey;
            row.GridViewName = fileRow.GridViewName;
            row.GridViewType = fileRow.GridViewType;
            row.Layout = fileRow.Layout;
            row.Version = fileRow.Version;
            row.LinkedViewId = fileRow.LinkedViewId;
            row.MetaDataId = fileRow.MetaDataId;
            row.DisplayOrder = fileRow.DisplayOrder;
            if (fileRow.IsStaffIDNull()) row.SetStaffIDNull();
            else
                row.StaffID = fileRow.StaffID;
            if (fileRow.IsTableNameNull()) row.SetTableNameNull();
            else
                row.TableName = fileRow.TableName;
            if (fileRow.IsModuleNull()) row.SetModuleNull();
            else
                row.Module = fileRow.Module;
            if (fileRow.IsRenderTypeNull()) row.SetRenderTypeNull();
            else
                row.RenderType = fileRow.RenderType;

        }

        /// <summary>
        /// Builds linking key for the row
        /// </summary>
        /// <param name="row"></param>
        /// <returns></returns>
        private string BuildRowKey(LoaderDataSet.GridViewRow row)
        {
            // GridKey "Incidents" and GridViewName "Open" give "Incidents'Open". Matching is
            // case-sensitive because the dictionary uses the default comparer.
            return row.GridKey + "'" + row.GridViewName;
        }

        #region Validation
        /// <summary>
        /// Verifies table/column combinations
        /// </summary>
        /// <returns></returns>
        int ValidateData()
        {
            // The three config sections are keyed in lower case. Lookups below lower-case the view
            // and "View.Column" names to match.
            Dictionary<string, string> mappingsDic = LoadMappings();
            Dictionary<string, string> ignoredTablesDic = LoadIgnores(SectionIgnoredTables);
            Dictionary<string, string> ignoredColumnsDic = LoadIgnores(SectionIgnoredColumns);
            // Used as a set; the values are never read. Each missing "View.Column" is listed once,
            // however many layouts name it.
            Dictionary<string, int> missing = new Dictionary<string, int>();

            string[] recordDefinitions = GetDefinitions();

            foreach (string definition in recordDefinitions)
            {
                string[] columns;
                string viewName = ParseDefinition(definition, out columns);
                // Layouts without columns, without a TableName, or for an ignored table are
                // skipped.
                if (columns != null && columns.Length > 0 && !string.IsNullOrEmpty(viewName) && !ignoredTablesDic.ContainsKey(viewName.ToLower()))
                {
                    string correctViewName;
                    // A configured mapping wins; otherwise the name is corrected through the
                    // server's table list.
                    if (!mappingsDic.TryGetValue(viewName.ToLower(), out correctViewName))
                    {
                        correctViewName = GetCorrectName(viewName);
                    }

                    string[] wrongColumns = VerifyColumnMetadata(correctViewName, columns, ignoredColumnsDic);
                    if (wrongColumns != null && wrongColumns.Length > 0)
                    {
                        foreach (string s in wrongColumns)
                        {
                            if (!missing.ContainsKey(s))
                            {
                                missing[s] = 0;
                            }
                        }
                    }
                }
            }
            string[] keys = new string[missing.Keys.Count];
            missing.Keys.CopyTo(keys, 0);
            Array.Sort(keys);
            // Output goes to the console, not the log file, sorted with the current culture's
            // rules. The exit code is 0 even when columns are missing.
            foreach(string k in keys)
            {
                Console.WriteLine(k);
            }
            Console.WriteLine("Total: {0}", keys.Length);
            return 0;
        }

        /// <summary>
        /// Loads a configuration section into dictionary
        /// </summary>
        /// <param name="sSectionName">name of the section</param>
        /// <returns>dictionary of strings</returns>
        Dictionary<string, string> LoadDictionary(string sSectionName)
        {
            // Each section must exist and yield a Hashtable, such as one from
            // DictionarySectionHandler. A missing section gives null and the loop throws. Keys
            // differing only in case make Add throw.
            Hashtable section = (Hashtable)ConfigurationManager.GetSection(sSectionName);
            Dictionary<string, string> dictionary = new Dictionary<string, string>();
            foreach (string key in section.Keys)
            {
                dictionary.Add(key.ToLower(), (string)section[key]);
            }
            return dictionary;
        }

        /// <summary>
        /// Returns a dictionary of ignored tables or columns
        /// </summary>
        /// <returns></returns>
        Dictionary<string, string> LoadIgnores(string sSectionName)
        {
            return LoadDictionary(sSectionName);
        }


        /// <summary>
        /// Returns a dictionary of Table name mappings
        /// </summary>
        /// <returns>mappings dictionary</returns>
        Dictionary<string, string> LoadMappings()
        {
            return LoadDictionary(SectionTableNameMappings);
        }



        /// <summary>
        /// Parses the XML definition into the table name and list of column names
        /// </summary>
        /// <param name="definition">XML definition string</param>
        /// <param name="columns">output: table columns</param>
        /// <returns>output: table name</returns>
        string ParseDefinition(string definition, out string[] columns)
        {
            // Layouts without this marker return a null name and null columns, which ValidateData
            // skips.
            if (definition.IndexOf("<XtraSerializer") == -1)
            {
                columns = null;
                return null;
            }
            ArrayList columnsList = new ArrayList();
            string viewName = null;

            XmlDocument doc = new XmlDocument();
            // No external DTDs or entities are fetched while the layout loads.
            doc.XmlResolver = null;
            // Malformed XML throws XmlException, which nothing in ValidateData catches.
            doc.LoadXml(definition);
            XmlElement root = doc.DocumentElement;
            // Each child property of the root's Columns property is one column. Columns without a
            // FieldName property are skipped.
            XmlNodeList columnNodes = root.SelectNodes("property[@name=\"Columns\"]/property");
            foreach (XmlNode node in columnNodes)
            {
                XmlNode fieldNameNode = node.SelectSingleNode("property[@name=\"FieldName\"]");
                if (fieldNameNode != null)
                {
                    columnsList.Add(fieldNameNode.InnerText);
                }
            }
            XmlNode tableNameNode = root.SelectSingleNode("property[@name=\"TableName\"]");
            if (tableNameNode != null)
            {
                viewName = tableNameNode.InnerText;
            }

            columns = (string[])columnsList.ToArray(typeof(string));
            return viewName;
        }

        /// <summary>
        /// Retrieves all grid view definitions from the DB
        /// </summary>
        /// <returns>array of view definitions</returns>
        string[] GetDefinitions()
        {
            // Layouts are decompressed as LoadDS does; one that is not compressed stays as stored.
            const string sql = @"SELECT Layout FROM GridView ";
            DbCommand cmd = LoaderDataSetTableAdapterFactory.CreateCommand(_connectionString, sql, _db);
            string[] definitions = ExecuteQuery(cmd, 0);
            for (int i = 0; i < definitions.Length; i++)
            {
                try
                {
                    definitions[i] = StringUtility.DecompressText(definitions[i]);
                }
                catch (FormatException)
                {
                }
            }
            return definitions;
        }


        /// <summary>
        /// Consults the Database tables to get correct view name (with corrent case, etc)
        /// </summary>
        /// <param name="viewName"></param>
        /// <returns></returns>
        string GetCorrectName(string viewName)
        {
            const string sql = @"sp_tables";
            DbCommand cmd = LoaderDataSetTableAdapterFactory.CreateCommand(_connectionString, sql, _db);
            // sp_tables returns TABLE_QUALIFIER, TABLE_OWNER and TABLE_NAME first, so index 2 is
            // the name as the server spells it. The first match wins, and the input is returned
            // when none match.
            cmd.CommandType = CommandType.StoredProcedure;
            DbParameter param = cmd.CreateParameter();
            param.ParameterName = "@table_name";
            param.Value = viewName;
            cmd.Parameters.Add(param);
            string[] results = ExecuteQuery(cmd, 2);
            if (results.Length > 0)
                return results[0];
            return viewName;
        }

        /// <summary>
        /// Executes SQL query and returns a sting array corresponding to specific result index
        /// </summary>
        /// <param name="cmd">DB Command</param>
        /// <param name="resultIndex">index of the column in the query result</param>
        /// <returns>array of required results from query</returns>
        string[] ExecuteQuery(DbCommand cmd, int resultIndex)
        {
            // Any error is printed to the console and swallowed, and the caller gets whatever rows
            // were read before it, possibly none. NULL and empty values are dropped. The column
            // must be a string type for GetString.
            ArrayList records = new ArrayList();
            try
            {
                cmd.Connection.Open();
                DbDataReader reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    if (!reader.IsDBNull(resultIndex))
                    {
                        string record = reader.GetString(resultIndex);
                        if (!string.IsNullOrEmpty(record))
                        {
                            records.Add(record);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
            finally
            {
                cmd.Connection.Close();
            }
            return (string[])records.ToArray(typeof(string));
        }

        public int GenerateIdForString(string stringKey)
        {
            // Trims and upper-cases, then forces the hash non-positive: 12345 becomes -12345 and
            // -678 stays. UIFieldId values must come from the same hash, and string.GetHashCode
            // results can differ between .NET versions and between 32- and 64-bit processes.
            int hc = stringKey.Trim().ToUpper().GetHashCode();
            if (hc > 0) hc = -hc;
            return hc;
        }


        /// <summary>
        /// For each column name, verifies that this combination exists in the database
        /// </summary>
        /// <param name="viewName">view name</param>
        /// <param name="columnList">list of columns to check</param>
        /// <returns>array of columns that do not exist in the database</returns>
        string[] VerifyColumnMetadata(string viewName, string[] columnList, Dictionary<string, string> ignoredColumnsDic)
        {

            // now generate a "select" statements that will result in list of valid column names
            StringBuilder sb = new StringBuilder();
            // Ignored columns are left out, and the rest become hashed ids joined by commas; two
            // columns give "IN (id1,id2)". Only integers enter the SQL text.
            foreach (string column in columnList)
            {
                string tableColumn = viewName + "." + column;
                if (!ignoredColumnsDic.ContainsKey(tableColumn.ToLower()))
                {
                    if (sb.Length > 0)
                    {
                        sb.Append(',');
                    }
                    sb.Append(GenerateIdForString(tableColumn));
                }
            }

            // When every column is ignored there is nothing to query and nothing missing.
            if (sb.Length == 0)
            {
                return new string[0];
            }
            else
            {
                const string sqlTemplate = "SELECT [UIFieldName], [UIFieldId] FROM  [UIField] WHERE [UIFieldId] IN ({0})";
                string sql = string.Format(sqlTemplate, sb);

                DbCommand cmd = LoaderDataSetTableAdapterFactory.CreateCommand(_connectionString, sql, _db);
                string[] results = ExecuteQuery(cmd, 0);
                // The caller treats a null result and an empty array alike: nothing is missing.
                if (results.Length == columnList.Length)
                {
                    // all columns OK
                    return null;
                }
                else
                {
                    // some don't match. We'll just show those
                    ArrayList missing = new ArrayList();
                    foreach (string column in columnList)
                    {
                        string tableColumn = viewName + "." + column;
                        // A column counts as present only if some returned UIFieldName equals its
                        // "View.Column" form, ignoring case.
                        if (!(ignoredColumnsDic.ContainsKey(tableColumn.ToLower()) || FindItem(results, tableColumn)))
                        {
                            missing.Add(tableColumn);
                        }
                    }
                    return (string[])missing.ToArray(typeof(string));
                }
            }
        }

        private bool FindItem(string[] results, string key)
        {
            foreach (string s in results)
            {
                // ToLower uses the current culture's casing rules.
                if (s.ToLower().Equals(key.ToLower()))
                    return true;
            }
            return false;
        }
        #endregion
    }
}
