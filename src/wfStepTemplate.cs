/*
 * Loads, edits and saves a single STEPTEMPLATE record held as the only row of a typed dataset, and
 * walks the step sequence around it. Property setters write into that row and raise mIsChanged,
 * which Save checks so that untouched objects are not written unless forced. Load rebuilds the
 * dataset from the database, and Save writes the row, a log entry, the name and the state inside
 * one transaction. The sequence methods read STEPSEQUENCETEMPLATE links valid at the current time
 * and return long.MinValue unless exactly one link matches.
 */
using System;
using cz.belletix.db;
using cz.belletix.workflow.workflowbase.TypedDataSets;
using JamesBase;
using System.Data;

namespace cz.belletix.workflow.workflowbase
{
    internal class wfStepTemplate : wfObject
    {
        #region "Properties"

        /// <summary>
        /// Load and createNewDsRow replace this dataset rather than refilling it; DR reads DS on
        /// every access, so it always points at the current row.
        /// </summary>
        public tdsStepTemplate DS;
        /// <summary>
        /// DR needs DS to hold at least one row; after a Load that finds nothing, reading or
        /// setting any property fails on index 0.
        /// </summary>
        public tdsStepTemplate.STEPTEMPLATERow DR
        {
            get { return DS.STEPTEMPLATE[0]; }
        }

        public string Name
        {
            get { return DR.NAME; }
            set
            {
                // The flag only ever turns on here and stays on until a successful Save clears it;
                // assigning the value already stored leaves it unchanged.
                mIsChanged = mIsChanged || value != DR.NAME;
                DR.NAME = value;
            }
        }

        public string Code
        {
            get { return DR.CODE; }
            set
            {
                mIsChanged = mIsChanged || value != DR.CODE;
                DR.CODE = value;
            }
        }

        public long IdProcessTemplate
        {
            get { return DR.IDPROCESSTEMPLATE; }
            set
            {
                mIsChanged = mIsChanged || value != DR.IDPROCESSTEMPLATE;
                DR.IDPROCESSTEMPLATE = value;
            }
        }

        public long IdStepGroupTemplate
        {
            get { return DR.IDSTEPGROUPTEMPLATE; }
            set
            {
                mIsChanged = mIsChanged || value != DR.IDSTEPGROUPTEMPLATE;
                DR.IDSTEPGROUPTEMPLATE = value;
            }
        }

        public string StateCode
        {
            get { return DR.STATECODE; }
            set
            {
                mIsChanged = mIsChanged || value != DR.STATECODE;
                DR.STATECODE = value;
            }
        }

        public string RuleSetDefinition
        {
            get { return DR.RULESETDEFINITION; }
            set
            {
                mIsChanged = mIsChanged || value != DR.RULESETDEFINITION;
                DR.RULESETDEFINITION = value;
            }
        }

        public DateTime ValidFrom
        {
            get { return DR.VALIDFROM; }
            set
            {
                mIsChanged = mIsChanged || value != DR.VALIDFROM;
                DR.VALIDFROM = value;
            }
        }

        public DateTime ValidTo
        {
            get { return DR.VALIDTO; }
            set
            {
                mIsChanged = mIsChanged || value != DR.VALIDTO;
                DR.VALIDTO = value;
            }
        }

        #endregion


        #region "Constructors"

        public wfStepTemplate(DBLib LibDb, long ID)
            : base(LibDb, ID)
        {
        }

        /// <summary>
        /// Gives a new object an empty row, so the setters have somewhere to write before the first
        /// Save.
        /// </summary>
        public wfStepTemplate(DBLib LibDb)
            : base(LibDb)
        {
            createNewDsRow();
        }

        #endregion


        #region "Internal methods"

        protected override void setMyEntity()
        {
            mEntity = "StepTemplate";
        }

        protected override void createNewDsRow()
        {
            DS = new tdsStepTemplate();
            var row = DS.STEPTEMPLATE.NewSTEPTEMPLATERow();
            DS.STEPTEMPLATE.AddSTEPTEMPLATERow(row);
            // Runs after the row is added so the replacement covers it; typed row getters throw on
            // DBNull columns, which would break the property getters.
            jmsObject.ReplaceDBNulls(DS);
        }

        #endregion


        #region "Public methods"

        public override bool Load(long id)
        {
            CallLoadEvent(this);
            // NAME and STATECODE are not columns but database function results for mCodeLanguage
            // at @NOW, so they hold the values valid at load time.
            var sqlLine = @"SELECT IDSTEPTEMPLATE, IDPROCESSTEMPLATE, IDSTEPGROUPTEMPLATE, RULESETDEFINITION, CODE, VALIDFROM, VALIDTO, " +
                          "GetObjectStateCode(IDSTEPTEMPLATE, @NOW) STATECODE, GetObjectName(IDSTEPTEMPLATE, @CODELANG, @NOW) NAME " +
                          "FROM STEPTEMPLATE WHERE IDSTEPTEMPLATE = @ID";
            var pc = new ParameterCollection(mDB);
            pc.AddLong("ID", id);
            pc.AddString("CODELANG", mCodeLanguage);
            pc.AddDateTime("NOW", DateTime.Now);
            DS = new tdsStepTemplate();
            DB.FillDataTable(DS.STEPTEMPLATE, sqlLine, pc);
            jmsObject.ReplaceDBNulls(DS);

            // Anything other than exactly one row counts as not found and resets mID to 0.
            if (DS.STEPTEMPLATE.Rows.Count == 1)
            {
                mID = id;
                mIsLoaded = true;
                return true;
            }
            mID = 0;
            mIsLoaded = false;
            return false;
        }

        /// <summary>
        /// Marked as an error so any direct call fails to compile; the override remains because the
        /// base class declares it.
        /// </summary>
        [Obsolete("Use method Save(Int64 aIdUser) instead.", true)]
        public override Int64 Save()
        {
            return 0;
        }

        public Int64 Save(Int64 IdUser)
        {
            return Save(IdUser, false);
        }

        public Int64 Save(Int64 IdUser, bool bSaveAlways)
        {
            // Returns 0 without touching the database when nothing changed and bSaveAlways is
            // false.
            if (!mIsChanged && !bSaveAlways)
                return 0;

            CallSaveEvent(this);

            // A transaction is begun and committed here only when the caller has none open, so a
            // save can join a larger transaction that the caller commits.
            var bTranOpen = DB.IsTransactionOpen;
            if (!bTranOpen) DB.BeginTransaction();
            string event_code;
            // Chosen before the insert or update changes mID: a new object with mID 0, or one with
            // a forced ID, logs STEPTEMPLATE_CREATED.
            if (mID <= 0 || mIsIDForced)
                event_code = "STEPTEMPLATE_CREATED";
            else
                event_code = "STEPTEMPLATE_UPDATED";

            // Name and StateCode are not part of the row update; they are written through
            // SetObjectName and SetObjectState once the record has an ID.
            ParameterCollection pc = new ParameterCollection(DB);
            pc.AddLong("IDPROCESSTEMPLATE", IdProcessTemplate);
            pc.AddLong("IDSTEPGROUPTEMPLATE", IdStepGroupTemplate);
            pc.AddString("CODE", Code);
            pc.AddString("RULESETDEFINITION", RuleSetDefinition);
            pc.AddDateTime("VALIDFROM", ValidFrom);
            pc.AddDateTime("VALIDTO", ValidTo);
            Int64 idBeforeSave = mID;
            try
            {
                // The returned ID is stored in both the row and mID before logging, so the log,
                // name and state all attach to the saved record.
                DR.IDSTEPTEMPLATE = mDB.InsertOrUpdateRecord(Entity, "steptemplate", "IDSTEPTEMPLATE", mID, pc);
                mID = DR.IDSTEPTEMPLATE;

                // MinusCheck tests SetLog's result; an exception from it or from the two calls
                // after it rolls back the whole save.
                jmsException.MinusCheck(SetLog(event_code, IdUser), "Log failed.", this);
                SetObjectName(Name, IdUser);
                SetObjectState(StateCode, IdUser);

                if (!bTranOpen) DB.CommitTransaction();
                mIsChanged = false;
                return ID;
            }
            catch (Exception ex)
            {
                // Errors from the rollback are swallowed so that the original exception is the one
                // recorded.
                try
                { DB.RollbackTransaction(); }
                catch { }
                // The rollback undid an insert too, so the next save inserts again.
                mID = idBeforeSave;
                // mIsChanged stays true, so a later Save retries the write; the return value is
                // the exception's RetId or -1001 for other exceptions.
                mLastError = ex;
                return ex is jmsException ? ((jmsException)ex).RetId : -1001;
            }
        }

        public long GetNextStepTemplateId(bool skipCanceled)
        {
            return GetNextStepTemplateId(skipCanceled, string.Empty);
        }

        /// <summary>
        /// With an empty code, any valid successor matches; with a code, the join restricts the
        /// result to the successor having that CODE. If a step has two successors and no code is
        /// given, two rows come back and the result is long.MinValue.
        /// </summary>
        public long GetNextStepTemplateId(bool skipCanceled, string codeNextStepTemplate)
        {
            string sqlLine = string.Empty;
            if (codeNextStepTemplate != string.Empty)
            {
                sqlLine = "SELECT SQT.IDSTEPTEMPLATEAFTER FROM STEPSEQUENCETEMPLATE SQT JOIN STEPTEMPLATE ST ON (SQT.IDSTEPTEMPLATEAFTER = ST.IDSTEPTEMPLATE) " +
                    "WHERE SQT.IDSTEPTEMPLATEBEFORE = @ID AND @NOW BETWEEN SQT.VALIDFROM AND SQT.VALIDTO AND ST.CODE = @STEPTEMPLATECODE";
            }
            else
            {
                sqlLine = "SELECT SQT.IDSTEPTEMPLATEAFTER FROM STEPSEQUENCETEMPLATE SQT WHERE SQT.IDSTEPTEMPLATEBEFORE = @ID AND @NOW BETWEEN SQT.VALIDFROM AND SQT.VALIDTO";
            }

            ParameterCollection pc = new ParameterCollection(DB);
            pc.AddLong("ID", ID);
            pc.AddDateTime("NOW", DateTime.Now);
            if (codeNextStepTemplate != string.Empty)
            {
                pc.AddString("STEPTEMPLATECODE", codeNextStepTemplate);
            }

            if (skipCanceled)
            {
                // Appended after the WHERE conditions, so it adds one more AND; the cancellation
                // state is checked at the same @NOW.
                sqlLine += " AND GetObjectStateCode(SQT.IDSTEPTEMPLATEAFTER, @NOW) <> @STATECODE";
                pc.AddString("STATECODE", "CANCELED");
            }
            DataTable dt = new DataTable();
            DB.FillDataTable(dt, sqlLine, pc);

            if (dt.Rows.Count == 1)
            {
                return Convert.ToInt64(dt.Rows[0]["IDSTEPTEMPLATEAFTER"]);
            }
            else
            {
                // Returned both when no successor exists and when several match.
                return long.MinValue;
            }
        }

        public long GetPreviousStepId(bool skipCanceled)
        {
            // Mirrors GetNextStepTemplateId in the opposite direction, with no filter by code.
            string sqlLine = "SELECT IDSTEPTEMPLATEBEFORE FROM STEPSEQUENCETEMPLATE WHERE IDSTEPTEMPLATEAFTER = @ID AND @NOW BETWEEN VALIDFROM AND VALIDTO";
            ParameterCollection pc = new ParameterCollection(DB);
            pc.AddLong("ID", ID);
            pc.AddDateTime("NOW", DateTime.Now);
            if (skipCanceled)
            {
                sqlLine += " AND GetObjectStateCode(IDSTEPTEMPLATEBEFORE, @NOW) <> @STATECODE";
                pc.AddString("STATECODE", "CANCELED");
            }
            DataTable dt = new DataTable();
            DB.FillDataTable(dt, sqlLine, pc);

            if (dt.Rows.Count == 1)
            {
                return Convert.ToInt64(dt.Rows[0]["IDSTEPTEMPLATEBEFORE"]);
            }
            else
            {
                return long.MinValue;
            }
        }

        public long GetFirstTemplateStepId()
        {
            return GetFirstTemplateStepId(DB, IdProcessTemplate);
        }

        public static long GetFirstTemplateStepId(DBLib DB, long idProcessTemplate)
        {
            string sqlLine = "SELECT IDFIRSTSTEPTEMPLATE FROM PROCESSTEMPLATE WHERE IDPROCESSTEMPLATE = @ID";
            ParameterCollection pc = new ParameterCollection(DB);
            pc.AddLong("ID", idProcessTemplate);
            DataTable dt = new DataTable();
            DB.FillDataTable(dt, sqlLine, pc);
            // Assumes the process template exists; with no row, indexing Rows[0] throws.
            return Convert.ToInt64(dt.Rows[0]["IDFIRSTSTEPTEMPLATE"]);
        }

        public short GetStepTemplateLevel()
        {
            return GetStepTemplateLevel(DB, ID, IdProcessTemplate);
        }

        /*
         * Calculates level of given step template
         * Firstly it gets first step templates (means that it is not after any step template), then recursivelly iterate and count levels
         */
        public static short GetStepTemplateLevel(DBLib DB, long idStepTemplate, long idProcessTemplate)
        {
            // Oracle hierarchical query starting from the process's first step: the first step
            // gets level 1 from the first SELECT, and its direct successors get LEVEL 1 + 1 = 2.
            // For first step A with links A->B and B->C, B is 2 and C is 3.
            string sqlLine = "SELECT IDSTEPTEMPLATE, 1 LEV FROM STEPTEMPLATE WHERE IDSTEPTEMPLATE = @ID " +
                             "UNION SELECT IDSTEPTEMPLATEAFTER IDSTEPTEMPLATE, LEVEL + 1 LEV FROM STEPSEQUENCETEMPLATE SQ WHERE @NOW BETWEEN SQ.VALIDFROM AND SQ.VALIDTO " +
                             "START WITH IDSTEPTEMPLATEBEFORE = @ID CONNECT BY PRIOR IDSTEPTEMPLATEAFTER = IDSTEPTEMPLATEBEFORE";

            ParameterCollection pc = new ParameterCollection(DB);
            pc.AddLong("ID", GetFirstTemplateStepId(DB, idProcessTemplate));
            pc.AddDateTime("NOW", DateTime.Now);
            DataTable dt = new DataTable();
            DB.FillDataTable(dt, sqlLine, pc);
            // Only the first matching row is used; a step reached by paths of different lengths
            // has several rows with different LEV.
            DataRow[] foundRows = dt.Select("IDSTEPTEMPLATE = " + idStepTemplate);
            if (foundRows.Length == 0)
                return short.MaxValue;
            return Convert.ToInt16(foundRows[0]["LEV"]);
        }
        #endregion
    }
}
