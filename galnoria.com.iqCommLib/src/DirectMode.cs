/*
 * Runs a pass-through mode over a ProtocolCommunicator. Start writes the speed parameter and then
 * the operating-mode parameter. SendRecv exchanges length-prefixed raw frames, and Stop sends a
 * fixed two-byte raw frame.
 */
using galnoria.com.IQCommLib;
using galnoria.com.iqCommLib.DataTypes;

namespace galnoria.com.iqCommLib
{
  public class DirectMode
  {
    private ProtocolCommunicator _protocolCommunicator;
    public DirectMode(ProtocolCommunicator protocolCommunicator)
    {
      _protocolCommunicator = protocolCommunicator;
    }

    public void Start(IOLBaudrate baudrate)
    {
      var setBaudrate = new List<byte> { (byte)baudrate };
      _protocolCommunicator.writeIQCommPar(IQPar.IQParFDSpeed, setBaudrate);

      List<byte> setOperModeDirectModeParams = new List<byte> { 0xFD };
      _protocolCommunicator.writeIQCommPar(IQPar.IQParIQIOperMode, setOperModeDirectModeParams);
    }

    public void Stop()
    {
      List<byte> data = new List<byte> { 0x00, 0x56 };
      _protocolCommunicator.SendRecvRawData(data);
    }

    public List<byte> SendRecv(List<byte> transmitData)
    {
      // Prefixes the payload with its byte count, so three data bytes go out as 0x03 followed by
      // those three bytes.
      var tmp = new List<byte> { (byte)transmitData.Count };
      tmp.AddRange(transmitData);
      return _protocolCommunicator.SendRecvRawData(tmp);
    }
  }
}
