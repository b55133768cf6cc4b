/*
 * Exposes the STEPACTION table through a typed DataSet, whose constructor adds the one table that
 * the STEPACTION property creates. Row objects are built by the factory lambda passed to the
 * table's base and carry seven typed columns, including ACTIONDATE as a DateTime. Creation and
 * insertion take two calls: NewSTEPACTIONRow, then AddSTEPACTIONRow.
 */
using System;
using System.Data;

namespace cz.belletix.workflow.workflowbase.TypedDataSets
{
    /// <summary>
    /// Typed DataSet of wfStepAction: the one table STEPACTION.
    /// </summary>
    public class tdsStepAction : DataSet
    {
        public tdsStepAction()
        {
            Tables.Add(STEPACTION);
        }

        public STEPACTIONDataTable STEPACTION { get; } = new STEPACTIONDataTable();

        public class STEPACTIONDataTable : TypedTable<STEPACTIONRow>
        {
            public STEPACTIONDataTable()
                : base("STEPACTION", builder => new STEPACTIONRow(builder),
                    "IDSTEPACTION", typeof(Int64),
                    "IDSTEP", typeof(Int64),
                    "IDACTTYPE", typeof(Int64),
                    "IDUSER", typeof(Int64),
                    "CODEACTTYPE", typeof(String),
                    "NAMEACTTYPE", typeof(String),
                    "ACTIONDATE", typeof(DateTime))
            {
            }

            public STEPACTIONRow NewSTEPACTIONRow()
            {
                // A row made here is not in Rows until AddSTEPACTIONRow adds it.
                return (STEPACTIONRow)NewRow();
            }

            public void AddSTEPACTIONRow(STEPACTIONRow row)
            {
                Rows.Add(row);
            }
        }

        public class STEPACTIONRow : DataRow
        {
            internal STEPACTIONRow(DataRowBuilder builder) : base(builder)
            {
            }

            /// <summary>
            /// The tests pick a step's action by the highest IDSTEPACTION for that step.
            /// </summary>
            public Int64 IDSTEPACTION { get { return (Int64)this["IDSTEPACTION"]; } set { this["IDSTEPACTION"] = value; } }
            public Int64 IDSTEP { get { return (Int64)this["IDSTEP"]; } set { this["IDSTEP"] = value; } }
            public Int64 IDACTTYPE { get { return (Int64)this["IDACTTYPE"]; } set { this["IDACTTYPE"] = value; } }
            public Int64 IDUSER { get { return (Int64)this["IDUSER"]; } set { this["IDUSER"] = value; } }
            public String CODEACTTYPE { get { return (String)this["CODEACTTYPE"]; } set { this["CODEACTTYPE"] = value; } }
            public String NAMEACTTYPE { get { return (String)this["NAMEACTTYPE"]; } set { this["NAMEACTTYPE"] = value; } }
            /// <summary>
            /// Casting a DBNull ACTIONDATE throws InvalidCastException; DateTime has no null value
            /// to return instead.
            /// </summary>
            public DateTime ACTIONDATE { get { return (DateTime)this["ACTIONDATE"]; } set { this["ACTIONDATE"] = value; } }
        }
    }
}
