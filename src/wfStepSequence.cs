/*
 * Wraps one STEPSEQUENCE record in a one-row typed data set. The record pairs two step keys,
 * IDSTEPBEFORE and IDSTEPAFTER, with a validity range. Setters write into the row and raise the
 * change flag, and Load fills it by key. Save writes the four columns back inside a transaction
 * and logs the operation, returning the key, 0 when unchanged, or a negative error code.
 */
using System;
using cz.belletix.db;
using JamesBase;
using cz.belletix.workflow.workflowbase.TypedDataSets;

namespace cz.belletix.workflow.workflowbase
{
    /**************************************************************/
    internal class wfStepSequence : wfObject
    {

        public tdsStepSequence DS;

        public tdsStepSequence.STEPSEQUENCERow DR
        {
            // First row of DS; it throws while the table is empty, as after a Load with no match.
            get { return DS.STEPSEQUENCE[0]; }
        }
        public Int64 IdStepBefore
        {
            get { return DR.IDSTEPBEFORE; }
            // Assigning the stored value leaves the flag alone; within this class only a
            // successful Save lowers it.
            set { mIsChanged = mIsChanged || value != DR.IDSTEPBEFORE; DR.IDSTEPBEFORE = value; }
        }
        public Int64 IdStepAfter
        {
            get { return DR.IDSTEPAFTER; }
            set { mIsChanged = mIsChanged || value != DR.IDSTEPAFTER; DR.IDSTEPAFTER = value; }
        }
        public DateTime ValidFrom
        {
            get { return DR.VALIDFROM; }
            // ValidFrom and ValidTo are saved exactly as held in the row.
            set { mIsChanged = mIsChanged || value != DR.VALIDFROM; DR.VALIDFROM = value; }
        }
        public DateTime ValidTo
        {
            get { return DR.VALIDTO; }
            set { mIsChanged = mIsChanged || value != DR.VALIDTO; DR.VALIDTO = value; }
        }

        /******************************************************/
        #region Constructors

        public wfStepSequence(DBLib LibDb, Int64 ID)
            : base(LibDb, ID)
        {
        }

        public wfStepSequence(DBLib LibDb)
            : base(LibDb)
        {
            // Builds the empty row a new sequence needs before the setters can be used.
            createNewDsRow();
        }

        #endregion Constructors

        /******************************************************/

        /******************************************************/
        #region Overrides


        protected override void setMyEntity()
        {
            mEntity = "StepSequence";
        }
        
        protected override void createNewDsRow()
        {
            DS = new tdsStepSequence();
            tdsStepSequence.STEPSEQUENCERow nr = DS.STEPSEQUENCE.NewSTEPSEQUENCERow();
            DS.STEPSEQUENCE.AddSTEPSEQUENCERow(nr);
            // Applied to every fresh set, here and after the fill in Load.
            jmsObject.ReplaceDBNulls(DS);
        }

        /****************************************************/
        public override Boolean Load(Int64 id)
        {
            // Called before the query and before DS is replaced.
            CallLoadEvent(this);
            String sql =
                 "SELECT IDSTEPBEFORE, "
                          + "IDSTEPSEQUENCE, "
                          + "IDSTEPAFTER, "
                          + "VALIDFROM, "
                          + "VALIDTO "
              + "FROM STEPSEQUENCE "
              + "WHERE IDSTEPSEQUENCE = @ID";

            ParameterCollection p = new ParameterCollection(mDB);
            // Only @ID is bound; this select needs no language or time.
            p.AddLong("ID", id);

            DS = new tdsStepSequence();
            DB.FillDataTable(DS.STEPSEQUENCE, sql, p);
            jmsObject.ReplaceDBNulls(DS);
            /*******************************/
            if (DS.STEPSEQUENCE.Rows.Count == 1)
            {
                // Exactly one row marks the object loaded under this key.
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
        /// Calls on this type fail to compile; through a wfObject reference this body runs and
        /// returns 0 without saving.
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
            // Returns 0 without calling CallSaveEvent when unchanged, unless bSaveAlways is true.
            if (!mIsChanged && !bSaveAlways) return 0;
            /*******************************/
            CallSaveEvent(this);
            /*******************************/
            Boolean oldTrans = DB.IsTransactionOpen;
            // Starts a transaction only if none is open; a caller's transaction is not committed
            // here, but RollbackTransaction is still called on failure.
            if (!oldTrans) DB.BeginTransaction();
            /*******************************/
            String sLogMessageOperation;
            // Key 0 gives STEPSEQUENCE_CREATED, and key 9 gives STEPSEQUENCE_UPDATED unless the ID
            // is forced.
            if (mID <= 0 || mIsIDForced)
                sLogMessageOperation = "STEPSEQUENCE_CREATED";
            else
                sLogMessageOperation = "STEPSEQUENCE_UPDATED";
            /*******************************/
            ParameterCollection p = new ParameterCollection(DB);
            p.AddLong("IDSTEPBEFORE", IdStepBefore);
            p.AddLong("IDSTEPAFTER", IdStepAfter);
            p.AddDateTime("VALIDFROM", ValidFrom);
            p.AddDateTime("VALIDTO", ValidTo);
            /*******************************/
            Int64 idBeforeSave = mID;
            try
            {
                // The returned key goes to both the row and mID, so a new record learns its key
                // here.
                DR.IDSTEPSEQUENCE = mDB.InsertOrUpdateRecord(Entity, "stepsequence", "IDSTEPSEQUENCE", mID, p);
                mID = DR.IDSTEPSEQUENCE;
                // An exception from the log check skips the commit and is handled in the catch
                // block.
                jmsException.MinusCheck(SetLog(sLogMessageOperation, IdUser), "Log failed.", this);
                if (!oldTrans) DB.CommitTransaction();
                // Lowered only after the commit step, so a failed save keeps the object flagged.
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
                // Returns the RetId of a jmsException, otherwise -1001; the exception is kept in
                // mLastError.
                return (e is jmsException) ? ((jmsException)e).RetId : -1001;
            }
        }

        #endregion Overrides
    
    }
}
