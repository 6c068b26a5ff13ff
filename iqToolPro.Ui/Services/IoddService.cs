using galnoria.com.iqCommLib.Utils.IOLink.Smi;
using galnoria.com.braroLia.Library;
using galnoria.com.braroLia.Resolution;
using Microsoft.Extensions.Configuration;
namespace iqToolPro.Services
{
    /// <summary>
    /// Identifies the device on each port, finds its IODD, and holds the resolved device the UI renders.
    /// </summary>
	public sealed class IoddService : IDisposable
    {
        // How often each polled port's device identity is read.
        private static readonly TimeSpan IdentityPollInterval = TimeSpan.FromSeconds(2);
        // While the portal is unreachable, don't retry on every poll of an unmatched port.
        private static readonly TimeSpan UnreachableBackoff = TimeSpan.FromMinutes(2);

        // The portal answered but refused the download; retrying at once would be refused too.
        private static readonly TimeSpan RefusedBackoff = TimeSpan.FromMinutes(1);

		private readonly IMasterConnection _connection;
        private readonly IIoddFinder _finder;
        private readonly IIoddCache _cache;
        private readonly AppLogService _log;
        /// <summary>
        /// Null when AutoDownload is off; Dispose allows for that.
        /// </summary>
        private readonly Timer? _identityTimer;
		private string? _language;

        /// <summary>
        /// The IODD bound to each port. A port with no entry shows raw values only.
        /// </summary>
        private readonly Dictionary<byte, LoadedIodd> _byPort = [];
        /// <summary>
        /// Identities the portal said it doesn't publish, including the IO-Link revision. Nothing
        /// here removes an entry, so such a device isn't asked for again while the service lives.
        /// </summary>
        private readonly HashSet<(ushort VendorId, uint DeviceId, string Revision)> _notPublished = [];
        /// <summary>
        /// Ports with an automatic resolve running. An overlapping pass skips the port rather than
        /// fetching the same IODD twice.
        /// </summary>
        private readonly HashSet<byte> _inFlight = [];

        // The identity each port's current IODD was resolved (or found to be missing) from, so a device
        // that stays put is only looked up once.
        private readonly Dictionary<byte, (ushort VendorId, uint DeviceId)> _lastSeen = [];

        // Ports with a manual load in progress, each counted once however many loads are running. While a
        // port is paused the automatic pass neither looks up the connected device nor clears the loaded
        // IODD out from under the upload.
        private readonly Dictionary<byte, int> _paused = [];
        private readonly Lock _gate = new();
        /// <summary>
        /// MinValue means no backoff. It is compared against UtcNow, so changes to the local clock
        /// don't shift it.
        /// </summary>
        private DateTime _portalUnreachableUntil = DateTime.MinValue;
		/// <summary>
		/// Per-port explanation shown while no IODD is loaded. Bind clears it, and so does the
		/// device leaving.
		/// </summary>
		private readonly Dictionary<byte, string> _finderNotes = [];

        public IoddService(IConfiguration configuration, IMasterConnection connection,
            IIoddFinder finder, IIoddCache cache, AppLogService log)
        {
            _connection = connection;
            _finder = finder;
            _cache = cache;
            _log = log;
            // A missing or whitespace-only setting falls back to the documents folder.
            string? root = configuration["Iodd:LibraryRoot"];
            Library = new IoddLibrary(string.IsNullOrWhiteSpace(root) ? DefaultLibraryRoot : root);

            // Without automatic download there is nothing to poll for, so the timer doesn't run.
            AutoDownload = configuration.GetValue("Iodd:AutoDownload", true);

            // How many ports, from port 1 up, are polled for their device's identity.
            PortCount = configuration.GetValue("Iodd:AutoBindPortCount", 1);
            if (AutoDownload)
            {
                // The first tick comes one interval after construction, not immediately.
                _identityTimer = new Timer(OnIdentityTick, null, IdentityPollInterval, IdentityPollInterval);
            }
        }

        /// <summary>Whether connected devices' IODDs are looked up and downloaded automatically.</summary>
        public bool AutoDownload { get; }

        /// <summary>How many ports are polled for device identity.</summary>
        public int PortCount { get; }

        /// <summary>The download cache, for the libraries page — which may clear it.</summary>
        public IIoddCache Cache => _cache;

        /// <summary>The library folder used when none is configured: IODDs under the user's documents.</summary>
        private static string DefaultLibraryRoot =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "IODDs");

        // The local IODD library.
        public IoddLibrary Library { get; }

        /// <summary>
        /// The language the loaded IODDs' texts are shown in; null for each IODD's default.
        /// </summary>
        public string? Language
        {
            get => _language;
            set
            {
                _language = value;
                // Pushes the new language into every bound device so texts switch without
                // reloading. Changed is raised even when the value didn't change.
                using (_gate.EnterScope())
                {
                    foreach (LoadedIodd loaded in _byPort.Values)
                    {
                        loaded.Device.Language = value;
                    }
                }

                Changed?.Invoke();
            }
        }

        public event Action? Changed;

        // null when nothing is bound to the port; the device rows then show only raw values.
        public LoadedIodd? For(byte port)
        {
            using (_gate.EnterScope())
            {
                return _byPort.GetValueOrDefault(port);
            }
        }

        /// <summary>
        /// Why no IODD is loaded on the port <i>right now</i>, or null.
        /// </summary>
        public string? FinderNote(byte port)
        {
            using (_gate.EnterScope())
            {
                return _finderNotes.GetValueOrDefault(port);
            }
        }

        private void SetFinderNote(byte port, string? note)
        {
            using (_gate.EnterScope())
            {
                // An unchanged note returns early so Changed isn't raised for nothing.
                if (_finderNotes.GetValueOrDefault(port) == note)
                {
                    return;
                }

                if (note is null)
                {
                    _finderNotes.Remove(port);
                }
                else
                {
                    _finderNotes[port] = note;
                }
            }

            // Raised after the lock is released, so handlers never run while holding it.
            Changed?.Invoke();
        }

		/// <summary>
        /// Looks the connected device up in the library and binds its IODD to the port.
        /// </summary>
        public async Task<LoadedIodd?> MatchFromPortAsync(byte port, CancellationToken ct = default)
        {
            IAsyncSmiClient? smi = _connection.Smi;
            if (smi is null)
            {
                // With no connection nothing is read and nothing is bound.
                return null;
            }

            PortStatusResult status = await smi.GetPortStatusAsync(port, ct);
            return MatchFromIdentity(port, status.VendorId, status.DeviceId);
        }

        /// <summary>
        /// Binds the library's IODD for the given device identity to the port.
        /// </summary>
        public LoadedIodd? MatchFromIdentity(byte port, ushort vendorId, uint deviceId)
        {
            IReadOnlyList<IoddLibraryEntry> matches = Library.Find(vendorId, deviceId);
            // An empty result leaves the port's current binding as it is.
            if (matches.Count == 0)
            {
                _log.LogInfo($"No IODD in the library for vendor {vendorId} device {deviceId} (port {port}).");
                return null;
            }

            // Find() returns newest revision first.
            IoddLibraryEntry entry = matches[0];
            try
            {
                // Load runs before Bind, so a file that fails to load leaves the previous binding
                // in place.
                ResolvedDevice resolved = IoddLibrary.Load(entry, Language);
                LoadedIodd loaded = new(resolved, IoddSource.Library, entry.FilePath);
                Bind(port, loaded);
                // Only vendor and device are claimed. A change of revision alone won't trigger
                // another automatic lookup.
                ClaimIdentity(port, vendorId, deviceId);
                _log.LogInfo($"Port {port}: matched IODD '{entry.FileName}' ({resolved.DisplayName}).");
                return loaded;
            }
            catch (Exception ex)
            {
                _log.LogException($"Failed to load IODD '{entry.FilePath}'", ex);
                return null;
            }
        }

        /// <summary>
        /// Read and resolve failures propagate to the caller; BindArchiveAsync is the caller that
        /// catches them.
        /// </summary>
        public async Task<LoadedIodd?> LoadFromStreamAsync(byte port, Stream stream,
            string fileName, IoddSource source = IoddSource.File,
            CancellationToken ct = default)
        {
            // IoddPackageReader needs a seekable stream, which a browser upload isn't.
            using MemoryStream buffer = new();
            await stream.CopyToAsync(buffer, ct);
            // Rewound so the reader starts at the first byte copied.
            buffer.Position = 0;

            IoddPackage package = IoddPackageReader.Read(buffer, fileName);
            ResolvedDevice resolved = IoddResolver.Resolve(package.Document, language: Language);
            LoadedIodd loaded = new(resolved, source, fileName, package);
            // Bound before caching, so a failed cache write never undoes the binding.
            Bind(port, loaded);
            _log.LogInfo($"Port {port}: loaded IODD '{fileName}' ({resolved.DisplayName}).");

            // A file the user chose goes into the download cache too, keyed by what the device reports,
            // so unplugging and replugging it finds the IODD rather than asking again. A downloaded one
            // is already in the cache, and a library one is a file the user keeps.
            if (source == IoddSource.File)
            {
                await CacheUploadAsync(port, buffer.ToArray(), fileName, ct);
            }

            return loaded;
        }

        /// <summary>
        /// Best effort: a port that can't report identity just isn't cached against it.
        /// </summary>
        private async Task CacheUploadAsync(byte port, byte[] content, string fileName, CancellationToken ct)
        {
            IAsyncSmiClient? smi = _connection.Smi;
            if (smi is null)
            {
                return;
            }

            try
            {
                PortStatusResult status = await smi.GetPortStatusAsync(port, ct);
                // A vendor ID of 0 is treated as no device.
                if (status.PortStatusInfo != PortStatusInfo.Operate || status.VendorId == 0)
                {
                    _log.LogInfo($"Port {port}: the uploaded IODD was not cached — no device in OPERATE to key it against.");
                    return;
                }

                // Stored under the revision the device reports, the same key ResolveAsync reads
                // the cache with.
                string revision = IIoddFinder.RevisionText(status.RevisionId);
                // The extension follows the content's signature, not the uploaded file's name.
                string extension = LooksLikeZip(content) ? ".zip" : ".xml";
                await _cache.StoreAsync(status.VendorId, status.DeviceId, revision, content, extension);
                // Claimed after storing, so the automatic pass won't replace the upload with a
                // portal download for the same device.
                ClaimIdentity(port, status.VendorId, status.DeviceId);
                _log.LogInfo($"Port {port}: cached the uploaded IODD '{fileName}' for vendor {status.VendorId} " +
                             $"device {status.DeviceId} (IO-Link {revision}).");
            }
            catch (Exception ex)
            {
                _log.LogException($"Port {port}: the uploaded IODD could not be cached", ex);
            }
        }

        // PK\x03\x04 is the zip signature; anything else is stored as plain XML.
        private static bool LooksLikeZip(byte[] content) =>
            content.Length >= 4 && content[0] == 0x50 && content[1] == 0x4B && content[2] == 0x03 && content[3] == 0x04;

        public void Clear(byte port)
        {
            // Changed is raised only when a binding was actually removed.
            bool removed;
            using (_gate.EnterScope())
            {
                removed = _byPort.Remove(port);
            }

            if (removed)
            {
                Changed?.Invoke();
            }
        }

        /// <summary>
        /// An image the IODD on the port refers to.
        /// Reads the image relative to the IODD file's folder when it isn't inside the package.
        /// </summary>
        public byte[]? Image(byte port, string name)
        {
            if (name == null || For(port) is not { } loaded)
            {
                return null;
            }

            // Images inside the package win over files beside it.
            if (loaded.Package?.Image(name) is { } inPackage)
            {
                return inPackage;
            }

            string? folder = Path.GetDirectoryName(loaded.Device.SourcePath ?? loaded.Origin);
            if (folder is null)
            {
                return null;
            }

            string? further = PathInside(folder, name);
            if (further is null)
            {
                return null;
            }

            try
            {
                // A missing file gives null, and so does an IOException while reading.
                return File.Exists(further) ? File.ReadAllBytes(further) : null;
            }
            catch (IOException)
            {
                return null;
            }
        }

        /// <summary>
        /// The full path of <paramref name="name"/> under <paramref name="folder"/>, or null when it
        /// would lie outside that folder.
        /// </summary>
        private static string? PathInside(string folder, string name)
        {
            try
            {
                // An empty folder stands for the current directory.
                string root = Path.GetFullPath(folder.Length == 0 ? "." : folder);
                // GetFullPath collapses ".." segments, and an absolute name replaces root in
                // Combine. Both then fail the prefix test below.
                string full = Path.GetFullPath(Path.Combine(root, name));
                // The trailing separator stops a sibling folder sharing the prefix from passing.
                // With root "C:\IODDs", "C:\IODDs2\a.png" would otherwise match. A name resolving
                // to root itself lacks the separator and is rejected.
                string prefix = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
                // Windows paths compare case-insensitively, others exactly.
                StringComparison comparison = OperatingSystem.IsWindows()
                    ? StringComparison.OrdinalIgnoreCase
                    : StringComparison.Ordinal;
                return full.StartsWith(prefix, comparison) ? full : null;
            }
            catch (ArgumentException)
            {
                // A malformed path makes GetFullPath throw; it is treated as lying outside.
                return null;
            }
        }

        private void Bind(byte port, LoadedIodd loaded)
        {
            // The new IODD takes the current display language before any screen sees it.
            loaded.Device.Language = Language;
            using (_gate.EnterScope())
            {
                _byPort[port] = loaded;
                // A bound IODD makes any note about why nothing is loaded obsolete.
                _finderNotes.Remove(port);
            }

            Changed?.Invoke();
        }

        /// <summary>
        /// Remembers that the IODD on the port was resolved for a device reading this identity, so the
        /// automatic pass doesn't fetch it again while the device stays put.
        /// </summary>
        private void ClaimIdentity(byte port, ushort vendorId, uint deviceId)
        {
            using (_gate.EnterScope())
            {
                _lastSeen[port] = (vendorId, deviceId);
            }
        }

        /// <summary>
        /// Holds the automatic identity pass off a port until the returned scope is disposed.
        /// A manual load needs this: the pass could otherwise notice nothing is connected and clear the
        /// IODD the load is about to bind, or re-resolve the port's IODD mid-upload.
        /// </summary>
        public IDisposable PauseAutoBind(byte port)
        {
            using (_gate.EnterScope())
            {
                // Counted, so overlapping loads on one port each hold the pause until the last one
                // ends.
                _paused[port] = _paused.GetValueOrDefault(port) + 1;
            }

            return new AutoBindPause(this, port);
        }

        private void ResumeAutoBind(byte port)
        {
            using (_gate.EnterScope())
            {
                // Resuming a port that isn't paused does nothing.
                if (!_paused.TryGetValue(port, out int count))
                {
                    return;
                }

                if (count <= 1)
                {
                    _paused.Remove(port);
                }
                else
                {
                    _paused[port] = count - 1;
                }
            }
        }

        private bool AutoBindPaused(byte port)
        {
            using (_gate.EnterScope())
            {
                return _paused.ContainsKey(port);
            }
        }

        private sealed class AutoBindPause(IoddService owner, byte port) : IDisposable
        {
            private int _disposed;

            public void Dispose()
            {
                // Disposing the scope twice releases the pause only once.
                if (Interlocked.Exchange(ref _disposed, 1) == 0)
                {
                    owner.ResumeAutoBind(port);
                }
            }
        }

        private void OnIdentityTick(object? _)
        {
            // Without a connection the tick does nothing, so no pass starts.
            if (_connection.Smi is null)
            {
                return;
            }

            // The ports are bound one after another, off the timer thread.
            _ = Task.Run(async () =>
            {
                // Each port's failure is caught and logged so later ports are still tried. The
                // task isn't awaited, so a slow pass can overlap the next tick; _inFlight keeps
                // that from resolving one port twice.
                for (byte port = 1; port <= PortCount; port++)
                {
                    try
                    {
                        await AutoBindAsync(port);
                    }
                    catch (Exception ex)
                    {
                        _log.LogException($"Automatic IODD binding failed for port {port}", ex);
                    }
                }
            });
        }

        /// <summary>
        /// Reads the identity of the device on the port and, when it changed, finds its IODD from
        /// IODDfinder or the download cache and binds it to the port.
        /// </summary>
        public async Task<LoadedIodd?> AutoBindAsync(byte port, CancellationToken ct = default)
        {
            IAsyncSmiClient? smi = _connection.Smi;
            // A paused port is left alone entirely: its status isn't read and its binding isn't
            // cleared.
            if (smi is null || AutoBindPaused(port))
            {
                return null;
            }

            PortStatusResult status = await smi.GetPortStatusAsync(port, ct);

            // A manual load can start while the status read above is in flight, so the result here may be
            // stale. Don't let it clear or replace what the load just bound.
            if (AutoBindPaused(port))
            {
                return null;
            }

            if (status.PortStatusInfo != PortStatusInfo.Operate || status.VendorId == 0)
            {
                // Forgetting the identity means the same device plugged back in is looked up
                // again.
                using (_gate.EnterScope())
                {
                    _lastSeen.Remove(port);
                }

                Clear(port);
                SetFinderNote(port, null);
                return null;
            }

            (ushort VendorId, uint DeviceId) identity = (status.VendorId, status.DeviceId);

            using (_gate.EnterScope())
            {
                // An unchanged identity returns null, not the IODD already bound.
                if (_lastSeen.TryGetValue(port, out (ushort VendorId, uint DeviceId) seen) &&
                    seen.VendorId == identity.VendorId && seen.DeviceId == identity.DeviceId)
                {
                    return null;
                }

                // Another pass is already resolving this port.
                if (!_inFlight.Add(port))
                {
                    return null;
                }
            }

            try
            {
                // The previous device's IODD goes before the lookup, so it is never shown against
                // the new device.
                Clear(port);
                SetFinderNote(port, null);
                string revision = IIoddFinder.RevisionText(status.RevisionId);
                LoadedIodd? bound = await ResolveAsync(port, status.VendorId, status.DeviceId, revision, ct);
                // Recorded even when nothing was found, so a device without an IODD isn't retried
                // until it is unplugged or replaced. If ResolveAsync throws, this is skipped and
                // the next tick tries again.
                using (_gate.EnterScope())
                {
                    _lastSeen[port] = identity;
                }

                return bound;
            }
            finally
            {
                // Released on every path, including exceptions, or the port would never be
                // resolved again.
                using (_gate.EnterScope())
                {
                    _inFlight.Remove(port);
                }
            }
        }

        private async Task<LoadedIodd?> ResolveAsync(byte port, ushort vendorId, uint deviceId,
            string revision, CancellationToken ct)
        {
            (ushort VendorId, uint DeviceId, string Revision) key = (vendorId, deviceId, revision);
            // Set only on Refused; it decides whether the user gets a note.
            string? refused = null;
            bool notConfigured = false;

            // The portal is skipped for a device it doesn't publish and while it is being backed off from;
            // the cache below is checked either way.
            bool skipPortal;
            using (_gate.EnterScope())
            {
                // For example, an Unreachable outcome at 10:00 UTC skips the portal for every
                // device until 10:02.
                skipPortal = _notPublished.Contains(key) || DateTime.UtcNow < _portalUnreachableUntil;
            }

            if (!skipPortal)
            {
                IoddFinderResult result = await _finder.DownloadAsync(vendorId, deviceId, revision, ct);
                switch (result.Outcome)
                {
                    case IoddFinderOutcome.Downloaded:
                        byte[]? archive = result.Archive;
                        // A Downloaded result without an archive falls through to the cache.
                        if (archive is not null)
                        {
                            // Cached before binding. If the archive then fails to parse, null is
                            // returned and the cache read below is not tried.
                            await _cache.StoreAsync(vendorId, deviceId, revision, archive, ".zip");
                            _log.LogInfo($"Port {port}: downloaded IODD for vendor {vendorId} device {deviceId} " +
                                         $"(IO-Link {revision}) from IODDfinder.");
                            return await BindArchiveAsync(port, archive, _cache.FileName(vendorId, deviceId, revision, ".zip"),
                                vendorId, deviceId, IoddSource.Portal, ct);
                        }

                        break;

                    case IoddFinderOutcome.NotPublished:
                        using (_gate.EnterScope())
                        {
                            // Keyed with the revision, so the same device at another IO-Link
                            // revision is still asked for.
                            _notPublished.Add(key);
                        }

                        _log.LogInfo($"Port {port}: IODDfinder has no IODD for vendor {vendorId} device {deviceId} " +
                                     $"(IO-Link {revision}).");
                        break;

                    case IoddFinderOutcome.Unreachable:
                        using (_gate.EnterScope())
                        {
                            _portalUnreachableUntil = DateTime.UtcNow + UnreachableBackoff;
                        }

                        _log.LogWarning($"IODDfinder unreachable ({result.Detail}); falling back to the cache for {UnreachableBackoff.TotalMinutes:0} minutes.");
                        break;

                    case IoddFinderOutcome.Refused:
                        // Back off briefly and try the cache; the user is told below if that has nothing.
                        using (_gate.EnterScope())
                        {
                            _portalUnreachableUntil = DateTime.UtcNow + RefusedBackoff;
                        }

                        refused = result.Detail;
                        _log.LogWarning($"Port {port}: IODDfinder refused the download for vendor {vendorId} device {deviceId} " +
                                        $"({result.Detail}); trying the cache.");
                        break;

                    case IoddFinderOutcome.NotConfigured:
                        notConfigured = true;
                        break;

                    case IoddFinderOutcome.KeyRejected:
                        // Every download would be refused the same way, so the portal is backed off from
                        // as if it were unreachable.
                        using (_gate.EnterScope())
                        {
                            // Unlike Refused, this leaves no log line and no finder note.
                            _portalUnreachableUntil = DateTime.UtcNow + UnreachableBackoff;
                        }

                        break;
                }
            }

            // Reached on every path that hasn't returned, including when the portal was skipped.
            CachedIodd? cached = await _cache.ReadAsync(vendorId, deviceId, revision);
            if (cached is not null)
            {
                _log.LogInfo($"Port {port}: using cached IODD for vendor {vendorId} device {deviceId}.");
                return await BindArchiveAsync(port, cached.Content, cached.FileName, vendorId, deviceId, IoddSource.Cache, ct);
            }

            _log.LogInfo($"Port {port}: no IODD available for vendor {vendorId} device {deviceId} " +
                         $"(IO-Link {revision}) from IODDfinder or the cache.");

            // Only a refusal or a missing key leaves a note; other misses show none. The time in it is local.
            if (refused is not null)
            {
                SetFinderNote(port, $"IODDfinder refused the download at {DateTime.Now:HH:mm:ss} ({refused}). " +
                                     "Reconnect the device after that to try again, or load the IODD as a file.");
            }
            else if (notConfigured)
            {
                SetFinderNote(port, "IODDfinder is not configured: no API key is set (Iodd:FinderKey). " +
                                    "Match the device from the library, or load the IODD as a file.");
            }

            return null;
        }

        private async Task<LoadedIodd?> BindArchiveAsync(byte port, byte[] archive, string fileName,
            ushort vendorId, uint deviceId, IoddSource source, CancellationToken ct)
        {
            if (AutoBindPaused(port))
            {
                return null;
            }

            try
            {
                using MemoryStream stream = new(archive, writable: false);
                // Portal and Cache sources skip the upload caching in LoadFromStreamAsync, so the
                // bytes aren't stored a second time.
                return await LoadFromStreamAsync(port, stream, fileName, source, ct);
            }
            catch (Exception ex)
            {
                // A malformed archive must not take the port view down with it.
                _log.LogException($"Port {port}: the IODD archive for vendor {vendorId} device {deviceId} could not be read", ex);
                return null;
            }
        }

        /// <summary>
        /// _identityTimer is null when AutoDownload is off.
        /// </summary>
        public void Dispose() => _identityTimer?.Dispose();
    }
}
