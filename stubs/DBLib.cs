// Stand-in for the maker's cz.belletix.db.DBLib, which can't be had here: one connection to MariaDB
// (in sql_mode=ORACLE, standing in for Oracle) through MySqlConnector, with the members the
// workflow library calls. It rewrites Oracle's CONNECT BY, which MariaDB lacks, into a recursive query.
using System;
using System.Collections.Generic;
using System.Data;
using System.Text.RegularExpressions;
using MySqlConnector;

namespace cz.belletix.db
{
    public class DBLib
    {
        // SELECT cols FROM T [alias] WHERE w START WITH s CONNECT BY PRIOR a = b, with no other
        // SELECT inside cols or w.
        private static readonly Regex ConnectBy = new Regex(
            @"SELECT\s+(?<cols>(?:(?!\bSELECT\b).)*?)\s+FROM\s+(?<table>\w+)(?:\s+(?!WHERE\b)(?<alias>\w+))?\s+" +
            @"WHERE\s+(?<where>(?:(?!\bSELECT\b).)*?)\s+START\s+WITH\s+(?<start>.*?)\s+" +
            @"CONNECT\s+BY\s+PRIOR\s+(?:\w+\.)?(?<a>\w+)\s*=\s*(?:\w+\.)?(?<b>\w+)",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);

        private static readonly Regex Level = new Regex(@"\bLEVEL\b", RegexOptions.IgnoreCase);

        private readonly MySqlConnection mConnection;
        private MySqlTransaction mTransaction;

        public DBLib(string connectionString)
        {
            mConnection = new MySqlConnection(connectionString);
            mConnection.Open();
            using (MySqlCommand cmd = new MySqlCommand("SET SESSION sql_mode = 'ORACLE'", mConnection))
                cmd.ExecuteNonQuery();
        }

        public bool IsTransactionOpen
        {
            get { return mTransaction != null; }
        }

        public void BeginTransaction()
        {
            mTransaction = mConnection.BeginTransaction();
        }

        public void CommitTransaction()
        {
            OpenTransaction().Commit();
            mTransaction = null;
        }

        public void RollbackTransaction()
        {
            OpenTransaction().Rollback();
            mTransaction = null;
        }

        private MySqlTransaction OpenTransaction()
        {
            if (mTransaction == null) throw new InvalidOperationException("No transaction is open.");
            return mTransaction;
        }

        public void FillDataTable(DataTable table, string sql, ParameterCollection pars)
        {
            using (MySqlCommand cmd = CreateCommand(sql, pars))
            using (MySqlDataAdapter adapter = new MySqlDataAdapter(cmd))
                adapter.Fill(table);
        }

        public int ExecuteNonQuery(string sql, ParameterCollection pars)
        {
            using (MySqlCommand cmd = CreateCommand(sql, pars))
                return cmd.ExecuteNonQuery();
        }

        /// <summary>The first column of the first row as a string; empty when there is none.</summary>
        public string GetResult(string sql, ParameterCollection pars)
        {
            using (MySqlCommand cmd = CreateCommand(sql, pars))
                return Convert.ToString(cmd.ExecuteScalar());
        }

        /// <summary>
        /// Inserts a row under a new id from the shared sequence SEQ_ID when id &lt;= 0, otherwise
        /// updates row id; returns the row's id. The name is the caller's name of the record.
        /// </summary>
        public long InsertOrUpdateRecord(string table, string name, string idColumn, long id, ParameterCollection pars)
        {
            List<string> columns = new List<string>();
            foreach (KeyValuePair<string, object> p in pars.Values) columns.Add(p.Key.Substring(1));

            string sql;
            if (id <= 0)
            {
                id = Convert.ToInt64(GetResult("SELECT NEXTVAL(SEQ_ID) FROM dual", null));
                sql = "INSERT INTO " + table + " (" + idColumn + ", " + string.Join(", ", columns) + ") VALUES (@ID_, @"
                    + string.Join(", @", columns) + ")";
            }
            else
            {
                sql = "UPDATE " + table + " SET " + string.Join(", ", columns.ConvertAll(c => c + " = @" + c))
                    + " WHERE " + idColumn + " = @ID_";
            }
            using (MySqlCommand cmd = CreateCommand(sql, pars))
            {
                cmd.Parameters.AddWithValue("@ID_", id);
                cmd.ExecuteNonQuery();
            }
            return id;
        }

        private MySqlCommand CreateCommand(string sql, ParameterCollection pars)
        {
            MySqlCommand cmd = new MySqlCommand(RewriteConnectBy(sql), mConnection, mTransaction);
            if (pars != null)
                foreach (KeyValuePair<string, object> p in pars.Values) cmd.Parameters.AddWithValue(p.Key, p.Value);
            return cmd;
        }

        /// <summary>
        /// Oracle's meaning: the rows that satisfy s are level 1, the children of a row r are the
        /// rows whose b equals r.a, LEVEL is the depth, and w filters the result after the walk.
        /// </summary>
        private static string RewriteConnectBy(string sql)
        {
            return ConnectBy.Replace(sql, m =>
            {
                string t = m.Groups["table"].Value;
                string a = m.Groups["alias"].Success ? m.Groups["alias"].Value : t;
                string from = " FROM " + t + " " + a;
                return "SELECT " + Level.Replace(m.Groups["cols"].Value, "CB_LEVEL")
                    + " FROM (WITH RECURSIVE CB AS (SELECT " + a + ".*, 1 CB_LEVEL" + from + " WHERE " + m.Groups["start"].Value
                    + " UNION ALL SELECT " + a + ".*, CB.CB_LEVEL + 1" + from + " JOIN CB ON (" + a + "." + m.Groups["b"].Value
                    + " = CB." + m.Groups["a"].Value + ")) SELECT * FROM CB) " + a
                    + " WHERE " + Level.Replace(m.Groups["where"].Value, "CB_LEVEL");
            });
        }
    }
}
