/*
 * Wraps a serial port, set to 8 data bits, no parity and one stop bit, as a transport. Send and
 * ReadExact share one lock, so no two sends or reads run at once. Send empties both port buffers
 * before writing, which drops stale bytes left from earlier exchanges before the next response is
 * read.
 */
using System.IO.Ports;

namespace galnoria.com.iqCommLib.DataLayers
{
    public abstract class SerialPortTransport : ITransport
    {
        protected readonly SerialPort _port;
        private object _lock = new object();

        public SerialPortTransport(string portName, int baudRate)
        {
            // The 5000 ms read timeout applies to each byte ReadExact reads, so a whole read can
            // wait longer than that.
            _port = new SerialPort(portName, baudRate)
            {
                DataBits = 8,
                Parity = Parity.None,
                StopBits = StopBits.One,
                ReadTimeout = 5000,
                WriteTimeout = 2000
            };
        }

        public int ReadTimeout
        {
            get { return _port.ReadTimeout; }
            set { _port.ReadTimeout = value; }
        }

        public void Open()
        {            
            _port.Open();
        }

        public void Close()
        {
            _port.Close();
        }

        public void Send(byte[] data)
        {
            lock (_lock)
            {
                _port.DiscardOutBuffer();
                _port.DiscardInBuffer();

                _port.Write(data, 0, data.Length);
            }
        }

        public byte[] ReadExact(int quantity)
        {
            byte[] response = new byte[quantity];

            lock (_lock)
            {

                // ReadByte waits up to ReadTimeout for each byte and throws TimeoutException
                // rather than returning a shorter array.
                for (int i = 0; i < quantity; i++)
                    response[i] = (byte)_port.ReadByte();
            }

            return response;
        }

        public void Dispose()
        {
            _port.Dispose();
        }

        public bool IsOpen()
        {
            return _port.IsOpen;
        }
    }
}
