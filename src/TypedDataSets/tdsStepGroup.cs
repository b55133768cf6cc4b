/*
 * Presents the STEPGROUP table as a typed DataSet. The constructor adds the table made by the
 * STEPGROUP initializer, the table's base call declares five columns with their types and the
 * STEPGROUPRow factory, and the row class maps each column to a property.
 */
using System;
using System.Data;

namespace cz.belletix.workflow.workflowbase.TypedDataSets
{
    /// <summary>
    /// Typed DataSet of wfStepGroup: the one table STEPGROUP.
    /// </summary>
    public class tdsStepGroup : DataSet
    {
        public tdsStepGroup()
        {
            Tables.Add(STEPGROUP);
        }

        public STEPGROUPDataTable STEPGROUP { get; } = new STEPGROUPDataTable();

        public class STEPGROUPDataTable : TypedTable<STEPGROUPRow>
        {
            public STEPGROUPDataTable()
                : base("STEPGROUP", builder => new STEPGROUPRow(builder),
                    "IDSTEPGROUP", typeof(Int64),
                    "IDSTEPGROUPTEMPLATE", typeof(Int64),
                    "CODE", typeof(String),
                    "IDPROCESS", typeof(Int64),
                    "NAME", typeof(String))
            {
            }

            public STEPGROUPRow NewSTEPGROUPRow()
            {
                // The result must still be handed to AddSTEPGROUPRow to become part of the table.
                return (STEPGROUPRow)NewRow();
            }

            public void AddSTEPGROUPRow(STEPGROUPRow row)
            {
                Rows.Add(row);
            }
        }

        public class STEPGROUPRow : DataRow
        {
            internal STEPGROUPRow(DataRowBuilder builder) : base(builder)
            {
            }

            /// <summary>
            /// Getters throw InvalidCastException when a column holds DBNull; setters accept only
            /// the declared type.
            /// </summary>
            public Int64 IDSTEPGROUP { get { return (Int64)this["IDSTEPGROUP"]; } set { this["IDSTEPGROUP"] = value; } }
            public Int64 IDSTEPGROUPTEMPLATE { get { return (Int64)this["IDSTEPGROUPTEMPLATE"]; } set { this["IDSTEPGROUPTEMPLATE"] = value; } }
            public String CODE { get { return (String)this["CODE"]; } set { this["CODE"] = value; } }
            /// <summary>
            /// Properties access columns by name, so declaring IDPROCESS after CODE does not affect
            /// them.
            /// </summary>
            public Int64 IDPROCESS { get { return (Int64)this["IDPROCESS"]; } set { this["IDPROCESS"] = value; } }
            public String NAME { get { return (String)this["NAME"]; } set { this["NAME"] = value; } }
        }
    }
}
