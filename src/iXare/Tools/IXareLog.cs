/*
 * Buffers log entries in one static queue shared by all callers and guarded by a lock, so any
 * thread can add entries while a reader drains them oldest first through Fetch. Every overload
 * builds a LogEntity and passes it to the LogEntity overload.
 */
using System;
using System.Collections.Generic;

namespace Dalrarel.iXare.Tools
{
    class IXareLog
    {
        static Queue<LogEntity> logs = new Queue<LogEntity>();

        internal static void Log(LogEntity item)
        {
            lock (logs)
            {
                // The cap is kept by discarding everything, not just the oldest entry: with 1001
                // queued, the next call clears the queue and leaves only the new entry.
                if (logs.Count > 1000)
                {
                    logs.Clear();
                }
                logs.Enqueue(item);
            }
        }

        /// <summary>
        /// A bare message, or a bare exception in the next overload, is recorded as an Error from
        /// the System module.
        /// </summary>
        internal static void Log(string message)
        {
            Log(new LogEntity() { Module = Module.System, Type = LogType.Error, Text = message });
        }

        internal static void Log(Exception exception)
        {
            Log(new LogEntity() { Module = Module.System, Type = LogType.Error, Text = exception.Message, DetailInformation = exception.StackTrace });
        }

        internal static void Log(Module module, LogType type, Exception exception)
        {
            Log(new LogEntity() { 
                Module = module,
                Type = type,
                Text = exception.Message,
                DetailInformation = exception.StackTrace
            });
        }

        internal static void Log(Module module, LogType type, string text)
        {
            Log(new LogEntity()
            {
                Module = module,
                Type = type,
                Text = text                
            });
        }

        internal static void Log(Module module, LogType type, string text, string detail)
        {
            Log(new LogEntity()
            {
                Module = module,
                Type = type,
                Text = text,
                DetailInformation = detail
            });
        }

        /// <summary>
        /// Calls to this method are removed at compile time unless DEBUG is defined.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        internal static void Debug(string message)
        {
            Log(Module.System, LogType.Debug, message);
        }

        internal static LogEntity Fetch()
        {
            lock (logs)
            {
                if (logs.Count > 0)
                {
                    return logs.Dequeue();
                }
                return null;
            }
        }
    }
}
