using System.IO;
using galnoria.com.iqCommLib.Utils.IOLink;
using galnoria.com.iqCommLib.Utils.IOLink.Smi;
using galnoria.com.braroLia.Codec;
using galnoria.com.braroLia.Library;
using galnoria.com.braroLia.Model;
using galnoria.com.braroLia.Resolution;
using Microsoft.Extensions.Configuration;

namespace iqToolPro.Services;

/// <summary>
/// Owns the IODD connected to each port.
///
/// A device is understood through its IODD, the description of its parameters. A port's IODD is resolved
/// from <see cref="IoddLibrary"/> matched to the device's identity (vendor + device ID, which the master
/// reads out with PortStatusInfo), downloaded or taken from the cache, or loaded from an XML/zip by the
/// operator.
/// </summary>
public sealed class IoddService : IDisposable
{
    private readonly IMasterConnection _connection;
    private readonly IIoddFinder _finder;
    private readonly IIoddCache _cache;
    private readonly AppLogService _log;
    private string? _language;
    /// <summary>
    /// Every IODD bound to a port, keyed by port number. Written and read under the gate, like
    /// the sets and maps below, which are only touched under _gate.
    /// </summary>
    private readonly Dictionary<byte, LoadedIodd> _byPort = new();
    /// <summary>
    /// Identities the portal said it does not publish, so the download is never asked for again
    /// while the service lives. The revision is part of the key, so a new IO-Link revision of the
    /// same device is asked again.
    /// </summary>
    private readonly HashSet<(ushort VendorId, uint DeviceId, string Revision)> _notPublished = new();
    /// <summary>
    /// Ports with a resolution running; the watcher skips a port already in here, so a slow
    /// download cannot be started twice.
    /// </summary>
    private readonly HashSet<byte> _inFlight = new();
    /// <summary>
    /// The identity last settled per port. While the master reports the same identity, the watcher
    /// does nothing more for that port.
    /// </summary>
    private readonly Dictionary<byte, (ushort VendorId, uint DeviceId)> _lastSeen = new();
    /// <summary>
    /// A pause count per port, so nested pauses only resume automatic binding when the last handle
    /// is disposed.
    /// </summary>
    private readonly Dictionary<byte, int> _paused = new();
    private readonly Dictionary<byte, string> _finderNotes = new();
    private readonly Lock _gate = new();
    /// <summary>
    /// UTC instant before which the portal is not asked. MinValue means no backoff is running.
    /// </summary>
    private DateTime _portalUnreachableUntil = DateTime.MinValue;

    public bool AutoDownload { get; }

    /// <summary>How many ports look for an IODD on their own.</summary>
    public int PortCount { get; }

    /// <summary>How often the connected ports are checked for a device that was not recognized before.</summary>
    private static readonly TimeSpan IdentityPollInterval = TimeSpan.FromSeconds(2);

    /// <summary>
    /// After the portal is unreachable, stop trying for a while — every port would otherwise retry the
    /// download on every check, each one timing out.
    /// </summary>
    private static readonly TimeSpan UnreachableBackoff = TimeSpan.FromMinutes(2);

    /// <summary>
    /// After the portal refuses us, stop trying for a while.
    /// </summary>
    private static readonly TimeSpan RefusedBackoff = TimeSpan.FromMinutes(1);

    /// <summary>
    /// The store of downloaded IODDs, so a device is not downloaded again every time it is connected.
    /// </summary>
    public IIoddCache Cache => _cache;

    private static string DefaultLibraryRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "IODDs");

    public IoddLibrary Library { get; }

    public event Action? Changed;

    public IoddService(
        IConfiguration configuration,
        IMasterConnection connection,
        IIoddFinder finder,
        IIoddCache cache,
        AppLogService log)
    {
        _connection = connection;
        _finder = finder;
        _cache = cache;
        _log = log;

        var root = configuration["Iodd:LibraryRoot"];
        Library = new IoddLibrary(string.IsNullOrWhiteSpace(root) ? DefaultLibraryRoot : root);

        AutoDownload = configuration.GetValue("Iodd:AutoDownload", true);
        // Ports 1 through this count are polled; 1 is the default, so only port 1 binds on its own
        // unless configured.
        PortCount = configuration.GetValue("Iodd:AutoBindPortCount", 1);
        // With automatic download off, no timer is created and the identity watcher never runs;
        // binding then only happens on request.
        if (AutoDownload)
            _identityTimer = new Timer(OnIdentityTick, null, IdentityPollInterval, IdentityPollInterval);
    }

    /// <summary>
    /// The language the description texts and parameter names are shown in, for every port. Settable so a
    /// caller can switch it at run time.
    /// </summary>
    public string? Language
    {
        get => _language;
        set
        {
            _language = value;
            // Running devices take the new language as well as those loaded later, which Bind sets
            // from this property.
            lock (_gate)
                foreach (var loaded in _byPort.Values)
                    loaded.Device.Language = value;
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// The IODD bound to a port, or null if there is none.
    /// </summary>
    public LoadedIodd? For(byte port)
    {
        lock (_gate)
        {
            _byPort.TryGetValue(port, out var loaded);
            return loaded;
        }
    }

    /// <summary>
    /// Why nothing is bound to the port, besides the library matching nothing: what the IODD finder said
    /// about the device's IODD. Null when there is nothing to report. Cleared, with the device, whenever
    /// an IODD is bound.
    /// </summary>
    public string? FinderNote(byte port)
    {
        lock (_gate)
            return _finderNotes.GetValueOrDefault(port);
    }

    private void SetFinderNote(byte port, string? note)
    {
        lock (_gate)
        {
            // An unchanged note neither writes nor raises Changed, so clearing an absent note on
            // every disconnect poll costs no redraw.
            if (_finderNotes.GetValueOrDefault(port) == note)
                return;
            if (note is null)
                _finderNotes.Remove(port);
            else
                _finderNotes[port] = note;
        }

        // The port page shows it only while the port has nothing bound, which only this service knows —
        // so every transition is announced, exactly as an IODD being bound is.
        Changed?.Invoke();
    }

    /// <summary>
    /// Resolves the IODD of whatever device is connected to the port, matching the IODD library by the
    /// device's vendor + device ID (from SMI PortStatusInfo).
    /// </summary>
    public async Task<LoadedIodd?> MatchFromPortAsync(byte port, CancellationToken ct = default)
    {
        if (_connection.Smi is not { } smi)
            return null;
        var status = await smi.GetPortStatusAsync(port, ct);
        // Whatever state the port is in, its identity is matched as read; a port not in OPERATE
        // may report vendor 0, which the library then looks up like any other.
        return MatchFromIdentity(port, status.VendorId, status.DeviceId);
    }

    /// <summary>
    /// Matches the IODD library by an identity already known and binds the newest match to the port.
    /// </summary>
    public LoadedIodd? MatchFromIdentity(byte port, ushort vendorId, uint deviceId)
    {
        var matches = Library.Find(vendorId, deviceId);
        if (matches.Count == 0)
        {
            _log.LogInfo($"No IODD in the library for vendor {vendorId} device {deviceId} (port {port}).");
            return null;
        }

        // Only the first match is loaded; the rule that it is the newest revision rests on the
        // library's ordering.
        var entry = matches[0]; // newest revision first
        try
        {
            var device = IoddLibrary.Load(entry, Language);
            var loaded = new LoadedIodd(device, IoddSource.Library, entry.FilePath);
            Bind(port, loaded);
            // Claimed after the bind, so the watcher sees this identity as settled and does not
            // replace the library IODD with a download.
            ClaimIdentity(port, vendorId, deviceId);
            _log.LogInfo($"Port {port}: matched IODD '{entry.FileName}' ({device.DisplayName}).");
            return loaded;
        }
        catch (Exception ex)
        {
            _log.LogException($"Failed to load IODD '{entry.FilePath}'", ex);
            return null;
        }
    }

    /// <summary>
    /// Loads an IODD (<c>.xml</c> or a <c>.zip</c> package) for the port.
    /// </summary>
    /// <remarks>
    /// An error while reading or resolving rejects the load, leaving the IODD already bound (if any) in place.
    /// </remarks>
    public async Task<LoadedIodd> LoadFromStreamAsync(
        byte port,
        Stream stream,
        string fileName,
        IoddSource source = IoddSource.File,
        CancellationToken ct = default)
    {
        // Copied to memory because the content is read twice: once by the package reader and
        // again, whole, for the cache.
        using var buffer = new MemoryStream();
        await stream.CopyToAsync(buffer, ct);
        // Rewound, or the reader would start at the end of the copy and see nothing.
        buffer.Position = 0;

        var package = IoddPackageReader.Read(buffer, fileName);
        var device = IoddResolver.Resolve(package.Document, language: Language);
        var loaded = new LoadedIodd(device, source, fileName, package);
        // Bound before caching, so a cache failure only logs and never undoes the load; a read or
        // resolve error throws before this and leaves the bound IODD as it was.
        Bind(port, loaded);
        _log.LogInfo($"Port {port}: loaded IODD '{fileName}' ({device.DisplayName}).");

        // An uploaded IODD joins the cache, keyed by the read-out identity. The content is stored as
        // uploaded: a zip as a zip.
        if (source == IoddSource.File)
            await CacheUploadAsync(port, buffer.ToArray(), fileName, ct);

        return loaded;
    }

    private async Task CacheUploadAsync(byte port, byte[] content, string fileName, CancellationToken ct)
    {
        if (_connection.Smi is not { } smi)
            return;
        try
        {
            var status = await smi.GetPortStatusAsync(port, ct);
            // The cache is keyed by vendor, device and revision, so without a device in OPERATE
            // there is no key to store under. Vendor 0 counts as no device.
            if (status.PortStatusInfo != PortStatusInfo.Operate || status.VendorId == 0)
            {
                _log.LogInfo($"Port {port}: the uploaded IODD was not cached — no device in OPERATE to key it against.");
                return;
            }
            var revision = IIoddFinder.RevisionText(status.RevisionId);
            // Stored with the extension its content has.
            var extension = LooksLikeZip(content) ? ".zip" : ".xml";
            await _cache.StoreAsync(status.VendorId, status.DeviceId, revision, content, extension);
            // Claimed so the watcher does not replace the upload on its next tick with a download
            // for the same identity.
            ClaimIdentity(port, status.VendorId, status.DeviceId);
            _log.LogInfo($"Port {port}: cached the uploaded IODD '{fileName}' for vendor {status.VendorId} " +
                         $"device {status.DeviceId} (IO-Link {revision}).");
        }
        catch (Exception ex)
        {
            _log.LogException($"Port {port}: the uploaded IODD could not be cached", ex);
        }
    }

    private static bool LooksLikeZip(byte[] content)
        => content.Length >= 4 && content[0] == (byte)'P' && content[1] == (byte)'K' && content[2] == 3 && content[3] == 4;

    public void Clear(byte port)
    {
        bool removed;
        lock (_gate)
            removed = _byPort.Remove(port);
        if (removed)
            Changed?.Invoke();
    }

    /// <summary>
    /// The bytes of an image referenced by the IODD's graphics for this port, or null if there are none.
    /// A <c>.zip</c> package's images take precedence; otherwise the image is read from beside the IODD's file.
    /// </summary>
    public byte[]? Image(byte port, string? name)
    {
        if (name is null || For(port) is not { } loaded)
            return null;

        if (loaded.Package?.Image(name) is { } packaged)
            return packaged;

        // An IODD without a package keeps its images as files next to the XML where it came from.
        var folder = Path.GetDirectoryName(loaded.Device.SourcePath ?? loaded.Origin);
        if (folder is null)
            return null;
        var file = Path.Combine(folder, name);
        try
        {
            // The exists check and the read are not atomic, so a file removed between them lands
            // in the IOException catch rather than failing the render.
            return File.Exists(file) ? File.ReadAllBytes(file) : null;
        }
        catch (IOException)
        {
            return null;
        }
    }

    private void Bind(byte port, LoadedIodd loaded)
    {
        // Fresh language for the just-loaded device, so its description texts match the current switcher.
        loaded.Device.Language = Language;
        lock (_gate)
        {
            _byPort[port] = loaded;
            _finderNotes.Remove(port);
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Records that a device has been seen and understood, so the watcher does not decide again for the same
    /// device.
    /// </summary>
    private void ClaimIdentity(byte port, ushort vendorId, uint deviceId)
    {
        lock (_gate)
            _lastSeen[port] = (vendorId, deviceId);
    }

    // The periodic identity watcher, so a device already connected when the tool starts gets its IODD
    // without a manual "Redetect" click.
    private readonly Timer? _identityTimer;

    /// <summary>
    /// Pauses the automatic binding of one port while something else loads its IODD — otherwise the
    /// background ticks could bind the identity-matched IODD (or start a download) in the middle of an
    /// import window. The watcher resumes again when the returned handle is disposed.
    /// </summary>
    public IDisposable PauseAutoBind(byte port)
    {
        lock (_gate)
            _paused[port] = _paused.GetValueOrDefault(port) + 1;
        return new AutoBindPause(this, port);
    }

    private void ResumeAutoBind(byte port)
    {
        lock (_gate)
        {
            // A resume with no pause recorded is ignored, so the count never goes below zero.
            if (!_paused.TryGetValue(port, out var count))
                return;
            if (count <= 1)
                _paused.Remove(port);
            else
                _paused[port] = count - 1;
        }
    }

    private bool AutoBindPaused(byte port)
    {
        lock (_gate)
            return _paused.ContainsKey(port);
    }

    private void OnIdentityTick(object? _)
    {
        if (_connection.Smi is null)
            return;
        // Run off the timer thread, which is not awaited. A new tick can start another pass before
        // this one ends; the in-flight set keeps two passes from resolving the same port together.
        _ = Task.Run(async () =>
        {
            // Sequentially, so the IO-Link master is not flooded with parallel SMI reads.
            for (byte port = 1; port <= PortCount; port++)
            {
                // One failing port is logged and the loop goes on, so a fault on one port never
                // stops the others from binding.
                try { await AutoBindAsync(port); }
                catch (Exception ex) { _log.LogException($"Automatic IODD binding failed for port {port}", ex); }
            }
        });
    }

    /// <summary>
    /// Keeps a port's IODD in step with whatever is connected to it, watched from the background poll rather
    /// than on demand, so a device that is plugged in, swapped for another, or unplugged changes the IODD
    /// on its own — without waiting for the Redetect button.
    /// </summary>
    /// <remarks>
    /// The poll only reads the port status from the master. Only a change in the device's identity leads to
    /// a new IODD being resolved — a device's state and cycle time changing say nothing about which IODD it
    /// speaks, and resolving again on those would trigger a network download on every poll.
    /// </remarks>
    public async Task<LoadedIodd?> AutoBindAsync(byte port, CancellationToken ct = default)
    {
        if (_connection.Smi is not { } smi || AutoBindPaused(port))
            return null;

        var status = await smi.GetPortStatusAsync(port, ct);

        // The pause may have begun while the status was being read — an import then owns the port's IODD.
        if (AutoBindPaused(port))
            return null;

        if (status.PortStatusInfo != PortStatusInfo.Operate || status.VendorId == 0)
        {
            // Nothing (understood) is connected: release the identity so the next device is recognized,
            // and drop the port's IODD.
            lock (_gate)
                _lastSeen.Remove(port);
            Clear(port);

            // Nothing connected any more — whatever the finder said about the last device is not to
            // outlive it.
            SetFinderNote(port, null);

            return null;
        }

        var identity = (status.VendorId, status.DeviceId);
        lock (_gate)
        {
            // An unchanged identity is the common case on every poll after the device has been settled,
            // and must cost nothing.
            if (_lastSeen.TryGetValue(port, out var seen) && seen == identity)
                return null;

            // Only one resolution per port at a time.
            if (!_inFlight.Add(port))
                return null;
        }

        try
        {
            // The old device's IODD is dropped before a possibly slow download, so a swapped
            // device is never shown with its predecessor's parameters.
            Clear(port);
            SetFinderNote(port, null);
            var revision = IIoddFinder.RevisionText(status.RevisionId);
            var loaded = await ResolveAsync(port, status.VendorId, status.DeviceId, revision, ct);
            // Recorded even when nothing could be bound, so a device with no IODD anywhere is not
            // retried every two seconds. It is retried only after it is unplugged or swapped.
            lock (_gate)
                _lastSeen[port] = identity;
            return loaded;
        }
        finally
        {
            lock (_gate)
                _inFlight.Remove(port);
        }
    }

    /// <summary>
    /// Binds the IODD for a connected device: by downloading one from IODDfinder when allowed, else from
    /// the cache — a portal that does not publish the device is not asked about it again.
    /// </summary>
    private async Task<LoadedIodd?> ResolveAsync(byte port, ushort vendorId, uint deviceId, string revision, CancellationToken ct)
    {
        var key = (vendorId, deviceId, revision);

        // What the finder said is kept for the operator — on the port page, next to the fallback — so a
        // refused download is not met with nothing but an absent device.
        string? refused = null;

        bool portalUnavailable;
        lock (_gate)
            portalUnavailable = _notPublished.Contains(key) || DateTime.UtcNow < _portalUnreachableUntil;

        if (!portalUnavailable)
        {
            var result = await _finder.DownloadAsync(vendorId, deviceId, revision, ct);
            switch (result.Outcome)
            {
                case IoddFinderOutcome.NotConfigured:
                    break; // no account, no portal — the cache may still have it

                // The guard makes a Downloaded result without an archive fall through to the cache
                // like any other miss.
                case IoddFinderOutcome.Downloaded when result.Archive is { } archive:
                    // Stored before it is bound, so the cache has the archive even if the archive
                    // fails to bind.
                    await _cache.StoreAsync(vendorId, deviceId, revision, archive, ".zip");
                    _log.LogInfo($"Port {port}: downloaded IODD for vendor {vendorId} device {deviceId} " +
                                 $"(IO-Link {revision}) from IODDfinder.");
                    return await BindArchiveAsync(port, archive, _cache.FileName(vendorId, deviceId, revision, ".zip"),
                                                  vendorId, deviceId, IoddSource.Portal, ct);

                case IoddFinderOutcome.NotPublished:
                    lock (_gate)
                        _notPublished.Add(key);
                    _log.LogInfo($"Port {port}: IODDfinder has no IODD for vendor {vendorId} device {deviceId} " +
                                 $"(IO-Link {revision}).");
                    break;

                case IoddFinderOutcome.Unreachable:
                    lock (_gate)
                        _portalUnreachableUntil = DateTime.UtcNow + UnreachableBackoff;
                    _log.LogWarning($"IODDfinder unreachable ({result.Detail}); falling back to the cache " +
                                    $"for {UnreachableBackoff.TotalMinutes:0} minutes.");
                    break;

                // A refusal is backed off for a shorter time than an unreachable portal, and its
                // detail is kept for the operator's note.
                case IoddFinderOutcome.Refused:
                    lock (_gate)
                        _portalUnreachableUntil = DateTime.UtcNow + RefusedBackoff;
                    refused = result.Detail;
                    _log.LogWarning($"Port {port}: IODDfinder refused the download for vendor {vendorId} device {deviceId} " +
                                    $"({result.Detail}); trying the cache.");
                    break;

                case IoddFinderOutcome.KeyRejected:
                    // Backed off, otherwise every poll would retry with the same rejected key.
                    lock (_gate)
                        _portalUnreachableUntil = DateTime.UtcNow + UnreachableBackoff;
                    break;
            }
        }

        // Reached after every outcome but a successful download, including when the portal was
        // skipped.
        if (await _cache.ReadAsync(vendorId, deviceId, revision) is { } cached)
        {
            _log.LogInfo($"Port {port}: using cached IODD for vendor {vendorId} device {deviceId}.");
            return await BindArchiveAsync(port, cached.Content, cached.FileName, vendorId, deviceId, IoddSource.Cache, ct);
        }

        _log.LogInfo($"Port {port}: no IODD available for vendor {vendorId} device {deviceId} " +
                     $"(IO-Link {revision}) from IODDfinder or the cache.");

        // The operator sees it where the device is — not only in the log. Only when the finder refused.
        if (refused is not null)
            SetFinderNote(port,
                $"IODDfinder refused the download at {DateTime.Now:HH:mm:ss} ({refused}). " +
                "Reconnect the device after that to try again, or load the IODD as a file.");
        return null;
    }

    private async Task<LoadedIodd?> BindArchiveAsync(byte port, byte[] archive, string fileName,
                                                     ushort vendorId, uint deviceId, IoddSource source,
                                                     CancellationToken ct)
    {
        // A manual load that began during the download keeps the port.
        if (AutoBindPaused(port))
            return null;

        try
        {
            using var stream = new MemoryStream(archive, writable: false);
            // Any error in reading or resolving is caught here and returns null, so one bad
            // archive only leaves its own port unbound.
            return await LoadFromStreamAsync(port, stream, fileName, source, ct);
        }
        catch (Exception ex)
        {
            // A corrupt or foreign archive must not take the identity watcher down with it, and the
            // device is still there — only its IODD could not be shown.
            _log.LogException($"Port {port}: the IODD archive for vendor {vendorId} device {deviceId} could not be read", ex);
            return null;
        }
    }

    public void Dispose() => _identityTimer?.Dispose();

    private sealed class AutoBindPause : IDisposable
    {
        private IoddService _owner;
        private byte _port;
        private int _disposed;

        public AutoBindPause(IoddService owner, byte port)
        {
            _owner = owner;
            _port = port;
        }

        public void Dispose()
        {
            // Exchange makes a second Dispose of the same handle a no-op, so it cannot take away
            // another holder's pause.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
                _owner.ResumeAutoBind(_port);
        }
    }
}
