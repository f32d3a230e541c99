/*
 * Supplies the monitoring information its ProductMonitor base asks for and stores the register ID
 * it receives back. Each method opens its own iXareConfig and disposes it when done.
 */
namespace Dalrarel.iXare.Core
{
    using Dalrarel.Tools;
    class iXareMonitor : ProductMonitor
    {
        internal iXareMonitor()
        { }

        protected override void OnGetMonitorInformation(out MonitorInformation monitorInfo, ref bool cancelAll)
        {
            // The out parameter is assigned first so that the early return is allowed; with fewer
            // than 10 recorded starts, cancelAll is set and an empty MonitorInformation is
            // returned.
            monitorInfo = new MonitorInformation();
            using (iXareConfig config = new iXareConfig())
            {
                if (config.StartCount < 10)
                {
                    cancelAll = true;
                    return;
                }

                // Registration is requested only while no positive RegisterID is stored;
                // OnRegistered stores the one received.
                monitorInfo.RegisterProduct = config.RegisterID <= 0;
                monitorInfo.RegisterDelaySeconds = 1200;
                monitorInfo.RegisterRetryTimes = 2;
                monitorInfo.ReportActive = false;
                monitorInfo.ProductID = "iXare";
                monitorInfo.InstanceID = config.InstanceID;
                monitorInfo.PeerName = config.PeerName;
                monitorInfo.CustomName = config.CustomName;
                monitorInfo.CustomInformation = string.Empty;
                monitorInfo.ServiceIPPort = "?" + config.UDPPort;
            }
        }

        protected override void OnRegistered(int registerID)
        {
            using (iXareConfig config = new iXareConfig())
            {
                config.RegisterID = registerID;
            }
        }

        public override void Dispose()
        {
            base.Dispose();
        }
    }
}
