/*
 * Wraps an IProtocolCommunicator to read the device status and raise IO-Link events as an
 * application-level remote source. The async send raises the event, then polls the status every 20
 * ms. It reports success once the event flag has been seen set and then cleared.
 */
using System.Diagnostics;
using galnoria.com.IQCommLib;
namespace galnoria.com.iqCommLib;

public sealed class GenericDevice
{
  private readonly IProtocolCommunicator _communicator;

  public GenericDevice(IProtocolCommunicator communicator)
  {
    _communicator = communicator ?? throw new ArgumentNullException(nameof(communicator));
  }


  public static IOLEvent DeviceEvent(IOLEventType type, IOLEventMode mode, ushort code)
  {
    return new IOLEvent()
    {
      Instance = IOLEventInstance.Application,
      Source = IOLEventSource.Remote,
      Type = type,
      Mode = mode,
      Code = code
    };
  }

  public IQDevStatus GetStatus() => _communicator.getDevStatus(new List<byte>());

  public void SendEvent(IOLEvent ioLinkEvent) => _communicator.sendEvent(ioLinkEvent);

  /// <summary>
  /// Returns true only after isEvent goes set and then clear; one that never sets, or never clears
  /// within waitForMaster, gives false. With 100 ms that is about six polls. Cancellation throws
  /// from Task.Delay.
  /// </summary>
  public async Task<bool> SendEventAsync(IOLEvent ioLinkEvent, TimeSpan waitForMaster, CancellationToken ct = default)
  {
    SendEvent(ioLinkEvent);
    var elapsed = Stopwatch.StartNew();
    var raised = false;
    while (true)
    {
      if (GetStatus().isEvent)
        raised = true;
      else if (raised)
        return true;
      if (elapsed.Elapsed >= waitForMaster)
        break;
      await Task.Delay(StatusPollInterval, ct);
    }

    return false;
  }

  private static readonly TimeSpan StatusPollInterval = TimeSpan.FromMilliseconds(20);
}
