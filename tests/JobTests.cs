/*
 * Runs the tool end to end for export, import, validate, password decryption, logging and
 * command-line errors, each test against its own StandIn. A test seeds rows with AddView or
 * Execute, and sometimes writes an input file into _db.Folder. It then calls Run with a command
 * line and checks the exit code, the captured output, files in the folder and the rows left in
 * GridView. xUnit builds a new instance of the class for each test and calls Dispose after it, so
 * no state carries over between tests.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Xml;
using BrariVan.Utility.Common;
using Xunit;

namespace BrariVan.Tool.GridViewLoaderTool.Tests
{
    /// <summary>
    /// Each job run as a user runs it: the built tool under Mono against a fresh stand-in.
    /// </summary>
    public class JobTests : System.IDisposable
    {
        /// <summary>
        /// About 12 KB of text. The export test stores it compressed and the import test feeds it
        /// plain, and both check it comes back unchanged.
        /// </summary>
        private static readonly string BigLayout = "<XtraSerializer>" + new string('x', 12000) + "</XtraSerializer>";
        /// <summary>
        /// One per test instance, so each test starts from its own database, and Dispose releases
        /// it.
        /// </summary>
        private readonly StandIn _db = new StandIn();
        private string _output;

        public void Dispose()
        {
            _db.Dispose();
        }

        private string Args(string switches, string db = "SQL")
        {
            // For example, Args("/in") gives /in /DB:SQL "/connectionString:…". The quotes keep a
            // connection string with spaces in it as one argument.
            return switches + " /DB:" + db + " \"/connectionString:" + _db.ConnectionString + "\"";
        }

        /// <summary>
        /// For example, Layout("Audit", "Anything") gives a TableName property of Audit and one
        /// Columns Item whose FieldName is Anything, which is the shape the validate test feeds the
        /// tool.
        /// </summary>
        private static string Layout(string table, params string[] fields)
        {
            return "<XtraSerializer version=\"1.0\"><property name=\"TableName\">" + table + "</property><property name=\"Columns\">" +
                string.Concat(fields.Select(f => "<property name=\"Item\"><property name=\"FieldName\">" + f + "</property></property>")) +
                "</property></XtraSerializer>";
        }

        /// <summary>
        /// Writes an export-style file; each view is GridKey, GridViewName, GridViewType, Layout.
        /// </summary>
        private void WriteFile(string name, params string[][] views)
        {
            string rows = string.Concat(views.Select((v, i) => string.Format(
                "<GridView><GridViewId>{0}</GridViewId><ActiveFlag>true</ActiveFlag><GridKey>{1}</GridKey><GridViewName>{2}</GridViewName>" +
                "<GridViewType>{3}</GridViewType><Layout>{4}</Layout><Version>1</Version><LinkedViewId>0</LinkedViewId><MetaDataId>0</MetaDataId>" +
                "<DisplayOrder>{0}</DisplayOrder></GridView>", 100 + i, v[0], v[1], v[2], SecurityElement.Escape(v[3]))));
            File.WriteAllText(Path.Combine(_db.Folder, name), "<LoaderDataSet>" + rows + "</LoaderDataSet>");
        }

        /// <summary>
        /// GridViewId, GridKey, GridViewName and the decompressed layout of each stored view, by id.
        /// </summary>
        private List<string[]> StoredViews()
        {
            // Every Layout is passed through DecompressText, so this helper only serves tests
            // whose stored layouts are all compressed.
            return _db.Query("SELECT GridViewId, GridKey, GridViewName, Layout FROM GridView ORDER BY GridViewId")
                .Select(r => new[] { r[0].ToString(), (string)r[1], (string)r[2], StringUtility.DecompressText((string)r[3]) }).ToList();
        }

        [Fact]
        public void ExportWritesEveryRowWithItsLayoutDecompressedAndPlainLayoutsAsStored()
        {
            // The plain layout sits between two compressed ones, so the assertion also shows that
            // rows after a plain layout are still decompressed.
            _db.AddView("Incidents", "Open", "System", StringUtility.CompressText(BigLayout));
            _db.AddView("Incidents", "Closed", "User", "<plain/>");
            _db.AddView("Tasks", "All", "User", StringUtility.CompressText("<after plain/>"));

            Assert.Equal(0, _db.Run(out _output, Args("/file:views.xml /out")));

            Assert.Contains("Export finished: 3 rows exported to views.xml", _output);
            XmlDocument doc = new XmlDocument();
            doc.Load(Path.Combine(_db.Folder, "views.xml"));
            Assert.Equal(new[] { BigLayout, "<plain/>", "<after plain/>" }, doc.SelectNodes("/LoaderDataSet/GridView/Layout").Cast<XmlNode>().Select(n => n.InnerText));
        }

        [Fact]
        public void ExportNeverOverwritesAFile()
        {
            // With views.xml and views0.xml both taken, the first free name is views1.xml, and
            // neither existing file may change.
            File.WriteAllText(Path.Combine(_db.Folder, "views.xml"), "keep");
            File.WriteAllText(Path.Combine(_db.Folder, "views0.xml"), "keep");

            _db.Run(out _output, Args("/file:views.xml /out"));

            Assert.Contains("exported to views1.xml", _output);
            Assert.Equal("keep", File.ReadAllText(Path.Combine(_db.Folder, "views.xml")));
            Assert.True(File.Exists(Path.Combine(_db.Folder, "views1.xml")));
        }

        [Fact]
        public void ImportUpdatesMatchedRowsInsertsNewOnesAndDeletesTheRest()
        {
            _db.AddView("Incidents", "Open", "System", StringUtility.CompressText("old"));
            _db.AddView("Incidents", "Closed", "User", StringUtility.CompressText("kept"));
            _db.AddView("Tasks", "All", "User", StringUtility.CompressText("gone"));
            WriteFile("in.xml", new[] { "Incidents", "Open", "System", "new" }, new[] { "Incidents", "Closed", "User", "kept" },
                new[] { "Tasks", "Mine", "User", BigLayout });

            Assert.Equal(0, _db.Run(out _output, Args("/file:in.xml /in")));

            // Incidents/Open and Incidents/Closed match by key and name and count as updated, even
            // though Closed's layout is unchanged. Tasks/All is not in the file and is deleted,
            // and Tasks/Mine is added.
            Assert.Contains("1 rows added;\n\t2 rows updated\n\t1 rows deleted", _output);
            List<string[]> views = StoredViews();
            Assert.Equal(new[] { "1", "Incidents", "Open", "new" }, views[0]);
            Assert.Equal(new[] { "2", "Incidents", "Closed", "kept" }, views[1]);
            // The new row's id is skipped because only its key, name and layout are asserted.
            Assert.Equal(new[] { "Tasks", "Mine", BigLayout }, views[2].Skip(1));
            Assert.Equal(3, views.Count);
        }

        [Fact]
        public void ImportWithClearDeletesSystemRowsFirstSoTheirKeysComeBackAsNewRows()
        {
            _db.AddView("Incidents", "Open", "System", StringUtility.CompressText("system"));
            _db.AddView("Incidents", "Closed", "User", StringUtility.CompressText("user"));
            WriteFile("in.xml", new[] { "Incidents", "Open", "System", "system 2" }, new[] { "Incidents", "Closed", "User", "user 2" });

            // With /clear, the System row Incidents/Open (id 1) is deleted first and comes back as
            // a new row with id 3. The User row Incidents/Closed is updated in place and keeps id
            // 2, giving 1 added, 1 updated and 1 deleted.
            Assert.Equal(0, _db.Run(out _output, Args("/file:in.xml /in /clear", "SqlServer")));

            Assert.Contains("1 rows added;\n\t1 rows updated\n\t1 rows deleted", _output);
            List<string[]> views = StoredViews();
            Assert.Equal(new[] { "2", "Incidents", "Closed", "user 2" }, views[0]);
            Assert.Equal(new[] { "3", "Incidents", "Open", "system 2" }, views[1]);
        }

        [Fact]
        public void ImportThatTheDatabaseRefusesIsAnError()
        {
            // The unique index makes the second Tasks/Mine row fail on insert, so the save errors
            // and the run exits with 1.
            _db.Execute("CREATE UNIQUE INDEX GridViewKey ON GridView (GridKey, GridViewName)");
            WriteFile("in.xml", new[] { "Tasks", "Mine", "User", "a" }, new[] { "Tasks", "Mine", "User", "b" });

            Assert.Equal(1, _db.Run(out _output, Args("/file:in.xml /in")));

            Assert.Contains("ERROR: Exception caught when saving DS to DB: ", _output);
            Assert.DoesNotContain("Import finished", _output);
        }

        [Fact]
        public void ImportOfAMissingFileIsAnError()
        {
            Assert.Equal(1, _db.Run(out _output, Args("/file:none.xml /in")));
            Assert.Contains("ERROR: Input file none.xml does not exist", _output);
        }

        [Fact]
        public void ValidateListsMissingColumnsAfterMappingsCorrectionsAndIgnores()
        {
            _db.Execute("CREATE TABLE Incident (Id int)");
            _db.Execute("CREATE TABLE Task (Id int)");
            foreach (string field in new[] { "Incident.Status", "Task.Owner" })
            {
                // Each id is the hash of the upper-case name, made negative when positive, so it
                // is never above 0.
                int id = field.ToUpper().GetHashCode();
                _db.Execute("INSERT INTO UIField (UIFieldId, UIFieldName) VALUES (@p0, @p1)", id > 0 ? -id : id, field);
            }
            // Trace to the expected output. A's lower-case incident still gives Incident; Status
            // is a known field and Notes is ignored, which leaves Priority. B's TaskView maps to
            // Task; Owner is known and Due is missing. C's Audit is an ignored table. D is
            // compressed and yields Compressed. That makes three missing fields in sorted order.
            _db.AddView("A", "1", "User", Layout("incident", "Status", "Priority", "Notes"));
            _db.AddView("B", "1", "User", Layout("TaskView", "Owner", "Due"));
            _db.AddView("C", "1", "User", Layout("Audit", "Anything"));
            _db.AddView("D", "1", "User", StringUtility.CompressText(Layout("Incident", "Compressed")));
            // The built exe and dll are copied next to an edited config, so the build's own config
            // stays as it is. The Replace calls need the empty opening tags to be in that config;
            // where one is absent, its entry is not added.
            string built = Path.Combine(StandIn.Root, "src/bin/Debug/net48/");
            string exe = Path.Combine(_db.Folder, "GridViewLoaderTool.exe");
            File.Copy(built + "GridViewLoaderTool.exe", exe);
            File.Copy(built + "BrariVan.Utility.dll", Path.Combine(_db.Folder, "BrariVan.Utility.dll"));
            File.WriteAllText(exe + ".config", File.ReadAllText(built + "GridViewLoaderTool.exe.config")
                .Replace("<ignoredColumns>", "<ignoredColumns><add key=\"Incident.Notes\" value=\"\"/>")
                .Replace("<ignoredTables>", "<ignoredTables><add key=\"Audit\" value=\"\"/>")
                .Replace("<tableNameMappings>", "<tableNameMappings><add key=\"TaskView\" value=\"Task\"/>"));

            Assert.Equal(0, _db.Run(out _output, Args("/validate"), exe));

            Assert.StartsWith("Incident.Compressed\nIncident.Priority\nTask.Due\nTotal: 3\n", _output);
        }

        [Fact]
        public void EncryptedPasswordIsDecryptedIntoTheConnectionString()
        {
            // "P", encrypted with the README's openssl line
            string args = "/file:views.xml /out /DB:SQL \"/connectionString:" + _db.ConnectionString.Replace("Password=P;", "") + "\" /encryptedPassword:5pEVmoilwCRembMC7ci5gg==";

            // Password=P; is removed from the connection string, so the login can only succeed
            // with the password decrypted from /encryptedPassword.
            Assert.Equal(0, _db.Run(out _output, args));

            Assert.Contains("Export finished: 0 rows exported to views.xml", _output);
        }

        [Fact]
        public void LogSwitchSendsMessagesToTheFile()
        {
            _db.Run(out _output, Args("/file:views.xml /out /log:run.log"));

            // With /log the messages go only to run.log, so the console output lacks them.
            Assert.DoesNotContain("Export finished", _output);
            Assert.Contains("Export finished: 0 rows exported to views.xml", File.ReadAllText(Path.Combine(_db.Folder, "run.log")));
        }

        [Theory]
        [InlineData("/file:views.xml /out /bogus /DB:SQL /connectionString:x", "ERROR: Parameter /bogus not recognized. Please check the spelling.")]
        [InlineData("/file: /out /DB:SQL /connectionString:x", "ERROR: Value of parameter /file is missing.")]
        [InlineData("/file:views.xml /out /connectionString:x", "ERROR: Parameter /DB is missing.")]
        public void CommandLineErrorsShowTheErrorAndUsage(string args, string error)
        {
            _db.Run(out _output, args);

            // Each command line has one fault: an unknown switch, an empty /file value or a
            // missing /DB. The output must start with that error, a blank line and then the usage
            // text.
            Assert.StartsWith(error + "\n\nUSAGE:", _output);
        }

        [Fact]
        public void RefusedLoginIsAConnectionError()
        {
            string args = "/file:views.xml /out /DB:SQL \"/connectionString:" + _db.ConnectionString.Replace("Password=P;", "Password=wrong;") + "\"";

            Assert.Equal(1, _db.Run(out _output, args));

            Assert.Equal("Error connecting to the DB. Please verify your connection string\n", _output);
        }
    }
}
