// Stand-in for the robot's controller board: there is no board here. It plays the board's side
// of a firmware update for the USB HID stand-in and for the tests of every link. It parses the
// frames with its own code, not with the project's readers.
using System;
using System.Collections.Generic;

namespace FirmwareUpdate
{
    class UpdateDevice
    {
        public readonly uint ProductID;
        /// <summary>Ask 0 sets upgrade mode, Ask 1 back to normal mode.</summary>
        public bool UpgradeMode;
        /// <summary>The length announced by 0x0101.</summary>
        public uint Len;
        /// <summary>The erase flag of 0x0103.</summary>
        public bool Erase;
        /// <summary>The function index of every valid frame received, in order.</summary>
        public readonly List<ushort> Frames = new List<ushort>();

        private readonly List<byte> pending = new List<byte>();
        private byte[] memory = new byte[0];
        private static readonly byte[] header = { 0x65, 0x5A, 0xA6, 0x5A };

        public UpdateDevice(uint productId)
        {
            ProductID = productId;
        }

        /// <summary>
        /// Takes the bytes that arrived, in any chunks, and returns the answers to every whole
        /// valid frame among them (empty when there is none).
        /// </summary>
        public byte[] Receive(byte[] data, int offset, int count)
        {
            lock (pending)
            {
                List<byte> answer = new List<byte>();
                for (int i = 0; i < count; i++) pending.Add(data[offset + i]);
                while (true)
                {
                    int start = FindHeader();
                    pending.RemoveRange(0, start < 0 ? Math.Max(0, pending.Count - 3) : start);
                    if (start < 0 || pending.Count < 16) break;
                    uint n = Word(12);
                    if (n > 1019)
                    {
                        pending.RemoveAt(0);
                        continue;
                    }
                    int size = 20 + 4 * (int)n;
                    if (pending.Count < size) break;
                    uint sum = n;
                    for (int w = 0; w < n; w++) sum += Word(16 + 4 * w);
                    if (~sum + 1 != Word(size - 4))
                    {
                        pending.RemoveAt(0);
                        continue;
                    }
                    ushort fun = (ushort)(pending[8] | pending[9] << 8);
                    Apply(fun, n);
                    Frames.Add(fun);
                    answer.AddRange(Answer(fun));
                    pending.RemoveRange(0, size);
                }
                return answer.ToArray();
            }
        }

        /// <summary>
        /// The image the board holds: the first Len bytes of what the blocks wrote.
        /// </summary>
        public byte[] Image()
        {
            byte[] image = new byte[Math.Min(Len, (uint)memory.Length)];
            Array.Copy(memory, image, image.Length);
            return image;
        }

        private int FindHeader()
        {
            for (int i = 0; i + 4 <= pending.Count; i++)
            {
                if (pending[i] == header[0] && pending[i + 1] == header[1]
                    && pending[i + 2] == header[2] && pending[i + 3] == header[3]) return i;
            }
            return -1;
        }

        private uint Word(int at)
        {
            return (uint)(pending[at] | pending[at + 1] << 8 | pending[at + 2] << 16 | pending[at + 3] << 24);
        }

        private void Apply(ushort fun, uint n)
        {
            if (n == 0) return;
            uint first = Word(16);
            switch (fun)
            {
                case 0x0100: UpgradeMode = first == 0; break;
                case 0x0101: Len = first; break;
                case 0x0103: Erase = first == 1; break;
                case 0x0102:
                case 0x0104:
                    int at = (int)first * (fun == 0x0102 ? 1024 : 256);
                    int length = 4 * ((int)n - 1);
                    if (memory.Length < at + length) Array.Resize(ref memory, at + length);
                    pending.CopyTo(20, memory, at, length);
                    break;
            }
        }

        /// <summary>
        /// Same layout: the board's product id, the function index echoed, one word 0.
        /// </summary>
        private byte[] Answer(ushort fun)
        {
            byte[] frame = new byte[24];
            Array.Copy(header, frame, 4);
            BitConverter.GetBytes(ProductID).CopyTo(frame, 4);
            BitConverter.GetBytes(fun).CopyTo(frame, 8);
            frame[12] = 1;
            BitConverter.GetBytes(~1u + 1).CopyTo(frame, 20);
            return frame;
        }
    }
}
