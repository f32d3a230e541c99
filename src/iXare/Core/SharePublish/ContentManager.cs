using System;
using System.Collections.Generic;
using System.Windows.Forms;

using Dalrarel.Tools;
using Dalrarel.Tools.MagicUDP;
using Dalrarel.iXare.Tools;

namespace Dalrarel.iXare.Core.SharePublish {
    internal interface IHashCompleteNotify {
		void HashCompleted(ShareEntity shareEntity);
	}

    internal interface ISharePublishObserver {
        void OnShareEntityUpdated(List<ShareEntity> shares);
        void OnReceivePublishChanged(List<PublishInformation> pubInfos);
    }

	/// <summary>
	/// Power-of-two flags, so a publication that came as several types keeps each of them.
	/// </summary>
	[Flags]
	public enum PublishType : short {
		LatestPublished = 1,
		HotShared = 2,
		SearchResult = 8
	}

	/// <summary>
	/// Power-of-two flags, so search fields can be combined, e.g. Name | Comments is 9.
	/// </summary>
	[Flags]
	public enum SearchPoint : short {
		Name = 1,
		Description = 2,
		PeerName = 4,
		Comments = 8
	}
}
