/*
 * Reassembles one multi-chunk message on the receiving side. A builder is sized from the announced
 * total length and chunk size. It copies each part into its slot by chunk index and marks the slot
 * ready in chunkMap, and once no slot is pending it returns the whole payload as a UdpMessage. The
 * static helpers move a ChunkHead to and from bytes through a caller-owned unmanaged buffer of
 * Chunk.HEAD_LENGTH bytes.
 */
using System;
using System.Runtime.InteropServices;

namespace Dalrarel.Tools.MagicUDP
{
    class MessageBuilder
    {
        private const int MAP_EMPTY = -1;
        private const int MAP_READY = 0;

        private readonly int PMTUSize;
        /// <summary>
        /// 累积的消息的数据。
        /// </summary>
        private byte[] dataLoad;
        /// <summary>
        /// 消息片段的状态映射表。
        /// </summary>
        private int[] chunkMap;

        internal MessageBuilder(int pmtuSize, int msgSize)
        {
            this.PMTUSize = pmtuSize;

            dataLoad = new byte[msgSize];

            // Ceiling division done in long so that msgSize + pmtuSize - 1 cannot overflow int.
            // For example, 20000 bytes at 8192 per chunk gives 3 slots.
            int mapSize = (int)(((long)msgSize + pmtuSize - 1) / pmtuSize);
            chunkMap = new int[mapSize];
            for (int i = 0; i < mapSize; i++)
            {
                chunkMap[i] = MAP_EMPTY;
            }
        }

        internal UdpMessage MergeChunk(ChunkHead head, byte[] rawChunk)
        {
            int chunkSize = head.Length;

            // Rejects a chunk index beyond the map, a negative length, a length larger than one
            // chunk, or a length larger than the bytes that follow the header in rawChunk.
            if (rawChunk == null || head.Chunk >= chunkMap.Length || chunkSize < 0 || chunkSize > this.PMTUSize
                || chunkSize > rawChunk.Length - Chunk.HEAD_LENGTH)
            {
                return null;
            }

            long offset = (long)head.Chunk * this.PMTUSize;

            // Keeps the copy inside dataLoad. For example, chunk 2 at 8192 bytes per chunk starts
            // at 16384, so a length of up to 3616 fits a 20000-byte message. A repeated chunk
            // simply overwrites its slot.
            if (offset > dataLoad.Length - chunkSize)
            {
                return null;
            }

            Array.Copy(rawChunk, Chunk.HEAD_LENGTH, dataLoad, (int)offset, chunkSize);

            chunkMap[head.Chunk] = MAP_READY;

            // The message is complete only when no slot is pending. The returned message carries
            // only the payload.
            if (this.NextRequestPoint() >= 0)
            {
                return null;
            }
            else
            {
                return new UdpMessage(this.dataLoad);
            }
        }

        /// <summary>
        /// Returns the first empty slot. Failing that, returns the slot with the smallest positive
        /// state, or -1 when every slot is ready.
        /// </summary>
        private int NextRequestPoint()
        {
            int point = -1;
            int minRank = int.MaxValue;

            for (int i = 0; i < chunkMap.Length; i++)
            {
                int state = chunkMap[i];

                if (state == MAP_EMPTY)
                {
                    return i;
                }

                if (state > 0 && state < minRank)
                {
                    minRank = state;
                    point = i;
                }
            }

            return point;
        }

        internal static void HeadToBytes(ChunkHead head, IntPtr pHead, byte[] buffer)
        {
            // Passing true releases whatever structure the buffer held before it is overwritten.
            Marshal.StructureToPtr(head, pHead, true);
            Marshal.Copy(pHead, buffer, 0, Chunk.HEAD_LENGTH);
        }

        internal static void HeadFromBytes(byte[] bff, IntPtr pHead, ref ChunkHead head)
        {
            Marshal.Copy(bff, 0, pHead, Chunk.HEAD_LENGTH);

            head = (ChunkHead)Marshal.PtrToStructure(pHead, typeof(ChunkHead));
        }
    }
}
