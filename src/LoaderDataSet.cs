/*
 * A typed DataSet with one table, GridView, whose 14 columns are an int primary key GridViewId, a
 * bool ActiveFlag and further string and int columns. The table's two overrides make every row it
 * creates a GridViewRow, whose typed properties read and write the columns by name. The typed
 * getters throw StrongTypingException on DBNull. Callers test for null first, either with the
 * IsXNull methods, which exist only for StaffID, TableName, Module and RenderType, or with IsNull
 * and the column name.
 */
using System;
using System.Data;

namespace BrariVan.Tool.GridViewLoaderTool
{
    /// <summary>
    /// Typed DataSet holding the GridView table, with the members the tool uses.
    /// </summary>
    public class LoaderDataSet : DataSet
    {
        /// <summary>
        /// Created once in the constructor. The same instance sits in Tables and behind GridView,
        /// so changes made through either reach the same table.
        /// </summary>
        private GridViewDataTable tableGridView;

        public LoaderDataSet()
        {
            DataSetName = "LoaderDataSet";
            tableGridView = new GridViewDataTable();
            Tables.Add(tableGridView);
        }

        public GridViewDataTable GridView
        {
            get { return tableGridView; }
        }

        public class GridViewDataTable : DataTable
        {
            public GridViewDataTable() : base("GridView")
            {
                // Kept so it can become the primary key below. That makes the column unique and
                // non-nullable, so Rows.Add throws for a row with no GridViewId or with one
                // already present, even though the insert command leaves the id to the database.
                DataColumn id = Columns.Add("GridViewId", typeof(int));
                Columns.Add("ActiveFlag", typeof(bool));
                // Column order here fixes the ItemArray order: 0 GridViewId, 1 ActiveFlag, 2 to 5
                // GridKey through Layout, 6 to 10 Version through StaffID, 11 to 13 TableName
                // through RenderType.
                foreach (string name in new string[] { "GridKey", "GridViewName", "GridViewType", "Layout" })
                {
                    Columns.Add(name, typeof(string));
                }
                foreach (string name in new string[] { "Version", "LinkedViewId", "MetaDataId", "DisplayOrder", "StaffID" })
                {
                    Columns.Add(name, typeof(int));
                }
                foreach (string name in new string[] { "TableName", "Module", "RenderType" })
                {
                    Columns.Add(name, typeof(string));
                }
                PrimaryKey = new DataColumn[] { id };
            }

            public DataColumn LayoutColumn
            {
                // Looked up by name on each get.
                get { return Columns["Layout"]; }
            }

            public int Count
            {
                // Rows.Count includes rows marked Deleted until AcceptChanges runs, so after a
                // row's Delete() this is not the number of live rows.
                get { return Rows.Count; }
            }

            public void AddGridViewRow(GridViewRow row)
            {
                // The row must come from this table's NewRow. A row of another table, or one
                // already added, makes Rows.Add throw.
                Rows.Add(row);
            }

            protected override Type GetRowType()
            {
                // Together with NewRowFromBuilder below, makes the table build a GridViewRow for
                // each new row, so casting any of its rows to GridViewRow holds.
                return typeof(GridViewRow);
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new GridViewRow(builder);
            }
        }

        public class GridViewRow : DataRow
        {
            /// <summary>
            /// Internal, so outside this assembly rows come only from the table's NewRow.
            /// </summary>
            internal GridViewRow(DataRowBuilder builder) : base(builder)
            {
            }

            private T Get<T>(string column)
            {
                // DBNull can't be cast to T, so it is turned into a typed exception that names the
                // column.
                if (IsNull(column))
                {
                    throw new StrongTypingException("The value for column '" + column + "' in table 'GridView' is DBNull.", null);
                }
                // Unboxing needs T to be the column's exact type. Get<int> on an int column works;
                // Get<long> on the same column would throw InvalidCastException.
                return (T)this[column];
            }

            public int GridViewId { get { return Get<int>("GridViewId"); } set { this["GridViewId"] = value; } }
            public bool ActiveFlag { get { return Get<bool>("ActiveFlag"); } set { this["ActiveFlag"] = value; } }
            public string GridKey { get { return Get<string>("GridKey"); } set { this["GridKey"] = value; } }
            public string GridViewName { get { return Get<string>("GridViewName"); } set { this["GridViewName"] = value; } }
            public string GridViewType { get { return Get<string>("GridViewType"); } set { this["GridViewType"] = value; } }
            public string Layout { get { return Get<string>("Layout"); } set { this["Layout"] = value; } }
            public int Version { get { return Get<int>("Version"); } set { this["Version"] = value; } }
            public int LinkedViewId { get { return Get<int>("LinkedViewId"); } set { this["LinkedViewId"] = value; } }
            public int MetaDataId { get { return Get<int>("MetaDataId"); } set { this["MetaDataId"] = value; } }
            public int DisplayOrder { get { return Get<int>("DisplayOrder"); } set { this["DisplayOrder"] = value; } }
            public int StaffID { get { return Get<int>("StaffID"); } set { this["StaffID"] = value; } }
            public string TableName { get { return Get<string>("TableName"); } set { this["TableName"] = value; } }
            public string Module { get { return Get<string>("Module"); } set { this["Module"] = value; } }
            public string RenderType { get { return Get<string>("RenderType"); } set { this["RenderType"] = value; } }

            /// <summary>
            /// Null helpers cover only these four columns. For any other column, check IsNull with
            /// the column name before using its getter.
            /// </summary>
            public bool IsStaffIDNull() { return IsNull("StaffID"); }
            public void SetStaffIDNull() { this["StaffID"] = DBNull.Value; }
            public bool IsTableNameNull() { return IsNull("TableName"); }
            public void SetTableNameNull() { this["TableName"] = DBNull.Value; }
            public bool IsModuleNull() { return IsNull("Module"); }
            public void SetModuleNull() { this["Module"] = DBNull.Value; }
            public bool IsRenderTypeNull() { return IsNull("RenderType"); }
            public void SetRenderTypeNull() { this["RenderType"] = DBNull.Value; }
        }
    }
}
