using System;
using System.Data;
using System.Configuration;
using cz.belletix.db;

namespace cz.belletix.workflow.workflowbase
{
    public abstract class wfObject : JamesBase.jmsObject
    {
        protected string mCodeLanguage = DefaultLanguage;

        public wfObject(DBLib LibDb, long ID) : base(LibDb, ID)
        {
            this.mCodeLanguage = DefaultLanguage;
        }

        public wfObject(DBLib LibDb) : base(LibDb)
        {
            this.mCodeLanguage = DefaultLanguage;
        }

        public wfObject(DBLib LibDb, long ID, string codeLanguage) : base(LibDb)
        {
            this.mCodeLanguage = codeLanguage;
            // Loaded here, once the language is set, so names and states are read in it.
            Load(ID);
        }

        public wfObject(DBLib LibDb, string codeLanguage) : base(LibDb)
        {
            this.mCodeLanguage = codeLanguage;
        }

        /// <summary>
        /// Read on every access; an empty or missing DEFAULT_LANGUAGE setting falls back to "CZ".
        /// </summary>
        protected static string DefaultLanguage
        {
            get
            {
                string val = ConfigurationManager.AppSettings["DEFAULT_LANGUAGE"];
                if (val == string.Empty || val == null) return "CZ";
                return val;
            }
        }

        /// <summary>
        /// Sets a name of object
        /// </summary>
        /// <param name="objectName">Object name</param>
        /// <param name="IdUser">User id</param>
        /// <returns>On success new ID, on fail an error code.</returns>
        public long SetObjectName(string objectName, long IdUser)
        {            
            // long.MinValue is the lookup's "not found" marker; an unknown code throws straight
            // out, because this method has no catch.
            long IdLanguage = wfList.GetIdLanguage(this.mDB, this.mCodeLanguage);
            if (IdLanguage == long.MinValue) throw new Exception("Unknown language code \"" + mCodeLanguage + "\"");

            // find name id for object and language
            string sql = @"SELECT IDNAME FROM OBJECT_NAME 
                        WHERE ID0 = @ID0 AND IDLANGUAGE = @IDLANGUAGE
                        AND @NOW BETWEEN VALIDFROM AND VALIDTO";

            ParameterCollection dbPars = new ParameterCollection(this.mDB);
            dbPars.AddLong("ID0", this.ID);
            dbPars.AddLong("IDLANGUAGE", IdLanguage);
            dbPars.AddDateTime("NOW", DateTime.Now);

            DataTable dt = new DataTable();
            this.mDB.FillDataTable(dt, sql, dbPars);

            // Reuses the name already linked to this object in this language, so renaming edits it
            // instead of creating a second name.
            wfName wfname;
            if (dt.Rows.Count > 0)
            {
                wfname = new wfName(this.mDB, Convert.ToInt64(dt.Rows[0]["IDNAME"]));
            }
            else
            {
                wfname = new wfName(this.mDB);
            }

            wfname.Name = objectName;
            long nameSaveResult = wfname.Save(IdUser);
            // A name that was not saved is not linked.
            if (nameSaveResult < 0)
            {
                this.mLastError = wfname.LastError;
                return nameSaveResult;
            }


            // Links the name to this object; this also ends any other current link of that name.
            long linkResult = wfname.AssocNameToObject(this.ID, IdLanguage, IdUser);
            if (linkResult < 0)
            {
                this.mLastError = wfname.LastError;
                return linkResult;
            }

            // Returns 0 when the name text was unchanged, because Save skips the write.
            return nameSaveResult;
        }

        /// <summary>
        /// Sets a state of object
        /// </summary>
        /// <param name="stateCode">Object state. Ex. Created, Modified, Finished etc..</param>
        /// <param name="IdUser">User id</param>
        /// <returns>On success new ID, on fail an error code.</returns>
        public long SetObjectState(string stateCode, long IdUser)
        {
            bool bIsTransactionOpen = base.DB.IsTransactionOpen;
            if (!bIsTransactionOpen) base.DB.BeginTransaction();

            try
            {
                // ziskani id dle kodu
                long idstatetype = wfList.GetIdState(this.mDB, stateCode);
                if (idstatetype == long.MinValue) throw new System.Exception("Unknown object state code \"" + stateCode + "\"");

                // check state
                string sql = @"SELECT IDOBJECTSTATE FROM OBJECT_STATE 
                               WHERE ID0 = @ID0 AND IDSTATETYPE = @IDSTATETYPE AND @NOW BETWEEN VALIDFROM AND VALIDTO";

                ParameterCollection dbPars = new ParameterCollection(this.mDB);
                dbPars.AddLong("ID0", this.ID);
                dbPars.AddLong("IDSTATETYPE", idstatetype);
                dbPars.AddDateTime("NOW", DateTime.Now);

                DataTable dt = new DataTable();
                mDB.FillDataTable(dt, sql, dbPars);

                // If the object already holds this state now, the existing row comes back and
                // nothing is written.
                if (dt.Rows.Count == 0)
                {
                    // if row not exist then new 
                    // Ends whatever state the object currently holds, so it has at most one
                    // current state; the end is one second back, as in name links.
                    sql = @"UPDATE OBJECT_STATE SET VALIDTO = @VALIDTO
                        WHERE ID0 = @ID0 AND @NOW BETWEEN VALIDFROM AND VALIDTO";
                    dbPars = new ParameterCollection(this.mDB);
                    dbPars.AddLong("ID0", this.ID);
                    dbPars.AddDateTime("VALIDTO", DateTime.Now.AddSeconds(-1));
                    dbPars.AddDateTime("NOW", DateTime.Now);
                    mDB.ExecuteNonQuery(sql, dbPars);

                    dbPars = new ParameterCollection(this.mDB);
                    dbPars.AddLong("ID0", this.ID);
                    dbPars.AddLong("IDSTATETYPE", idstatetype);
                    dbPars.AddDateTime("VALIDFROM", DateTime.Now);
                    dbPars.AddDateTime("VALIDTO", wfConst.MaxDate);

                    // An ID of 0 makes InsertOrUpdateRecord insert a new row.
                    long idstate = mDB.InsertOrUpdateRecord("OBJECT_STATE", "objectstate", "IDOBJECTSTATE", 0, dbPars);

                    if (!bIsTransactionOpen) base.DB.CommitTransaction();
                    return idstate;
                }
                else
                {
                    if (!bIsTransactionOpen) base.DB.CommitTransaction();
                    return Convert.ToInt64(dt.Rows[0]["IDOBJECTSTATE"]);
                }
            }
            catch (Exception ex)
            {
                try { base.DB.RollbackTransaction(); }
                catch { }

                mLastError = ex;
                return (ex is JamesBase.jmsException) ? ((JamesBase.jmsException)ex).RetId : -1001;
            }
        }

        /// <summary>
        /// Rolls back the transaction of a failing method that opened it itself; a caller's
        /// transaction is left to the caller. A failed rollback is swallowed so the first error is kept.
        /// </summary>
        internal static void RollbackOwnTransaction(DBLib db, bool wasTransactionOpen)
        {
            if (wasTransactionOpen) return;
            try { db.RollbackTransaction(); }
            catch { }
        }

        /// <summary>
        /// Returns a next value from Sequence (Db Object) for a given code
        /// </summary>
        /// <param name="db">Db connection</param>
        /// <param name="code">Sequence code, number is produced only for the value of code</param>
        /// <returns>Next value for a given code</returns>
        public static long GetSequenceNextVal(DBLib db, string code)
        {
            long nextVal;

            bool bIsTransactionOpen = db.IsTransactionOpen;
            if (!bIsTransactionOpen) db.BeginTransaction();

            try
            {
                // FOR UPDATE locks the code's row until commit, so concurrent callers can't read the
                // same value. With CurrentValue 41 the caller gets 42 and the row becomes 42.
                string sql = "SELECT (CurrentValue + 1) CurrVal FROM SequenceCode WHERE Code = @CODE FOR UPDATE";

                ParameterCollection dbPars = new ParameterCollection(db);
                dbPars.AddString("CODE", code);

                DataTable dt = new DataTable();
                db.FillDataTable(dt, sql, dbPars);

                if (dt.Rows.Count > 0)
                {
                    sql = "UPDATE SequenceCode SET CurrentValue = CurrentValue + 1 WHERE Code = @CODE";

                    dbPars = new ParameterCollection(db);
                    dbPars.AddString("CODE", code);

                    db.ExecuteNonQuery(sql, dbPars);
                    nextVal = Convert.ToInt64(dt.Rows[0]["CurrVal"]);
                }
                else
                {
                    // The first request for an unknown code creates its row starting at 1. Two first
                    // callers at the same time both miss the row, because no row exists yet to lock.
                    sql = "INSERT INTO SequenceCode (Code, CurrentValue) VALUES (@CODE, @VAL)";

                    dbPars = new ParameterCollection(db);
                    dbPars.AddString("CODE", code);
                    dbPars.AddLong("VAL", 1);

                    db.ExecuteNonQuery(sql, dbPars);
                    nextVal = 1;
                }

                if (!bIsTransactionOpen) db.CommitTransaction();
                return nextVal;
            }
            catch
            {
                RollbackOwnTransaction(db, bIsTransactionOpen);
                throw;
            }
        }
        /// <summary>
        /// Gets name of template
        /// </summary>
        /// <param name="DB">Reference to DBLib object with which is connected to database</param>
        /// <param name="idProcessTemplate">Template of id name</param>
        /// <param name="codelang">Language code</param>
        /// <returns>Names of templates</returns>
        public static string GetObjectName(DBLib DB,  long idProcessTemplate, string codelang)
        {
             // Resolved by the database function as of now; Oracle-style syntax, selecting from
             // dual.
             string sql = @"select GetObjectName( @idprocesstemplate, @codelang, @NOW) NAME from dual";
              ParameterCollection dbPars = new ParameterCollection(DB);
            dbPars.AddLong("idprocesstemplate", idProcessTemplate);
            dbPars.AddString("codelang", codelang);
            dbPars.AddDateTime("NOW", DateTime.Now);
            DataTable dt = new DataTable();
            DB.FillDataTable(dt, sql, dbPars);
            // Assumes the query always returns one row; a null result becomes an empty string.
            return Convert.ToString(dt.Rows[0]["NAME"]);
        }

        /// <summary>
        /// Sets log of change 
        /// </summary>
        /// <param name="id0">Id of template</param>
        /// <param name="operation">Code operation, in value: created, modified, finished, deleted, exception,  unknown or other by demand</param>
        /// <param name="idUser">Id of user who set change by value "operation"</param>
        /// <param name="note">additional note - free text</param>
        /// <param name="result">result of operation (-10001, ...,  1, ...,  40001)</param>
        /// <param name="idPlace">Id user place for log </param>
        /// <returns>On success new ID, on fail an error code</returns>
        public static long SetLog(long id0, string operation, long idUser, string note, long result, long idPlace, DBLib db)
        {
            bool bIsTransactionOpen = db.IsTransactionOpen;
            if (!bIsTransactionOpen) db.BeginTransaction();

            try {
                // Logs need a real object; a non-positive ID gives error code -1099 through the
                // catch.
                if (id0 <= 0)
                    throw new JamesBase.jmsException("ID = {0}", -1099, null);

                JamesBase.jmsLog log = new JamesBase.jmsLog(db);

                log.DateTime = DateTime.Now;
                log.Id0 = id0;
                log.Operation = operation;
                // Non-positive user or place IDs are stored as long.MinValue, which serves as the
                // "unset" value here.
                log.IdUser = (idUser > 0) ? idUser : long.MinValue;
                log.IdPlace = (idPlace > 0) ? idPlace : long.MinValue;
                log.Note = note;
                // A negative save result is turned into an exception so the catch rolls back and
                // returns its code.
                JamesBase.jmsException.MinusCheck(log.Save(), "SAVE LOG", log);

                if (!bIsTransactionOpen) db.CommitTransaction();

                return log.ID;
            }
            catch (Exception ex)
            {
                try { db.RollbackTransaction(); } catch { }
                return (ex is JamesBase.jmsException) ? ((JamesBase.jmsException)ex).RetId : -1001;
            }
        }

        /// <summary>
        /// Sets log of change 
        /// </summary>
        /// <param name="id0">Id of template</param>
        /// <param name="operation">Code operation, in value: created, modified, finished, deleted, exception,  unknown or other by demand</param>
        /// <param name="idUser">Id of user who set change by value "operation"</param>
        /// <returns>On success new ID, on fail an error code</returns>
        public static long SetLog(long id0, string operation, long idUser, DBLib db)
        {
            // Logs with no note and no place; long.MinValue is passed as the result.
            return SetLog(id0, operation, idUser, "", long.MinValue, 0, db);
        }
    }
}
