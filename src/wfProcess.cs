/*
 * Loads, saves and expands a workflow process instance that is kept in one PROCESS row of a typed
 * data set. Saving a process that has no id yet runs CreateProcess. It inserts the PROCESS row,
 * then copies the template's generated step groups, steps, step sequences, step intervals and step
 * rules into instance rows, all inside a transaction that Save opens when none is open. Three
 * lazily filled tables map template ids to instance ids for this process, and CreateProcess relies
 * on each being read for the first time only after the rows it maps are saved. Static helpers
 * later add or cancel a single step and relink the STEPSEQUENCE chain, and GetProcessSteps reads
 * that chain back in order.
 */
using System;
using System.Linq;
using JamesBase;
using cz.belletix.db;
using cz.belletix.workflow.workflowbase.TypedDataSets;
using System.Data;

namespace cz.belletix.workflow.workflowbase
{
    /// <summary>
    /// class for work with workflow process
    /// </summary>
    public class wfProcess : wfObject
    {
        #region - attributes -

        /// <summary>
        /// Cache behind StepGroups, where null means not read yet. Save resets it to null after a
        /// failed save, so the next read goes back to the database.
        /// </summary>
        private System.Data.DataTable mStepGroups;
        /// <summary>
        /// step groups of this process - mapping of templates on instances
        /// </summary>
        public System.Data.DataTable StepGroups
        {
            get
            {
                // Filled on first access and reused afterwards, so groups saved later in this
                // object's life are not seen unless the cache is reset. CreateProcess first reads
                // it inside MapStepGroup, after all of its step groups have been saved.
                if (mStepGroups == null)
                {
                    string sql = @"SELECT IDSTEPGROUP, IDSTEPGROUPTEMPLATE, IDPROCESS, CODE FROM STEPGROUP 
                                    WHERE IDPROCESS = @ID";
                    ParameterCollection prms = new ParameterCollection(mDB);
                    prms.AddLong("ID", ID);
                    mStepGroups = new System.Data.DataTable();
                    mDB.FillDataTable(mStepGroups, sql, prms);
                }
                return mStepGroups;
            }
        }

        private System.Data.DataTable mSteps;
        /// <summary>
        /// steps of this process - mapping of templates on instances
        /// </summary>
        public System.Data.DataTable Steps
        {
            get
            {
                if (mSteps == null)
                {
                    // Canceled steps are left out, judged by the state in force at the moment of
                    // the first read. Every other state, INSERT included, is kept, so MapStep
                    // finds steps that were just created.
                    string sql = @"SELECT IDSTEP, IDSTEPTEMPLATE, IDPROCESS, IDSTEPGROUP, CODE FROM STEP
                                    WHERE IDPROCESS = @ID AND GetObjectStateCode(IDSTEP, @NOW) <> @STATECODE";
                    ParameterCollection prms = new ParameterCollection(mDB);
                    prms.AddLong("ID", ID);
                    prms.AddString("STATECODE", "CANCELED");
                    prms.AddDateTime("NOW", DateTime.Now);
                    mSteps = new System.Data.DataTable();
                    mDB.FillDataTable(mSteps, sql, prms);
                }
                return mSteps;
            }
        }

        private System.Data.DataTable mStepSequences;
        /// <summary>
        /// steps sequences of this process - mapping of templates on instances
        /// </summary>
        public System.Data.DataTable StepSequences
        {
            get
            {
                if (mStepSequences == null)
                {
                    // A sequence is kept when either of its ends is a non-canceled step of this
                    // process and the sequence is valid now. A link from a step of this process to
                    // a step elsewhere therefore still appears.
                    string sql = @"SELECT IDSTEPSEQUENCE, IDSTEPBEFORE, IDSTEPAFTER FROM STEPSEQUENCE 
                                    WHERE (IDSTEPBEFORE IN (SELECT IDSTEP FROM STEP WHERE IDPROCESS = @ID AND GetObjectStateCode(IDSTEP, @NOW) <> @STATECODE) OR IDSTEPAFTER IN (SELECT IDSTEP FROM STEP WHERE IDPROCESS = @ID AND GetObjectStateCode(IDSTEP, @NOW) <> @STATECODE)) AND @NOW BETWEEN VALIDFROM AND VALIDTO";
                    ParameterCollection prms = new ParameterCollection(mDB);
                    prms.AddLong("ID", ID);
                    prms.AddString("STATECODE", "CANCELED");
                    prms.AddDateTime("NOW", DateTime.Now);
                    mStepSequences = new System.Data.DataTable();
                    mDB.FillDataTable(mStepSequences, sql, prms);
                }
                return mStepSequences;
            }
        }

        /// <summary>
        /// process data row in the data set
        /// </summary>
        public tdsProcess.PROCESSRow DR
        {
            // DR reads the first PROCESS row, so DS must already hold one. The constructors for a
            // new object add it through createNewDsRow, and Load fills it from the database.
            get { return DS.PROCESS[0]; }
        }

        public long IdProcessTemplate
        {
            set
            {
                // The flag only turns on here. Once any property gets a differing value it stays
                // true until a successful Save clears it, so setting the old value back does not
                // reset it. The other setters below follow the same rule.
                mIsChanged = mIsChanged || value != DR.IDPROCESSTEMPLATE;
                DR.IDPROCESSTEMPLATE = value;
            }
            get { return DR.IDPROCESSTEMPLATE; }
        }

        public long IdAuthor
        {
            set
            {
                mIsChanged = mIsChanged || value != DR.IDAUTHOR;
                DR.IDAUTHOR = value;
            }
            get { return DR.IDAUTHOR; }
        }

        public string Code
        {
            set
            {
                mIsChanged = mIsChanged || value != DR.CODE;
                DR.CODE = value;
            }
            get { return DR.CODE; }
        }

        public string StateCode
        {
            set
            {
                mIsChanged = mIsChanged || value != DR.STATECODE;
                DR.STATECODE = value;
            }
            get { return DR.STATECODE; }
        }

        public string Name
        {
            set
            {
                mIsChanged = mIsChanged || value != DR.NAME;
                DR.NAME = value;
            }
            get { return DR.NAME; }
        }

        /// <summary>
        /// rules for this instance
        /// </summary>
        public RuleDescription[] instanceRules;
        /// <summary>
        /// TypedDataSet cont tables in wfProcess
        /// </summary>
        public TypedDataSets.tdsProcess DS;
        #endregion

        #region - constructors -

        /// <summary>
        /// constructor for work with object in database
        /// </summary>
        public wfProcess(DBLib LibDb, long ID)
            : base(LibDb, ID)
        {
        }

        /// <summary>
        /// constructor for new empty object
        /// </summary>
        public wfProcess(DBLib LibDb)
            : base(LibDb)
        {
            // A new object needs its empty row before any property setter runs, because every
            // setter writes to DR.
            createNewDsRow();
        }

        /// <summary>
        /// constructor for work with object in database
        /// </summary>
        public wfProcess(DBLib LibDb, long ID, string codeLanguage)
            : base(LibDb, ID, codeLanguage)
        {
        }

        /// <summary>
        /// constructor for new empty object
        /// </summary>
        public wfProcess(DBLib LibDb, string codeLanguage)
            : base(LibDb, codeLanguage)
        {
            createNewDsRow();
        }
        #endregion

        #region - override -

        /// <summary>
        /// set entity name for this type of object
        /// </summary>
        protected override void setMyEntity()
        {
            mEntity = "PROCESS";
        }

        /// <summary>
        /// create new empty datarow, set default values
        /// </summary>
        protected override void createNewDsRow()
        {
            // The data set is replaced, so any row loaded before is dropped. The fresh row is then
            // passed to ReplaceDBNulls, just as Load does after filling.
            this.DS = new tdsProcess();
            tdsProcess.PROCESSRow dr = DS.PROCESS.NewPROCESSRow();
            DS.PROCESS.AddPROCESSRow(dr);

            jmsObject.ReplaceDBNulls(DS);
        }

        /// <summary>
        /// load data from database
        /// </summary>
        public override bool Load(long id)
        {
            // The load event fires before any query runs, and the old DS is replaced even when the
            // id is not found.
            CallLoadEvent(this);
            // STATECODE and NAME are not read as stored columns. GetObjectStateCode and
            // GetObjectName compute them for the current time, and the name comes in this object's
            // language.
            string sql = @"SELECT IDPROCESS, IDPROCESSTEMPLATE, CODE, IDAUTHOR, 
                            GetObjectStateCode(IDPROCESS, @NOW) STATECODE,
                            GetObjectName(IDPROCESS, @CODELANG, @NOW) NAME
                            FROM PROCESS WHERE IDPROCESS = @ID";
            ParameterCollection prms = new ParameterCollection(mDB);
            prms.AddLong("ID", id);
            prms.AddString("CODELANG", mCodeLanguage);
            prms.AddDateTime("NOW", DateTime.Now);

            DS = new tdsProcess();
            DB.FillDataTable(DS.PROCESS, sql, prms);
            jmsObject.ReplaceDBNulls(DS);

            // Exactly one row means the process was found. Any other count sets the id to 0 and
            // marks the object as not loaded.
            if (DS.PROCESS.Rows.Count == 1)
            {
                mID = id;
                mIsLoaded = true;
                return true;
            }
            else
            {
                mID = 0;
                mIsLoaded = false;
                return false;
            }
        }

        /// <summary>
        /// save data to database
        /// </summary>
        [Obsolete("Use method Save(Int64 aIdUser) instead.", true)]
        public override Int64 Save()
        {
            // The attribute marks this member obsolete with the error flag set, so any call to it
            // fails to compile. Save(long) is the usable form.
            return 0;
        }

        public long Save(long IdUser)
        {
            // Saves only when a property has changed since the last successful save.
            return Save(IdUser, false);
        }
        
        public long Save(long IdUser, bool bSaveAlways)
        {
            // Returns 0 without touching the database when nothing changed and bSaveAlways is
            // false. It returns the process id on success and a negative code on failure.
            if (mIsChanged || bSaveAlways)
            {
                CallSaveEvent(this);
                // A transaction that is already open belongs to the caller. In that case the
                // success path neither begins nor commits one, and the caller's commit decides.
                bool isOpenTrans = DB.IsTransactionOpen;
                if (!isOpenTrans)
                    DB.BeginTransaction();

                long idBeforeSave = mID;
                try
                {
                    // An id of zero or below, or a forced id, means the PROCESS row does not exist
                    // yet. The whole instance is then built from the template before the name and
                    // state are written.
                    if (mID <= 0 || mIsIDForced)
                    {
                        CreateProcess(IdUser);
                    }
                    // Name and state are stored through SetObjectName and SetObjectState, not as
                    // PROCESS columns. This matches how Load reads them back through GetObjectName
                    // and GetObjectStateCode.
                    SetObjectName(this.Name, IdUser);
                    SetObjectState(this.StateCode, IdUser);

                    if (!isOpenTrans)
                        DB.CommitTransaction();

                    mIsChanged = false;

                    return this.ID;
                }
                catch (Exception ex)
                {
                    try
                    {
                        DB.RollbackTransaction();
                    }
                    catch
                    {
                    }
                    // The rollback undid a creation too, so the next save creates the process again,
                    // with its groups and steps read afresh.
                    mID = idBeforeSave;
                    mStepGroups = mSteps = mStepSequences = null;
                    mLastError = ex;
                    // The exception is kept in mLastError. A jmsException supplies its own return
                    // id, and any other exception yields -1001.
                    return ex is jmsException ? ((jmsException)ex).RetId : -1001;
                }
            }
            return 0;
        }
        #endregion

        #region - Methods -
        /// <summary>
        /// map step group from the template to instance of process
        /// </summary>
        public long MapStepGroup(long idStepGroupTemplate)
        {
            // The filter text is built from the number, so a template id of 7 gives the expression
            // IDSTEPGROUPTEMPLATE = 7, evaluated over the cached rows.
            DataRow[] rows = StepGroups.Select("IDSTEPGROUPTEMPLATE = " + idStepGroupTemplate);
            if (rows.Length == 1)
            {
                return Convert.ToInt64(rows[0]["IDSTEPGROUP"]);
            }
            // Returns long.MinValue when no group, or more than one group, was made from that
            // template in this process.
            return long.MinValue;
        }

        /// <summary>
        /// map step from the template to instance of process
        /// </summary>
        public long MapStep(long idStepTemplate)
        {
            // Same lookup as MapStepGroup, run over the cached non-canceled steps. No match or
            // several matches give long.MinValue.
            DataRow[] rows = Steps.Select("IDSTEPTEMPLATE = " + idStepTemplate);
            if (rows.Length == 1)
            {
                return Convert.ToInt64(rows[0]["IDSTEP"]);
            }
            return long.MinValue;
        }

        /// <summary>
        /// map step sequence from the template to instance of process
        /// </summary>
        public long MapStepSequence(long idStepTemplateBefore, long idStepTemplateAfter)
        {
            // Both ends are first turned from template ids into step ids of this process. An
            // unmapped end passes long.MinValue into the filter.
            long idStepBefore = MapStep(idStepTemplateBefore);
            long idStepAfter = MapStep(idStepTemplateAfter);
            DataRow[] rows = StepSequences.Select("IDSTEPBEFORE = " + idStepBefore + " AND IDSTEPAFTER = " + idStepAfter);
            if (rows.Length == 1)
            {
                return Convert.ToInt64(rows[0]["IDSTEPSEQUENCE"]);
            }
            return long.MinValue;
        }

        /// <summary>
        /// create process as instance of process template
        /// </summary>
        public long CreateProcess(long IdUser)
        {
            // The process takes the template's name in this object's language, and Save then
            // stores it through SetObjectName.
            Name = wfObject.GetObjectName(DB, IdProcessTemplate, mCodeLanguage);
            ParameterCollection prms = new ParameterCollection(mDB);

            // The code prefix is AP/, then the year, then the month padded on the left with spaces
            // to two characters, then a slash. Month 3 therefore becomes " 3".
            string codeSeq = "AP/" + DateTime.Now.Year + "/" + DateTime.Now.Month.ToString().PadLeft(2, ' ') + "/";
            long nextVal = wfObject.GetSequenceNextVal(DB, codeSeq);

            prms.AddLong("IDPROCESSTEMPLATE", IdProcessTemplate);
            // The sequence value is space-padded to six characters, so a value of 42 gives "
            // 42" after the prefix. The same scheme, with the SG/, S/ and SR/ prefixes, codes the
            // step groups, steps and step rules below.
            prms.AddString("CODE", codeSeq + nextVal.ToString().PadLeft(6, ' '));
            prms.AddLong("IDAUTHOR", IdAuthor);

            // The id returned by InsertOrUpdateRecord is written to the row and to mID before any
            // child is saved. Every child below takes its IdProcess from ID, so this order
            // matters.
            this.DR.IDPROCESS = mDB.InsertOrUpdateRecord(Entity, "process", "IDPROCESS", mID, prms);
            mID = this.DR.IDPROCESS;

            // Log
            jmsException.MinusCheck(SetLog("PROCESS_CREATED", IdUser), "Log failed.", this);

            // CREATE STEP GROUPS 
            string sql = @"SELECT IDSTEPGROUPTEMPLATE, GetObjectName(IDSTEPGROUPTEMPLATE, @CODELANG, @NOW) NAME FROM STEPGROUPTEMPLATE 
WHERE IDSTEPGROUPTEMPLATE IN (SELECT DISTINCT IDSTEPGROUPTEMPLATE FROM STEPTEMPLATE WHERE IDPROCESSTEMPLATE = @IDTEMPLATE AND @NOW BETWEEN VALIDFROM AND VALIDTO AND GENERATE = 'Y')";
            prms = new ParameterCollection(mDB);
            prms.AddString("CODELANG", mCodeLanguage);
            prms.AddLong("IDTEMPLATE", IdProcessTemplate);
            prms.AddDateTime("NOW", DateTime.Now);
            System.Data.DataTable dt = new System.Data.DataTable();
            // Only groups that hold at least one step template valid now and marked GENERATE = 'Y'
            // are created, and DISTINCT makes each group appear once.
            mDB.FillDataTable(dt, sql, prms);

            codeSeq = "SG/" + DateTime.Now.Year + "/" + DateTime.Now.Month.ToString().PadLeft(2, ' ') + "/";
            foreach (DataRow row in dt.Rows)
            {
                nextVal = wfObject.GetSequenceNextVal(mDB, codeSeq);
                wfStepGroup wfsg = new wfStepGroup(mDB);

                wfsg.IdStepGroupTemplate = Convert.ToInt64(row["IDSTEPGROUPTEMPLATE"]);
                wfsg.Code = codeSeq + nextVal.ToString().PadLeft(6, ' ');
                wfsg.Name = row["NAME"].ToString();
                wfsg.IdProcess = ID;
                // A failed child save throws its LastError. When CreateProcess runs inside Save,
                // the catch there turns this into a rollback of the whole creation.
                if (wfsg.Save(IdUser) < 0)
                    throw wfsg.LastError;
            }

            // CREATE STEPS
            sql = @"SELECT IDSTEPTEMPLATE, IDSTEPGROUPTEMPLATE, GetObjectName(IDSTEPTEMPLATE, @CODELANG, @NOW) NAME FROM STEPTEMPLATE 
WHERE IDPROCESSTEMPLATE = @IDTEMPLATE AND @NOW BETWEEN VALIDFROM AND VALIDTO AND GENERATE = 'Y'";
            prms = new ParameterCollection(mDB);
            prms.AddString("CODELANG", mCodeLanguage);
            prms.AddLong("IDTEMPLATE", IdProcessTemplate);
            prms.AddDateTime("NOW", DateTime.Now);
            dt = new System.Data.DataTable();
            mDB.FillDataTable(dt, sql, prms);

            codeSeq = "S/" + DateTime.Now.Year + "/" + DateTime.Now.Month.ToString().PadLeft(2, ' ') + "/";
            foreach (DataRow row in dt.Rows)
            {
                nextVal = wfObject.GetSequenceNextVal(mDB, codeSeq);
                wfStep wfs = new wfStep(mDB);

                wfs.IdStepTemplate = Convert.ToInt64(row["IDSTEPTEMPLATE"]);
                wfs.IdProcess = ID;
                // MapStepGroup loads the StepGroups cache on this first call. By then the loop
                // above has saved every group, so each step finds its group.
                wfs.IdStepGroup = MapStepGroup(Convert.ToInt64(row["IDSTEPGROUPTEMPLATE"]));
                wfs.Name = row["NAME"].ToString();
                wfs.Code = codeSeq + nextVal.ToString().PadLeft(6, ' ');
                // Each generated step starts in state INSERT, and RemoveStep only finds steps in
                // that state.
                wfs.StateCode = "INSERT";
                if (wfs.Save(IdUser) < 0)
                    throw wfs.LastError;
            }

            // CREATE STEPSEQUENCES
            sql = @"SELECT IDSTEPTEMPLATEBEFORE, IDSTEPTEMPLATEAFTER FROM STEPTEMPLATESEQUENCE 
WHERE (IDSTEPTEMPLATEBEFORE IN (SELECT IDSTEPTEMPLATE FROM STEPTEMPLATE WHERE IDPROCESSTEMPLATE = @IDTEMPLATE AND @NOW BETWEEN VALIDFROM AND VALIDTO AND GENERATE = 'Y')
OR IDSTEPTEMPLATEAFTER IN (SELECT IDSTEPTEMPLATE FROM STEPTEMPLATE WHERE IDPROCESSTEMPLATE = @IDTEMPLATE AND @NOW BETWEEN VALIDFROM AND VALIDTO AND GENERATE = 'Y')) AND @NOW BETWEEN VALIDFROM AND VALIDTO";
            prms = new ParameterCollection(mDB);
            prms.AddLong("IDTEMPLATE", IdProcessTemplate);
            prms.AddDateTime("NOW", DateTime.Now);
            dt = new System.Data.DataTable();
            mDB.FillDataTable(dt, sql, prms);

            foreach (DataRow row in dt.Rows)
            {
                wfStepSequence wfss = new wfStepSequence(mDB);

                // MapStep fills the Steps cache here for the first time, after every step has been
                // saved. A template sequence whose other end is not a generated step still matches
                // the query, and that end maps to long.MinValue.
                wfss.IdStepBefore = MapStep(Convert.ToInt64(row["IDSTEPTEMPLATEBEFORE"]));
                wfss.IdStepAfter = MapStep(Convert.ToInt64(row["IDSTEPTEMPLATEAFTER"]));

                wfss.ValidFrom = DateTime.Now;
                wfss.ValidTo = wfConst.MaxDate;

                if (wfss.Save(IdUser) < 0)
                    throw wfss.LastError;
            }

            // CREATE STEP INTERVALS
            sql = @"SELECT IDSTEPINTERVALTEMPLATE, IDSTEPTEMPLATE, IDACTTYPE, CODEINTERVALTYPE, DAYS FROM STEPINTERVALTEMPLATE 
WHERE IDSTEPTEMPLATE IN (SELECT IDSTEPTEMPLATE FROM STEPTEMPLATE WHERE IDPROCESSTEMPLATE = @IDTEMPLATE AND @NOW BETWEEN VALIDFROM AND VALIDTO AND GENERATE = 'Y') AND @NOW BETWEEN VALIDFROM AND VALIDTO";
            prms = new ParameterCollection(mDB);
            prms.AddLong("IDTEMPLATE", IdProcessTemplate);
            prms.AddDateTime("NOW", DateTime.Now);
            dt = new System.Data.DataTable();
            mDB.FillDataTable(dt, sql, prms);

            foreach (DataRow row in dt.Rows)
            {
                wfStepInterval wfsi = new wfStepInterval(mDB);

                wfsi.IdStep = MapStep(Convert.ToInt64(row["IDSTEPTEMPLATE"]));
                wfsi.IdStepIntervalTemplate = Convert.ToInt64(row["IDSTEPINTERVALTEMPLATE"]);
                wfsi.CodeIntervalType = row["CODEINTERVALTYPE"].ToString();
                // DAYS is converted to a 16-bit value, so a stored number outside the Int16 range
                // throws and aborts the creation.
                wfsi.Days = Convert.ToInt16(row["DAYS"]);
                wfsi.Manually = false;
                wfsi.IdActType = Convert.ToInt64(row["IDACTTYPE"]);
                wfsi.ValidFrom = DateTime.Now;
                wfsi.ValidTo = wfConst.MaxDate;

                if (wfsi.Save(IdUser) < 0)
                    throw wfsi.LastError;
            }

            // CREATE STEP RULES
            sql = @"SELECT IDSTEPRULETEMPLATE, ID0, RULEDESC FROM STEPRULETEMPLATE 
WHERE ID0 IN (SELECT IDSTEPTEMPLATE FROM STEPTEMPLATE WHERE IDPROCESSTEMPLATE = @IDTEMPLATE AND @NOW BETWEEN VALIDFROM AND VALIDTO AND GENERATE = 'Y') AND @NOW BETWEEN VALIDFROM AND VALIDTO";
            prms = new ParameterCollection(mDB);
            prms.AddLong("IDTEMPLATE", IdProcessTemplate);
            prms.AddDateTime("NOW", DateTime.Now);
            dt = new System.Data.DataTable();
            mDB.FillDataTable(dt, sql, prms);

            codeSeq = "SR/" + DateTime.Now.Year + "/" + DateTime.Now.Month.ToString().PadLeft(2, ' ') + "/";
            foreach (DataRow row in dt.Rows)
            {
                wfStepRule wfsr = new wfStepRule(mDB);
                nextVal = wfObject.GetSequenceNextVal(mDB, codeSeq);

                wfsr.IdStepRuleTemplate = Convert.ToInt64(row["IDSTEPRULETEMPLATE"]);
                // ID0 holds a step template id, and it is mapped to the step made from that
                // template.
                wfsr.Id0 = MapStep(Convert.ToInt64(row["ID0"]));
                wfsr.Code = codeSeq + nextVal.ToString().PadLeft(6, ' ');
                // A non-empty result from LocateRule for this rule template replaces the
                // template's RULEDESC. Otherwise the template text is copied.
                string locResult = wfUtils.LocateRule(this.instanceRules, wfsr.IdStepRuleTemplate);
                if (locResult != string.Empty)
                {
                    wfsr.RuleDesc = locResult;
                }
                else
                {
                    wfsr.RuleDesc = row["RULEDESC"].ToString();
                }
                wfsr.ManuallyEdited = false;
                wfsr.ValidFrom = DateTime.Now;
                wfsr.ValidTo = wfConst.MaxDate;

                if (wfsr.Save(IdUser) < 0)
                    throw wfsr.LastError;
            }

            // Returns the new process id, which is the same value now held in mID.
            return ID;
        }
        /// <summary>
        /// gets unfinished step
        /// </summary>
        public static long GetActiveStepId(long idProcess, DBLib db)
        {
            string sql = @"SELECT IDSTEP FROM STEP WHERE IDPROCESS = @ID AND GetObjectStateCode(IDSTEP, @NOW) = @STATECODE";
            ParameterCollection prms = new ParameterCollection(db);
            prms.AddLong("ID", idProcess);
            prms.AddString("STATECODE", "INPROCESS");
            prms.AddDateTime("NOW", DateTime.Now);
            System.Data.DataTable dt = new System.Data.DataTable();
            db.FillDataTable(dt, sql, prms);

            // Only a single INPROCESS step counts as active. If there are none, or several, the
            // method returns long.MinValue.
            if (dt.Rows.Count == 1)
                return Convert.ToInt64(dt.Rows[0]["IDSTEP"]);
            else
                return long.MinValue;
        }

        /// <summary>
        /// gets unfinished step
        /// </summary>
        public long GetActiveStepId()
        {
            // Same query as the static form, run for this process through its own connection.
            return GetActiveStepId(ID, DB);
        }

        /// <summary>
        /// adds step which is not generated in process
        /// </summary>
        public static long AddStepToProcess(DBLib DB, long idProcess, string codeStepTemplate, RuleDescription[] instanceRules, long idUser)
        {
            // Same transaction rule as Save: a transaction the caller opened is not committed here
            // on success.
            bool isOpenTrans = DB.IsTransactionOpen;
            if (!isOpenTrans)
                DB.BeginTransaction();
            try
            {
                // The template is looked up by code within the process's own template and must be
                // valid now. Unlike CreateProcess, this query does not check GENERATE, so
                // templates left out at creation can be added. With no match, Rows[0] throws and
                // the catch handles the rollback.
                string sql = @"SELECT ST.IDSTEPTEMPLATE FROM PROCESS P JOIN STEPTEMPLATE ST ON 
(P.IDPROCESSTEMPLATE = ST.IDPROCESSTEMPLATE) WHERE P.IDPROCESS = @IDPROCESS AND ST.CODE = @STEPTEMPLATECODE AND @NOW BETWEEN ST.VALIDFROM AND ST.VALIDTO";
                ParameterCollection prms = new ParameterCollection(DB);
                prms.AddLong("IDPROCESS", idProcess);
                prms.AddString("STEPTEMPLATECODE", codeStepTemplate);
                prms.AddDateTime("NOW", DateTime.Now);
                System.Data.DataTable dt = new System.Data.DataTable();
                DB.FillDataTable(dt, sql, prms);

                wfStepTemplate stepTemplate = new wfStepTemplate(DB, Convert.ToInt64(dt.Rows[0]["IDSTEPTEMPLATE"]));

                sql = @"SELECT IDSTEPGROUP FROM STEPGROUP WHERE IDPROCESS = @IDPROCESS AND IDSTEPGROUPTEMPLATE = @IDSTEPGROUPTEMPLATE";
                prms = new ParameterCollection(DB);
                prms.AddLong("IDPROCESS", idProcess);
                prms.AddLong("IDSTEPGROUPTEMPLATE", stepTemplate.IdStepGroupTemplate);
                dt = new System.Data.DataTable();
                DB.FillDataTable(dt, sql, prms);

                // The step joins the group already made from its group template, if one exists.
                // Otherwise a new group is created and coded the same way as in CreateProcess.
                long currIdStepGroup = long.MinValue;
                // dtNow is taken once, so the codes and the validity start of the intervals, rules
                // and new sequence all share one instant.
                DateTime dtNow = DateTime.Now;
                if (dt.Rows.Count == 0)
                {
                    wfStepGroupTemplate sgt = new wfStepGroupTemplate(DB, stepTemplate.IdStepGroupTemplate);

                    string codeSeq = "SG/" + dtNow.Year + "/" + dtNow.Month.ToString().PadLeft(2, ' ') + "/";
                    long nextVal = wfObject.GetSequenceNextVal(DB, codeSeq);
                    wfStepGroup sg = new wfStepGroup(DB);

                    sg.IdStepGroupTemplate = stepTemplate.IdStepGroupTemplate;
                    sg.Code = codeSeq + nextVal.ToString().PadLeft(6, ' ');
                    sg.Name = sgt.Name;
                    sg.IdProcess = idProcess;
                    if (sg.Save(idUser) < 0)
                        throw sg.LastError;

                    currIdStepGroup = sg.ID;
                }
                else
                {
                    currIdStepGroup = Convert.ToInt64(dt.Rows[0]["IDSTEPGROUP"]);
                }

                string codeSequence = "S/" + dtNow.Year + "/" + dtNow.Month.ToString().PadLeft(2, ' ') + "/";
                long nextSequenceValue = wfObject.GetSequenceNextVal(DB, codeSequence);
                wfStep s = new wfStep(DB);

                s.IdStepTemplate = stepTemplate.ID;
                s.IdProcess = idProcess;
                s.IdStepGroup = currIdStepGroup;
                s.Name = stepTemplate.Name;
                s.Code = codeSequence + nextSequenceValue.ToString().PadLeft(6, ' ');
                // Like generated steps, the added step starts in INSERT, which lets RemoveStep
                // cancel it later.
                s.StateCode = "INSERT";
                if (s.Save(idUser) < 0)
                    throw s.LastError;

                // Intervals and rules are copied only for the one new step, selected by its
                // template id.
                sql = @"SELECT IDSTEPINTERVALTEMPLATE, IDACTTYPE, CODEINTERVALTYPE, DAYS FROM STEPINTERVALTEMPLATE 
WHERE IDSTEPTEMPLATE = @IDSTEPTEMPLATE AND @NOW BETWEEN VALIDFROM AND VALIDTO";
                prms = new ParameterCollection(DB);
                prms.AddLong("IDSTEPTEMPLATE", s.IdStepTemplate);
                prms.AddDateTime("NOW", DateTime.Now);
                dt = new System.Data.DataTable();
                DB.FillDataTable(dt, sql, prms);

                foreach (DataRow row in dt.Rows)
                {
                    wfStepInterval wfsi = new wfStepInterval(DB);

                    wfsi.IdStep = s.ID;
                    wfsi.IdStepIntervalTemplate = Convert.ToInt64(row["IDSTEPINTERVALTEMPLATE"]);
                    wfsi.CodeIntervalType = row["CODEINTERVALTYPE"].ToString();
                    wfsi.Days = Convert.ToInt16(row["DAYS"]);
                    wfsi.Manually = false;
                    wfsi.IdActType = Convert.ToInt64(row["IDACTTYPE"]);
                    wfsi.ValidFrom = dtNow;
                    wfsi.ValidTo = wfConst.MaxDate;

                    if (wfsi.Save(idUser) < 0)
                        throw wfsi.LastError;
                }

                // CREATE STEP RULES
                sql = @"SELECT IDSTEPRULETEMPLATE, ID0, RULEDESC FROM STEPRULETEMPLATE WHERE ID0 = @IDSTEPTEMPLATE AND @NOW BETWEEN VALIDFROM AND VALIDTO";
                prms = new ParameterCollection(DB);
                prms.AddLong("IDSTEPTEMPLATE", s.IdStepTemplate);
                prms.AddDateTime("NOW", DateTime.Now);
                dt = new System.Data.DataTable();
                DB.FillDataTable(dt, sql, prms);

                codeSequence = "SR/" + dtNow.Year.ToString() + "/" + dtNow.Month.ToString().PadLeft(2, ' ') + "/";
                foreach (DataRow row in dt.Rows)
                {
                    wfStepRule wfsr = new wfStepRule(DB);
                    long nextVal = wfObject.GetSequenceNextVal(DB, codeSequence);

                    wfsr.IdStepRuleTemplate = Convert.ToInt64(row["IDSTEPRULETEMPLATE"]);
                    wfsr.Id0 = s.ID;
                    wfsr.Code = codeSequence + nextVal.ToString().PadLeft(6, ' ');
                    string locResult = wfUtils.LocateRule(instanceRules, wfsr.IdStepRuleTemplate);
                    if (locResult != string.Empty)
                    {
                        wfsr.RuleDesc = locResult;
                    }
                    else
                    {
                        wfsr.RuleDesc = row["RULEDESC"].ToString();
                    }
                    wfsr.ManuallyEdited = false;
                    wfsr.ValidFrom = dtNow;
                    wfsr.ValidTo = wfConst.MaxDate;

                    if (wfsr.Save(idUser) < 0)
                        throw wfsr.LastError;
                }

                long idPrevStep = GetActiveStepId(idProcess, DB);
                // With no single INPROCESS step (none opened yet, or all closed), the walk starts from
                // the first step.
                if (idPrevStep == long.MinValue)
                    idPrevStep = GetFirstStepId(DB, idProcess);
                long idCurrStep = idPrevStep;
                // Walks forward from the active step until GetNextStepId returns long.MinValue, so
                // idPrevStep ends as the last step of the chain.
                while ((idCurrStep = wfStep.GetNextStepId(DB, idCurrStep, true)) != long.MinValue)
                {
                    idPrevStep = idCurrStep;
                }

                // The new step is appended after the last step reached by the walk. With steps
                // linked A to B to C, a sequence from C to the new step is created.
                wfStepSequence sseq = new wfStepSequence(DB);
                sseq.IdStepBefore = idPrevStep;
                sseq.IdStepAfter = s.ID;
                sseq.ValidFrom = dtNow;
                sseq.ValidTo = wfConst.MaxDate;

                if (sseq.Save(idUser) < 0)
                    throw sseq.LastError;

                if (!isOpenTrans)
                    DB.CommitTransaction();
                // Returns the id of the new step.
                return s.ID;
            }
            catch
            {
                // The rollback is handed to RollbackOwnTransaction, together with whether a
                // transaction was open on entry, and the original exception is rethrown unchanged.
                RollbackOwnTransaction(DB, isOpenTrans);
                throw;
            }
        }

        /// <summary>
        /// removes step which is not generated in process
        /// </summary>
        public static void RemoveStep(DBLib DB, long idProcess, string codeStepTemplate, long idUser)
        {
            bool isOpenTrans = DB.IsTransactionOpen;
            if (!isOpenTrans)
                DB.BeginTransaction();
            try
            {
                // Only a step made from the named template and still in state INSERT is found.
                // Rows[0] takes the first such step and throws when none exists, and the catch
                // then handles the rollback.
                string sql = @"SELECT S.IDSTEP FROM PROCESS P 
JOIN STEPTEMPLATE ST ON (P.IDPROCESSTEMPLATE = ST.IDPROCESSTEMPLATE) 
JOIN STEP S ON (P.IDPROCESS = S.IDPROCESS AND ST.IDSTEPTEMPLATE = S.IDSTEPTEMPLATE)
WHERE P.IDPROCESS = @IDPROCESS AND ST.CODE = @STEPTEMPLATECODE 
AND @NOW BETWEEN ST.VALIDFROM AND ST.VALIDTO AND GetObjectStateCode(S.IDSTEP, @NOW) = @STATECODE";
                ParameterCollection prms = new ParameterCollection(DB);
                prms.AddLong("IDPROCESS", idProcess);
                prms.AddString("STEPTEMPLATECODE", codeStepTemplate);
                prms.AddString("STATECODE", "INSERT");
                prms.AddDateTime("NOW", DateTime.Now);
                System.Data.DataTable dt = new System.Data.DataTable();
                DB.FillDataTable(dt, sql, prms);

                wfStep ws = new wfStep(DB, Convert.ToInt64(dt.Rows[0]["IDSTEP"]));
                // The neighbours are read before the step is canceled and before the UPDATE below
                // closes the sequences that join them to it.
                long idPrevStep = ws.GetPreviousStepId(true);
                long idNextStep = ws.GetNextStepId(true);
                ws.SetObjectState("CANCELED", idUser);

                sql = @"UPDATE STEPSEQUENCE SET VALIDTO = @VALIDTO WHERE (IDSTEPBEFORE = @ID OR IDSTEPAFTER = @ID) AND @NOW BETWEEN VALIDFROM AND VALIDTO";
                prms = new ParameterCollection(DB);
                prms.AddLong("ID", ws.ID);
                // The sequences valid now get VALIDTO one second in the past, so they fall outside
                // every "@NOW BETWEEN VALIDFROM AND VALIDTO" filter from now on.
                prms.AddDateTime("VALIDTO", DateTime.Now.AddSeconds(-1));
                prms.AddDateTime("NOW", DateTime.Now);
                DB.ExecuteNonQuery(sql, prms);

                // Removing B from the chain A, B, C closes A to B and B to C, then creates A to C.
                // When either neighbour id is not positive, as long.MinValue is not, no bridging
                // sequence is made.
                if (idPrevStep > 0 && idNextStep > 0)
                {
                    wfStepSequence sseq = new wfStepSequence(DB);
                    sseq.IdStepBefore = idPrevStep;
                    sseq.IdStepAfter = idNextStep;
                    sseq.ValidFrom = DateTime.Now;
                    sseq.ValidTo = wfConst.MaxDate;

                    if (sseq.Save(idUser) < 0)
                        throw sseq.LastError;
                }
                if (!isOpenTrans)
                    DB.CommitTransaction();
            }
            catch
            {
                RollbackOwnTransaction(DB, isOpenTrans);
                throw;
            }
        }
        /// <summary>
        /// gets id of first step in the process
        /// </summary>
        public static long GetFirstStepId(DBLib DB, long idProcess)
        {
            // MINUS leaves the non-canceled steps that no sequence row valid now names as
            // IDSTEPAFTER. Only the first row is returned, and an empty result throws.
            string sql = @"SELECT AUX.IDSTEP FROM 
(SELECT IDSTEP FROM STEP WHERE IDPROCESS = @IDPROCESS AND GetObjectStateCode(IDSTEP, @NOW) != 'CANCELED'
MINUS
SELECT S.IDSTEP FROM STEP S JOIN STEPSEQUENCE SQ ON (S.IDSTEP = SQ.IDSTEPAFTER) WHERE S.IDPROCESS = @IDPROCESS AND @NOW BETWEEN SQ.VALIDFROM AND SQ.VALIDTO ) AUX ";
            ParameterCollection prms = new ParameterCollection(DB);
            prms.AddLong("IDPROCESS", idProcess);
            prms.AddDateTime("NOW", DateTime.Now);
            System.Data.DataTable dt = new System.Data.DataTable();
            DB.FillDataTable(dt, sql, prms);

            return Convert.ToInt64(dt.Rows[0]["IDSTEP"]);
        }
        #endregion

        #region - methods - v2019

        /// <summary>
        /// Gets the table with all process steps (STEP) ordered.
        /// </summary>
        public System.Data.DataTable GetProcessSteps(bool includeCanceled)
        {
            // The chain walk below starts from this step.
            long idFirstStep = GetFirstStepId(mDB, this.ID);
            // START WITH and CONNECT BY follow STEPSEQUENCE from the first step, and LEVEL + 1
            // gives its direct successor LEV 2, the next step LEV 3, and so on. The first part of
            // the UNION gives the first step LEV 1. The inner joins drop any step without a
            // matching template, group or group template row.
            string sql = @"
SELECT S.IDSTEP, S.CODE, ST.IDSTEPTEMPLATE, ST.CODE STEPTEMPLATECODE, SG.IDSTEPGROUP, SG.IDSTEPGROUPTEMPLATE, STG.CODE STEPGROUPTEMPLATECODE, GetObjectName(S.IDSTEP, @CODELANGUAGE, @NOW) STEPNAME, GetObjectName(SG.IDSTEPGROUP, @CODELANGUAGE, @NOW) STEPGROUPNAME, GetObjectStateCode(S.IDSTEP, @NOW) STATECODE, GetObjectStateName(S.IDSTEP, @CODELANGUAGE, @NOW) STATENAME, COALESCE( SO.IDUSER, @DEFAULTOWNER) IDOWNER 
FROM (
SELECT IDSTEP, 1 LEV 
FROM STEP
WHERE IDSTEP = @IDFIRSTSTEP
UNION
SELECT IDSTEPAFTER, LEVEL + 1 LEV 
FROM STEPSEQUENCE
WHERE @NOW BETWEEN VALIDFROM AND VALIDTO START WITH IDSTEPBEFORE = @IDFIRSTSTEP CONNECT BY PRIOR IDSTEPAFTER = IDSTEPBEFORE
) AUX 
JOIN STEP S ON (AUX.IDSTEP = S.IDSTEP)
JOIN STEPTEMPLATE ST ON (S.IDSTEPTEMPLATE = ST.IDSTEPTEMPLATE)
JOIN STEPGROUP SG ON (S.IDSTEPGROUP = SG.IDSTEPGROUP)
JOIN STEPGROUPTEMPLATE STG ON (SG.IDSTEPGROUPTEMPLATE = STG.IDSTEPGROUPTEMPLATE)
LEFT OUTER JOIN STEPOWNER SO ON (AUX.IDSTEP = SO.IDSTEP AND @NOW BETWEEN SO.VALIDFROM AND SO.VALIDTO)";
            ParameterCollection prms = new ParameterCollection(DB);
            prms.AddString("CODELANGUAGE", this.mCodeLanguage);
            prms.AddLong("IDFIRSTSTEP", idFirstStep);
            // Through COALESCE, a step with no owner valid now gets long.MinValue in IDOWNER.
            prms.AddLong("DEFAULTOWNER", long.MinValue);
            prms.AddDateTime("NOW", DateTime.Now);

            if (!includeCanceled)
            {
                // The filter is appended after the joins, so it applies to the whole result.
                sql += @" WHERE GetObjectStateCode(S.IDSTEP, @NOW) != @STATECODE";
                prms.AddString("STATECODE", "CANCELED");
            }
            // Only the outer query's order holds through the joins.
            sql += " ORDER BY AUX.LEV";

            DataTable table = new DataTable();
            DB.FillDataTable(table, sql, prms);
            return table;
        }
        #endregion - methods - v2019

    }
}
