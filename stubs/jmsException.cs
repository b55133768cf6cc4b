// Stand-in for the maker's JamesBase.jmsException, which can't be had here: an exception that
// carries the negative code its catcher returns.
using System;

namespace JamesBase
{
    public class jmsException : Exception
    {
        public jmsException(string message, long code, object source) : base(message)
        {
            RetId = code;
            Source = source == null ? null : source.GetType().Name;
        }

        public long RetId { get; private set; }

        /// <summary>Throws a jmsException carrying value when value is negative.</summary>
        public static void MinusCheck(long value, string message, object source)
        {
            if (value < 0) throw new jmsException(message, value, source);
        }
    }
}
