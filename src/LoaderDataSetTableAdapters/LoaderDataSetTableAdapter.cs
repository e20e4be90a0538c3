/*
 * Declares the operations a table adapter must provide: take a connection string, then fill,
 * insert, update or delete DataTable rows, mostly reporting affected row counts.
 */
using System.Data;
using System.Data.Common;

namespace BrariVan.Tool.GridViewLoaderTool.LoaderDataSetTableAdapters
{
    public abstract class LoaderDataSetTableAdapter
    {
        public abstract void SetConnection(string connectionString);
        public abstract int Update(DataTable table);
        public abstract int Update(DataRow row, bool unused);
        public abstract int Insert(DataRow row);
        public abstract int Fill(DataTable table);
        public abstract void Delete(DataRow row);
    }
}
