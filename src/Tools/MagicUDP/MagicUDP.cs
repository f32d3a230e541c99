/*
 * Sends and receives messages over one UDP socket. The constructor starts two background threads
 * that idle until Active opens the socket. One thread polls for datagrams, hands each to the
 * PeerPool, and raises ReceiveMessage for completed messages. The other drains a queue of chunks
 * that the pool fills through SendChunk, and while the queue is idle it calls the pool's Check
 * about once a second. Set Port before turning Active on, and call Dispose to stop both threads.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Dalrarel.Tools.MagicUDP
{
    class MagicUDP : IChunkSender, IDisposable
    {
        internal const int DefaultPort = 2010;
        /// <summary>
        /// Size of the single receive buffer reused for every datagram; only the receive thread
        /// touches it.
        /// </summary>
        internal const int RECEIVE_BUFFER_SIZE = 128 * 1024;

        /// <summary>
        /// ReceiveFrom overwrites this with the sender of each datagram.
        /// </summary>
        EndPoint receiveRemoteIP = new IPEndPoint(IPAddress.Any, 0);
        byte[] receiveBuffer = new byte[RECEIVE_BUFFER_SIZE];
        Socket udpSocket;

        /// <summary>
        /// Only Dispose clears this; both worker loops exit once they see it false.
        /// </summary>
        bool running = true;

        PeerPool peerPool;

        /// <summary>
        /// FIFO queue shared by SendChunk callers and the send thread. It is always accessed under
        /// a lock on itself.
        /// </summary>
        Queue<Chunk> sendOutChunks = new Queue<Chunk>();

        /// <summary>
        /// Passed to PeerPool.Check and incremented on each call, so it counts checks rather than
        /// wall-clock seconds.
        /// </summary>
        private int seconds;
        private string peerid;

        internal event ReceiveMessageEvent ReceiveMessage;

        internal MagicUDP()
            : this(DefaultPort, null)
        {
        }

        internal MagicUDP(int port)
            : this(port, null)
        {
        }

        internal MagicUDP(int port, string pid)
        {
            this.Port = port;

            if (string.IsNullOrEmpty(pid))
            {
                // Without a supplied id, a new GUID in "N" format is used: 32 uppercase hex digits
                // with no dashes.
                this.peerid = Guid.NewGuid().ToString("N").ToUpper();
            }
            else
            {
                this.peerid = pid;
            }

            this.peerPool = new PeerPool(this.peerid, this);

            // Exceptions from a receive pass are discarded and the loop retries. While there is no
            // socket, the thread sleeps 200 ms between checks.
            new Thread(new ThreadStart(() =>
            {
                while (running)
                {
                    try
                    {
                        if (udpSocket != null)
                        {
                            DoReceiveChunks();
                        }
                        else
                        {
                            Thread.Sleep(200);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            )){ IsBackground = true }.Start();

            new Thread(new ThreadStart(() =>
            {
                while (running)
                {
                    try
                    {
                        if (udpSocket != null)
                        {
                            DoSendChunks();
                        }
                        else
                        {
                            Thread.Sleep(200);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            )){ IsBackground = true }.Start();
        }

        private void DoReceiveChunks()
        {
            int len;

            while (running)
            {
                if (udpSocket.Available > 0)
                {
                    if ((len = udpSocket.ReceiveFrom(receiveBuffer, ref receiveRemoteIP)) > 0)
                    {
                        // The shared buffer is passed with the received length, not copied, and it
                        // is overwritten by the next datagram. Anything kept from it must be
                        // copied first.
                        UdpMessage msg = peerPool.ProcessReceivedChunk((IPEndPoint)receiveRemoteIP, receiveBuffer, len);
                        if (msg != null && this.ReceiveMessage != null)
                        {
                            try
                            {
                                // A handler that throws does not stop receiving; its exception is
                                // discarded.
                                this.ReceiveMessage(this, msg);
                            }
                            catch
                            {
                            }
                        }

                        // After reading a datagram the loop runs again at once to drain queued
                        // ones. The 10 ms sleep happens only when nothing was read.
                        continue;
                    }
                }

                Thread.Sleep(10);
            }
        }

        private void DoSendChunks()
        {
            int delay = 100;
            int checkSpan = 0;

            Chunk chunk;
            byte[] load;

            while (running)
            {
                lock (sendOutChunks)
                {
                    // Only the dequeue runs under the lock, so the send that follows does not
                    // block SendChunk callers.
                    chunk = sendOutChunks.Count > 0 ? sendOutChunks.Dequeue() : null;
                }

                if (chunk != null)
                {
                    load = chunk.Load;
                    // BeginSendTo starts an asynchronous send with no callback. This loop neither
                    // waits for the send nor observes its errors.
                    udpSocket.BeginSendTo(load, 0, load.Length, SocketFlags.None, chunk.Point, null, null);
                }
                else
                {
                    Thread.Sleep(delay);
                    // Idle time accumulates only while the queue is empty. With 100 ms sleeps,
                    // Check runs after ten empty polls, and a queue that stays busy postpones it.
                    checkSpan += delay;

                    if (checkSpan >= 1000)
                    {
                        checkSpan = 0;

                        this.peerPool.Check(seconds++);
                    }
                }
            }
        }

        internal bool SendMessage(UdpMessage message)
        {
            // True when the pool's return value is positive.
            return peerPool.SendMessage(message) > 0;
        }

        internal bool SendMessage(string ip, int port, byte[] data)
        {
            IPAddress address;
            // An unparsable address returns false and nothing is sent.
            if (!IPAddress.TryParse(ip, out address))
            {
                return false;
            }

            return SendMessage(new IPEndPoint(address, port), data);
        }

        internal bool SendMessage(IPEndPoint target, byte[] data)
        {
            UdpMessage msg = new UdpMessage(data, target);
            return peerPool.SendMessage(msg) > 0;
        }

        /// <summary>
        /// 向远程节点发送消息片段。
        /// </summary>
        /// <param name="chunk">消息。</param>
        /// <returns>剩余的消息数量。</returns>
        public int SendChunk(Chunk chunk)
        {
            lock (sendOutChunks)
            {
                sendOutChunks.Enqueue(chunk);
                // The count returned includes the chunk just added.
                return sendOutChunks.Count;
            }
        }

        internal int Port
        {
            get;
            set;
        }

        internal bool Active
        {
            get
            {
                return this.udpSocket != null;
            }
            set
            {
                if (value)
                {
                    if (this.udpSocket == null)
                    {
                        // Binds IPv4 on all interfaces at Port. A later change to Port takes
                        // effect only after Active is turned off and on again.
                        udpSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                        udpSocket.Bind(new IPEndPoint(IPAddress.Any, this.Port));
                    }
                }
                else
                {
                    if (this.udpSocket != null)
                    {
                        try
                        {
                            udpSocket.Close();
                        }
                        catch (Exception)
                        {
                        }
                        finally
                        {
                            // With the socket null, both worker threads fall back to their 200 ms
                            // idle wait.
                            udpSocket = null;
                        }
                    }
                }
            }
        }

        internal string PeerID
        {
            get
            {
                return peerid;
            }
            set
            {
                // The pool is told only when the id actually changes.
                if (peerid != value)
                {
                    peerid = value;
                    peerPool.UpdateLocalPeerID(value);
                }
            }
        }

        #region Dispose

        /// <summary>
        /// 销毁Magic-UDP对象。
        /// </summary>
        public void Dispose()
        {
            try
            {
                // The socket is closed before running is cleared. Exceptions at each step are
                // swallowed, so disposal of the pool still runs.
                this.Active = false;
            }
            catch (Exception)
            {
            }
            finally
            {
                this.running = false;

                try
                {
                    this.peerPool.Dispose();
                }
                catch
                {
                }
            }
        }

        #endregion
    }
}
