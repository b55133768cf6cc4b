/*
 * Loads, saves and moves workflow steps kept in the STEP table, holding one typed row per object
 * and writing the step's name and state through the base class calls SetObjectName and
 * SetObjectState. Property setters mark the object changed. Save writes the row, a log entry, the
 * name and the state inside a transaction that it opens only when none is already open. Step
 * navigation reads the STEPSEQUENCE links valid at the current time, and ownership lives in
 * time-bounded STEPOWNER rows. The action methods record a step action, change states and commit
 * together. MoveBackOnSteps rebuilds part of a process: it copies an earlier step, cancels the
 * chain that followed it, regenerates flagged steps and opens the copy.
 */
using System;
using cz.belletix.db;
using JamesBase;
using System.Data;
using cz.belletix.workflow.workflowbase.TypedDataSets;

namespace cz.belletix.workflow.workflowbase
{
	public class wfStep : wfObject
	{
		/// <summary>
		/// Typed dataset whose STEP table is expected to hold exactly one row. Load and
		/// createNewDsRow each replace it with a new instance, so any reference taken earlier goes
		/// stale.
		/// </summary>
		public tdsStep DS;

		/// <summary>
		/// Every property reads and writes through this first row of DS.STEP. After a Load that
		/// found no row, the table is empty and this getter throws IndexOutOfRangeException.
		/// </summary>
		public tdsStep.STEPRow DR
		{
			get
			{
				return this.DS.STEP[0];
			}
		}

							
        /// <summary>
        /// The setters compare the incoming value with the current column before assigning it. The
        /// flag is ORed, so once set it stays true until a successful Save clears it. Assigning the
        /// value already stored does not mark the object changed.
        /// </summary>
        public string Name
        {
            get { return this.DR.NAME; }
            set {
                    this.mIsChanged = this.mIsChanged || ( value != this.DR.NAME);
                    this.DR.NAME = value; }
        }

        public string Code
        {
            get { return this.DR.CODE; }
            set {
                    this.mIsChanged = this.mIsChanged || ( value != this.DR.CODE);
                    this.DR.CODE = value; }
        }

        public Int64 IdStepTemplate
        {
            get { return this.DR.IDSTEPTEMPLATE; }
            set {
                    this.mIsChanged = this.mIsChanged || ( value != this.DR.IDSTEPTEMPLATE);
                    this.DR.IDSTEPTEMPLATE = value; }
        }

        public Int64 IdProcess
        {
            get { return this.DR.IDPROCESS; }
            set {
                    this.mIsChanged = this.mIsChanged || ( value != this.DR.IDPROCESS);
                    this.DR.IDPROCESS = value; }
        }

        public Int64 IdStepGroup
        {
            get { return this.DR.IDSTEPGROUP; }
            set {
                    this.mIsChanged = this.mIsChanged || ( value != this.DR.IDSTEPGROUP);
                    this.DR.IDSTEPGROUP = value; }
        }

        /// <summary>
        /// Like Name, this value is not a STEP column sent by InsertOrUpdateRecord. Load reads it
        /// through GetObjectStateCode, and Save writes it through SetObjectState.
        /// </summary>
        public string StateCode
        {
            get { return this.DR.STATECODE; }
            set {
                    this.mIsChanged = this.mIsChanged || ( value != this.DR.STATECODE);
                    this.DR.STATECODE = value; }
        }

        #region Constructors

        /// <summary>
        /// Creates no dataset row here. MoveOnNextStep and MoveBackOnSteps build steps with this
        /// constructor and then rely on IsLoaded or the loaded properties.
        /// </summary>
        public wfStep(DBLib LibDb, Int64 ID) : base( LibDb, ID)
		{}

		/// <summary>
		/// Prepares an in-memory step with one blank row, so the property setters have a row to
		/// write into before the first Save inserts it.
		/// </summary>
		public wfStep(DBLib LibDb) : base( LibDb)
		{
            this.createNewDsRow();
        }

        /// <summary>
        /// Supplies the entity name that Save passes as this.Entity to InsertOrUpdateRecord.
        /// </summary>
        protected override void setMyEntity()
        {
            this.mEntity = "Step";
        }

        /// <summary>
        /// Adding the new row to the table is what lets DR return index 0. Without it, every
        /// property access on a fresh step would throw.
        /// </summary>
        protected override void createNewDsRow()
        {
            this.DS = new tdsStep();
            tdsStep.STEPRow NewRow = this.DS.STEP.NewSTEPRow();
            this.DS.STEP.AddSTEPRow(NewRow);
            jmsObject.ReplaceDBNulls(this.DS);
        }
        #endregion

        /// <summary>
        /// Returns true only when the query yields exactly one row. On zero rows DS is still
        /// replaced, so DR no longer works, the ID is reset to 0 and IsLoaded is false.
        /// </summary>
        public override bool Load(Int64 id)
        {
            this.CallLoadEvent(this);
			
			// The name and state come from database functions evaluated at @NOW. The name is taken
			// in mCodeLanguage, so the result depends on the language set on the object.
			string sqlLoad = @"SELECT IDSTEP, IDSTEPTEMPLATE, IDPROCESS, IDSTEPGROUP, CODE, GetObjectStateCode(IDSTEP, @NOW) STATECODE, GetObjectName(IDSTEP, @CODELANG, @NOW) NAME FROM STEP WHERE IDSTEP = @ID";
            ParameterCollection prms = new ParameterCollection(this.mDB);
			prms.AddLong("ID",id);
            prms.AddString("CODELANG", this.mCodeLanguage);
            prms.AddDateTime("NOW", DateTime.Now);

            this.DS = new tdsStep();
			this.DB.FillDataTable(this.DS.STEP, sqlLoad, prms);
			jmsObject.ReplaceDBNulls(this.DS);
			if (this.DS.STEP.Rows.Count == 1)
            {
				this.mID = id;
				this.mIsLoaded = true;
				return true;
			}
			this.mID = 0;
			this.mIsLoaded = false;

			return false;
        }

		/// <summary>
		/// The true argument turns any call to this overload into a compile error. The user id is
		/// required because Save logs the change and sets the name and state under that user.
		/// </summary>
		[Obsolete ("Use method Save(Int64 aIdUser) instead.", true)]
		public override Int64 Save()
		{
			return 0;
		}

        /// <summary>
        /// Passes bSaveAlways as false, so an unchanged step returns 0 and nothing is written.
        /// </summary>
        public Int64 Save(Int64 IdUser)
        {
            return this.Save(IdUser, false);
        }

        /// <summary>
        /// Returns 0 when nothing changed and saving is not forced, the step ID on success, and a
        /// negative code or jmsException.RetId on failure. Callers in this class treat any negative
        /// result as an error and rethrow LastError.
        /// </summary>
        public Int64 Save(Int64 IdUser, Boolean bSaveAlways)
        {
            if (!this.mIsChanged && !bSaveAlways)
                return 0;
			
						
			this.CallSaveEvent(this);

			// Opens a transaction only when none is active and commits only when it opened one.
			// This lets OpenStep, MoveOnNextStep and MoveBackOnSteps nest saves inside their own
			// transaction.
			bool bIsTransactionOpen = this.DB.IsTransactionOpen;
            if (!bIsTransactionOpen)
                this.DB.BeginTransaction();

            String logStmt;
			// A forced ID counts as a creation even when mID is positive, so the STEP_CREATED log
			// entry is written.
			if( this.mID <= 0 || this.mIsIDForced)
				logStmt = @"STEP_CREATED";
			else
				logStmt = @"STEP_UPDATED";
			
			
			
			ParameterCollection prms = new ParameterCollection(this.DB);
							
			prms.AddLong("IDSTEPTEMPLATE", this.IdStepTemplate);
			prms.AddLong("IDPROCESS", this.IdProcess);
			prms.AddLong("IDSTEPGROUP", this.IdStepGroup);
			prms.AddString("CODE", this.Code);
			
			// Kept so the catch block can restore the pre-save ID. A failed insert then leaves the
			// object looking new.
			Int64 idBeforeSave = this.mID;
			try
			{
				// Only the template, process, group and code are stored here. The new or existing
				// key comes back from InsertOrUpdateRecord and is written into the row before mID
				// is updated.
				this.DR.IDSTEP = this.mDB.InsertOrUpdateRecord( this.Entity, "step", "IDSTEP", this.mID, prms);
				this.mID = this.DR.IDSTEP;
				
				jmsException.MinusCheck( this.SetLog(logStmt, IdUser), "Log failed.", this);

                // Name and state are written after the row exists, because they need the step ID
                // the insert just produced.
                this.SetObjectName(this.Name, IdUser);
                this.SetObjectState(this.StateCode, IdUser);

                if (!bIsTransactionOpen)
                    this.DB.CommitTransaction();

                // Cleared only after all writes succeeded. On failure the flag stays set, so a
                // later Save(IdUser) retries.
                this.mIsChanged = false;
            }
            catch( Exception ex)
			{
                try
                {
                    this.DB.RollbackTransaction();
                }
                catch
                {
                    //swallow this exception - it happens when a user is not allowed to insert a new Workflow record
                    //but I need to keep the error of the Step insert (there can be trigger failures, for instance)
                }
                // The rollback undid an insert too, so the next save inserts again.
                this.mID = idBeforeSave;
                this.mLastError = ex;
                // Non-jmsException failures map to -1001, so the result stays negative and callers
                // can tell it apart from an ID.
                return ex is jmsException ? ((jmsException)ex).RetId : -1001;
            }

			return this.ID;
		}

        /// <summary>
        /// Convenience overloads: an empty template code means no filter on the successor's
        /// template.
        /// </summary>
        public Int64 GetNextStepId(bool skipCanceled)
        {
            return GetNextStepId(skipCanceled, String.Empty);
        }

        static public Int64 GetNextStepId(DBLib DB, Int64 idStep, bool skipCanceled)
        {
            return GetNextStepId(DB, idStep, skipCanceled, String.Empty);
        }

        public Int64 GetNextStepId(bool skipCanceled , string codeNextStepTemplate)
        {
            return GetNextStepId(this.DB, this.ID, skipCanceled, codeNextStepTemplate);
        }

        /// <summary>
        /// Returns the successor only when exactly one matching link exists. Both zero and several
        /// matches give Int64.MinValue.
        /// </summary>
        static public Int64 GetNextStepId(DBLib DB, Int64 idStep, bool skipCanceled, string codeNextStepTemplate)
        {
            string txtSel = string.Empty;


            // Filtering by template code needs the join through STEP to STEPTEMPLATE. The
            // unfiltered query reads STEPSEQUENCE alone.
            if (codeNextStepTemplate!=string.Empty)
            {
                txtSel = @"SELECT SQ.IDSTEPAFTER FROM STEPSEQUENCE SQ JOIN STEP S ON (SQ.IDSTEPAFTER = S.IDSTEP) JOIN STEPTEMPLATE ST ON (S.IDSTEPTEMPLATE = ST.IDSTEPTEMPLATE) WHERE SQ.IDSTEPBEFORE = @ID AND @NOW BETWEEN SQ.VALIDFROM AND SQ.VALIDTO AND ST.CODE = @STEPTEMPLATECODE";                
            }
            else
            {
                txtSel = @"SELECT SQ.IDSTEPAFTER FROM STEPSEQUENCE SQ WHERE SQ.IDSTEPBEFORE = @ID AND @NOW BETWEEN SQ.VALIDFROM AND SQ.VALIDTO";                
            }
            
            ParameterCollection prms = new ParameterCollection(DB);
            prms.AddLong("ID", idStep);
            prms.AddDateTime("NOW", DateTime.Now);
            if (codeNextStepTemplate != string.Empty)
                prms.AddString("STEPTEMPLATECODE", codeNextStepTemplate);       

            // The clause is appended after the existing WHERE conditions, so it ANDs with them.
            // Example: step 10 links to 11 (CANCELED) and to 12. Without skipping there are two
            // rows and the method returns Int64.MinValue. With skipping only 12 remains and is
            // returned.
            if (skipCanceled)
            {
                txtSel += " AND GetObjectStateCode(IDSTEPAFTER, @NOW) <> @STATECODE";   
                prms.AddString("STATECODE", "CANCELED");
            }

            DataTable dt = new DataTable();
            DB.FillDataTable(dt, txtSel, prms);

            if (dt.Rows.Count == 1)
            {
                return Convert.ToInt64(dt.Rows[0]["IDSTEPAFTER"]);
            }
            else
                return Int64.MinValue;
        }


		/// <summary>
		/// Mirror of GetNextStepId for the incoming link. It returns Int64.MinValue unless exactly
		/// one predecessor is valid now.
		/// </summary>
		public Int64 GetPreviousStepId(bool skipCanceled)
		{
			string txtSel = @"SELECT IDSTEPBEFORE FROM STEPSEQUENCE WHERE IDSTEPAFTER = @ID AND @NOW BETWEEN VALIDFROM AND VALIDTO";
            ParameterCollection prms = new ParameterCollection(this.DB);
            prms.AddLong("ID", this.ID);
            prms.AddDateTime("NOW", DateTime.Now);

            if (skipCanceled)
            {
                txtSel += " AND GetObjectStateCode(IDSTEPBEFORE, @NOW) <> @STATECODE";
                prms.AddString("STATECODE", "CANCELED");
            }

			DataTable dt = new DataTable();
			this.DB.FillDataTable(dt, txtSel, prms);
			
			if (dt.Rows.Count == 1)
				return Convert.ToInt64(dt.Rows[0]["IDSTEPBEFORE"]);
			else
				return Int64.MinValue;
		}

		/// <summary>
		/// Idempotent per user: if that user already has a current ownership row, its ID is
		/// returned and no row is inserted.
		/// </summary>
		public Int64 AddStepOwner(Int64 idUserOwner, Int64 idUser)
        {
            bool bIsTransactionOpen = this.DB.IsTransactionOpen;
            if (!bIsTransactionOpen)
                this.DB.BeginTransaction();
			
			try
			{
				string sel = @"SELECT IDSTEPOWNER FROM STEPOWNER WHERE IDSTEP = @IDSTEP AND IDUSER = @IDUSER AND @NOW BETWEEN VALIDFROM AND VALIDTO";
				ParameterCollection prms = new ParameterCollection(this.DB);
				prms.AddLong("IDSTEP", this.ID);
				prms.AddLong("IDUSER", idUserOwner);		
				prms.AddDateTime("NOW", DateTime.Now);		
			
				DataTable dtf = new DataTable();
				this.DB.FillDataTable(dtf, sel, prms);
			
				// Commits before returning, but only when this call opened the transaction.
				if (dtf.Rows.Count != 0)
				{
					if (!bIsTransactionOpen)
						this.DB.CommitTransaction();
					return Convert.ToInt64(dtf.Rows[0]["IDSTEPOWNER"]);
				}
			
				prms = new ParameterCollection(this.DB);
				prms.AddLong("IDSTEP", this.ID);
				prms.AddLong("IDUSER", idUserOwner);
				// The new ownership starts now and runs until wfConst.MaxDate, so the @NOW BETWEEN
				// checks see it immediately.
				prms.AddDateTime("VALIDFROM", DateTime.Now);
				prms.AddDateTime("VALIDTO", wfConst.MaxDate);

				// Passes 0 as the record ID, the same way Save passes a non-positive mID when
				// creating a record.
				Int64 idStepOwner = this.DB.InsertOrUpdateRecord( "StepOwner", "stepowner", "IdStepOwner", 0, prms);
            
				if (!bIsTransactionOpen)
					this.DB.CommitTransaction();

				return idStepOwner;
			}
			catch
			{
				RollbackOwnTransaction(this.DB, bIsTransactionOpen);
				throw;
			}
        }

        /// <summary>
        /// Replaces all other current owners with one user. Example: owners A and B, called with B.
        /// A's row is ended, B's row is kept, and B's existing ownership ID is returned.
        /// </summary>
        public Int64 SetStepOwner(Int64 idUserOwner, Int64 idUser)
        {
            bool bIsTransactionOpen = this.DB.IsTransactionOpen;
            if (!bIsTransactionOpen)
                this.DB.BeginTransaction();

            try
            {
                string sqlUpd = @"UPDATE STEPOWNER SET VALIDTO = @VALIDTO WHERE IDSTEP = @IDSTEP AND @NOW BETWEEN VALIDFROM AND VALIDTO AND IDUSER <> @IDUSER";            
                ParameterCollection prms = new ParameterCollection(this.DB);

                prms.AddLong("IDSTEP", this.ID);
                prms.AddLong("IDUSER", idUserOwner);
                // Ending one second before now takes the row out of every @NOW BETWEEN VALIDFROM
                // AND VALIDTO check that follows.
                prms.AddDateTime("VALIDTO", DateTime.Now.AddSeconds(-1));
                prms.AddDateTime("NOW", DateTime.Now);
                this.DB.ExecuteNonQuery(sqlUpd, prms);

                // AddStepOwner sees the transaction already open, so it neither commits nor begins
                // on its own. This method commits for both.
                Int64 idStepOwner = AddStepOwner(idUserOwner, idUser);

                if (!bIsTransactionOpen)
                    this.DB.CommitTransaction();

                return idStepOwner;
            }
            catch
            {
                RollbackOwnTransaction(this.DB, bIsTransactionOpen);
                throw;
            }

        }

		/// <summary>
		/// Returns the current owners as a table with one IDUSER column, possibly empty.
		/// </summary>
		public DataTable getStepOwners()
		{
			string sel = @"SELECT IDUSER FROM STEPOWNER WHERE IDSTEP = @IDSTEP AND @NOW BETWEEN VALIDFROM AND VALIDTO";
			ParameterCollection prms = new ParameterCollection(this.DB);
			prms.AddLong("IDSTEP", this.ID);
			prms.AddDateTime("NOW", DateTime.Now);
			
			DataTable dt = new DataTable();
			this.DB.FillDataTable(dt, sel, prms);
			return dt;
		}

		/// <summary>
		/// Resolves the step's template and returns the distinct user groups allowed to act on it
		/// now. An unknown step gives an empty array.
		/// </summary>
		static public Int64  [] getAllowedUserGroupsToAct(DBLib DB, Int64 idStep)
		{
			string sel = @"SELECT DISTINCT AUGTA.IDUSERGROUP FROM STEP S JOIN ALLOWEDUSERGROUPTOACT AUGTA ON (S.IDSTEPTEMPLATE = AUGTA.IDSTEPTEMPLATE) WHERE S.IDSTEP = @IDSTEP AND @NOW BETWEEN AUGTA.VALIDFROM AND AUGTA.VALIDTO";
			ParameterCollection prms = new ParameterCollection(DB);
			prms.AddLong("IDSTEP", idStep);
			prms.AddDateTime("NOW", DateTime.Now);
			
			DataTable dt = new DataTable();
			DB.FillDataTable(dt, sel, prms);
			Int64 [] ret = new Int64 [dt.Rows.Count];
			int i = 0;
			foreach(DataRow dr in dt.Rows)
			{
				ret[i] = Convert.ToInt64(dr["IDUSERGROUP"]);
				i++;
			}
			return ret;
		}

        /// <summary>
        /// Same lookup keyed by template code instead of by step.
        /// </summary>
        static public Int64[] getAllowedUserGroupsToAct(DBLib aDb, String aStepTemplateCode)
        {
            string sel = @"SELECT DISTINCT AUGTA.IDUSERGROUP FROM STEPTEMPLATE S JOIN ALLOWEDUSERGROUPTOACT AUGTA ON (S.IDSTEPTEMPLATE = AUGTA.IDSTEPTEMPLATE) WHERE S.CODE = @STEPCODE AND @NOW BETWEEN AUGTA.VALIDFROM AND AUGTA.VALIDTO";
            ParameterCollection prms = new ParameterCollection(aDb);
            prms.AddString("STEPCODE", aStepTemplateCode);
            prms.AddDateTime("NOW", DateTime.Now);

            DataTable dt = new DataTable();
            aDb.FillDataTable(dt, sel, prms);
            Int64[] ret = new Int64[dt.Rows.Count];
            int i = 0;
            foreach (DataRow dr in dt.Rows)
            {
                ret[i] = Convert.ToInt64(dr["IDUSERGROUP"]);
                i++;
            }
            return ret;
        }

		/// <summary>
		/// Collects current owners of every non-cancelled step in the process that uses the given
		/// template. The same user can appear more than once, and the most recently valid
		/// ownerships come first.
		/// </summary>
		static public Int64  [] getStepOwners(DBLib DB, Int64 idProcess, string CodeStepTemplate)
		{
			string sel = @"SELECT SO.IDUSER FROM STEP S 
							JOIN STEPTEMPLATE ST ON (S.IDSTEPTEMPLATE = ST.IDSTEPTEMPLATE)
							JOIN STEPOWNER SO ON (S.IDSTEP = SO.IDSTEP) 
							WHERE S.IDPROCESS = @IDPROCESS AND ST.CODE = @STEPTEMPLATECODE 
								AND GetObjectStateCode(S.IDSTEP, @NOW) != @STATECANCELED
								AND @NOW BETWEEN SO.VALIDFROM AND SO.VALIDTO
							ORDER BY SO.VALIDTO DESC, SO.VALIDFROM DESC "; 
							
			
			ParameterCollection prms = new ParameterCollection(DB);
			prms.AddLong("IDPROCESS", idProcess);
			prms.AddString("STEPTEMPLATECODE", CodeStepTemplate);
			prms.AddString("STATECANCELED", "CANCELED");
			prms.AddDateTime("NOW", DateTime.Now);
			
			DataTable dt = new DataTable();
			DB.FillDataTable(dt, sel, prms);
			Int64 [] ipStepOwners = new Int64 [dt.Rows.Count];
			int i = 0;
			foreach(DataRow dr in dt.Rows)
			{
				ipStepOwners[i] = Convert.ToInt64(dr["IDUSER"]);
				i++;
			}
			return ipStepOwners;
		}

		/// <summary>
		/// Returns the IDUSER of the first current ownership row, in whatever order the database
		/// returns it. With no current owner, Rows[0] throws IndexOutOfRangeException.
		/// </summary>
		static public Int64 getStepOwner(DBLib DB,  Int64 idStep)
		{
			string sel = @"SELECT * FROM STEPOWNER WHERE IDSTEP IN (@IDSTEP) AND @NOW BETWEEN VALIDFROM AND VALIDTO";
			ParameterCollection prms = new ParameterCollection(DB);
			prms.AddLong("IDSTEP", idStep);
			prms.AddDateTime("NOW", DateTime.Now);
			
			DataTable dt = new DataTable();
			DB.FillDataTable(dt, sel, prms);

			return Convert.ToInt64(dt.Rows[0]["IDUSER"]);
		}
		
		/// <summary>
		/// Returns an empty string when the step is not loaded, or when the template is not exactly
		/// one row valid now.
		/// </summary>
		public string getCodeStepTemplate()
		{
			string ret = string.Empty;
			if( this.mIsLoaded)
			{
				string sel = @"SELECT CODE FROM STEPTEMPLATE WHERE IDSTEPTEMPLATE = @id AND @now BETWEEN VALIDFROM AND VALIDTO ";
				ParameterCollection prms = new ParameterCollection(this.DB);
				prms.AddLong("id", this.IdStepTemplate);
				prms.AddDateTime("NOW", DateTime.Now);
				
				DataTable dt = new DataTable();
				this.DB.FillDataTable(dt, sel, prms);

				if (dt.Rows.Count == 1)
					ret = Convert.ToString(dt.Rows[0]["CODE"]);
			}
			return ret;
		}

		/// <summary>
		/// True when the user holds at least one current ownership row for this step.
		/// </summary>
		public bool CanUserActStep(Int64 idUser)
		{
            string sel = @"SELECT COUNT(1) CNT FROM STEPOWNER WHERE IDSTEP = @IDSTEP AND IDUSER = @IDUSER AND @NOW BETWEEN VALIDFROM AND VALIDTO";
            ParameterCollection prms = new ParameterCollection(this.DB);
			prms.AddLong("IDSTEP", this.ID);
			prms.AddLong("IDUSER", idUser);
			prms.AddDateTime("NOW", DateTime.Now);

			DataTable dt = new DataTable();
			this.DB.FillDataTable(dt, sel, prms);

			return Convert.ToInt64(dt.Rows[0]["CNT"]) > 0;
		}

		/// <summary>
		/// Compares the StateCode held in the row, read at Load or assigned through the property,
		/// with INPROCESS.
		/// </summary>
		public bool CanStepBeActed()
		{			
            return StateCode == "INPROCESS";			

		}

		/// <summary>
		/// Records the action with the act type resolved from its code. A failed save is rethrown
		/// as LastError, so callers' catch blocks roll back.
		/// </summary>
		public Int64 InsertStepAction(string codeActType, Int64 IdUser)
		{
			wfStepAction sa = new wfStepAction(this.DB);
			sa.IdStep = this.ID;
			sa.IdUser = IdUser;
			sa.IdActType = wfList.GetIdActType(this.DB, codeActType);
			sa.ActionDate = DateTime.Now;

			Int64 saId = sa.Save(IdUser);
			if (saId < 0)
				throw sa.LastError;
			
			return saId;
		}

		/// <summary>
		/// With ignoreRights false, the step must already be INPROCESS. The move methods pass true
		/// because the step they open is freshly copied or not yet in process.
		/// </summary>
		public StepActionResult OpenStep(Int64 idUser, Int64 [] idStepOwners, bool ignoreRights)
		{
			try
			{
				if (!ignoreRights)
				{
					if (!this.CanStepBeActed())
						return StepActionResult.INVALID_STEP_STATE;
				}
				
				// Opened only after the rights check, so the early return above leaves no
				// transaction behind.
				bool bIsTransactionOpen = this.DB.IsTransactionOpen;
				if (!bIsTransactionOpen)
					this.DB.BeginTransaction();

				// Order within the transaction: OPEN action, state set to INPROCESS, then one
				// ownership per ID. A null owner array throws inside the try block and is wrapped.
				InsertStepAction("OPEN", idUser);
				SetObjectState("INPROCESS", idUser);
				for(int i = 0; i < idStepOwners.Length; i++)
				{
					if (AddStepOwner(idStepOwners[i], idUser) < 0)
						throw this.LastError;
				}

				if (!bIsTransactionOpen)
					this.DB.CommitTransaction();

				return StepActionResult.ACTION_OK;
			}
			catch(Exception e)
			{
				try
				{
					this.DB.RollbackTransaction();
				}
				catch
				{}
				// Every failure is rethrown as a plain Exception with the same message and the
				// original as inner exception.
				throw new Exception(e.Message, e);
			}
		}

		/// <summary>
		/// Unlike OpenStep, closing also requires the acting user to be a current owner unless
		/// rights are ignored.
		/// </summary>
		public StepActionResult CloseStep(Int64 idUser, bool ignoreRights)
		{
			try
			{
				if (!ignoreRights)
				{
					if (!this.CanStepBeActed())
						return StepActionResult.INVALID_STEP_STATE;

					if (!this.CanUserActStep(idUser))
						return StepActionResult.USER_NOT_STEP_OWNER;
				}
				
				bool bIsTransactionOpen = this.DB.IsTransactionOpen;
				if (!bIsTransactionOpen)
					this.DB.BeginTransaction();

				InsertStepAction("CLOSE", idUser);
				SetObjectState("CLOSED", idUser);

				if (!bIsTransactionOpen)
					this.DB.CommitTransaction();

				return StepActionResult.ACTION_OK;
			}
			catch(Exception e)
			{
				try
				{
					this.DB.RollbackTransaction();
				}
				catch
				{}
				throw new Exception(e.Message, e);
			}
		}

        public StepActionResult MoveOnNextStep(Int64 idUser, Int64[] idNextStepOwners, bool ignoreRights)
        { return MoveOnNextStep( idUser,  idNextStepOwners, string.Empty, ignoreRights);
        }

		/// <summary>
		/// Returns early, before any write, when rights fail or no single live successor exists. A
		/// failed open of the next step throws and rolls back the whole move.
		/// </summary>
		public StepActionResult MoveOnNextStep(Int64 idUser, Int64 [] idNextStepOwners, string codeNextStepTemplate, bool ignoreRights)
		{
			try
			{
				if (!ignoreRights)
				{
					if (!this.CanStepBeActed())
						return StepActionResult.INVALID_STEP_STATE;
					if (!this.CanUserActStep(idUser))
						return StepActionResult.USER_NOT_STEP_OWNER;
				}

				// Cancelled successors are skipped, and an optional template code selects one
				// branch when the step has several successors.
				Int64 idNextStep = this.GetNextStepId(true, codeNextStepTemplate);
				wfStep nextStep = new wfStep(this.DB, idNextStep);
				if (idNextStep == Int64.MinValue || !nextStep.IsLoaded)
					return StepActionResult.UNABLE_FIND_NEXT_STEP;

				bool bIsTransactionOpen = this.DB.IsTransactionOpen;
				if (!bIsTransactionOpen)
					this.DB.BeginTransaction();

				//založení:
				//před vykonáním akce je krok ve stavu aktivní, proto nemusím kontrolovat stav kroku zdrojového
				//proto NEXT z tohoto kroku do cílového kroku
				//proto CLOSE tohoto kroku
				//proto OPEN cílového kroku
				InsertStepAction("NEXT", idUser);
				SetObjectState("CLOSED", idUser);
				// The next step is opened with rights ignored. It opens inside this transaction
				// and does not commit on its own.
				StepActionResult openResult = nextStep.OpenStep(idUser, idNextStepOwners, true);
				if (openResult != StepActionResult.ACTION_OK)
						throw new Exception("Can not Open Next Step: " + openResult.ToString());

				if (!bIsTransactionOpen)
					this.DB.CommitTransaction();

				return StepActionResult.ACTION_OK;
				
			}
			catch(Exception e)
			{
				try
				{
					this.DB.RollbackTransaction();
				}
				catch
				{}
				throw new Exception(e.Message, e);
			}


		}

		/// <summary>
		/// Sends the process back to the latest live step of a template. It cancels that step and
		/// everything linked after it, rebuilds a fresh copy plus any GENERATE-flagged followers,
		/// cancels this step, and opens the copy with the given owners.
		/// </summary>
		public StepActionResult MoveBackOnSteps(Int64 idUser, Int64 [] idBackStepOwners, string codeStepTemplateReturnTo, bool ignoreRights, RuleDescription [] rules)
		{
            // Captured once so that every ended link and every new VALIDFROM shares the same
            // boundary instant. The lookups still use DateTime.Now for @NOW.
            DateTime theDate = DateTime.Now;
			
			try
			{
				if (!ignoreRights)
				{
					if (!this.CanStepBeActed())
						return StepActionResult.INVALID_STEP_STATE;
					if (!this.CanUserActStep(idUser))
						return StepActionResult.USER_NOT_STEP_OWNER;
				}

				bool bIsTransactionOpen = this.DB.IsTransactionOpen;
				if (!bIsTransactionOpen)
					this.DB.BeginTransaction();
				
				InsertStepAction("BACK", idUser);
				
				//najít předchozí krok (ze šablony) a akceptovat pouze ty krkoky, které nejsou ve stavu canceled							
				string sel = @"SELECT S.IDSTEP
								FROM STEP S JOIN STEPTEMPLATE ST ON (S.IDSTEPTEMPLATE = ST.IDSTEPTEMPLATE) 
								JOIN OBJECT_STATE OS ON OS.ID0 = S.IDSTEP AND @NOW BETWEEN OS.VALIDFROM AND OS.VALIDTO
								WHERE S.IDPROCESS = (SELECT IDPROCESS FROM STEP WHERE IDSTEP = @IDCURRENTSTEP) 
								AND ST.CODE = @STEPTEMPLATECODE AND GetObjectStateCode(S.IDSTEP, @NOW) != 'CANCELED'
								ORDER BY DECODE(GetObjectStateCode(S.IDSTEP, @NOW), 'INPROCESS', 1, 'CLOSED', 2, 3), OS.VALIDFROM DESC";								
				
				ParameterCollection prms = new ParameterCollection(this.DB);
				prms.AddLong("IDCURRENTSTEP", this.ID);
				prms.AddString("STEPTEMPLATECODE", codeStepTemplateReturnTo);
				prms.AddDateTime("NOW", DateTime.Now);

				DataTable dt = new DataTable();
				this.DB.FillDataTable(dt, sel, prms);
				// Throws when no live step of the process uses the return template. The catch below
				// rolls back and wraps the error. Rows are ordered so an INPROCESS step is picked
				// first, then a CLOSED one, then any other state but CANCELED, with the most recent
				// state change winning within each group.
				Int64 idTargetStep = Convert.ToInt64(dt.Rows[0]["IDSTEP"]);
				
				//najít krok zobrazený jako další k předchozímu kroku (ještě neučiněno nic)
				sel = @"SELECT IDSTEPAFTER FROM STEPSEQUENCE WHERE IDSTEPBEFORE = @IDSTEP AND @NOW BETWEEN VALIDFROM AND VALIDTO AND GetObjectStateCode(IDSTEPAFTER, @NOW) != 'CANCELED'";
				prms = new ParameterCollection(this.DB);
				prms.AddLong("IDSTEP", idTargetStep);
				prms.AddDateTime("NOW", DateTime.Now);

				DataTable dtAfterTarget = new DataTable();
				this.DB.FillDataTable(dtAfterTarget, sel, prms);
				// Only the first live, non-cancelled successor is followed. If there is none, the
				// chain walk below does not run.
				Int64 idStepAfterTarget = Int64.MinValue;
				if (dtAfterTarget.Rows.Count > 0)
					idStepAfterTarget = Convert.ToInt64(dtAfterTarget.Rows[0]["IDSTEPAFTER"]);
				
				//najít řádek určující zobrazení aktuální šablony jako "neaktivní krok"
				sel = @"SELECT IDSTEPSEQUENCE, IDSTEPBEFORE FROM STEPSEQUENCE WHERE IDSTEPAFTER = @IDSTEP AND @NOW BETWEEN VALIDFROM AND VALIDTO AND GetObjectStateCode(IDSTEPAFTER, @NOW) != 'CANCELED'";
				prms = new ParameterCollection(this.DB);
				prms.AddLong("IDSTEP", idTargetStep);
				prms.AddDateTime("NOW", DateTime.Now);

				DataTable dtIntoTarget = new DataTable();
				this.DB.FillDataTable(dtIntoTarget, sel, prms);
				// Stay Int64.MinValue when the target has no live incoming link. In that case the
				// copy is linked to nothing before it.
				Int64 idStepBeforeTarget = Int64.MinValue;
				Int64 idSequenceIntoTarget = Int64.MinValue;
				if (dtIntoTarget.Rows.Count > 0)
				{
					idStepBeforeTarget = Convert.ToInt64(dtIntoTarget.Rows[0]["IDSTEPBEFORE"]);
					idSequenceIntoTarget = Convert.ToInt64(dtIntoTarget.Rows[0]["IDSTEPSEQUENCE"]);
				}

				// The month is left-padded with a space to width two, so month 3 of year Y gives
				// the prefix "S/Y/ 3/".
				string codePrefix = "S/" + theDate.Year + "/" + theDate.Month.ToString().PadLeft(2, ' ') + "/";
				

				//založit nový krok
				wfStep step = new wfStep(this.DB, idTargetStep);
				wfStep targetCopy = new wfStep(this.mDB);
				// The counter value is taken per prefix. For example, 42 becomes a code ending in
				// four spaces and 42 after padding to six characters.
				Int64 nextVal = GetSequenceNextVal( this.mDB, codePrefix);
				
				targetCopy.IdStepTemplate = step.IdStepTemplate;
				targetCopy.IdProcess = step.IdProcess;
				targetCopy.IdStepGroup = step.IdStepGroup;
				targetCopy.Name = step.Name;
				// The copy starts in state INSERT, so it must be opened with ignoreRights true at
				// the end.
				targetCopy.Code = codePrefix + nextVal.ToString().PadLeft(6, ' ');
				targetCopy.StateCode = "INSERT";		
				
				Int64 idTargetCopy = targetCopy.Save(idUser);
				if (idTargetCopy < 0)
					throw targetCopy.LastError;
				
				//akátně vše za ASAP kroky taky CANCELUJ
				if (idSequenceIntoTarget != Int64.MinValue)
				{
					// The target's incoming link is ended and a new link from the same predecessor
					// to the copy starts at theDate. The copy thus takes the target's place in the
					// sequence.
					sel = "UPDATE STEPSEQUENCE SET VALIDTO = @VALIDTO WHERE IDSTEPSEQUENCE = @IDSEQ";
					prms = new ParameterCollection(this.DB);
					prms.AddDateTime("VALIDTO", theDate.AddSeconds(-1));
					prms.AddLong("IDSEQ", idSequenceIntoTarget);
					this.DB.ExecuteNonQuery(sel, prms);

					wfStepSequence sequenceIntoCopy = new wfStepSequence(this.mDB);
					sequenceIntoCopy.IdStepBefore = idStepBeforeTarget;
					sequenceIntoCopy.IdStepAfter = idTargetCopy;			
					sequenceIntoCopy.ValidFrom = theDate;
					sequenceIntoCopy.ValidTo = wfConst.MaxDate;		

					if (sequenceIntoCopy.Save(idUser) < 0)
						throw sequenceIntoCopy.LastError;
				}
				// The target is cancelled after the copy and relink, so the lookups above could
				// still see it as live.
				step.SetObjectState("CANCELED", idUser);

				//udělej stejný krok, jako předtím					
				Int64 idFrom = idTargetStep;
				Int64 idTo = idStepAfterTarget;
				Int64 idLastCopy = idTargetCopy;				

				//naplnit datatable s rulami kroku k editaci šablony zobrazení jako "další krok"
				sel = @"SELECT IDSTEPRULETEMPLATE, ID0, RULEDESC, MANUALLYEDITED FROM STEPRULE WHERE ID0 = @IDSTEP AND @NOW BETWEEN VALIDFROM AND VALIDTO";				
				prms = new ParameterCollection(this.mDB);
				prms.AddLong("IDSTEP", idTargetStep);				
				prms.AddDateTime("NOW", DateTime.Now);

				DataTable dtTargetRules = new DataTable();
				this.mDB.FillDataTable(dtTargetRules, sel, prms);
				
				// Rule codes reuse the counter value drawn for the step copy, with an SR prefix
				// instead of S.
				codePrefix = "SR/" + theDate.Year + "/" + theDate.Month.ToString().PadLeft(2, ' ') + "/";

				foreach (DataRow dr in dtTargetRules.Rows)
				{
					wfStepRule stepRule = new wfStepRule(this.mDB);
					stepRule.IdStepRuleTemplate = Convert.ToInt64(dr["IDSTEPRULETEMPLATE"]);
					stepRule.Id0 = idTargetCopy;
					stepRule.Code = codePrefix + nextVal.ToString().PadLeft(6, ' ');
					
					// A description supplied by the caller for this rule template replaces the
					// stored one. An empty result keeps the original text.
					string r = wfUtils.LocateRule(rules, stepRule.IdStepRuleTemplate );
					if( r != string.Empty)
						stepRule.RuleDesc = r;
					else
						stepRule.RuleDesc = dr["RULEDESC"].ToString();
					stepRule.ManuallyEdited = dr["MANUALLYEDITED"].ToString() == "Y";
					stepRule.ValidFrom = theDate;
					stepRule.ValidTo = wfConst.MaxDate;
					if (stepRule.Save(idUser) < 0)
						throw stepRule.LastError;
				}


				// Walks forward along the chain that followed the target step. Each pass ends the
				// link into idTo, cancels that step, and optionally regenerates it after
				// idLastCopy. The loop stops when a step has no live, non-cancelled successor.
				while(idTo != Int64.MinValue)
				{					
					codePrefix = "S/" + theDate.Year + "/" + theDate.Month.ToString().PadLeft(2, ' ') + "/";
					// Ends only the link from idFrom to idTo. The outgoing link of idTo stays
					// live, so the successor query at the end of the pass can still find it.
					sel = @"UPDATE STEPSEQUENCE SET VALIDTO = @VALIDTO WHERE IDSTEPBEFORE = @IDBEF AND IDSTEPAFTER = @IDAFT AND @NOW BETWEEN VALIDFROM AND VALIDTO";
					prms = new ParameterCollection(this.DB);
					prms.AddDateTime("VALIDTO", theDate.AddSeconds(-1));
					prms.AddLong("IDBEF", idFrom);
					prms.AddLong("IDAFT", idTo);
					prms.AddDateTime("NOW", DateTime.Now);
					this.DB.ExecuteNonQuery(sel, prms);

					//cancel předchozí krok				
					step = new wfStep(this.mDB, idTo);
					step.SetObjectState("CANCELED", idUser);

					//pokud se má generovat, pak
					//založit nový krok					
					sel = @"SELECT GENERATE FROM STEPTEMPLATE WHERE IDSTEPTEMPLATE = @IDT";
					prms = new ParameterCollection(this.DB);
					prms.AddLong("IDT", step.IdStepTemplate);					
					// Only templates flagged GENERATE = 'Y' are recreated. When a step is not
					// regenerated, the last copy stays the predecessor for the next pass.
					bool willGenerate = this.DB.GetResult(sel, prms) == "Y";
					// Trace with target T and chain T to A to B, where A has GENERATE Y and B does
					// not. Pass one ends the T-to-A link, cancels A, creates A' after the copy,
					// and idLastCopy becomes A'. Pass two ends A-to-B and cancels B with no copy.
					// B has no successor, so the loop stops.
					Int64 idStepCopy = Int64.MinValue;
					if (willGenerate)
					{
						wfStep stepCopy = new wfStep(this.mDB);
						nextVal = GetSequenceNextVal( this.mDB, codePrefix);
				
						stepCopy.IdStepTemplate = step.IdStepTemplate;
						// The process ID is taken from this step, not from the cancelled one, so
						// every copy belongs to the current process.
						stepCopy.IdProcess = this.IdProcess;
						stepCopy.IdStepGroup = step.IdStepGroup;
						stepCopy.Name = step.Name;
						stepCopy.Code = codePrefix + nextVal.ToString().PadLeft(6, ' ');
						stepCopy.StateCode = "INSERT";		
				
						idStepCopy = stepCopy.Save(idUser);
						if (idStepCopy < 0)
							throw stepCopy.LastError;					

						// Each regenerated step is linked after the previous copy, rebuilding the
						// chain in its original order.
						wfStepSequence stepSeqCopy = new wfStepSequence(this.mDB);
						stepSeqCopy.IdStepBefore = idLastCopy;
						stepSeqCopy.IdStepAfter = idStepCopy;			
						stepSeqCopy.ValidFrom = theDate;
						stepSeqCopy.ValidTo = wfConst.MaxDate;		

						if (stepSeqCopy.Save(idUser) < 0)
							throw stepSeqCopy.LastError;

						//a naplnit jej intervaly ze zdrojového kroku
						sel = @"SELECT CODEINTERVALTYPE, IDACTTYPE, IDSTEPINTERVALTEMPLATE, DAYS, MANUALLY FROM STEPINTERVAL WHERE IDSTEP = @IDSTEP AND @NOW BETWEEN VALIDFROM AND VALIDTO";
						prms = new ParameterCollection(this.mDB);
						prms.AddLong("IDSTEP", idTo);				
						prms.AddDateTime("NOW", DateTime.Now);

						DataTable dtIntervals = new DataTable();
						this.mDB.FillDataTable(dtIntervals, sel, prms);
				
						// Intervals and rules are copied from the cancelled step idTo with new
						// validity starting at theDate. This happens only for regenerated steps;
						// the target copy above receives rules only.
						foreach (DataRow dr in dtIntervals.Rows)
						{
							wfStepInterval stepInt = new wfStepInterval(this.mDB);
							stepInt.IdStep = idStepCopy;						
							stepInt.IdStepIntervalTemplate = Convert.ToInt64(dr["IDSTEPINTERVALTEMPLATE"]);
							stepInt.CodeIntervalType = dr["CODEINTERVALTYPE"].ToString();
							stepInt.Days = Convert.ToInt16(dr["DAYS"]);
							stepInt.Manually = dr["MANUALLY"].ToString() == "Y";
							stepInt.IdActType = Convert.ToInt64(dr["IDACTTYPE"]);
							stepInt.ValidFrom = theDate;
							stepInt.ValidTo = wfConst.MaxDate;
							if (stepInt.Save(idUser) < 0)
								throw stepInt.LastError;
						}

						//naplnit datatable s rulami kroku k editaci šablony zobrazení jako "další krok"
						sel = @"SELECT IDSTEPRULETEMPLATE, ID0, RULEDESC, MANUALLYEDITED FROM STEPRULE WHERE ID0 = @IDSTEP AND @NOW BETWEEN VALIDFROM AND VALIDTO";
						prms = new ParameterCollection(this.mDB);
						prms.AddLong("IDSTEP", idTo);				
						prms.AddDateTime("NOW", DateTime.Now);

						DataTable dtRules = new DataTable();
						this.mDB.FillDataTable(dtRules, sel, prms);
				
						codePrefix = "SR/" + theDate.Year + "/" + theDate.Month.ToString().PadLeft(2, ' ') + "/";

						foreach (DataRow dr in dtRules.Rows)
						{
							wfStepRule stepRule = new wfStepRule(this.mDB);
							stepRule.IdStepRuleTemplate = Convert.ToInt64(dr["IDSTEPRULETEMPLATE"]);
							stepRule.Id0 = idStepCopy;
							stepRule.Code = codePrefix + nextVal.ToString().PadLeft(6, ' ');
							string r = wfUtils.LocateRule(rules, stepRule.IdStepRuleTemplate );
							if( r != string.Empty)
								stepRule.RuleDesc = r;
							else
								stepRule.RuleDesc = dr["RULEDESC"].ToString();

							stepRule.ManuallyEdited = dr["MANUALLYEDITED"].ToString() == "Y";
							stepRule.ValidFrom = theDate;
							stepRule.ValidTo = wfConst.MaxDate;
							if (stepRule.Save(idUser) < 0)
								throw stepRule.LastError;
						}
					}					

					//najít krok zobrazený jako další k předchozímu kroku (než budeme kopírovat)
					sel = @"SELECT IDSTEPAFTER FROM STEPSEQUENCE WHERE IDSTEPBEFORE = @IDSTEP AND @NOW BETWEEN VALIDFROM AND VALIDTO AND GetObjectStateCode(IDSTEPAFTER, @NOW) != 'CANCELED'";
					prms = new ParameterCollection(this.DB);
					prms.AddLong("IDSTEP", idTo);
					prms.AddDateTime("NOW", DateTime.Now);

					DataTable dtNext = new DataTable();
					this.DB.FillDataTable(dtNext, sel, prms);
					Int64 idNextTo = Int64.MinValue;
					if (dtNext.Rows.Count > 0)
						idNextTo = Convert.ToInt64(dtNext.Rows[0]["IDSTEPAFTER"]);
					
					// idFrom always advances to the step just processed, which matches the link
					// ended at the start of the next pass. idLastCopy advances only when a copy
					// was made.
					idFrom = idTo;
					idTo = idNextTo;
					if (idStepCopy != Int64.MinValue)
						idLastCopy = idStepCopy;					
				}

				// This step is cancelled only after the chain walk. A step already cancelled
				// inside the loop is set to CANCELED again here.
				this.SetObjectState("CANCELED", idUser);
				// The copy is in INSERT state, so rights must be ignored for OpenStep to accept
				// it. It opens inside this method's transaction.
				StepActionResult openResult = targetCopy.OpenStep(idUser, idBackStepOwners, true);
				if(openResult != StepActionResult.ACTION_OK)
				{
					try
					{
						this.DB.RollbackTransaction();
					}
					catch{}

					return openResult; 
				}

				// Commits only when no transaction was open at entry. Otherwise the caller stays
				// responsible for committing the whole rebuild.
				if (!bIsTransactionOpen)
					this.DB.CommitTransaction();

				return StepActionResult.ACTION_OK;
				
			}
			catch(Exception e)
			{
				try
				{
					this.DB.RollbackTransaction();
				}
				catch
				{}
				throw new Exception(e.Message, e);
			}
		

			}

				
		}

}
