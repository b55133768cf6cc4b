// Stand-in for the maker's cz.belletix.db.ParameterCollection, which can't be had here: the named
// values of one statement, each bound to @NAME in its SQL by DBLib.
using System;
using System.Collections.Generic;

namespace cz.belletix.db
{
    public class ParameterCollection
    {
        internal readonly List<KeyValuePair<string, object>> Values = new List<KeyValuePair<string, object>>();

        public ParameterCollection(DBLib db)
        {
        }

        public void AddLong(string name, long value) { Add(name, value); }

        /// <summary>Null is bound as NULL.</summary>
        public void AddString(string name, string value) { Add(name, value); }

        public void AddDateTime(string name, DateTime value) { Add(name, value); }

        /// <summary>Takes the long and short values the callers hand in.</summary>
        public void AddInt(string name, long value) { Add(name, value); }

        private void Add(string name, object value)
        {
            Values.Add(new KeyValuePair<string, object>("@" + name, value ?? DBNull.Value));
        }
    }
}
