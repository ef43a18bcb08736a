namespace FirmwareUpdate
{
    /// <summary>
    /// Base of the commands that BuildFrame.CommandFormat packs. ProductID and FunIndex are the
    /// frame's fields at offsets 4 and 8, filled by BuildFrame.GetBaseMode from a received frame.
    /// </summary>
    public class BaseMode
    {
        public uint ProductID;
        public ushort FunIndex;

        /// <summary>
        /// The data words the command carries, in frame order.
        /// </summary>
        public virtual uint[] GetData()
        {
            return new uint[0];
        }
    }

    /// <summary>
    /// 0x0100: 0 status query / enter upgrade mode, 1 back to normal mode.
    /// </summary>
    public class Ask : BaseMode
    {
        public uint AskId;

        public override uint[] GetData()
        {
            return new uint[] { AskId };
        }
    }

    /// <summary>
    /// 0x0101: length of the image before padding.
    /// </summary>
    public class DataLen : BaseMode
    {
        public uint Len;

        public override uint[] GetData()
        {
            return new uint[] { Len };
        }
    }

    /// <summary>
    /// 0x0103: 1 erases the board's records, 0 keeps them.
    /// </summary>
    public class PresetDel : BaseMode
    {
        public uint Del;

        public override uint[] GetData()
        {
            return new uint[] { Del };
        }
    }

    /// <summary>
    /// 0x0003 device info request; it carries no data words.
    /// </summary>
    public class ProBroadcast : BaseMode
    {
    }
}
