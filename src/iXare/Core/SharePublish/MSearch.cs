/*
 * Search request sent on the SharePublisher channel; ShareManager.ProcessSearch answers it with
 * publish messages for matching local shares.
 */
namespace Dalrarel.iXare.Core.SharePublish
{
    using System;
    using Dalrarel.iXare.Core.Messages;

    [Serializable]
    public class MSearch: Message
    {
        public MSearch()
        {
            this.ID = MessageID.SP_SEARCH_PUBLISH;
            this.Channel = Channel.SharePublisher;
        }

        public SearchPoint Point { get; set; }
        public string KeyWords { get; set; }
        public string FileType { get; set; }

    }
}
