using System;
using System.Data;
using JamesBase;
using cz.belletix.db;

namespace cz.belletix.workflow.workflowbase
{
	// **************************************************
	/// <summary>
	/// Class wfName - represents database object NAME
	/// </summary>
	public class wfName : jmsObject
	{
		public TypedDataSets.tdsName DS;
		public TypedDataSets.tdsName.NAM_NAMERow DR { get {return DS.NAM_NAME[0];}}
		
		// properties
		public string Name { get {return DR.NAME;} 
			// Sets the changed flag only when the value differs, and never clears it here; only a
			// successful Save resets it.
			set {mIsChanged = mIsChanged || value != DR.NAME; DR.NAME = value;}}
		public string ShortName { get {return DR.SHORTNAME;} 
			set {mIsChanged = mIsChanged || value != DR.SHORTNAME; DR.SHORTNAME = value;}}
		
		/// <summary>
		/// Constructor. Creates object DataSet Name and fills its values
		/// </summary>
		/// <param name="LibDb">Reference to DBLib object with wich is connected to database</param>
		/// <param name="ID">Unique identification of Name in table NAM_NAME</param>
		public wfName (DBLib LibDb, long ID) : base (LibDb, ID)
		{
		}
		
		/// <summary>
		/// Constructor for new record. Creates object DataSet Name and only one row
		/// </summary>
		/// <param name="LibDb">Reference to DBLib object with wich is connected to database</param>
		public wfName (DBLib LibDb) : base (LibDb)
		{
			// A new record needs exactly one row, because DR always reads row 0 and would fail on
			// an empty table.
			createNewDsRow();
		}
		
		/// <summary>
		/// Sets name of table
		/// </summary>
		protected override void setMyEntity()
		{
			mEntity = "NAM_NAME";
		}

		/// <summary>
		/// Create new DataSet
		/// </summary>
		protected override void createNewDsRow()
		{
			// Builds a fresh one-row DataSet with DB nulls replaced, so property getters don't
			// meet DBNull on an unsaved name.
			DS = new TypedDataSets.tdsName();
			TypedDataSets.tdsName.NAM_NAMERow row = DS.NAM_NAME.NewNAM_NAMERow();
			DS.NAM_NAME.AddNAM_NAMERow(row);
			jmsObject.ReplaceDBNulls(DS);
		}

		/// <summary>
		/// Reads the values of a specified Name
		/// </summary>
		/// <param name="id">IDNAME of the specified record</param>
		public override bool Load(long id)
		{
			// raise event
			base.CallLoadEvent(this);

			string sql = "SELECT * FROM NAM_NAME WHERE IDNAME = @ID";
			ParameterCollection dbPars = new ParameterCollection(mDB);
			dbPars.AddLong("ID", id);
			
			// A new DataSet is created on every load, so values set before Load are discarded.
			DS = new TypedDataSets.tdsName();
			base.DB.FillDataTable(DS.NAM_NAME, sql, dbPars);
			jmsObject.ReplaceDBNulls(DS);
			
			// Only an exact single match counts as loaded; zero rows reset mID to 0 so a later
			// Save inserts instead of updating.
			if (DS.NAM_NAME.Rows.Count == 1)
			{
				// Looks up the object this name is linked to right now; with several current links
				// the first row wins, and with none ID0 keeps its default.
				sql = "SELECT ID0 FROM OBJECT_NAME WHERE IDNAME = @IDNAME AND @NOW BETWEEN VALIDFROM AND VALIDTO";
				dbPars = new ParameterCollection(mDB);
				dbPars.AddLong("IDNAME", id);
				dbPars.AddDateTime("NOW", DateTime.Now);
				DataTable dt = new DataTable();
				this.mDB.FillDataTable(dt, sql, dbPars);
				if (dt.Rows.Count > 0) DR.ID0 = Convert.ToInt64(dt.Rows[0]["ID0"]);
		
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
		/// Saves the Name into database or updates the values in database if specified name is not new.
		/// </summary>
		/// <returns>Returns IDNAME of the Name or error code of event, which should cause an error</returns>
		[Obsolete("Use method Save(Int64 aIdUser) instead.", true)]
		public override long Save()
		{
			return 0;
		}

		/// <summary>
		/// Saves the Name into database or updates the values in database if specified name is not new.
		/// </summary>
		/// <param name="IdUser">IdUser</param>
		/// <returns>Returns IDNAME of the Name or error code of event, which should cause an error</returns>
		public long Save(long IdUser)
		{
			return Save(IdUser, false);
		}
		
		/// <summary>
		/// Saves the Name into database or updates the values in database if specified name is not new.
		/// </summary>
		/// <param name="IdUser">IdUser</param>
		/// <param name="bSaveAlways">Always SAVE when bSaveAlways == True</param>
		/// <returns>Returns IDNAME of the Name or error code of event, which should cause an error</returns>
		public long Save(long IdUser, bool bSaveAlways)
		{       
			//Save Language or do nothing if name was not changed
			if (!mIsChanged && !bSaveAlways) return 0; // nothing to save
			
			// raise event
			base.CallSaveEvent(this);
			
			// Opens its own transaction only if the caller has none, and commits only in that
			// case, so it can run inside a larger unit of work.
			bool bIsTransactionOpen = base.DB.IsTransactionOpen;
			if (!bIsTransactionOpen) base.DB.BeginTransaction();
			
			string logOperation;
			// A forced ID is logged as a creation even though mID is already positive.
			if (mID <= 0 || mIsIDForced) logOperation = "NAME_CREATED";
			else logOperation = "NAME_UPDATED";

			ParameterCollection dbPars = new ParameterCollection(base.DB);
			dbPars.AddString("NAME", this.Name);
			dbPars.AddString("SHORTNAME", this.ShortName);
			
			long idBeforeSave = mID;
			try
			{
				// Writes the row back into DR so the in-memory row carries the key assigned on
				// insert.
				DR.IDNAME = mDB.InsertOrUpdateRecord(base.Entity, "name", "IDNAME", mID, dbPars);
				mID = DR.IDNAME;
				
				//Log event
				jmsException.MinusCheck(base.SetLog(logOperation, IdUser), "Log failed.", this);
				
				if (!bIsTransactionOpen) base.DB.CommitTransaction();
				// Cleared only after commit; on failure the object stays marked changed so a retry
				// saves again.
				mIsChanged = false;
				return base.ID;
			}
			catch (Exception ex)
			{
				// Rolls back even when the transaction belongs to the caller, so the whole outer
				// unit is undone; a rollback failure is swallowed to keep the original error.
				try {base.DB.RollbackTransaction();} 
				catch {}
				
				// The rollback undid an insert too, so the next save inserts again.
				mID = idBeforeSave;
				mLastError = ex;
				// Errors come back as negative codes, not exceptions: the code carried by the
				// exception, or -1001 for anything else.
				return (ex is jmsException) ? ((jmsException)ex).RetId : -1001;
			}
		}
		// Save

        /// <summary>
		/// Associate name to object, returns new ID object-name 
        /// </summary>
        /// <param name="id0">Value of ID0</param>
        /// <param name="idLanguage">Value of ID language</param>
        /// <param name="IdUser">Value of ID user for log event</param>
 		/// <returns>On success new ID in table[OBJECT_NAME], otherwise error id</returns>    
        public long AssocNameToObject(long id0, long idLanguage, long IdUser)
        {
            bool bIsTransactionOpen = base.DB.IsTransactionOpen;
            if (!bIsTransactionOpen) base.DB.BeginTransaction();
   
            try
            {
                 // check state
                string sql = @"SELECT IDOBJECTNAME FROM OBJECT_NAME 
                               WHERE IDNAME = @IDNAME AND IDLANGUAGE = @IDLANGUAGE AND ID0 = @ID0 
                                     AND @NOW BETWEEN VALIDFROM AND VALIDTO";

                ParameterCollection dbPars = new ParameterCollection(mDB);
                dbPars.AddLong("IDNAME", this.ID);
                dbPars.AddLong("IDLANGUAGE", idLanguage);
                dbPars.AddLong("ID0", id0);
                dbPars.AddDateTime("NOW", DateTime.Now);

                DataTable dt = new DataTable();
                mDB.FillDataTable(dt, sql, dbPars);

                // An identical link that is valid now is reused, and its ID comes back without
                // writing or logging.
                if (dt.Rows.Count == 0)
                {
                    // if row not exist then new 
                    sql = @"UPDATE OBJECT_NAME SET VALIDTO = @VALIDTO
                                WHERE IDNAME = @IDNAME AND @NOW BETWEEN VALIDFROM AND VALIDTO";
                
                    dbPars = new ParameterCollection(mDB);
                    // Closes one second before now so the closed and new periods don't overlap in
                    // BETWEEN checks. For example, closing at 10:00:00 gives VALIDTO 09:59:59 and
                    // the new VALIDFROM 10:00:00.
                    dbPars.AddDateTime("VALIDTO", DateTime.Now.AddSeconds(-1));
                    dbPars.AddDateTime("NOW", DateTime.Now);
                    dbPars.AddLong("IDNAME", this.ID);
                    mDB.ExecuteNonQuery(sql, dbPars);

                    dbPars = new ParameterCollection(mDB);
                    dbPars.AddLong("ID0", id0);
                    dbPars.AddLong("IDLANGUAGE", idLanguage);
                    dbPars.AddLong("IDNAME", this.ID);
                    dbPars.AddDateTime("VALIDFROM", DateTime.Now);
                    dbPars.AddDateTime("VALIDTO", wfConst.MaxDate);

                    // An ID of 0 makes InsertOrUpdateRecord insert a new row.
                    long idObjectName = mDB.InsertOrUpdateRecord("OBJECT_NAME", "objectname", "IDOBJECTNAME", 0, dbPars);

                    // Log event
                    jmsException.MinusCheck(base.SetLog("ASSOC_NAME", IdUser), "Log failed.", this);

                    if (!bIsTransactionOpen) base.DB.CommitTransaction();
                
                    return idObjectName;
                }

                if (!bIsTransactionOpen) base.DB.CommitTransaction();
                return Convert.ToInt64(dt.Rows[0]["IDOBJECTNAME"]);
            }
            catch (Exception ex)
            {
                try { base.DB.RollbackTransaction(); }
                catch { }

                mLastError = ex;
                return (ex is jmsException) ? ((jmsException)ex).RetId : -1001;
            }
            
        }
         // AssocNameToObject
	}
}
