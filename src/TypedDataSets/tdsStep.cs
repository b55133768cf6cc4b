/*
 * Offers the STEP table as a typed DataSet with seven columns, three of them Int64 keys besides
 * IDSTEP. The table constructor supplies names, types and the STEPRow factory in one call. Callers
 * obtain rows with NewSTEPRow, set their columns, then add them with AddSTEPRow.
 */
using System;
using System.Data;

namespace cz.belletix.workflow.workflowbase.TypedDataSets
{
    /// <summary>
    /// Typed DataSet of wfStep: the one table STEP.
    /// </summary>
    public class tdsStep : DataSet
    {
        public tdsStep()
        {
            // Registers the table instance created by the STEP initializer; without this the
            // DataSet would expose a table that its Tables collection does not contain.
            Tables.Add(STEP);
        }

        public STEPDataTable STEP { get; } = new STEPDataTable();

        public class STEPDataTable : TypedTable<STEPRow>
        {
            public STEPDataTable()
                : base("STEP", builder => new STEPRow(builder),
                    "IDSTEP", typeof(Int64),
                    "IDSTEPTEMPLATE", typeof(Int64),
                    "IDPROCESS", typeof(Int64),
                    "IDSTEPGROUP", typeof(Int64),
                    "CODE", typeof(String),
                    "STATECODE", typeof(String),
                    "NAME", typeof(String))
            {
            }

            public STEPRow NewSTEPRow()
            {
                return (STEPRow)NewRow();
            }

            public void AddSTEPRow(STEPRow row)
            {
                // Rows.Add throws ArgumentException for a row already in this or another table.
                Rows.Add(row);
            }
        }

        public class STEPRow : DataRow
        {
            internal STEPRow(DataRowBuilder builder) : base(builder)
            {
            }

            public Int64 IDSTEP { get { return (Int64)this["IDSTEP"]; } set { this["IDSTEP"] = value; } }
            public Int64 IDSTEPTEMPLATE { get { return (Int64)this["IDSTEPTEMPLATE"]; } set { this["IDSTEPTEMPLATE"] = value; } }
            public Int64 IDPROCESS { get { return (Int64)this["IDPROCESS"]; } set { this["IDPROCESS"] = value; } }
            /// <summary>
            /// A DBNull in IDSTEPGROUP makes this getter throw, as it does for every Int64 column
            /// here.
            /// </summary>
            public Int64 IDSTEPGROUP { get { return (Int64)this["IDSTEPGROUP"]; } set { this["IDSTEPGROUP"] = value; } }
            public String CODE { get { return (String)this["CODE"]; } set { this["CODE"] = value; } }
            public String STATECODE { get { return (String)this["STATECODE"]; } set { this["STATECODE"] = value; } }
            public String NAME { get { return (String)this["NAME"]; } set { this["NAME"] = value; } }
        }
    }
}
