/*
 * Wraps one STEPGROUP record, with its template and process keys, in a one-row typed data set that
 * the setters edit in place and Save writes back. Load reads the record and resolves its display
 * name through GetObjectName for the current language. Save writes the code and keys, logs the
 * operation and stores the name through SetObjectName, all inside one transaction. It returns the
 * key, 0 when nothing changed, or a negative error code.
 */
using System;
using cz.belletix.db;
using JamesBase;
using cz.belletix.workflow.workflowbase.TypedDataSets;

namespace cz.belletix.workflow.workflowbase
{
    /**************************************************************/
    internal class wfStepGroup : wfObject
    {

        public tdsStepGroup DS;

        public tdsStepGroup.STEPGROUPRow DR
        {
            // Always the first row of DS; it throws after a Load that found nothing and left the
            // table empty.
            get { return DS.STEPGROUP[0]; }
        }
        public String Name
        {
            get { return DR.NAME; }
            // Name takes part in the change flag like the other columns, so renaming alone is
            // enough to make Save run.
            set { mIsChanged = mIsChanged || value != DR.NAME; DR.NAME = value; }
        }
        public String Code
        {
            get { return DR.CODE; }
            // Setting a value equal to the stored one, such as the same code, leaves the flag
            // untouched; once raised, only a successful Save in this class lowers it.
            set { mIsChanged = mIsChanged || value != DR.CODE; DR.CODE = value; }
        }
        public Int64 IdStepGroupTemplate
        {
            get { return DR.IDSTEPGROUPTEMPLATE; }
            set { mIsChanged = mIsChanged || value != DR.IDSTEPGROUPTEMPLATE; DR.IDSTEPGROUPTEMPLATE = value; }
        }
        public Int64 IdProcess
        {
            get { return DR.IDPROCESS; }
            set { mIsChanged = mIsChanged || value != DR.IDPROCESS; DR.IDPROCESS = value; }
        }

        /******************************************************/
        #region Constructors

        public wfStepGroup(DBLib LibDb, Int64 ID)
            : base(LibDb, ID)
        {
        }

        public wfStepGroup(DBLib LibDb)
            : base(LibDb)
        {
            // Creates the empty row that DR needs for a new group before any Load.
            createNewDsRow();
        }

        #endregion Constructors

        /******************************************************/

        /******************************************************/
        #region Overrides


        protected override void setMyEntity()
        {
            mEntity = "StepGroup";
        }
        
        protected override void createNewDsRow()
        {
            DS = new tdsStepGroup();
            tdsStepGroup.STEPGROUPRow nr = DS.STEPGROUP.NewSTEPGROUPRow();
            DS.STEPGROUP.AddSTEPGROUPRow(nr);
            // Applied to every fresh set before its row is read.
            jmsObject.ReplaceDBNulls(DS);
        }

        /****************************************************/
        public override Boolean Load(Int64 id)
        {
            // Called before the query, while the old data set is still in place.
            CallLoadEvent(this);
            // NAME is not a column of STEPGROUP but the result of GetObjectName for this group's
            // key, the language code and the current time, so it can differ between languages.
            String sql =
                 "SELECT IDSTEPGROUP, "
                          + "IDSTEPGROUPTEMPLATE, "
                          + "CODE, "
                          + "IDPROCESS, "
                          + "GetObjectName(IDSTEPGROUP, @CODELANG, @NOW) NAME "
              + "FROM STEPGROUP "
              + "WHERE IDSTEPGROUP = @ID";

            ParameterCollection p = new ParameterCollection(mDB);
            p.AddLong("ID", id);
            p.AddString("CODELANG", mCodeLanguage);
            p.AddDateTime("NOW", DateTime.Now);

            DS = new tdsStepGroup();
            DB.FillDataTable(DS.STEPGROUP, sql, p);
            jmsObject.ReplaceDBNulls(DS);
            /*******************************/
            if (DS.STEPGROUP.Rows.Count == 1)
            {
                // Only exactly one row marks the object as loaded under this key.
                mID = id;
                mIsLoaded = true;
                return true;
            }
            // Otherwise the key falls back to 0; if no row matched, DS is empty and DR throws.
            mID = 0;
            mIsLoaded = false;
            return false;
        }

        /// <summary>
        /// Calls on this type fail to compile; a call through a wfObject reference still lands here
        /// and returns 0 without saving.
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
            // Nothing is written and 0 is returned when no property changed, unless bSaveAlways is
            // true.
            if (!mIsChanged && !bSaveAlways) return 0;
            /*******************************/
            CallSaveEvent(this);
            /*******************************/
            Boolean oldTrans = DB.IsTransactionOpen;
            // Opens a transaction only when none is open; a caller's transaction is not committed
            // here, but RollbackTransaction is still called on failure.
            if (!oldTrans) DB.BeginTransaction();
            /*******************************/
            String sLogMessageOperation;
            // With mID 0 the log says STEPGROUP_CREATED; with an existing key such as 17 it says
            // STEPGROUP_UPDATED, unless the ID is forced.
            if (mID <= 0 || mIsIDForced)
                sLogMessageOperation = "STEPGROUP_CREATED";
            else
                sLogMessageOperation = "STEPGROUP_UPDATED";
            /*******************************/
            ParameterCollection p = new ParameterCollection(DB);
            p.AddLong("IDSTEPGROUPTEMPLATE", IdStepGroupTemplate);
            p.AddString("CODE", Code);
            // Name is not among these parameters; it is stored separately by SetObjectName after
            // the row exists.
            p.AddLong("IDPROCESS", IdProcess);
            /*******************************/
            Int64 idBeforeSave = mID;
            try
            {
                DR.IDSTEPGROUP = mDB.InsertOrUpdateRecord(Entity, "stepgroup", "IDSTEPGROUP", mID, p);
                mID = DR.IDSTEPGROUP;
                // An exception from the log check skips the naming and the commit and goes to the
                // catch block.
                jmsException.MinusCheck(SetLog(sLogMessageOperation, IdUser), "Log failed.", this);
                // SetObjectName takes no key argument and runs after mID holds the key from
                // InsertOrUpdateRecord, so a new group is named under its new key, inside the same
                // transaction as the row.
                SetObjectName(Name, IdUser);
                if (!oldTrans) DB.CommitTransaction();
                // Lowered only once every step above has succeeded.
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
                // The error path returns the jmsException's RetId, or -1001 for any other
                // exception, and keeps the exception in mLastError.
                return (e is jmsException) ? ((jmsException)e).RetId : -1001;
            }
        }

        #endregion Overrides
    
    }
}
