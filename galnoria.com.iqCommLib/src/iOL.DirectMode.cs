using System.Collections.Generic;
using System.Linq;
using galnoria.com.iqCommLib.DataTypes; 


namespace galnoria.com.iqCommLib;



public class DirectMode
{
  private IQCommLib.ProtocolCommunicator _protocolCommunicator;

  ///<summary>
  ///Creates a DirectMode instance.
  ///</summary>
  public DirectMode(IQCommLib.ProtocolCommunicator protocolCommunicator)
  {
    _protocolCommunicator = protocolCommunicator;
  }

  ///<summary>
  ///Starts the direct mode.
  ///</summary>
  ///<param name="baudrate">Baud rate for image writing.</param>
  public void Start(IOLBaudrate baudrate)
  {
    // The baud rate goes out as a single byte holding the enum value. It is written before the
    // operating mode changes to direct parameter mode.
    List<byte> write_linebaud = new() { (byte)baudrate };
    _protocolCommunicator.writeIQCommPar(IQCommLib.IQPar.IQParFDSpeed, write_linebaud);

    _protocolCommunicator.writeIQCommPar(IQCommLib.IQPar.IQParIQIOperMode, new() { (byte)DataTypes.IOLMode.DirectParameterMode });
  }

  ///<summary>
  ///Stops the direct mode.
  ///</summary>
  public void Stop()
  {
    // Sent through the raw path, the same path pass-through traffic uses while direct mode is
    // active.
    List<byte> stop = new() { 0, 0x56 };
    _protocolCommunicator.SendRecvRawData(stop);
  }



  ///<summary>
  ///Sends and receives RAW IO-Link Data. Direct Mode needs to be active to send data.<br/>
  ///For more details see <see cref="IQCommLib.ProtocolCommunicator.SendRecvRawData(List{byte})"/>.<br/>
  ///</summary>
  public List<byte> SendRecv(List<byte> transmitData)
  {
    // The length prefix is one byte, so transmitData must stay at or below 255 bytes. For example,
    // 300 bytes would be announced as 44.
    List<byte> send_data = new() { (byte)(transmitData.Count) };
    send_data.AddRange(transmitData);
    List<byte> receiveData = _protocolCommunicator.SendRecvRawData(send_data);
    return receiveData;
  }

}
