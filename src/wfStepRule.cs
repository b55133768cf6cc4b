/*
 * Wraps one STEPRULE record in a one-row typed data set. The record holds its template key, Id0, a
 * code, a description, a manual-edit flag and a validity range. The setters write into that row
 * and raise the change flag, and Load fills the set by key. Save writes every column back inside a
 * transaction and logs the operation. It returns the key, 0 when unchanged, or a negative error
 * code.
 */
using System;
using cz.belletix.db;
using JamesBase;
using cz.belletix.workflow.workflowbase.TypedDataSets;

namespace cz.belletix.workflow.workflowbase
{
    /**************************************************************/
    public class wfStepRule : wfObject
    {

        public tdsStepRule DS;

        public tdsStepRule.STEPRULERow DR
        {
            // First row of DS; it throws when the table is empty, as it is after a Load with no
            // match.
            get { return DS.STEPRULE[0]; }
        }
        public Int64 IdStepRuleTemplate
        {
            get { return DR.IDSTEPRULETEMPLATE; }
            // Reassigning the stored value, for example the same template key, leaves the flag as
            // it was; within this class only a successful Save lowers it.
            set { mIsChanged = mIsChanged || value != DR.IDSTEPRULETEMPLATE; DR.IDSTEPRULETEMPLATE = value; }
        }
        public Int64 Id0
        {
            get { return DR.ID0; }
            set { mIsChanged = mIsChanged || value != DR.ID0; DR.ID0 = value; }
        }
        public String Code
        {
            get { return DR.CODE; }
            // As with every setter here, the comparison uses the row's current value, so the first
            // assignment after a Load compares against the loaded data.
            set { mIsChanged = mIsChanged || value != DR.CODE; DR.CODE = value; }
        }
        public String RuleDesc
        {
            get { return DR.RULEDESC; }
            set { mIsChanged = mIsChanged || value != DR.RULEDESC; DR.RULEDESC = value; }
        }
        public Boolean ManuallyEdited
        {
            // Stored as "Y" or "N"; any other stored text reads as false.
            get { return DR.MANUALLYEDITED == "Y"; }
            // Compared as booleans: with "N" stored, setting false rewrites "N" and leaves the
            // flag down, while setting true writes "Y" and raises it.
            set { mIsChanged = mIsChanged || value != (DR.MANUALLYEDITED == "Y"); DR.MANUALLYEDITED = value ? "Y" : "N"; }
        }
        public DateTime ValidFrom
        {
            get { return DR.VALIDFROM; }
            set { mIsChanged = mIsChanged || value != DR.VALIDFROM; DR.VALIDFROM = value; }
        }
        public DateTime ValidTo
        {
            get { return DR.VALIDTO; }
            set { mIsChanged = mIsChanged || value != DR.VALIDTO; DR.VALIDTO = value; }
        }

        /******************************************************/
        #region Constructors

        public wfStepRule(DBLib LibDb, Int64 ID)
            : base(LibDb, ID)
        {
        }

        public wfStepRule(DBLib LibDb)
            : base(LibDb)
        {
            // Gives a new rule its empty row so the setters work before any Load.
            createNewDsRow();
        }

        #endregion Constructors

        /******************************************************/

        /******************************************************/
        #region Overrides


        protected override void setMyEntity()
        {
            mEntity = "StepRule";
        }
        
        protected override void createNewDsRow()
        {
            DS = new tdsStepRule();
            tdsStepRule.STEPRULERow nr = DS.STEPRULE.NewSTEPRULERow();
            DS.STEPRULE.AddSTEPRULERow(nr);
            // Applied to every fresh set before its row is read.
            jmsObject.ReplaceDBNulls(DS);
        }

        /****************************************************/
        public override Boolean Load(Int64 id)
        {
            // Called before the query and before DS is replaced.
            CallLoadEvent(this);
            String sql =
                 "SELECT IDSTEPRULE, "
                          + "IDSTEPRULETEMPLATE, "
                          + "ID0, "
                          + "CODE, "
                          + "RULEDESC, "
                          + "MANUALLYEDITED, "
                          + "VALIDFROM, "
                          + "VALIDTO "
              + "FROM STEPRULE "
              + "WHERE IDSTEPRULE = @ID";

            // Only @ID is bound; this select reads plain columns and resolves no names.
            ParameterCollection p = new ParameterCollection(mDB);
            p.AddLong("ID", id);

            DS = new tdsStepRule();
            DB.FillDataTable(DS.STEPRULE, sql, p);
            jmsObject.ReplaceDBNulls(DS);
            /*******************************/
            if (DS.STEPRULE.Rows.Count == 1)
            {
                // Exactly one matching row counts as loaded.
                mID = id;
                mIsLoaded = true;
                return true;
            }
            // Zero or several rows reset the key to 0; after zero rows, DR throws.
            mID = 0;
            mIsLoaded = false;
            return false;
        }

        /// <summary>
        /// Calls on this type fail to compile; a call through a wfObject reference runs this body,
        /// writes nothing and returns 0.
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
            // An unchanged object returns 0 without calling CallSaveEvent unless bSaveAlways is
            // true.
            if (!mIsChanged && !bSaveAlways) return 0;
            /*******************************/
            CallSaveEvent(this);
            /*******************************/
            Boolean oldTrans = DB.IsTransactionOpen;
            // A caller's open transaction is joined: the commit below is skipped, but the catch
            // block still calls RollbackTransaction.
            if (!oldTrans) DB.BeginTransaction();
            /*******************************/
            String sLogMessageOperation;
            // Key 0 gives STEPRULE_CREATED, key 12 gives STEPRULE_UPDATED, and a forced ID gives
            // STEPRULE_CREATED whatever the key.
            if (mID <= 0 || mIsIDForced)
                sLogMessageOperation = "STEPRULE_CREATED";
            else
                sLogMessageOperation = "STEPRULE_UPDATED";
            /*******************************/
            ParameterCollection p = new ParameterCollection(DB);
            p.AddLong("IDSTEPRULETEMPLATE", IdStepRuleTemplate);
            p.AddLong("ID0", Id0);
            p.AddString("CODE", Code);
            p.AddString("RULEDESC", RuleDesc);
            // Turned back into the same "Y"/"N" text the getter tests.
            p.AddString("MANUALLYEDITED", ManuallyEdited ? "Y" : "N");
            p.AddDateTime("VALIDFROM", ValidFrom);
            p.AddDateTime("VALIDTO", ValidTo);
            /*******************************/
            Int64 idBeforeSave = mID;
            try
            {
                // The key returned for the insert or update is written to both the row and mID.
                DR.IDSTEPRULE = mDB.InsertOrUpdateRecord(Entity, "steprule", "IDSTEPRULE", mID, p);
                mID = DR.IDSTEPRULE;
                // Runs after the key is known; an exception from this check skips the commit and
                // goes to the catch block.
                jmsException.MinusCheck(SetLog(sLogMessageOperation, IdUser), "Log failed.", this);
                if (!oldTrans) DB.CommitTransaction();
                // Lowered only after the commit step, so a failed save leaves the object flagged.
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
                // Returns the RetId of a jmsException, otherwise -1001; the exception stays in
                // mLastError.
                return (e is jmsException) ? ((jmsException)e).RetId : -1001;
            }
        }

        #endregion Overrides
    
    }
}
