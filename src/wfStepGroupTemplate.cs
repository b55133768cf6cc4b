/*
 * Wraps one STEPGROUPTEMPLATE record, a code plus a language-dependent name, in a one-row typed
 * data set. Load fills the set and resolves the name through GetObjectName. Save writes the code,
 * logs the operation and stores the name through SetObjectName inside one transaction. It returns
 * the key, 0 when unchanged, or a negative error code.
 */
using System;
using cz.belletix.db;
using JamesBase;
using cz.belletix.workflow.workflowbase.TypedDataSets;

namespace cz.belletix.workflow.workflowbase
{
    /**************************************************************/
    internal class wfStepGroupTemplate : wfObject
    {

        public tdsStepGroupTemplate DS;

        public tdsStepGroupTemplate.STEPGROUPTEMPLATERow DR
        {
            // First row of DS; the table is empty after a Load that matched nothing, and this
            // getter then throws.
            get { return DS.STEPGROUPTEMPLATE[0]; }
        }
        public String Name
        {
            get { return DR.NAME; }
            // Comparing with the stored value keeps an identical assignment from marking the
            // object changed; a real change stays flagged until a successful Save.
            set { mIsChanged = mIsChanged || value != DR.NAME; DR.NAME = value; }
        }
        public String Code
        {
            get { return DR.CODE; }
            set { mIsChanged = mIsChanged || value != DR.CODE; DR.CODE = value; }
        }

        /******************************************************/
        #region Constructors

        public wfStepGroupTemplate(DBLib LibDb, Int64 ID)
            : base(LibDb, ID)
        {
        }

        public wfStepGroupTemplate(DBLib LibDb)
            : base(LibDb)
        {
            // Gives a new template its empty row so Code and Name can be set before saving.
            createNewDsRow();
        }

        #endregion Constructors

        /******************************************************/

        /******************************************************/
        #region Overrides


        protected override void setMyEntity()
        {
            mEntity = "StepGroupTemplate";
        }
        
        protected override void createNewDsRow()
        {
            DS = new tdsStepGroupTemplate();
            tdsStepGroupTemplate.STEPGROUPTEMPLATERow nr = DS.STEPGROUPTEMPLATE.NewSTEPGROUPTEMPLATERow();
            DS.STEPGROUPTEMPLATE.AddSTEPGROUPTEMPLATERow(nr);
            // Applied to every new set, here and after the fill in Load.
            jmsObject.ReplaceDBNulls(DS);
        }

        /****************************************************/
        public override Boolean Load(Int64 id)
        {
            // Called before the query and before DS is replaced.
            CallLoadEvent(this);
            // NAME is computed by GetObjectName from the template key, the language code and the
            // current time rather than read from a column.
            String sql =
                 "SELECT IDSTEPGROUPTEMPLATE, "
                          + "CODE, "
                          + "GetObjectName(IDSTEPGROUPTEMPLATE, @CODELANG, @NOW) NAME "
              + "FROM STEPGROUPTEMPLATE "
              + "WHERE IDSTEPGROUPTEMPLATE = @ID";

            ParameterCollection p = new ParameterCollection(mDB);
            p.AddLong("ID", id);
            p.AddString("CODELANG", mCodeLanguage);
            p.AddDateTime("NOW", DateTime.Now);

            DS = new tdsStepGroupTemplate();
            DB.FillDataTable(DS.STEPGROUPTEMPLATE, sql, p);
            jmsObject.ReplaceDBNulls(DS);
            /*******************************/
            if (DS.STEPGROUPTEMPLATE.Rows.Count == 1)
            {
                // Exactly one row counts as loaded.
                mID = id;
                mIsLoaded = true;
                return true;
            }
            // Zero or several rows reset the key to 0; with zero rows DR is no longer usable.
            mID = 0;
            mIsLoaded = false;
            return false;
        }

        /// <summary>
        /// Calls on this type fail to compile; through a wfObject reference this body runs and
        /// returns 0 without writing.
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
            // Returns 0 and skips CallSaveEvent when unchanged, unless bSaveAlways forces the
            // write.
            if (!mIsChanged && !bSaveAlways) return 0;
            /*******************************/
            CallSaveEvent(this);
            /*******************************/
            Boolean oldTrans = DB.IsTransactionOpen;
            // Only a transaction started here is committed here; a caller's open transaction is
            // joined, and RollbackTransaction is still called on failure.
            if (!oldTrans) DB.BeginTransaction();
            /*******************************/
            String sLogMessageOperation;
            // A key of 0 or below, or a forced ID, logs STEPGROUPTEMPLATE_CREATED; a key such as 8
            // logs STEPGROUPTEMPLATE_UPDATED.
            if (mID <= 0 || mIsIDForced)
                sLogMessageOperation = "STEPGROUPTEMPLATE_CREATED";
            else
                sLogMessageOperation = "STEPGROUPTEMPLATE_UPDATED";
            /*******************************/
            ParameterCollection p = new ParameterCollection(DB);
            // CODE is the only column written to the table; the name goes through SetObjectName.
            p.AddString("CODE", Code);
            /*******************************/
            Int64 idBeforeSave = mID;
            try
            {
                DR.IDSTEPGROUPTEMPLATE = mDB.InsertOrUpdateRecord(Entity, "stepgrouptemplate", "IDSTEPGROUPTEMPLATE", mID, p);
                mID = DR.IDSTEPGROUPTEMPLATE;
                jmsException.MinusCheck(SetLog(sLogMessageOperation, IdUser), "Log failed.", this);
                // Runs after the key is known, so a newly inserted template is named under that
                // key. It also runs before the commit, inside the same transaction as the row.
                SetObjectName(Name, IdUser);
                if (!oldTrans) DB.CommitTransaction();
                // Stays set if anything above threw.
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
                // Returns the RetId of a jmsException or -1001 otherwise; the exception is kept in
                // mLastError.
                return (e is jmsException) ? ((jmsException)e).RetId : -1001;
            }
        }

        #endregion Overrides
    
    }
}
