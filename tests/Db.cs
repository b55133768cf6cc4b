using System;
using System.Collections;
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

        /// <summary>A new process of the sample template whose first step is open, owned by idUser.</summary>
        public static long StartProcess(DBLib db, long idUser)
        {
            long idProcess = wfUtils.CreateProcess(db, "APPROVAL", new RuleDescription[0], idUser);
            new wfStep(db, wfProcess.GetFirstStepId(db, idProcess)).OpenStep(idUser, new long[] { idUser }, true);
            return idProcess;
        }

        /// <summary>Step action attributes from key and value pairs.</summary>
        public static Hashtable Attributes(params object[] pairs)
        {
            Hashtable attributes = new Hashtable();
            for (int i = 0; i < pairs.Length; i += 2) attributes[pairs[i]] = pairs[i + 1];
            return attributes;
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
