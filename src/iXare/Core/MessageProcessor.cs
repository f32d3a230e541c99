/*
 * Base for worker threads that drain a queue of incoming Message objects and, while the queue is
 * idle, inject one MClock message per elapsed second. Other threads call Input to enqueue, and the
 * processor's own thread dequeues under the same lock and passes each message to the subclass's
 * ProcessMessage. Outgoing messages are serialized and either written to the connection or sent
 * through the IXareGate. Processors wait until the static StartMessageProcessors flag is set
 * before handling anything.
 */
using System;
using System.Collections.Generic;
using Dalrarel.Tools;
using System.Threading;
using Dalrarel.iXare.Core.Messages;
using Dalrarel.iXare.Core.SystemMessages;
using Dalrarel.iXare.Tools;

namespace Dalrarel.iXare.Core
{
    /// <summary>
    /// 消息处理器
    /// </summary>
    abstract class MessageProcessor : GeneralThread
    {
        protected IXareGate iXareGate;
        private Queue<Message> input = new Queue<Message>();//输入消息队列
        private Serializer serializer = new Serializer();
        /// <summary>
        /// Processor clock in whole seconds. It can lag real time and catches up one second per
        /// idle wait; Now exposes it.
        /// </summary>
        private int tickSecond = GT.TickCountInSecond;
        internal static bool StartMessageProcessors = false;
        protected Module logModule;

        internal MessageProcessor(IXareGate xg, Channel channel)
        {
            this.ChannelID = channel;
            this.iXareGate = xg;
        }

        protected override void OnThreadStart(ref bool cancel)
        {
            // Polls every 500 ms, so a processor starts up to half a second after the flag is set.
            while (!StartMessageProcessors)
            {
                Thread.Sleep(500);
            }
        }

        protected override void OnThreadRunning()
        {
            while (this.threadRunning)
            {
                Message dataMessage;
                lock (this.input)
                {
                    // The message is taken under the lock but processed outside it, so Input calls
                    // from other threads are not blocked while a message is handled.
                    if (this.input.Count > 0)
                    {
                        dataMessage = this.input.Dequeue();
                    }
                    else
                    {
                        dataMessage = null;
                    }
                }

                if (dataMessage != null)
                {
                    // Marks the sender's peer as active at the processor's clock time before the
                    // subclass sees the message.
                    dataMessage.Connection.Peer.ActiveTime = Now;
                    this.ProcessMessage(dataMessage);
                }
                else if (Sleep(50))
                {
                    //process clock
                    this.ProcessMessage(new MClock(tickSecond));
                }
            }
        }

        protected virtual bool Sleep(int millisec)
        {
            Thread.Sleep(millisec);

            int thisTime = GT.TickCountInSecond;
            if (thisTime != tickSecond)
            {
                // Advances one second per call instead of jumping, so each missed second gets its
                // own clock message. With tickSecond 10 and real time 13, three idle waits send
                // ticks 11, 12 and 13.
                tickSecond++;
                // A lag of more than 100 seconds snaps the clock to real time instead of replaying
                // every missed second. At 11 against 200 the clock jumps straight to 200.
                if (thisTime - tickSecond > 100)
                {
                    tickSecond = thisTime;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// 相应过程由子类实现
        /// </summary>
        /// <param name="message"></param>
        protected abstract void ProcessMessage(Message message);

        /// <summary>
        /// 将消息加入输入队列
        /// </summary>
        /// <param name="message"></param>
        internal void Input(Message message)
        {
            lock (this.input)
            {
                this.input.Enqueue(message);
            }
        }

        /// <summary>
        /// 输出消息
        /// </summary>
        /// <param name="conn"></param>
        /// <param name="message"></param>
        /// <returns></returns>
        internal int SendMessageOut(Connection conn, Message message)
        {
            if (conn.ConnectionType == ConnectionType.MagicUdpConnection)
            {
                // Magic UDP connections are written directly with the serialized bytes. Every
                // other connection type is sent to its remote IP and port through the gate.
                byte[] ret = serializer.ToBytes(message);
                conn.Write(ret);
                // Both paths return the serialized length in bytes.
                return ret.Length;
            }
            else
            {
                return DirectSend(conn.RemoteIP, conn.RemotePort, message);
            }
        }

        /// <summary>
        /// 直接向ip/port发送消息
        /// </summary>
        /// <param name="ip"></param>
        /// <param name="port"></param>
        /// <param name="message"></param>
        /// <returns></returns>
        internal int DirectSend(string ip, int port, Message message)
        {
            byte[] ret = serializer.ToBytes(message);
            iXareGate.DirectSend(ip, port, ret);
            return ret.Length;
        }

        /// <summary>
        /// Stop this MessageProcessor
        /// </summary>
        internal void Stop()
        {
            StopThread();
        }

        protected void Log(string text)
        {
            Log(LogType.Hint, text);
        }

        protected void Log(LogType t, string text)
        {
            IXareLog.Log(logModule, t, text);
        }

        protected void Log(Exception e)
        {
            IXareLog.Log(logModule, LogType.Error, e);
        }

        #region final methods

        /// <summary>
        /// 当前时间(秒)
        /// </summary>
        protected int Now
        {
            get { return tickSecond; }
        }

        internal Channel ChannelID
        {
            get;
            private set;
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
        }
        #endregion
    }
}
