/*
 * Holds serial port settings. Port and Baudrate must be set when the object is created and cannot
 * change later. Data bits default to 8, stop bits to one and parity to None.
 */
using System.IO.Ports;

namespace galnoria.com.IQCommLib
{
    public class SerialConfiguration
    {
        public required uint Port { get; init; }
        public required int Baudrate { get; init; }
        public int? InterframeTimeout { get; init; }
        public int? InterbyteTimeout { get; init; }
        public int DataBits { get; set; } = 8;
        public Parity Parity { get; set; }
        public StopBits StopBits { get; set; } = StopBits.One;
    }
}
