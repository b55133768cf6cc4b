/*
 * Gives typed access to the STEPINTERVAL table, whose nine columns combine Int64 keys, an Int16
 * DAYS count, two String fields and a VALIDFROM-VALIDTO pair of DateTime values. The constructor
 * registers the table built by the property initializer. Rows are created with NewSTEPINTERVALRow,
 * filled through the properties and added with AddSTEPINTERVALRow.
 */
using System;
using System.Data;

namespace cz.belletix.workflow.workflowbase.TypedDataSets
{
    /// <summary>
    /// Typed DataSet of wfStepInterval: the one table STEPINTERVAL.
    /// </summary>
    public class tdsStepInterval : DataSet
    {
        public tdsStepInterval()
        {
            Tables.Add(STEPINTERVAL);
        }

        public STEPINTERVALDataTable STEPINTERVAL { get; } = new STEPINTERVALDataTable();

        public class STEPINTERVALDataTable : TypedTable<STEPINTERVALRow>
        {
            public STEPINTERVALDataTable()
                : base("STEPINTERVAL", builder => new STEPINTERVALRow(builder),
                    "IDSTEPINTERVAL", typeof(Int64),
                    "IDSTEP", typeof(Int64),
                    "IDSTEPINTERVALTEMPLATE", typeof(Int64),
                    "CODEINTERVALTYPE", typeof(String),
                    "DAYS", typeof(Int16),
                    "MANUALLY", typeof(String),
                    "VALIDFROM", typeof(DateTime),
                    "VALIDTO", typeof(DateTime),
                    "IDACTTYPE", typeof(Int64))
            {
            }

            public STEPINTERVALRow NewSTEPINTERVALRow()
            {
                // The cast throws if NewRow yields any other row type.
                return (STEPINTERVALRow)NewRow();
            }

            public void AddSTEPINTERVALRow(STEPINTERVALRow row)
            {
                Rows.Add(row);
            }
        }

        public class STEPINTERVALRow : DataRow
        {
            internal STEPINTERVALRow(DataRowBuilder builder) : base(builder)
            {
            }

            public Int64 IDSTEPINTERVAL { get { return (Int64)this["IDSTEPINTERVAL"]; } set { this["IDSTEPINTERVAL"] = value; } }
            /// <summary>
            /// IDSTEP is the column the tests filter on when they read a step's DAYS.
            /// </summary>
            public Int64 IDSTEP { get { return (Int64)this["IDSTEP"]; } set { this["IDSTEP"] = value; } }
            public Int64 IDSTEPINTERVALTEMPLATE { get { return (Int64)this["IDSTEPINTERVALTEMPLATE"]; } set { this["IDSTEPINTERVALTEMPLATE"] = value; } }
            public String CODEINTERVALTYPE { get { return (String)this["CODEINTERVALTYPE"]; } set { this["CODEINTERVALTYPE"] = value; } }
            /// <summary>
            /// The getter unboxes, which succeeds only for a boxed Int16: a DBNull or an Int32
            /// stored in DAYS throws InvalidCastException. The setter takes Int16, so values above
            /// 32767 cannot be written through it.
            /// </summary>
            public Int16 DAYS { get { return (Int16)this["DAYS"]; } set { this["DAYS"] = value; } }
            public String MANUALLY { get { return (String)this["MANUALLY"]; } set { this["MANUALLY"] = value; } }
            /// <summary>
            /// VALIDFROM and VALIDTO are separate DateTime columns; nothing here checks that one
            /// precedes the other.
            /// </summary>
            public DateTime VALIDFROM { get { return (DateTime)this["VALIDFROM"]; } set { this["VALIDFROM"] = value; } }
            public DateTime VALIDTO { get { return (DateTime)this["VALIDTO"]; } set { this["VALIDTO"] = value; } }
            public Int64 IDACTTYPE { get { return (Int64)this["IDACTTYPE"]; } set { this["IDACTTYPE"] = value; } }
        }
    }
}
