/*
 * Wraps one STEPACTION record in a one-row typed data set. The constructor without an ID builds an
 * empty row for a new record, Load fills the set from the database, and Save writes it back inside
 * a transaction and logs the operation. The property setters write straight into that row and
 * raise the change flag that Save checks before doing anything. Load joins LIST to read the action
 * type's code and a language-dependent name, and Save never writes either of them. Save returns
 * the record key, 0 when there was nothing to save, or a negative error code.
 */
using System;
using cz.belletix.db;
using JamesBase;
using cz.belletix.workflow.workflowbase.TypedDataSets;

namespace cz.belletix.workflow.workflowbase
{
    /**************************************************************/
    internal class wfStepAction : wfObject
    {

        /// <summary>
        /// Holds the set whose first row DR reads; Load replaces the whole set, so a row reference
        /// taken before a reload points at the old set.
        /// </summary>
        public tdsStepAction DS;

        /// <summary>
        /// Always the first row of DS; it throws while the table is empty, as it is after a Load
        /// that found no row.
        /// </summary>
        public tdsStepAction.STEPACTIONRow DR
        {
            get { return DS.STEPACTION[0]; }
        }
        public Int64 IdStep
        {
            get { return DR.IDSTEP; }
            // The flag only ever goes from false to true here: assigning the value already stored,
            // say 5 over 5, leaves it as it was. Within this class only a successful Save clears
            // it.
            set { mIsChanged = mIsChanged || value != DR.IDSTEP; DR.IDSTEP = value; }
        }
        public Int64 IdActType
        {
            get { return DR.IDACTTYPE; }
            set { mIsChanged = mIsChanged || value != DR.IDACTTYPE; DR.IDACTTYPE = value; }
        }
        public Int64 IdUser
        {
            get { return DR.IDUSER; }
            set { mIsChanged = mIsChanged || value != DR.IDUSER; DR.IDUSER = value; }
        }
        /// <summary>
        /// Is not saved into the database. Is just loaded.
        /// </summary>
        public String CodeActType
        {
            get { return DR.CODEACTTYPE; }
        }
        /// <summary>
        /// Is not saved into the database. Is just loaded.
        /// </summary>
        public String NameActType
        {
            get { return DR.NAMEACTTYPE; }
        }
        public DateTime ActionDate
        {
            get { return DR.ACTIONDATE; }
            // Save stamps ACTIONDATE with the time of the save instead of reading this property,
            // so a value set here is not what gets stored.
            set { mIsChanged = mIsChanged || value != DR.ACTIONDATE; DR.ACTIONDATE = value; }
        }

        /******************************************************/
        #region Constructors

        public wfStepAction(DBLib LibDb, Int64 ID)
            : base(LibDb, ID)
        {
        }

        /// <summary>
        /// Builds an empty row so DR and the setters work before any Load; the constructor taking
        /// an ID does not do this in its own body.
        /// </summary>
        public wfStepAction(DBLib LibDb)
            : base(LibDb)
        {
            createNewDsRow();
        }

        #endregion Constructors

        /******************************************************/

        /******************************************************/
        #region Overrides


        protected override void setMyEntity()
        {
            mEntity = "StepAction";
        }
        
        protected override void createNewDsRow()
        {
            DS = new tdsStepAction();
            tdsStepAction.STEPACTIONRow nr = DS.STEPACTION.NewSTEPACTIONRow();
            DS.STEPACTION.AddSTEPACTIONRow(nr);
            // Applied to every freshly built set, here and after each fill in Load, before the row
            // is read through DR.
            jmsObject.ReplaceDBNulls(DS);
        }

        /****************************************************/
        public override Boolean Load(Int64 id)
        {
            // Called before the query runs and before DS is replaced.
            CallLoadEvent(this);
            // NAMEACTTYPE comes from GetObjectName for the current language code and the current
            // moment, so the same record can load with a different name under another language.
            String sql =
                 "SELECT "
                          + "A.IDSTEPACTION, "
                          + "A.IDSTEP, "
                          + "A.IDACTTYPE, "
                          + "A.IDUSER, "
                          + "AT.CODE CODEACTTYPE, "
                          + "GetObjectName(A.IDACTTYPE, @CODELANG, @NOW) NAMEACTTYPE, "
                          + "A.ACTIONDATE "
              + "FROM STEPACTION A "
              + "JOIN LIST AT ON (A.IDACTTYPE = AT.IDLIST) "
              + "WHERE IDSTEPACTION = @ID";

            ParameterCollection p = new ParameterCollection(mDB);
            p.AddLong("ID", id);
            p.AddString("CODELANG", mCodeLanguage);
            // The current time is taken once per call and bound as @NOW for the name lookup.
            p.AddDateTime("NOW", DateTime.Now);

            DS = new tdsStepAction();
            DB.FillDataTable(DS.STEPACTION, sql, p);
            jmsObject.ReplaceDBNulls(DS);
            /*******************************/
            if (DS.STEPACTION.Rows.Count == 1)
            {
                // Only a single matching row counts as a successful load.
                mID = id;
                mIsLoaded = true;
                return true;
            }
            // Zero rows, or more than one, reset the key to 0; with zero rows DS is empty and DR
            // throws.
            mID = 0;
            mIsLoaded = false;
            return false;
        }

        /// <summary>
        /// Calls made on this type fail to compile because the error flag is true; a call through a
        /// wfObject reference still reaches this body, which saves nothing and returns 0.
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
        public Int64 Save(Int64 IdUser, Boolean bSaveAlways)
        {
            // Returns 0 without calling CallSaveEvent when nothing changed and bSaveAlways is
            // false; passing true forces a write even for an unchanged object.
            if (!mIsChanged && !bSaveAlways) return 0;
            /*******************************/
            CallSaveEvent(this);
            /*******************************/
            Boolean oldTrans = DB.IsTransactionOpen;
            // A transaction the caller already opened is joined, and the commit below is then left
            // to the caller, but RollbackTransaction is still called on failure.
            if (!oldTrans) DB.BeginTransaction();
            /*******************************/
            String sLogMessageOperation;
            // The key decides the log text: mID 0 gives STEPACTION_CREATED, and mID 42 gives
            // STEPACTION_UPDATED unless mIsIDForced is set.
            if (mID <= 0 || mIsIDForced)
                sLogMessageOperation = "STEPACTION_CREATED";
            else
                sLogMessageOperation = "STEPACTION_UPDATED";
            /*******************************/
            ParameterCollection p = new ParameterCollection(DB);
            p.AddLong("IDSTEP", IdStep);
            p.AddLong("IDACTTYPE", IdActType);
            // IdUser here is the method's parameter, which hides the property of the same name, so
            // IDUSER is written from the user passed to Save rather than from the IdUser property.
            p.AddLong("IDUSER", IdUser);
            p.AddDateTime("ACTIONDATE", DateTime.Now);
            /*******************************/
            Int64 idBeforeSave = mID;
            try
            {
                // The returned key is written back to both the row and mID, so a new record learns
                // its key from this call.
                DR.IDSTEPACTION = mDB.InsertOrUpdateRecord(Entity, "stepaction", "IDSTEPACTION", mID, p);
                mID = DR.IDSTEPACTION;
                // Runs after mID holds the key just assigned; any exception raised here skips the
                // commit and goes to the catch block.
                jmsException.MinusCheck(SetLog(sLogMessageOperation, IdUser), "Log failed.", this);
                if (!oldTrans) DB.CommitTransaction();
                // Cleared only after the commit step, so a failed save leaves the object still
                // marked as changed.
                mIsChanged = false;
                /*******************************/
                return ID;
            }
            catch (Exception e)
            {
                try { DB.RollbackTransaction(); }
                catch { }
                // The rollback undid an insert too, so the next save inserts again.
                mID = idBeforeSave;
                mLastError = e;
                // A jmsException supplies its own return code through RetId, and any other
                // exception becomes -1001.
                return (e is jmsException) ? ((jmsException)e).RetId : -1001;
            }
        }

        #endregion Overrides
    
    }
}
