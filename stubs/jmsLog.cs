// Stand-in for the maker's JamesBase.jmsLog, which can't be had here: one row of the log table
// JMS_LOG about the object Id0.
using System;
using cz.belletix.db;

namespace JamesBase
{
    public class jmsLog
    {
        private readonly DBLib mDB;

        public jmsLog(DBLib db)
        {
            mDB = db;
        }

        public DateTime DateTime { get; set; }
        public long Id0 { get; set; }
        public string Operation { get; set; }
        public long IdUser { get; set; }
        public long IdPlace { get; set; }
        public string Note { get; set; }
        public long ID { get; private set; }

        /// <summary>Writes the row; returns its new id, or -1001 when the write fails.</summary>
        public long Save()
        {
            ParameterCollection pars = new ParameterCollection(mDB);
            pars.AddDateTime("LOGDATE", DateTime);
            pars.AddLong("ID0", Id0);
            pars.AddString("OPERATION", Operation);
            pars.AddLong("IDUSER", IdUser);
            pars.AddLong("IDPLACE", IdPlace);
            pars.AddString("NOTE", Note);
            try
            {
                return ID = mDB.InsertOrUpdateRecord("JMS_LOG", "log", "IDLOG", 0, pars);
            }
            catch (Exception)
            {
                return -1001;
            }
        }
    }
}
