/*
 * Represents the STEPSEQUENCE table, where each row joins two step ids, IDSTEPBEFORE and
 * IDSTEPAFTER, and carries a VALIDFROM-VALIDTO range. The DataSet adds the table on construction.
 * Rows come from NewSTEPSEQUENCERow and enter the table only through AddSTEPSEQUENCERow.
 */
using System;
using System.Data;

namespace cz.belletix.workflow.workflowbase.TypedDataSets
{
    /// <summary>
    /// Typed DataSet of wfStepSequence: the one table STEPSEQUENCE.
    /// </summary>
    public class tdsStepSequence : DataSet
    {
        public tdsStepSequence()
        {
            Tables.Add(STEPSEQUENCE);
        }

        public STEPSEQUENCEDataTable STEPSEQUENCE { get; } = new STEPSEQUENCEDataTable();

        public class STEPSEQUENCEDataTable : TypedTable<STEPSEQUENCERow>
        {
            public STEPSEQUENCEDataTable()
                : base("STEPSEQUENCE", builder => new STEPSEQUENCERow(builder),
                    "IDSTEPSEQUENCE", typeof(Int64),
                    "IDSTEPBEFORE", typeof(Int64),
                    "IDSTEPAFTER", typeof(Int64),
                    "VALIDFROM", typeof(DateTime),
                    "VALIDTO", typeof(DateTime))
            {
            }

            public STEPSEQUENCERow NewSTEPSEQUENCERow()
            {
                // Returns a row bound to this table's schema but not yet in Rows.
                return (STEPSEQUENCERow)NewRow();
            }

            public void AddSTEPSEQUENCERow(STEPSEQUENCERow row)
            {
                Rows.Add(row);
            }
        }

        public class STEPSEQUENCERow : DataRow
        {
            internal STEPSEQUENCERow(DataRowBuilder builder) : base(builder)
            {
            }

            public Int64 IDSTEPSEQUENCE { get { return (Int64)this["IDSTEPSEQUENCE"]; } set { this["IDSTEPSEQUENCE"] = value; } }
            public Int64 IDSTEPBEFORE { get { return (Int64)this["IDSTEPBEFORE"]; } set { this["IDSTEPBEFORE"] = value; } }
            public Int64 IDSTEPAFTER { get { return (Int64)this["IDSTEPAFTER"]; } set { this["IDSTEPAFTER"] = value; } }
            /// <summary>
            /// DateTime getters throw on DBNull, so both ends of the range must be set before they
            /// are read.
            /// </summary>
            public DateTime VALIDFROM { get { return (DateTime)this["VALIDFROM"]; } set { this["VALIDFROM"] = value; } }
            public DateTime VALIDTO { get { return (DateTime)this["VALIDTO"]; } set { this["VALIDTO"] = value; } }
        }
    }
}
