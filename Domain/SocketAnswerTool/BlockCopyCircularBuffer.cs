/*
 * A fixed-size byte ring buffer. Write appends at m_Head and Read removes from m_Tail, each
 * wrapping to index 0 at the end of the array with at most two block copies. m_Length tells full
 * from empty when head and tail are equal. Writes are all or nothing, while reads return as many
 * of the requested bytes as are stored. No method takes a lock.
 */
namespace Headphone.Domain.SocketAnswerTool
{
    using System;

    public class BlockCopyCircularBuffer
    {
        private readonly byte[] r_Buffer;
        /// <summary>
        /// m_Head is where the next write lands, m_Tail is where the next read starts, and m_Length
        /// counts the bytes between them in ring order.
        /// </summary>
        int m_Head;
        int m_Tail;
        int m_Length;

        public BlockCopyCircularBuffer(int capacity)
        {
            this.r_Buffer = new byte[capacity];
        }

        public int Length
        {
            get
            {
                return this.m_Length;
            }
        }

        public int Capacity
        {
            get
            {
                return this.r_Buffer.Length;
            }
        }

        public bool IsEmpty
        {
            get
            {
                return this.m_Length == 0;
            }
        }

        public bool IsFull
        {
            get
            {
                return this.m_Length == this.r_Buffer.Length;
            }
        }

        public int Write(byte[] inputBuffer, int offset, int count)
        {
            // An offset at or past the end of the input writes nothing, and any offset into an
            // empty array counts as past the end.
            if (offset < 0 || offset >= inputBuffer.Length)
            {
                return 0;
            }

            // A write that would not fit is refused whole rather than partly stored.
            if (m_Length + count > r_Buffer.Length)
            {
                return 0;
            }

            // With head at or past tail, free space runs from head to the array's end and then
            // from 0 up to tail. Example: capacity 10, tail 3, head 8, length 5; writing 4 bytes
            // copies 2 to indexes 8–9 and 2 to 0–1, leaving head 2 and length 9.
            if (m_Head >= m_Tail)
            {
                int headDistance = Capacity - m_Head;
                if (count <= headDistance)
                {
                    System.Buffer.BlockCopy(inputBuffer, offset, r_Buffer, m_Head, count);
                    m_Head += count;
                }
                else
                {
                    int count1 = headDistance;
                    int count2 = count - headDistance;
                    System.Buffer.BlockCopy(inputBuffer, offset, r_Buffer, m_Head, count1);
                    System.Buffer.BlockCopy(inputBuffer, offset + count1, r_Buffer, 0, count2);
                    m_Head = count2;
                }
            }
            else
            {
                // Head below tail leaves one gap up to tail, and the size check above ensures
                // count fits in it.
                System.Buffer.BlockCopy(inputBuffer, offset, r_Buffer, m_Head, count);
                m_Head += count;
            }
            m_Length += count;
            return count;
        }

        public int Read(byte[] outputBuffer, int offset, int count)
        {
            // A count larger than the room after offset returns 0, even when fewer bytes are
            // stored.
            if ((outputBuffer.Length - offset) < count)
            {
                return 0;
            }
            if (IsEmpty)
            {
                return 0;
            }

            int availCount = Length > count ? count : Length;
            // With head past tail the data is contiguous from tail; at tail the buffer is full.
            if (m_Head > m_Tail)
            {
                System.Buffer.BlockCopy(r_Buffer, m_Tail, outputBuffer, offset, availCount);
                m_Tail += availCount;
            }
            else
            {
                // Head at or below tail with data stored means the data wraps or the buffer is
                // full. Example: capacity 10, tail 8, head 2, length 4; reading 4 copies indexes
                // 8–9 then 0–1 and leaves tail 2.
                int tailDistance = Capacity - m_Tail;
                if (availCount <= tailDistance)
                {
                    System.Buffer.BlockCopy(r_Buffer, m_Tail, outputBuffer, offset, availCount);
                    m_Tail += availCount;
                }
                else
                {
                    int count1 = tailDistance;
                    int count2 = availCount - tailDistance;
                    System.Buffer.BlockCopy(r_Buffer, m_Tail, outputBuffer, offset, count1);
                    System.Buffer.BlockCopy(r_Buffer, 0, outputBuffer, offset + count1, count2);
                    m_Tail = count2;
                }
            }
            m_Length -= availCount;
            return availCount;
        }

        public void Clear()
        {
            // Only the indexes reset; old bytes stay in the array until later writes overwrite
            // them.
            this.m_Head = 0;
            this.m_Tail = 0;
            this.m_Length = 0;
        }

    }
}
