/*
 * Reads and writes SQL Server's GridView table for the loader data set. SetConnection builds one
 * SqlDataAdapter whose SELECT, INSERT, UPDATE and DELETE texts come from the Columns list, so it
 * must run before any other method, which would otherwise find _adapter null. Fill and both Update
 * overloads go through that adapter, which picks a command for each row by its RowState. Insert
 * and Delete run a single command through Execute whatever the row's state, copying the row's
 * values into the parameters and opening and closing the connection around the call.
 */
using System.Data;
using System.Data.SqlClient;

namespace BrariVan.Tool.GridViewLoaderTool.LoaderDataSetTableAdapters
{
    /// <summary>
    /// SQL Server adapter for the GridView table. Every value is sent as a parameter.
    /// </summary>
    public class SqlGridViewTableAdapter : LoaderDataSetTableAdapter
    {
        /// <summary>
        /// Every column but GridViewId, which the database assigns on insert
        /// </summary>
        private static readonly string[] Columns = { "ActiveFlag", "GridKey", "GridViewName", "GridViewType", "Layout", "Version",
            "LinkedViewId", "MetaDataId", "DisplayOrder", "StaffID", "TableName", "Module", "RenderType" };
        /// <summary>
        /// Matched to Columns by index. A new column needs its type at the same position, or
        /// parameters get the wrong type or Types[i] runs past the end.
        /// </summary>
        private static readonly SqlDbType[] Types = { SqlDbType.Bit, SqlDbType.NVarChar, SqlDbType.NVarChar, SqlDbType.NVarChar, SqlDbType.NVarChar, SqlDbType.Int,
            SqlDbType.Int, SqlDbType.Int, SqlDbType.Int, SqlDbType.Int, SqlDbType.NVarChar, SqlDbType.NVarChar, SqlDbType.NVarChar };

        private SqlDataAdapter _adapter;

        public override void SetConnection(string connectionString)
        {
            // Not opened here. The adapter's Fill and Update open and close a closed connection
            // themselves, and Execute opens it for each call.
            SqlConnection connection = new SqlConnection(connectionString);
            string[] assignments = new string[Columns.Length];
            for (int i = 0; i < Columns.Length; i++)
            {
                // For example, "ActiveFlag = @ActiveFlag", one entry of the update's SET list.
                assignments[i] = Columns[i] + " = @" + Columns[i];
            }
            _adapter = new SqlDataAdapter("SELECT GridViewId, " + string.Join(", ", Columns) + " FROM GridView", connection);
            // Gives INSERT INTO GridView (ActiveFlag, GridKey, …) VALUES (@ActiveFlag, @GridKey,
            // …). GridViewId is left out and is not read back into the row.
            _adapter.InsertCommand = new SqlCommand("INSERT INTO GridView (" + string.Join(", ", Columns) + ") VALUES (@" + string.Join(", @", Columns) + ")", connection);
            _adapter.UpdateCommand = new SqlCommand("UPDATE GridView SET " + string.Join(", ", assignments) + " WHERE GridViewId = @GridViewId", connection);
            _adapter.DeleteCommand = new SqlCommand("DELETE FROM GridView WHERE GridViewId = @GridViewId", connection);
            for (int i = 0; i < Columns.Length; i++)
            {
                // Size 0 plus a source column: each parameter takes the same-named column's
                // Current value, both in the adapter and in Execute.
                _adapter.InsertCommand.Parameters.Add("@" + Columns[i], Types[i], 0, Columns[i]);
                _adapter.UpdateCommand.Parameters.Add("@" + Columns[i], Types[i], 0, Columns[i]);
            }
            // Updates and deletes find the row by the id it had when it was read.
            _adapter.UpdateCommand.Parameters.Add("@GridViewId", SqlDbType.Int, 0, "GridViewId").SourceVersion = DataRowVersion.Original;
            _adapter.DeleteCommand.Parameters.Add("@GridViewId", SqlDbType.Int, 0, "GridViewId").SourceVersion = DataRowVersion.Original;
        }

        public override int Fill(DataTable table)
        {
            return _adapter.Fill(table);
        }

        public override int Update(DataTable table)
        {
            return _adapter.Update(table);
        }

        public override int Update(DataRow row, bool unused)
        {
            // Only this row is sent, chosen by its RowState. An Unchanged row sends nothing and
            // returns 0; on success the adapter accepts the row's changes.
            return _adapter.Update(new DataRow[] { row });
        }

        public override int Insert(DataRow row)
        {
            // Runs whatever the row's RowState is and leaves that state as it was, so a later
            // Update of an Added row would insert it again.
            return Execute(_adapter.InsertCommand, row);
        }

        /// <summary>
        /// Deletes the row from the database at once; the DataRow itself is left as it is.
        /// </summary>
        public override void Delete(DataRow row)
        {
            Execute(_adapter.DeleteCommand, row);
        }

        private static int Execute(SqlCommand command, DataRow row)
        {
            foreach (SqlParameter parameter in command.Parameters)
            {
                // The delete's only parameter reads the Original version, so a row that was added
                // and never accepted throws VersionNotFoundException here. Current values of a
                // Deleted row can't be read, so such a row can't be inserted.
                parameter.Value = row[parameter.SourceColumn, parameter.SourceVersion];
            }
            command.Connection.Open();
            // The finally closes the connection even when the command fails, so the next call can
            // open it again.
            try
            {
                // Rows affected. Deleting an id that is no longer in the table gives 0, not an
                // error.
                return command.ExecuteNonQuery();
            }
            finally
            {
                command.Connection.Close();
            }
        }
    }
}
