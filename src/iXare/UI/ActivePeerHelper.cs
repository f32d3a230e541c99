/*
 * Keeps a grid of active peers in step with the active peer service. The constructor registers the
 * helper as an observer. Change notifications only set a flag, and a caller's periodic
 * ShowActivePeers call rebuilds the grid from the service when that flag is set.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using Dalrarel.iXare.Core.ActivePeers;
using Dalrarel.iXare.Core;

namespace Dalrarel.iXare.UI
{
    class ActivePeerHelper: IActivePeerObserver
    {
        DataGridView peerView;
        bool activePeersChanged;
        
        internal ActivePeerHelper(DataGridView peerV)
        {
            peerView = peerV;
            ActivePeerService.TheActivePeerService.HookObserver(this);
        }

        internal void ShowActivePeers(int second)
        {
            // Rebuilds at most on every tenth tick, and only after a change: second 25 returns at
            // once, and second 30 rebuilds if a change arrived.
            if (second % 10 != 0 || !activePeersChanged)
            {
                return;
            }
            activePeersChanged = false;

            ActivePeerRow row;
            List<ActivePeerRow> activePeers = new List<ActivePeerRow>();
            List<PeerInfo> peers = ActivePeerService.TheActivePeerService.GetMostActivePeers(60 * 60);
            // Rows are numbered from 1, in the order the service returns the peers.
            int index = 1;
            foreach (PeerInfo peer in peers)
            {
                row = new ActivePeerRow(index ++ , peer);
                activePeers.Add(row);
            }
            peerView.DataSource = activePeers;
        }

        internal void ShowPeerProperty()
        {
            ActivePeerRow peer = SelectedPeer;
            if (peer != null)
            {
                using (PeerPropertyForm propertyForm = new PeerPropertyForm(peer))
                {
                    propertyForm.ShowDialog();
                }
            }
        }

        internal ActivePeerRow SelectedPeer
        {
            get
            {
                // Gives the first selected row bound to an ActivePeerRow, or null when no such row
                // is selected.
                foreach (DataGridViewRow row in peerView.SelectedRows)
                {
                    if (row.DataBoundItem is ActivePeerRow)
                    {
                        return row.DataBoundItem as ActivePeerRow;
                    }
                }
                return null;
            }
        }

        public void OnActivePeerChanged()
        {
            activePeersChanged = true;
        }
    }
}
