/*
 * Holds the three-column STEPGROUPTEMPLATE table in its own typed DataSet. The table is created by
 * the property initializer, added in the constructor, and filled with rows that
 * NewSTEPGROUPTEMPLATERow builds and AddSTEPGROUPTEMPLATERow inserts.
 */
using System;
using System.Data;

namespace cz.belletix.workflow.workflowbase.TypedDataSets
{
    /// <summary>
    /// Typed DataSet of wfStepGroupTemplate: the one table STEPGROUPTEMPLATE.
    /// </summary>
    public class tdsStepGroupTemplate : DataSet
    {
        public tdsStepGroupTemplate()
        {
            // Without this call the table would not belong to any DataSet.
            Tables.Add(STEPGROUPTEMPLATE);
        }

        public STEPGROUPTEMPLATEDataTable STEPGROUPTEMPLATE { get; } = new STEPGROUPTEMPLATEDataTable();

        public class STEPGROUPTEMPLATEDataTable : TypedTable<STEPGROUPTEMPLATERow>
        {
            public STEPGROUPTEMPLATEDataTable()
                : base("STEPGROUPTEMPLATE", builder => new STEPGROUPTEMPLATERow(builder),
                    "IDSTEPGROUPTEMPLATE", typeof(Int64),
                    "CODE", typeof(String),
                    "NAME", typeof(String))
            {
            }

            public STEPGROUPTEMPLATERow NewSTEPGROUPTEMPLATERow()
            {
                // The cast succeeds only when the base NewRow produces a STEPGROUPTEMPLATERow.
                return (STEPGROUPTEMPLATERow)NewRow();
            }

            public void AddSTEPGROUPTEMPLATERow(STEPGROUPTEMPLATERow row)
            {
                Rows.Add(row);
            }
        }

        public class STEPGROUPTEMPLATERow : DataRow
        {
            internal STEPGROUPTEMPLATERow(DataRowBuilder builder) : base(builder)
            {
            }

            /// <summary>
            /// Every getter unboxes or casts the stored value, so a DBNull column throws
            /// InvalidCastException.
            /// </summary>
            public Int64 IDSTEPGROUPTEMPLATE { get { return (Int64)this["IDSTEPGROUPTEMPLATE"]; } set { this["IDSTEPGROUPTEMPLATE"] = value; } }
            public String CODE { get { return (String)this["CODE"]; } set { this["CODE"] = value; } }
            public String NAME { get { return (String)this["NAME"]; } set { this["NAME"] = value; } }
        }
    }
}
