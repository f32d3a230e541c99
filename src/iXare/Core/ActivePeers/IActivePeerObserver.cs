/*
 * Callback contract invoked, with no arguments, when the active peers change.
 */
using Dalrarel.Tools;
using Dalrarel.Tools.MagicUDP;

namespace Dalrarel.iXare.Core.ActivePeers {
	interface IActivePeerObserver {
		void OnActivePeerChanged();
	}
}
