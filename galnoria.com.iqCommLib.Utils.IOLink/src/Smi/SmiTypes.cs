using System.Collections.Generic;
using System.Linq;

namespace galnoria.com.iqCommLib.Utils.IOLink.Smi;

/// <summary>An event received from a master port.</summary>
public sealed record MasterEvent(byte PortNumber, EventEntry Event);

/// <summary>Raised when the master sends a new events notification.</summary>
public sealed class EventsReceivedEventArgs : System.EventArgs
{
    public EventsReceivedEventArgs(IReadOnlyList<MasterEvent> events, System.Exception? error = null)
    {
        Events = events;
        Error = error;
    }

    /// <summary>The newly received events.</summary>
    public IReadOnlyList<MasterEvent> Events { get; }

    /// <summary>
    /// Exception caught while handling the notification, if any.
    /// </summary>
    public System.Exception? Error { get; }
}
