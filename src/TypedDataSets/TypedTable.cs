using System;
using System.Data;

namespace cz.belletix.workflow.workflowbase.TypedDataSets
{
    /// <summary>
    /// Base of the typed tables: its columns from name and type pairs, its rows of type TRow made
    /// by newRow, and an int indexer.
    /// </summary>
    public abstract class TypedTable<TRow> : DataTable where TRow : DataRow
    {
        private readonly Func<DataRowBuilder, TRow> mNewRow;

        protected TypedTable(string tableName, Func<DataRowBuilder, TRow> newRow, params object[] columns)
            : base(tableName)
        {
            mNewRow = newRow;
            for (int i = 0; i < columns.Length; i += 2)
                Columns.Add((string)columns[i], (Type)columns[i + 1]);
        }

        public TRow this[int index]
        {
            get { return (TRow)Rows[index]; }
        }

        protected override Type GetRowType()
        {
            return typeof(TRow);
        }

        protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
        {
            return mNewRow(builder);
        }
    }
}
