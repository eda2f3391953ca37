using System;
using UnityEngine;

namespace MiteVik
{
    /// <summary>
    /// <para>This object remembers the DevConLog's contents, timeStamps, and colours.</para>
    /// </summary>
    public class DevConEntry
    {
        /// <summary>
        /// One developer console log line with its type, stack trace, colour and the local time it
        /// was created.
        /// </summary>
        private string _entry;
        private string _type;
        private string _stackTrace;
        private DateTime _timeStamp;
        private Color _color = Color.white;

        /// <summary>
        /// Constructor for the DevConEntry object.
        /// </summary>
        /// <param name="entry">The logs messages</param>
        /// <param name="type">Log, Warning, or Error.</param>
        /// <param name="stackTrace">A code stack trace.</param>
        public DevConEntry(string entry, string type, string stackTrace, Color color)
        {
            _entry = entry;
            _type = type;
            // The timestamp is taken when the entry is made, in local time, not when the message
            // was first logged.
            _timeStamp = DateTime.Now;
            _stackTrace = stackTrace;
            _color = color;
        }

        public string Entry => _entry;
        public string Type => _type;
        public string StackTrace => _stackTrace;
        public DateTime TimeStamp => _timeStamp;
        public Color Color => _color;
    }
}
