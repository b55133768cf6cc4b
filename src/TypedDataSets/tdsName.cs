/*
 * Gives typed access to a DataSet that holds the single NAM_NAME table. The nested table passes
 * its base the table name, a factory that builds NAM_NAMERow from a DataRowBuilder, and name-type
 * pairs for four columns. The row class reads and writes those same columns by name through casts.
 */
using System;
using System.Data;

namespace cz.belletix.workflow.workflowbase.TypedDataSets
{
    /// <summary>
    /// Typed DataSet of wfName: the one table NAM_NAME.
    /// </summary>
    public class tdsName : DataSet
    {
        public tdsName()
        {
            // Property initializers run before the constructor body, so the table already exists
            // here.
            Tables.Add(NAM_NAME);
        }

        public NAM_NAMEDataTable NAM_NAME { get; } = new NAM_NAMEDataTable();

        public class NAM_NAMEDataTable : TypedTable<NAM_NAMERow>
        {
            public NAM_NAMEDataTable()
                : base("NAM_NAME", builder => new NAM_NAMERow(builder),
                    "IDNAME", typeof(Int64),
                    "NAME", typeof(String),
                    "SHORTNAME", typeof(String),
                    "ID0", typeof(Int64))
            {
            }

            public NAM_NAMERow NewNAM_NAMERow()
            {
                return (NAM_NAMERow)NewRow();
            }

            public void AddNAM_NAMERow(NAM_NAMERow row)
            {
                Rows.Add(row);
            }
        }

        public class NAM_NAMERow : DataRow
        {
            internal NAM_NAMERow(DataRowBuilder builder) : base(builder)
            {
            }

            /// <summary>
            /// Each getter casts the stored object, so a DBNull value throws InvalidCastException.
            /// </summary>
            public Int64 IDNAME { get { return (Int64)this["IDNAME"]; } set { this["IDNAME"] = value; } }
            public String NAME { get { return (String)this["NAME"]; } set { this["NAME"] = value; } }
            public String SHORTNAME { get { return (String)this["SHORTNAME"]; } set { this["SHORTNAME"] = value; } }
            public Int64 ID0 { get { return (Int64)this["ID0"]; } set { this["ID0"] = value; } }
        }
    }
}
