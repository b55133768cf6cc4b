/*
 * Wraps one STEPINTERVAL record in a one-row typed data set. The record holds the step it belongs
 * to, its template and action type, a day count with an interval type code, a manual flag and a
 * validity range. Setters write into the row and raise the change flag. Load reads the row by key
 * with a plain select and no name lookup. Save writes every column back inside a transaction and
 * logs the operation, returning the key, 0 when unchanged, or a negative error code.
 */
using System;
using cz.belletix.db;
using JamesBase;
using cz.belletix.workflow.workflowbase.TypedDataSets;

namespace cz.belletix.workflow.workflowbase
{
    /**************************************************************/
    internal class wfStepInterval : wfObject
    {

        public tdsStepInterval DS;

        public tdsStepInterval.STEPINTERVALRow DR
        {
            // First row of DS; it throws while the table is empty, as after a Load that found no
            // row.
            get { return DS.STEPINTERVAL[0]; }
        }
        public Int64 IdStep
        {
            get { return DR.IDSTEP; }
            // An assignment equal to the stored value does not raise the flag; in this class the
            // flag is lowered only by a successful Save.
            set { mIsChanged = mIsChanged || value != DR.IDSTEP; DR.IDSTEP = value; }
        }
        public Int64 IdStepIntervalTemplate
        {
            get { return DR.IDSTEPINTERVALTEMPLATE; }
            set { mIsChanged = mIsChanged || value != DR.IDSTEPINTERVALTEMPLATE; DR.IDSTEPINTERVALTEMPLATE = value; }
        }
        public Int64 IdActType
        {
            get { return DR.IDACTTYPE; }
            set { mIsChanged = mIsChanged || value != DR.IDACTTYPE; DR.IDACTTYPE = value; }
        }
        public Int16 Days
        {
            get { return DR.DAYS; }
            // Int16, so the count cannot exceed 32767; Save sends it through AddInt.
            set { mIsChanged = mIsChanged || value != DR.DAYS; DR.DAYS = value; }
        }
        public String CodeIntervalType
        {
            get { return DR.CODEINTERVALTYPE; }
            set { mIsChanged = mIsChanged || value != DR.CODEINTERVALTYPE; DR.CODEINTERVALTYPE = value; }
        }
        public Boolean Manually
        {
            // Any stored text other than "Y", including an empty one, reads as false.
            get { return DR.MANUALLY == "Y"; }
            // The comparison is between booleans, not strings: with "" stored, assigning false
            // writes "N" but leaves the flag down, because "" already read as false.
            set { mIsChanged = mIsChanged || value != (DR.MANUALLY == "Y"); DR.MANUALLY = value ? "Y" : "N"; }
        }
        public DateTime ValidFrom
        {
            get { return DR.VALIDFROM; }
            set { mIsChanged = mIsChanged || value != DR.VALIDFROM; DR.VALIDFROM = value; }
        }
        public DateTime ValidTo
        {
            get { return DR.VALIDTO; }
            // Save writes ValidFrom and ValidTo exactly as held in the row.
            set { mIsChanged = mIsChanged || value != DR.VALIDTO; DR.VALIDTO = value; }
        }

        /******************************************************/
        #region Constructors

        public wfStepInterval(DBLib LibDb, Int64 ID)
            : base(LibDb, ID)
        {
        }

        public wfStepInterval(DBLib LibDb)
            : base(LibDb)
        {
            // Gives a new interval its empty row so the setters can be used before saving.
            createNewDsRow();
        }

        #endregion Constructors

        /******************************************************/

        /******************************************************/
        #region Overrides


        protected override void setMyEntity()
        {
            mEntity = "StepInterval";
        }
        
        protected override void createNewDsRow()
        {
            DS = new tdsStepInterval();
            tdsStepInterval.STEPINTERVALRow nr = DS.STEPINTERVAL.NewSTEPINTERVALRow();
            DS.STEPINTERVAL.AddSTEPINTERVALRow(nr);
            // Applied to every fresh set before its row is read.
            jmsObject.ReplaceDBNulls(DS);
        }

        /****************************************************/
        public override Boolean Load(Int64 id)
        {
            // Called before the query and before DS is replaced.
            CallLoadEvent(this);
            String sql =
                 "SELECT IDSTEP, "
                          + "IDSTEPINTERVAL, "
                          + "IDSTEPINTERVALTEMPLATE, "
                          + "CODEINTERVALTYPE, "
                          + "DAYS, "
                          + "MANUALLY, "
                          + "VALIDFROM, "
                          + "VALIDTO, "
                          + "IDACTTYPE "
              + "FROM STEPINTERVAL "
              + "WHERE IDSTEPINTERVAL = @ID";

            // Only @ID is bound, since this select resolves no names and needs no language or
            // time.
            ParameterCollection p = new ParameterCollection(mDB);
            p.AddLong("ID", id);

            DS = new tdsStepInterval();
            DB.FillDataTable(DS.STEPINTERVAL, sql, p);
            jmsObject.ReplaceDBNulls(DS);
            /*******************************/
            if (DS.STEPINTERVAL.Rows.Count == 1)
            {
                // A single matching row marks the object loaded under that key.
                mID = id;
                mIsLoaded = true;
                return true;
            }
            // No row, or more than one, resets the key to 0; with no row, DR throws until DS is
            // rebuilt.
            mID = 0;
            mIsLoaded = false;
            return false;
        }

        /// <summary>
        /// Calls on this type fail to compile; through a wfObject reference this body runs, saves
        /// nothing and returns 0.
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
            // false.
            if (!mIsChanged && !bSaveAlways) return 0;
            /*******************************/
            CallSaveEvent(this);
            /*******************************/
            Boolean oldTrans = DB.IsTransactionOpen;
            // Begins a transaction only if none is open; otherwise the commit below is left to the
            // caller, while RollbackTransaction is still called on failure.
            if (!oldTrans) DB.BeginTransaction();
            /*******************************/
            String sLogMessageOperation;
            // Key 0 logs STEPINTERVAL_CREATED; key 31 logs STEPINTERVAL_UPDATED unless mIsIDForced
            // is set.
            if (mID <= 0 || mIsIDForced)
                sLogMessageOperation = "STEPINTERVAL_CREATED";
            else
                sLogMessageOperation = "STEPINTERVAL_UPDATED";
            /*******************************/
            ParameterCollection p = new ParameterCollection(DB);
            p.AddLong("IDSTEP", IdStep);
            p.AddLong("IDSTEPINTERVALTEMPLATE", IdStepIntervalTemplate);
            p.AddLong("IDACTTYPE", IdActType);
            p.AddInt("DAYS", Days);
            p.AddString("CODEINTERVALTYPE", CodeIntervalType);
            // The boolean is turned back into the same "Y"/"N" text the getter reads.
            p.AddString("MANUALLY", Manually ? "Y" : "N");
            p.AddDateTime("VALIDFROM", ValidFrom);
            p.AddDateTime("VALIDTO", ValidTo);
            /*******************************/
            Int64 idBeforeSave = mID;
            try
            {
                // The key returned for the insert or update goes to both the row and mID.
                DR.IDSTEPINTERVAL = mDB.InsertOrUpdateRecord(Entity, "stepinterval", "IDSTEPINTERVAL", mID, p);
                mID = DR.IDSTEPINTERVAL;
                // An exception from the log check skips the commit and is handled in the catch
                // block.
                jmsException.MinusCheck(SetLog(sLogMessageOperation, IdUser), "Log failed.", this);
                if (!oldTrans) DB.CommitTransaction();
                // Lowered only after the commit step, so a failed save keeps the object marked as
                // changed for another attempt.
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
                // Returns the RetId of a jmsException, else -1001; mLastError keeps the exception.
                return (e is jmsException) ? ((jmsException)e).RetId : -1001;
            }
        }

        #endregion Overrides
    
    }
}
