/*
 * Event payload carrying the new array of mic ids that a recorder reports.
 */
using System;

namespace com.milefen.dorvatro.record
{
    public class MicidsChangeArgs : EventArgs
    {
        public MicidsChangeArgs(int[] micds)
        {
            Micds = micds;
        }

        public int[] Micds { get; set; }
    }
}
