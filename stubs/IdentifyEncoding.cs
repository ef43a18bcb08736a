// Stand-in for the encoding detector that the dialogs use on an image's notes; the original
// library is not served here, so detection is handed on to the UTF.Unknown package.
using System;
using UtfUnknown;

namespace FirmwareUpdate
{
    class IdentifyEncoding
    {
        /// <summary>
        /// A name that Encoding.GetEncoding accepts: "us-ascii" for no bytes, which are plain
        /// ASCII, or "OTHER" when nothing is detected in the bytes.
        /// </summary>
        public string GetEncodingName(sbyte[] bytes)
        {
            byte[] data = Array.ConvertAll(bytes, b => (byte)b);
            if (data.Length == 0)
                return "us-ascii";
            DetectionResult result = CharsetDetector.DetectFromBytes(data);
            if (result.Detected == null || result.Detected.Encoding == null)
                return "OTHER";
            return result.Detected.Encoding.WebName;
        }
    }
}
