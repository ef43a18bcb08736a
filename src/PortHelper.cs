using System.IO.Ports;

namespace FirmwareUpdate
{
    /// <summary>
    /// Holds the one serial port that DataSend writes to and reads from.
    /// </summary>
    class PortHelper
    {
        private static SerialPort comPort = new SerialPort();

        /// <summary>
        /// Exists from the start, so callers may read it before any port is opened. Callers set it
        /// to null to drop the port and may read it again afterwards: a new closed port then
        /// stands in its place.
        /// </summary>
        public static SerialPort ComPort
        {
            get
            {
                if (comPort == null) comPort = new SerialPort();
                return comPort;
            }
            set
            {
                comPort = value;
            }
        }

        /// <summary>
        /// Drops the old port and opens a new one with no parity and one stop bit. False when the
        /// port cannot be opened, which callers take as "try another port".
        /// </summary>
        public static bool OpenComPort(string portName, int baudRate, int dataBits)
        {
            try
            {
                ComPort.Dispose();
                ComPort = new SerialPort(portName, baudRate, Parity.None, dataBits, StopBits.One);
                ComPort.Open();
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static void CloseComPort()
        {
            if (ComPort.IsOpen) ComPort.Close();
        }
    }
}
