/*
 * Holds one log record: module, type, text and optional detail, plus a local-time stamp set in the
 * constructor that cannot be changed afterwards.
 */
using System;

namespace Dalrarel.iXare.Tools
{
    class LogEntity
    {
        internal LogEntity()
        {
            Time = DateTime.Now;
        }

        internal Module Module
        {
            get;
            set;
        }

        internal LogType Type
        {
            get;
            set;
        }

        internal DateTime Time
        {
            get;
            private set;
        }

        internal string Text
        {
            get;
            set;
        }

        internal string DetailInformation
        {
            set;
            get;
        }
    }
}
