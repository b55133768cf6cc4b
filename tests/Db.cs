using System;
using System.Data;
using cz.belletix.db;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace cz.belletix.workflow.workflowbase.tests
{
    /// <summary>
    /// The test database (db/start) and a reader of its rows.
    /// </summary>
    public static class Db
    {
        public static DBLib Open()
        {
            return new DBLib(Environment.GetEnvironmentVariable("WF_DB")
                ?? "Server=127.0.0.1;Port=3407;Database=wf;User ID=wf;Password=wf");
        }

        /// <summary>Rows of sql, with @ID bound to id.</summary>
        public static DataRowCollection Rows(DBLib db, string sql, long id)
        {
            ParameterCollection prms = new ParameterCollection(db);
            prms.AddLong("ID", id);
            prms.AddDateTime("NOW", DateTime.Now);
            DataTable dt = new DataTable();
            db.FillDataTable(dt, sql, prms);
            return dt.Rows;
        }
    }
}
