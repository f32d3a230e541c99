/*
 * Serializable message with ID SYS_NewVersion describing a release: a VerifyCode, a version
 * string, a release date, description text and a download URL, none checked here.
 */
using System;
using Dalrarel.iXare.Core.Messages;

namespace Dalrarel.iXare.Core.SystemMessages
{
    [Serializable]
    [System.Reflection.Obfuscation(Exclude = true)]
    public class NewVersionMessage : Message
    {
        public NewVersionMessage()
        {
            ID = MessageID.SYS_NewVersion;
        }

        public string VerifyCode { get; set; }

        public string Version { get; set; }

        public DateTime ReleaseDate { get; set; }

        public string Description { get; set; }

        public string DownloadURL { get; set; }
    }
}
