/*
 * Wraps the PROCESS table in a DataSet that creates and registers the table on construction. New
 * rows come from NewPROCESSRow, are filled through the typed properties and are then passed to
 * AddPROCESSRow. A row only enters the table at that last call.
 */
using System;
using System.Data;

namespace cz.belletix.workflow.workflowbase.TypedDataSets
{
    /// <summary>
    /// Typed DataSet of wfProcess: the one table PROCESS.
    /// </summary>
    public class tdsProcess : DataSet
    {
        public tdsProcess()
        {
            Tables.Add(PROCESS);
        }

        /// <summary>
        /// Each tdsProcess owns its own table instance, since DataTableCollection.Add refuses a
        /// table already held by another DataSet.
        /// </summary>
        public PROCESSDataTable PROCESS { get; } = new PROCESSDataTable();

        public class PROCESSDataTable : TypedTable<PROCESSRow>
        {
            public PROCESSDataTable()
                : base("PROCESS", builder => new PROCESSRow(builder),
                    "IDPROCESS", typeof(Int64),
                    "IDPROCESSTEMPLATE", typeof(Int64),
                    "CODE", typeof(String),
                    "IDAUTHOR", typeof(Int64),
                    "STATECODE", typeof(String),
                    "NAME", typeof(String))
            {
            }

            public PROCESSRow NewPROCESSRow()
            {
                // The cast throws InvalidCastException if the base NewRow yields anything other
                // than a PROCESSRow.
                return (PROCESSRow)NewRow();
            }

            public void AddPROCESSRow(PROCESSRow row)
            {
                Rows.Add(row);
            }
        }

        public class PROCESSRow : DataRow
        {
            internal PROCESSRow(DataRowBuilder builder) : base(builder)
            {
            }

            /// <summary>
            /// Getters unbox straight to Int64 or cast to String, so reading a column left DBNull
            /// throws.
            /// </summary>
            public Int64 IDPROCESS { get { return (Int64)this["IDPROCESS"]; } set { this["IDPROCESS"] = value; } }
            public Int64 IDPROCESSTEMPLATE { get { return (Int64)this["IDPROCESSTEMPLATE"]; } set { this["IDPROCESSTEMPLATE"] = value; } }
            public String CODE { get { return (String)this["CODE"]; } set { this["CODE"] = value; } }
            public Int64 IDAUTHOR { get { return (Int64)this["IDAUTHOR"]; } set { this["IDAUTHOR"] = value; } }
            public String STATECODE { get { return (String)this["STATECODE"]; } set { this["STATECODE"] = value; } }
            public String NAME { get { return (String)this["NAME"]; } set { this["NAME"] = value; } }
        }
    }
}
