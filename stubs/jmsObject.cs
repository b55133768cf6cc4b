// Stand-in for the maker's JamesBase.jmsObject, which can't be had here: the base of every
// workflow object, holding its database, id, state flags, last error and entity (table) name.
using System;
using System.Data;
using cz.belletix.db;

namespace JamesBase
{
    public abstract class jmsObject
    {
        protected DBLib mDB;
        protected long mID;
        protected bool mIsLoaded;
        protected bool mIsChanged;
        protected bool mIsIDForced;
        protected Exception mLastError;
        protected string mEntity;

        public jmsObject(DBLib db)
        {
            mDB = db;
            setMyEntity();
        }

        public jmsObject(DBLib db, long id) : this(db)
        {
            Load(id);
        }

        public DBLib DB { get { return mDB; } }
        public long ID { get { return mID; } }
        public bool IsLoaded { get { return mIsLoaded; } }
        public Exception LastError { get { return mLastError; } }
        public string Entity { get { return mEntity; } }

        public abstract bool Load(long id);
        public abstract long Save();
        protected abstract void setMyEntity();
        protected abstract void createNewDsRow();

        /// <summary>Raised before a load; the workflow library registers no handler.</summary>
        protected void CallLoadEvent(object sender)
        {
        }

        /// <summary>Raised before a save; the workflow library registers no handler.</summary>
        protected void CallSaveEvent(object sender)
        {
        }

        /// <summary>Writes a log row for this object; returns its id, or a negative code.</summary>
        public long SetLog(string operation, long idUser)
        {
            jmsLog log = new jmsLog(mDB);
            log.DateTime = DateTime.Now;
            log.Id0 = mID;
            log.Operation = operation;
            log.IdUser = idUser;
            return log.Save();
        }

        /// <summary>Puts a typed empty value (empty string, zero, DateTime.MinValue) into each DBNull cell.</summary>
        public static void ReplaceDBNulls(DataSet ds)
        {
            foreach (DataTable table in ds.Tables)
                foreach (DataRow row in table.Rows)
                    foreach (DataColumn col in table.Columns)
                    {
                        if (!row.IsNull(col)) continue;
                        if (col.DataType == typeof(string)) row[col] = string.Empty;
                        else if (col.DataType == typeof(DateTime)) row[col] = DateTime.MinValue;
                        else row[col] = Convert.ChangeType(0, col.DataType);
                    }
        }
    }
}
