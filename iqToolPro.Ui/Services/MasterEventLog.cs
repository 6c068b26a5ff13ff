using galnoria.com.iqCommLib.Utils.IOLink.Smi;

namespace iqToolPro.Services
{
    /// <summary>
    /// One device event, stamped with when it was read. The port is 0 for the master itself.
    /// </summary>
	public sealed record LoggedEvent(DateTime Time, byte Port, EventEntry Event);

    /// <summary>
    /// The master's diagnostic log, accumulated across pages: events are read off the master as they
    /// happen (<see cref="OnEventsReceived"/>) so nothing is missed between visits to the page.
    /// </summary>
	public sealed class MasterEventLog : IDisposable
    {
        /// <summary>
        /// How often a legacy master is asked for its event queue.
        /// </summary>
        public static readonly TimeSpan LegacyCheckInterval = TimeSpan.FromSeconds(1);

        /// <summary>
        /// The most events kept; older ones are dropped.
        /// </summary>
        public const int Capacity = 1000;

        // The port a legacy master's event queue is read through.
        private const byte LegacyPort = 1;

        private readonly IMasterConnection _connection;
        private readonly AppLogService _log;
        private readonly Timer _legacyTimer;

        private readonly Lock _gate = new();
        private readonly List<LoggedEvent> _events = [];
        private IAsyncSmiClient? _client;
        /// <summary>
        /// Pages currently showing the log. Unread only grows while this is 0.
        /// </summary>
        private int _openPages;
        /// <summary>
        /// 1 while a legacy read is pending, otherwise 0.
        /// </summary>
        private int _checkRunning;

        public MasterEventLog(IMasterConnection connection, AppLogService log)
        {
            _connection = connection;
            _log = log;

            // Events arrive through the client's EventsReceived; the timer only asks legacy masters.
            _connection.StateChanged += OnStateChanged;
            // Called once here so a connection already up when the log is created gets subscribed.
            OnStateChanged();
            // The first check comes one interval after construction. The returned task is dropped,
            // so CheckLegacyAsync reports its own failures.
            _legacyTimer = new Timer(_ => _ = CheckLegacyAsync(), null, LegacyCheckInterval, LegacyCheckInterval);
        }

        /// <summary>
        /// The log changed. Raised with no lock held.
        /// </summary>
        public event Action? Changed;

        /// <summary>
        /// Newest first; a snapshot, safe to enumerate while events keep arriving.
        /// </summary>
		public IReadOnlyList<LoggedEvent> Events
        {
            get
            {
                using (_gate.EnterScope())
                {
                    // Copied under the lock, so callers never see the list change mid-enumeration.
                    return [.. _events];
                }
            }
        }

        /// <summary>
        /// Events that arrived while no page showed the log.
        /// </summary>
        public int Unread { get; private set; }

        public void PageOpened()
        {
            using (_gate.EnterScope())
            {
                _openPages++;
                // Opening any page marks everything read.
                Unread = 0;
            }

            Changed?.Invoke();
        }

        public void PageClosed()
        {
            using (_gate.EnterScope())
            {
                // Clamped so an unmatched PageClosed can't drive the count negative, which would
                // stop Unread from counting.
                _openPages = Math.Max(0, _openPages - 1);
            }
        }

        public void Clear()
        {
            using (_gate.EnterScope())
            {
                _events.Clear();
                Unread = 0;
                LastError = null;
            }

            Changed?.Invoke();
        }

        /// <summary>
        /// Why the event queue last didn't answer. Null when it last did.
        /// </summary>
        public string? LastError { get; private set; }

        public async Task CheckLegacyAsync()
        {
            // Only a connected legacy master is asked; other masters push events through
            // EventsReceived.
            if (_connection.ActiveClient != ClientKind.Legacy || _connection.State != ConnectionState.Connected ||
                _connection.Smi is not { } smi)
            {
                return;
            }

            // The timer keeps ticking while a read is still pending; don't start another.
            if (Interlocked.Exchange(ref _checkRunning, 1) == 1)
            {
                return;
            }

            try
            {
                await smi.ReadEventsAsync(LegacyPort);
            }
            catch (Exception ex)
            {
                Report(ex);
            }
            finally
            {
                // Volatile.Write makes the cleared flag visible to the timer thread that checks it
                // next.
                Volatile.Write(ref _checkRunning, 0);
            }
        }

        private void OnStateChanged()
        {
            // Null unless connected, so a disconnect unsubscribes from the old client.
            IAsyncSmiClient? client = _connection.State == ConnectionState.Connected ? _connection.Smi : null;
            using (_gate.EnterScope())
            {
                // Same client as before: it is already subscribed, so the handler isn't added
                // twice.
                if (ReferenceEquals(client, _client))
                {
                    return;
                }

                if (_client is not null)
                {
                    _client.EventsReceived -= OnEventsReceived;
                }

                _client = client;
                if (_client is not null)
                {
                    _client.EventsReceived += OnEventsReceived;
                }
            }
        }

        private void OnEventsReceived(object? sender, EventsReceivedEventArgs e)
        {
            // One timestamp for the whole batch.
            DateTime now = DateTime.Now;
            using (_gate.EnterScope())
            {
                foreach (MasterEvent masterEvent in e.Events)
                {
                    // Inserting each event at index 0 keeps newest first; within a batch, the last
                    // event ends up on top.
                    _events.Insert(0, new LoggedEvent(now, masterEvent.PortNumber, masterEvent.Event));
                    if (_openPages == 0)
                    {
                        Unread++;
                    }
                }

                if (_events.Count > Capacity)
                {
                    // Drops the oldest from the tail. For example, 995 kept plus 10 arriving gives
                    // 1005, so the last 5 go.
                    _events.RemoveRange(Capacity, _events.Count - Capacity);
                }

                // Unread can't exceed what is kept: 1200 unread with 1000 kept reads as 1000.
                Unread = Math.Min(Unread, _events.Count);
                if (e.Error is null)
                {
                    // The queue answered again, so "could not be read" is no longer the state to describe.
                    LastError = null;
                }
            }

            // A failed read is reported; Report raises Changed itself.
            if (e.Error is not null)
            {
                Report(e.Error);
                return;
            }

            Changed?.Invoke();
        }

        /// <summary>
        /// Records that the event queue didn't answer, so the page can say so.
        /// </summary>
        private void Report(Exception error)
        {
            using (_gate.EnterScope())
            {
                LastError = error.Message;
            }

            _log.LogException($"Reading the master's events failed", error);
            Changed?.Invoke();
        }

        public void Dispose()
        {
            // The timer is stopped first so no further legacy checks are scheduled while
            // unsubscribing.
            _legacyTimer.Dispose();
            _connection.StateChanged -= OnStateChanged;
            using (_gate.EnterScope())
            {
                if (_client is not null)
                {
                    _client.EventsReceived -= OnEventsReceived;
                }

                _client = null;
            }
        }
    }
}
