/*
 * Maps a database-type name to a SQL Server table adapter or command, the only type handled here;
 * any other name throws. CreateTableAdapter also gives the adapter its connection string before
 * returning it.
 */
using System;
using System.Data.SqlClient;
using System.Data.Common;

namespace BrariVan.Tool.GridViewLoaderTool.LoaderDataSetTableAdapters
{
    public sealed class LoaderDataSetTableAdapterFactory
    {
        private LoaderDataSetTableAdapterFactory()
        {
        }

        public static LoaderDataSetTableAdapter CreateTableAdapter(string connectionString, string db)
        {
            LoaderDataSetTableAdapter tableAdapter;
            // ToLower makes the match case-insensitive, so "SQLServer" also selects SQL Server; a
            // null db throws NullReferenceException here.
            switch (db.ToLower())
            {
                case "sql":
                case "sqlserver":
                    tableAdapter = new SqlGridViewTableAdapter();
                    break;
                default:
                    throw new Exception("Incorrect DB type specified.");
            }

            tableAdapter.SetConnection(connectionString);
            return tableAdapter;
        }

        public static DbCommand CreateCommand(string connectionString, string cmdText, string db)
        {
            DbCommand command;
            switch (db.ToLower())
            {
                case "sql":
                case "sqlserver":
                    // Each call builds a new, unopened SqlConnection bound to the command; the
                    // caller must open it and dispose of it.
                    command = new SqlCommand(cmdText, new SqlConnection(connectionString));
                    break;
                default:
                    throw new Exception("Incorrect DB type specified.");
            }

            return command;
        }
    }
}
