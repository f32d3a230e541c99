/*
 * System message carrying a clock tick; SharePublisher uses TickSecond to schedule its share
 * requests.
 */
using Dalrarel.iXare.Core.Messages;

namespace Dalrarel.iXare.Core.SystemMessages
{
    class MClock : Message
    {
        internal MClock(int second)
        {
            ID = MessageID.SYS_Clock;
            TickSecond = second;
        }

        internal int TickSecond { get; private set; }
    }
}
