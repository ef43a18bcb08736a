using System;

namespace FirmwareUpdate
{
    /// <summary>
    /// Builds the frames sent to the board. Layout, every field little-endian: header 0x5AA65A65,
    /// product id, function index (2 bytes) and 2 zero bytes, word count n, n data words, then
    /// the checksum ~(n + sum of the words) + 1 with 32-bit wraparound.
    /// </summary>
    public class BuildFrame
    {
        public static byte[] CommandFormat(uint proId, ushort frameId, BaseMode cmd)
        {
            return Format(proId, frameId, cmd.GetData());
        }

        /// <summary>
        /// Word 0 is blockNo, then len bytes of data from index, four to a word; a last partial
        /// word is filled with 0xFF.
        /// </summary>
        public static byte[] BuildBlock(uint proId, ushort frameId, byte[] data, int index, int len, int blockNo)
        {
            byte[] bytes = new byte[(len + 3) / 4 * 4];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = 0xFF;
            }
            Array.Copy(data, index, bytes, 0, len);
            uint[] words = new uint[1 + bytes.Length / 4];
            words[0] = (uint)blockNo;
            for (int i = 1; i < words.Length; i++)
            {
                words[i] = BitConverter.ToUInt32(bytes, (i - 1) * 4);
            }
            return Format(proId, frameId, words);
        }

        /// <summary>
        /// Device info request (0x0003) to any board: product id 0xFFFFFFFF, no data words.
        /// </summary>
        public static byte[] Broadcast()
        {
            ProBroadcast pc = new ProBroadcast();
            return CommandFormat(0xFFFFFFFF, 0x0003, pc);
        }

        /// <summary>
        /// Fills ProductID and FunIndex from a received frame.
        /// </summary>
        public static void GetBaseMode(BaseMode mode, byte[] frame)
        {
            mode.ProductID = BitConverter.ToUInt32(frame, 4);
            mode.FunIndex = BitConverter.ToUInt16(frame, 8);
        }

        private static byte[] Format(uint proId, ushort frameId, uint[] words)
        {
            byte[] frame = new byte[20 + 4 * words.Length];
            uint sum = (uint)words.Length;
            BitConverter.GetBytes(0x5AA65A65).CopyTo(frame, 0);
            BitConverter.GetBytes(proId).CopyTo(frame, 4);
            BitConverter.GetBytes(frameId).CopyTo(frame, 8);
            BitConverter.GetBytes(words.Length).CopyTo(frame, 12);
            for (int i = 0; i < words.Length; i++)
            {
                BitConverter.GetBytes(words[i]).CopyTo(frame, 16 + 4 * i);
                sum += words[i];
            }
            BitConverter.GetBytes(~sum + 1).CopyTo(frame, 16 + 4 * words.Length);
            return frame;
        }
    }
}
