/*
 * Wraps the STEPRULE table in a typed DataSet with eight columns, among them the RULEDESC text,
 * the MANUALLYEDITED marker and a validity range. The table property creates the table and the
 * constructor adds it. The row class exposes each column as a typed property that reads and writes
 * by column name.
 */
using System;
using System.Data;

namespace cz.belletix.workflow.workflowbase.TypedDataSets
{
    /// <summary>
    /// Typed DataSet of wfStepRule: the one table STEPRULE.
    /// </summary>
    public class tdsStepRule : DataSet
    {
        public tdsStepRule()
        {
            Tables.Add(STEPRULE);
        }

        public STEPRULEDataTable STEPRULE { get; } = new STEPRULEDataTable();

        public class STEPRULEDataTable : TypedTable<STEPRULERow>
        {
            public STEPRULEDataTable()
                : base("STEPRULE", builder => new STEPRULERow(builder),
                    "IDSTEPRULE", typeof(Int64),
                    "IDSTEPRULETEMPLATE", typeof(Int64),
                    "ID0", typeof(Int64),
                    "CODE", typeof(String),
                    "RULEDESC", typeof(String),
                    "MANUALLYEDITED", typeof(String),
                    "VALIDFROM", typeof(DateTime),
                    "VALIDTO", typeof(DateTime))
            {
            }

            public STEPRULERow NewSTEPRULERow()
            {
                // The cast depends on NewRow returning a STEPRULERow.
                return (STEPRULERow)NewRow();
            }

            public void AddSTEPRULERow(STEPRULERow row)
            {
                Rows.Add(row);
            }
        }

        public class STEPRULERow : DataRow
        {
            internal STEPRULERow(DataRowBuilder builder) : base(builder)
            {
            }

            public Int64 IDSTEPRULE { get { return (Int64)this["IDSTEPRULE"]; } set { this["IDSTEPRULE"] = value; } }
            public Int64 IDSTEPRULETEMPLATE { get { return (Int64)this["IDSTEPRULETEMPLATE"]; } set { this["IDSTEPRULETEMPLATE"] = value; } }
            /// <summary>
            /// ID0 is the column the tests match against a step id when they read that step's
            /// RULEDESC.
            /// </summary>
            public Int64 ID0 { get { return (Int64)this["ID0"]; } set { this["ID0"] = value; } }
            public String CODE { get { return (String)this["CODE"]; } set { this["CODE"] = value; } }
            public String RULEDESC { get { return (String)this["RULEDESC"]; } set { this["RULEDESC"] = value; } }
            /// <summary>
            /// The rule descriptions in the tests show this value as N for a rule added with
            /// AddStepRule.
            /// </summary>
            public String MANUALLYEDITED { get { return (String)this["MANUALLYEDITED"]; } set { this["MANUALLYEDITED"] = value; } }
            /// <summary>
            /// A DBNull in either date throws InvalidCastException from the DateTime cast.
            /// </summary>
            public DateTime VALIDFROM { get { return (DateTime)this["VALIDFROM"]; } set { this["VALIDFROM"] = value; } }
            public DateTime VALIDTO { get { return (DateTime)this["VALIDTO"]; } set { this["VALIDTO"] = value; } }
        }
    }
}
