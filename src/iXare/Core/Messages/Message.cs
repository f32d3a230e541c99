/*
 * Base for serializable messages. Connection is excluded from serialization and lets handlers
 * reply on the arriving link.
 */
using System;

namespace Dalrarel.iXare.Core.Messages
{
    [Serializable]
    [System.Reflection.Obfuscation(Exclude = true)]
    public abstract class Message
    {
        [NonSerialized]
        internal Connection Connection;

        internal MessageID ID { get; set; }

        internal Channel Channel { get; set; }
    }
}
