/*
 * Reads and writes per-user settings in config.xcf under the application data folder, through a
 * Configuration object opened in the constructor. Getters check their stored values: ports outside
 * 1000–9999 and start counts outside 1–1,000,000 are replaced by defaults and written back, and a
 * missing InstanceID is generated and saved. Names are trimmed and shortened on write. Instances
 * are meant to be short-lived, wrapped in using, and Dispose releases the Configuration.
 */
using System;
using System.Text;
using Dalrarel.Tools;
using System.IO;
using Dalrarel.iXare.Tools;

namespace Dalrarel.iXare.Core
{
    internal class iXareConfig : IDisposable
    {
        private const int MIN_PORT_NUMBER = 1000;
        private const int MAX_PORT_NUMBER = 9999;

        private Configuration config;

        internal iXareConfig()
        {
            // The file path is built from the user's ApplicationData folder, the
            // APPLICATION_FOLDER name and config.xcf.
            string configFile = GT.SpecialFolderFile(Environment.SpecialFolder.ApplicationData, Constants.APPLICATION_FOLDER, "config.xcf");
            FileInfo fi = new FileInfo(configFile);
            string folder = fi.Directory.FullName;
            // The folder is created first, so Configuration can create the file on first run.
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }

            try
            {
                // The second argument says whether the file already exists, so a first run starts
                // with an empty configuration.
                config = new Configuration(configFile, fi.Exists);
            }
            catch
            {
                // Any failure to load discards the file. SetAttributes replaces all attributes
                // with Archive, which clears ReadOnly, because File.Delete throws on a read-only
                // file.
                if (File.Exists(configFile))
                {
                    File.SetAttributes(configFile, FileAttributes.Archive);
                    File.Delete(configFile);
                }
                config = new Configuration(configFile, false);
            }
        }

        internal string MachineID
        {
            get
            {
                // Comes from ProductMonitor, not from the config file.
                return Dalrarel.Tools.ProductMonitor.GetMachineID();
            }
        }

        internal string InstanceID
        {
            get
            {
                string instanceID = config.GetString("InstanceID");
                if (string.IsNullOrEmpty(instanceID))
                {
                    // 32 uppercase hex digits with no dashes, saved at once so later reads and
                    // runs get the same ID. ActivePeerService uses it as our peer ID.
                    instanceID = Guid.NewGuid().ToString("N").ToUpper();
                    config.SetString("InstanceID", instanceID);

                    IXareLog.Log("Create a new InstanceID: " + instanceID);
                }

                return instanceID;
            }
        }

        internal string PeerName
        {
            get
            {
                return config.GetString("PeerName");
            }
            set
            {
                if (value == null)
                {
                    value = string.Empty;
                }
                else
                {
                    // Trims before measuring, so "  abc  " is stored as "abc". The result is then
                    // cut to 20 characters.
                    value = value.Trim();
                }

                if (value.Length > 20)
                {
                    value = value.Substring(0, 20);
                }

                config.SetString("PeerName", value);
            }
        }

        internal string CustomName
        {
            get
            {
                return config.GetString("CustomName");
            }
            set
            {
                if (value == null)
                {
                    value = string.Empty;
                }
                else
                {
                    value = value.Trim();
                }

                // Same rule as PeerName, but with a 50-character limit.
                if (value.Length > 50)
                {
                    value = value.Substring(0, 50);
                }

                config.SetString("CustomName", value);
            }
        }

        private string GetFolder(string key)
        {
            return config.GetString(key);
        }

        internal string ShareFolder
        {
            get
            {
                return GetFolder("ShareFolder");
            }
            set
            {
                config.SetString("ShareFolder", value);
            }
        }

        internal string DownloadFolder
        {
            get
            {
                return GetFolder("DownloadFolder");
            }
            set
            {
                config.SetString("DownloadFolder", value);
            }
        }

        private int GetPort(string key, int defaultPort)
        {
            int port = config.GetInt(key);

            // Out-of-range values are corrected and saved. For example, a stored 80 is below 1000,
            // so the UDP port becomes 6200 and 6200 is written back.
            if (port < MIN_PORT_NUMBER || port > MAX_PORT_NUMBER)
            {
                port = defaultPort;
                SetPort(key, port);
            }

            return port;
        }

        private void SetPort(string key, int port)
        {
            // Every write passes through GT.EnsureRange with the same 1000–9999 bounds before it
            // is stored.
            port = GT.EnsureRange(port, MIN_PORT_NUMBER, MAX_PORT_NUMBER);
            config.SetInt(key, port);
        }

        internal int UDPPort
        {
            get
            {
                return GetPort("UDPPort", Constants.DEFAULT_UDP_PORT);
            }
            set
            {
                SetPort("UDPPort", value);
            }
        }

        internal int TCPPort
        {
            get
            {
                return GetPort("TCPPort", Constants.DEFAULT_TCP_PORT);
            }
            set
            {
                SetPort("TCPPort", value);
            }
        }

        internal bool EnableUPNP
        {
            get
            {
                return config.GetBool("EnableUPNP");
            }
            set
            {
                config.SetBool("EnableUPNP", value);
            }
        }

        /// <summary>
        /// 发送缓冲区大小(KBytes)
        /// </summary>
        internal int SendBufferMBytes
        {
            get
            {
                // Stored and returned as is, with no range check.
                return config.GetInt("SendBufferSize");
            }
            set
            {
                config.SetInt("SendBufferSize", value);
            }
        }

        /// <summary>
        /// 接受缓存区(KBytes)
        /// </summary>
        internal int ReceiveBufferMBytes
        {
            get
            {
                return config.GetInt("ReceiveBufferSize");
            }
            set
            {
                config.SetInt("ReceiveBufferSize", value);
            }
        }


        internal int StartCount
        {
            get
            {
                int count = config.GetInt("StartCount");
                // Out-of-range counts reset to 1 and are written back through the setter.
                if (count < 1 || count > 1000000)
                {
                    count = 1;
                    this.StartCount = count;
                }
                return count;
            }
            set
            {
                config.SetInt("StartCount", value);
            }
        }

        internal int RegisterID
        {
            get
            {
                return config.GetInt("RegisterID");
            }
            set
            {
                config.SetInt("RegisterID", value);
            }
        }

        public void Dispose()
        {
            // Releases the Configuration. ActivePeerService calls this through its using block
            // after reading the values it needs.
            config.Dispose();
        }
    }
}
