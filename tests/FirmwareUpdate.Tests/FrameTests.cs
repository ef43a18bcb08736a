/*
 * Builds frames with BuildFrame and reads them back with DataSend.IsFrameIntegrity and
 * BuildFrame.GetBaseMode. The asserts pin the layout: four header bytes, then 32-bit words for
 * product ID at 4, function index at 8 and payload length in words at 12, with the payload from
 * 16.
 */
using System;
using Xunit;

namespace FirmwareUpdate.Tests
{
    /// <summary>
    /// The frames BuildFrame writes, read back through the project's own readers.
    /// </summary>
    public class FrameTests
    {
        private static uint Word(byte[] frame, int at)
        {
            return BitConverter.ToUInt32(frame, at);
        }

        [Fact]
        public void CommandFormatPutsEachFieldWhereTheLayoutSays()
        {
            byte[] frame = BuildFrame.CommandFormat(0x01020304, 0x0101, new DataLen { Len = 0xA1B2C3D4 });
            Assert.Equal(24, frame.Length);
            Assert.Equal(new byte[] { 0x65, 0x5A, 0xA6, 0x5A }, new[] { frame[0], frame[1], frame[2], frame[3] });
            Assert.Equal(0x01020304u, Word(frame, 4));
            Assert.Equal(0x00000101u, Word(frame, 8));
            Assert.Equal(1u, Word(frame, 12));
            Assert.Equal(0xA1B2C3D4u, Word(frame, 16));
            Assert.True(DataSend.IsFrameIntegrity(frame, 1));
            // Flipping one payload bit must fail the check, so the check covers the payload.
            frame[16] ^= 1;
            Assert.False(DataSend.IsFrameIntegrity(frame, 1));
        }

        [Fact]
        public void BuildBlockPutsTheBlockNumberFirstAndFillsTheLastWordWith0xFF()
        {
            byte[] data = { 9, 9, 1, 2, 3, 4, 5, 6 };
            byte[] frame = BuildFrame.BuildBlock(7, 0x0102, data, 2, 5, 3);
            // The length is the block-number word plus two words for the five data bytes padded to
            // eight, which gives 3; word 16 holds the last argument, also 3.
            Assert.Equal(3u, Word(frame, 12));
            Assert.Equal(3u, Word(frame, 16));
            // Bytes 1..5 are data[2..6], and the rest of the last word is 0xFF.
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 0xFF, 0xFF, 0xFF }, new ArraySegment<byte>(frame, 20, 8));
            Assert.True(DataSend.IsFrameIntegrity(frame, 3));
        }

        [Fact]
        public void GetBaseModeReadsBackWhatCommandFormatWrote()
        {
            BaseMode mode = new BaseMode();
            BuildFrame.GetBaseMode(mode, BuildFrame.CommandFormat(0xCAFE0001, 0x0103, new PresetDel { Del = 1 }));
            Assert.Equal(0xCAFE0001u, mode.ProductID);
            Assert.Equal(0x0103, mode.FunIndex);
            // Reusing the same BaseMode shows that both fields are overwritten.
            BuildFrame.GetBaseMode(mode, BuildFrame.Broadcast());
            Assert.Equal(0xFFFFFFFFu, mode.ProductID);
            Assert.Equal(3, mode.FunIndex);
        }
    }
}
