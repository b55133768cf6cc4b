/*
 * Provides the STEPTEMPLATE table as a typed DataSet of nine columns: three Int64 ids, the
 * RULESETDEFINITION, CODE, STATECODE and NAME strings, and a validity range. The nested table
 * declares the columns and the STEPTEMPLATERow factory in its base call. Rows are made with
 * NewSTEPTEMPLATERow and added with AddSTEPTEMPLATERow.
 */
using System;
using System.Data;

namespace cz.belletix.workflow.workflowbase.TypedDataSets
{
    /// <summary>
    /// Typed DataSet of wfStepTemplate: the one table STEPTEMPLATE.
    /// </summary>
    public class tdsStepTemplate : DataSet
    {
        public tdsStepTemplate()
        {
            // The STEPTEMPLATE initializer has already run by now, so the reference added here is
            // never null.
            Tables.Add(STEPTEMPLATE);
        }

        public STEPTEMPLATEDataTable STEPTEMPLATE { get; } = new STEPTEMPLATEDataTable();

        public class STEPTEMPLATEDataTable : TypedTable<STEPTEMPLATERow>
        {
            public STEPTEMPLATEDataTable()
                : base("STEPTEMPLATE", builder => new STEPTEMPLATERow(builder),
                    "IDSTEPTEMPLATE", typeof(Int64),
                    "IDPROCESSTEMPLATE", typeof(Int64),
                    "IDSTEPGROUPTEMPLATE", typeof(Int64),
                    "RULESETDEFINITION", typeof(String),
                    "CODE", typeof(String),
                    "VALIDFROM", typeof(DateTime),
                    "VALIDTO", typeof(DateTime),
                    "STATECODE", typeof(String),
                    "NAME", typeof(String))
            {
            }

            public STEPTEMPLATERow NewSTEPTEMPLATERow()
            {
                // The cast fails with InvalidCastException for any other row type.
                return (STEPTEMPLATERow)NewRow();
            }

            public void AddSTEPTEMPLATERow(STEPTEMPLATERow row)
            {
                Rows.Add(row);
            }
        }

        public class STEPTEMPLATERow : DataRow
        {
            internal STEPTEMPLATERow(DataRowBuilder builder) : base(builder)
            {
            }

            public Int64 IDSTEPTEMPLATE { get { return (Int64)this["IDSTEPTEMPLATE"]; } set { this["IDSTEPTEMPLATE"] = value; } }
            public Int64 IDPROCESSTEMPLATE { get { return (Int64)this["IDPROCESSTEMPLATE"]; } set { this["IDPROCESSTEMPLATE"] = value; } }
            public Int64 IDSTEPGROUPTEMPLATE { get { return (Int64)this["IDSTEPGROUPTEMPLATE"]; } set { this["IDSTEPGROUPTEMPLATE"] = value; } }
            /// <summary>
            /// RULESETDEFINITION is read and written as plain text; this class neither parses nor
            /// checks it.
            /// </summary>
            public String RULESETDEFINITION { get { return (String)this["RULESETDEFINITION"]; } set { this["RULESETDEFINITION"] = value; } }
            /// <summary>
            /// CODE is the value the tests join on when they pick a process's step by a template
            /// code such as SUBMIT or REVIEW.
            /// </summary>
            public String CODE { get { return (String)this["CODE"]; } set { this["CODE"] = value; } }
            public DateTime VALIDFROM { get { return (DateTime)this["VALIDFROM"]; } set { this["VALIDFROM"] = value; } }
            public DateTime VALIDTO { get { return (DateTime)this["VALIDTO"]; } set { this["VALIDTO"] = value; } }
            public String STATECODE { get { return (String)this["STATECODE"]; } set { this["STATECODE"] = value; } }
            /// <summary>
            /// As with every getter here, reading a DBNull column throws InvalidCastException.
            /// </summary>
            public String NAME { get { return (String)this["NAME"]; } set { this["NAME"] = value; } }
        }
    }
}
