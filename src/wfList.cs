using System;
using System.Data;
using cz.belletix.db;

namespace cz.belletix.workflow.workflowbase
{
    /// <summary>
    /// Lookups in the code list LIST: languages, object states and action types.
    /// </summary>
    public class wfList
    {
        public static long GetIdLanguage(DBLib db, string code)
        {
            return GetId(db, "LANGUAGE", code);
        }

        public static long GetIdState(DBLib db, string code)
        {
            return GetId(db, "STATE", code);
        }

        public static long GetIdActType(DBLib db, string code)
        {
            return GetId(db, "ACTTYPE", code);
        }

        /// <summary>
        /// The id of the LIST row of that kind and code, long.MinValue when there is none.
        /// </summary>
        private static long GetId(DBLib db, string listType, string code)
        {
            string sql = "SELECT IDLIST FROM LIST WHERE LISTTYPE = @LISTTYPE AND CODE = @CODE";
            ParameterCollection prms = new ParameterCollection(db);
            prms.AddString("LISTTYPE", listType);
            prms.AddString("CODE", code);

            DataTable dt = new DataTable();
            db.FillDataTable(dt, sql, prms);
            if (dt.Rows.Count == 0) return long.MinValue;
            return Convert.ToInt64(dt.Rows[0]["IDLIST"]);
        }
    }
}
