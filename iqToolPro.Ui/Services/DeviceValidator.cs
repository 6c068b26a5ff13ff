using System.Diagnostics;
using System.Text;
using galnoria.com.iqCommLib.Utils.IOLink.Smi;
using galnoria.com.braroLia.Codec;
using galnoria.com.braroLia.Model;
using galnoria.com.braroLia.Resolution;

namespace iqToolPro.Services;

/// <summary>
/// Checks what a device actually does against what its description and its page say it should do —
/// the job the description checker cannot touch, because it has no device.
/// </summary>
/// <remarks>
/// <para>
/// Each parameter gets a case per kind of mistake: the device does not answer at all, it answers
/// with the wrong shape, it accepts what its description forbids, and it refuses what its
/// description permits.
/// </para>
/// <para>
/// Writing is the only way to learn whether the device refuses a bad value, so a write case
/// puts the parameter back afterwards. A refused write that left the value alone needs no
/// restore; any other does, and a failed restore is reported as a failure, because an
/// instrument left in a state its description forbids is the one outcome this tool must
/// never produce.
/// </para>
/// </remarks>
public sealed class DeviceValidator : IValidationRunner
{
    /// <summary>
    /// Only a timeout counts as the device being gone; every other error code stays a per-case
    /// finding and the run goes on.
    /// </summary>
    internal static readonly SmiErrorCode[] Unreachable = { SmiErrorCode.IServiceTimeout };

    private const ushort VendorNameIndex = 16;
    private const ushort DetailedDeviceStatusIndex = 37;
    private const int DetailedDeviceStatusEntryOctets = 3;
    private const ushort DataStorageIndex = 3;

    private readonly IAsyncSmiClient _smi;
    private readonly ResolvedDevice _device;
    private readonly byte _port;
    private readonly AppLogService _log;
    private readonly IoddParameterAccess _access;

    public DeviceValidator(IAsyncSmiClient smi, ResolvedDevice device, byte port, AppLogService log)
    {
        _smi = smi;
        _device = device;
        _port = port;
        _log = log;
        _access = new IoddParameterAccess(smi, device, port);
    }

    /// <summary>Every case for the device's description, in the order they are worth running.</summary>
    public static IReadOnlyList<ValidationCase> BuildCases(ResolvedDevice device)
    {
        var cases = new List<ValidationCase>();
        cases.AddRange(IdentityCases(device));

        foreach (var variable in device.VariablesById.Values.OrderBy(v => v.Index).ThenBy(v => v.Id, StringComparer.Ordinal))
        {
            // The rows a variable has are the same rows the parameter page shows. A record with
            // more than one readable row also gets a case for the whole, and its rows sit under it.
            var rows = IoddMenuBuilder.Rows(device, variable);
            var whole = WholeVariableRow(device, variable);
            // A parent case is made only when at least two rows are readable. A record with a
            // single readable row shows that row alone, with no parent.
            var parentId = whole is not null && rows.Count(row => row.IsReadable) > 1 ? "read:" + whole.Key : null;

            if (whole is not null && parentId is not null)
            {
                cases.Add(new ValidationCase
                {
                    Id = parentId,
                    Group = ValidationGroup.Read,
                    Title = whole.Name,
                    Detail = Describe(whole),
                    Row = whole,
                    Expandable = true,
                });
            }

            foreach (var row in rows)
                cases.AddRange(ParameterCases(row, parentId));
        }

        cases.AddRange(DataStorageCases(device));

        foreach (var button in Commands(device))
        {
            cases.Add(new ValidationCase
            {
                Id = $"command:{button.VariableId}:{button.ButtonValue}",
                Group = ValidationGroup.NotExercised,
                Title = device.Text(button.Description) ?? $"{button.VariableId} = {button.ButtonValue}",
                Detail = $"{button.VariableId} = {button.ButtonValue}",
                SkipReason = "system command; never executed",
            });
        }

        return cases;
    }

    // A parameter with a declared length gets one case for sending octets past it. The case is
    // kept, with its reason, where the index is never written or where the parameter belongs to
    // a record that is only answered as a whole.
    private static IEnumerable<ValidationCase> LengthCases(ParameterRow row)
    {
        // There is no case when the type has neither an over-length nor an under-length probe. A
        // non-string type that does have one still gets a case, and RunLengthAsync skips it.
        if (IoddValueProbe.OverLength(row.Datatype) is null && IoddValueProbe.UnderLength(row.Datatype) is null)
            yield break;

        var skip = Blocked(row.Index) ?? (row.ParentRecord is { SubindexAccessSupported: false }
            ? "the record only answers as a whole, so one member cannot be sent at another length"
            : null);
        yield return new ValidationCase
        {
            Id = LengthPrefix + row.Key,
            Group = ValidationGroup.OutOfRange,
            Title = row.Name,
            Detail = Describe(row),
            Row = row,
            SkipReason = skip,
        };
    }

    private static IEnumerable<ValidationCase> ParameterCases(ParameterRow row, string? parentId)
    {
        if (!row.IsReadable)
        {
            yield return new ValidationCase
            {
                Id = $"skip:{row.Key}",
                Group = ValidationGroup.NotExercised,
                Title = row.Name,
                Detail = Describe(row),
                Row = row,
                ParentId = parentId,
                SkipReason = "write only; never exercised",
            };
        }
        else
        {
            yield return new ValidationCase
            {
                Id = $"read:{row.Key}",
                Group = ValidationGroup.Read,
                Title = row.Name,
                Detail = Describe(row),
                Row = row,
                ParentId = parentId,
                Expandable = HasParts(row.Datatype),
            };
        }

        // Write, range and length cases need both read and write access. Without a read, the
        // original value could not be captured to restore.
        if (!Probeable(row))
            yield break;

        yield return new ValidationCase
        {
            Id = $"write:{row.Key}",
            Group = ValidationGroup.Write,
            Title = row.Name,
            Detail = Describe(row),
            Row = row,
            ParentId = parentId,
            SkipReason = WriteSkipReason(row),
        };

        var outOfRange = IoddValueProbe.OutOfRange(row.Datatype);
        // A range case is dropped when the type makes an out-of-range value impossible or
        // meaningless. Any other reason for having no probe is kept, as a skip with that reason.
        if (outOfRange.Found || outOfRange.Refusal is not (IoddProbeRefusal.ConstraintsCoverType or IoddProbeRefusal.NoConstraints or IoddProbeRefusal.UnsupportedDatatype))
        {
            yield return new ValidationCase
            {
                Id = $"range:{row.Key}",
                Group = ValidationGroup.OutOfRange,
                Title = "Reject an out-of-range " + row.Name,
                Detail = Describe(row),
                Row = row,
                ParentId = parentId,
                SkipReason = Blocked(row.Index)
                    ?? (outOfRange.Found ? null : outOfRange.Reason),
            };
        }

        foreach (var lengthCase in LengthCases(row))
            yield return lengthCase with { ParentId = parentId };
    }

    static ParameterRow? WholeVariableRow(ResolvedDevice device, IoddVariable variable)
    {
        if (variable.Datatype is not IoddRecordType record)
            return null;

        return new ParameterRow
        {
            VariableId = variable.Id,
            Index = variable.Index,
            Subindex = 0,
            Datatype = record,
            Access = variable.AccessRights,
            Name = device.Text(variable.Name) ?? variable.Id,
            Description = device.Text(variable.Description),
            Dynamic = variable.Dynamic,
        };
    }

    /// <summary>Whether a read of this type can be unfolded into its parts.</summary>
    static bool HasParts(IoddDatatype type)
        => type is IoddArrayType or IoddOctetStringType;

    /// <summary>
    /// Data Storage and each of its subindexes, read but never written. Without the feature in
    /// the description every case is skipped.
    /// </summary>
    static IEnumerable<ValidationCase> DataStorageCases(ResolvedDevice device)
    {
        var feature = device.Features.DataStorage;
        var skip = feature ? null : "the description does not declare data storage";

        yield return new ValidationCase
        {
            Id = "datastorage:0",
            Group = ValidationGroup.DataStorage,
            Title = "Data Storage",
            Detail = $"index {DataStorageIndex}.0 · RecordT(variable) · ro",
            Expandable = feature,
            SkipReason = skip,
        };

        foreach (var (subindex, name, datatype) in DataStorageItems)
        {
            yield return new ValidationCase
            {
                Id = $"datastorage:{subindex}",
                Group = ValidationGroup.DataStorage,
                Title = name,
                Detail = $"index {DataStorageIndex}.{subindex} · {datatype}",
                ParentId = "datastorage:0",
                Expandable = subindex == 5,
                SkipReason = skip,
            };
        }
    }

    /// <summary>
    /// The device's VendorID, DeviceID and VendorName, each checked against what the description
    /// declares.
    /// </summary>
    static IEnumerable<ValidationCase> IdentityCases(ResolvedDevice device)
    {
        var identity = device.Identity;
        yield return new ValidationCase
        {
            Id = "identity:vendorId",
            Group = ValidationGroup.Identity,
            Title = "VendorID matches the description",
            Detail = $"IODD declares {identity.VendorId}",
        };
        yield return new ValidationCase
        {
            Id = "identity:deviceId",
            Group = ValidationGroup.Identity,
            Title = "DeviceID matches the description",
            Detail = "IODD declares " + DeviceIds(identity),
        };
        yield return new ValidationCase
        {
            Id = "identity:vendorName",
            Group = ValidationGroup.Identity,
            Title = "VendorName matches the description",
            Detail = $"index {VendorNameIndex}.0 · IODD declares '{identity.VendorName}'",
            SkipReason = string.IsNullOrWhiteSpace(identity.VendorName) ? "the description declares no vendorName" : null,
        };
    }

    /// <summary>
    /// Every distinct system command the description's menus offer. Never executed: there is no
    /// way to ask a device what a command will cause. The case says so rather than disappearing,
    /// because "not tested" and "passed" are different answers.
    /// </summary>
    static IEnumerable<MenuButton> Commands(ResolvedDevice device)
        => device.UserInterface.Menus
            .SelectMany(menu => menu.Items)
            .OfType<MenuButton>()
            .DistinctBy(button => (button.VariableId, button.ButtonValue));

    static bool Probeable(ParameterRow row)
        => row.IsWritable && row.IsReadable;

    /// <summary>Why a write case is skipped, or null when it runs.</summary>
    private static string? WriteSkipReason(ParameterRow row)
        => Blocked(row.Index)
            ?? (IoddValueProbe.InRange(row.Datatype, null).Found
                ? null
                : IoddValueProbe.InRange(row.Datatype, null).Reason);

    /// <summary>Why a parameter may be read but never sent anything, or null when it may.</summary>
    internal static string? Blocked(ushort index)
        => WriteBlocklist.TryGetValue(index, out var reason) ? $"index {index} is never written: {reason}" : null;

    private static readonly Dictionary<ushort, string> WriteBlocklist = new()
    {
        [IoddIndex.DeviceModeIndex] = "moving the port into another mode would interrupt validation itself"
            + "; refusing to leave a device saying the validator changed it on its own",
    };

    // Data Storage's subindexes, each read and decoded on its own; none is ever written.
    static readonly (byte Subindex, string Name, string Datatype)[] DataStorageItems =
    {
        (1, "State Command", "ReadOnly(1)"),
        (2, "State Property", $"ReadOnly({IoddIndex.DataStorageStatusLength})"),
        (3, "Size", $"UInt32(RO, {IoddIndex.DataStorageIndexListBytes * 8 + 1}, {2048})"),
        (4, "Checksum", "UInt32(RO)"),
        (5, "Data Storage Index List", $"OctetStringT(216, RO)"),
    };

    const string LengthPrefix = "length:";

    private static string Describe(ParameterRow row)
        => $"index {row.Index}.{row.Subindex} · {IoddValueProbe.TypeName(row.Datatype)} · {Access(row.Access)}";

    private static string Access(AccessRights rights)
        => rights switch
        {
            AccessRights.ReadOnly => "ro",
            AccessRights.WriteOnly => "wo",
            _ => "rw",
        };

    private static string DeviceIds(DeviceIdentity identity)
        => identity.AdditionalDeviceIds.Count != 0
            ? $"{identity.DeviceId} (+ {string.Join(", ", identity.AdditionalDeviceIds)})"
            : identity.DeviceId.ToString();

    /// <summary>
    /// Runs every case in order and reports each one as it finishes; stops once the device no
    /// longer answers at all.
    /// </summary>
    public async Task RunAllAsync(IReadOnlyList<ValidationCase> cases, IProgress<ValidationResult> progress,
        CancellationToken ct = default, IProgress<ValidationCase>? starting = null)
    {
        var done = 0;
        foreach (var item in cases)
        {
            // Cancellation is checked between cases only. A case already talking to the device is
            // allowed to finish its restore.
            ct.ThrowIfCancellationRequested();
            // A skipped case touches the device not at all, so announcing each one as it starts
            // would only make the card that is actually waiting on the device flicker past.
            if (item.SkipReason is null)
                starting?.Report(item);
            var result = await RunAsync(item, ct);
            progress.Report(result);
            done++;

            // The device stopped answering altogether, so every remaining case would only add
            // the same failure once more — and a timeout per parameter can run for minutes.
            if (result.ErrorCode is { } timeout && Unreachable.Contains(timeout))
                throw new InvalidOperationException(
                    $"Run aborted after {done} of {cases.Count} case(s): the device stopped responding ({timeout}).");
        }
    }

    /// <summary>
    /// Cannot fail: every defect of one case is reported as that case's outcome. Only
    /// <see cref="OperationCanceledException"/> propagates — cancelling shows up as one case
    /// that never finished, never as a failure.
    /// </summary>
    public async Task<ValidationResult> RunAsync(ValidationCase item, CancellationToken ct = default)
    {
        // A skipped case carries no elapsed time because nothing was timed.
        if (item.SkipReason is { } skipped)
            return Skip(skipped) with { CaseId = item.Id };

        var started = Stopwatch.GetTimestamp();
        try
        {
            var result = item.Group switch
            {
                ValidationGroup.Read => await RunReadAsync(item.Row!, ct),
                ValidationGroup.Write => await RunWriteAsync(item.Row!, ct),
                ValidationGroup.OutOfRange when item.Id.StartsWith(LengthPrefix, StringComparison.Ordinal)
                    => await RunLengthAsync(item.Row!, ct),
                ValidationGroup.OutOfRange => await RunOutOfRangeAsync(item.Row!, ct),
                ValidationGroup.DataStorage => await RunDataStorageAsync(item, ct),
                ValidationGroup.Identity => await RunIdentityAsync(item, ct),
                _ => Skip("not exercised"),
            };
            return result with { CaseId = item.Id, Elapsed = Stopwatch.GetElapsedTime(started) };
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // The exception message becomes the case's outcome, so one faulty case cannot end the
            // run.
            _log.LogException($"Port {_port} validation case {item.Id} failed", ex);
            return Fail(ex.Message) with { CaseId = item.Id, Elapsed = Stopwatch.GetElapsedTime(started) };
        }
    }

    private async Task<ValidationResult> RunIdentityAsync(ValidationCase item, CancellationToken ct)
    {
        if (item.Id == "identity:vendorName")
            return await RunVendorNameAsync(ct);

        var identity = _device.Identity;
        var status = await _smi.GetPortStatusAsync(_port, ct);

        if (item.Id == "identity:vendorId")
            return status.VendorId == identity.VendorId
                ? Pass("The device reports the VendorID the description declares.",
                    expected: $"{identity.VendorId}", actual: $"{status.VendorId}")
                : Fail("The device reports a different VendorID than the description declares.",
                    expected: $"{identity.VendorId}", actual: $"{status.VendorId}");

        // Covers accepts the main DeviceID or any of the additional ones.
        return identity.Covers(status.DeviceId)
            ? Pass("The description covers the DeviceID the device reports.",
                expected: DeviceIds(identity), actual: $"{status.DeviceId}")
            : Fail("The description does not cover the DeviceID the device reports.",
                expected: DeviceIds(identity), actual: $"{status.DeviceId}");
    }

    /// <summary>
    /// The VendorName parameter, read off the device and compared with the name the description
    /// declares. A device that refuses the read is a device error (the parameter is mandatory),
    /// not a green tick.
    /// </summary>
    private async Task<ValidationResult> RunVendorNameAsync(CancellationToken ct)
    {
        // Whitespace at either end is trimmed and case is ignored, so padding or a different case
        // still passes. A different name is only a warning.
        var expected = _device.Identity.VendorName.Trim();
        var row = VendorNameRow();

        try
        {
            var actual = (await ReadAsync(row, ct)).Value.ToText().Trim();
            return string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase)
                ? Pass("The device reports the VendorName the description declares.", expected, actual)
                : Warn("The device reports a different VendorName than the description declares.", expected: expected, actual: actual);
        }
        catch (SmiException x)
        {
            return Fail("The mandatory VendorName parameter could not be read: " + x.Message, x.ErrorCode);
        }
    }

    /// <summary>The VendorName parameter as the description declares it (index <see cref="VendorNameIndex"/>).</summary>
    private ParameterRow VendorNameRow()
    {
        // The description's own declaration wins. The built-in row, a 64-octet ISO 8859-1 string,
        // is used only when the description has no variable at that index.
        if (_device.Variable(VendorNameIndex) is { } variable)
            return IoddMenuBuilder.Rows(_device, variable)[0];

        return new ParameterRow
        {
            VariableId = "V_VendorName",
            Index = VendorNameIndex,
            Datatype = new IoddStringType(64, StringEncoding.Ascii),
            Access = AccessRights.ReadOnly,
            Name = "VendorName",
        };
    }

    private async Task<ValidationResult> RunReadAsync(ParameterRow row, CancellationToken ct)
    {
        var variable = _device.Variable(row.VariableId);
        try
        {
            var (value, data) = await ReadAsync(row, ct);
            var length = data?.Length;
            // Records and arrays are shown as raw hex when octets exist, because a decoded
            // rendering would hide the layout being checked.
            var shown = HasSubindexes(row.Datatype) && data is not null
                ? ByteArray(data)
                : Show(row, value);
            var steps = new List<ValidationStep>(2) { new("read", shown),
                new("octets", length is { } octets ? $"{octets}" : "read as a whole record") };

            var parts = Parts(row, value);

            // The checks run in order and the first finding returns. A forbidden stored value is
            // reported before any length or consistency problem.
            if (IoddValueParser.Validate(value, row.Datatype) is { } violation)
                return Warn("The device holds a value its own description forbids: " + violation, actual: shown, steps: steps) with { Parts = parts };

            // The detailed device status is an array of fixed-size entries; its answer is
            // checked against the declared entry count and entry size.
            if (row.Index == DetailedDeviceStatusIndex
                && row.Datatype is IoddArrayType status
                && value is IoddArrayValue entries)
                return DetailedDeviceStatusVerdict(status, entries, length, steps) with { Parts = parts };

            // Count what the device sent, not what its screen shows: a string longer than its
            // declared length, or of another length where the length is fixed, is a defect.
            if (length is { } received
                && row.Datatype is IoddStringType text
                && WrongStringLength(text, received) is { } reason)
                return Warn(reason, actual: shown, steps: steps) with { Parts = parts };

            // A fixed-width type means its size, not more or less: the codec pads and cuts, so
            // an answer of the wrong size would otherwise pass as silently as it decoded.
            if (length is { } octets2
                && FixedWidth(row.Datatype)
                && octets2 != IoddValueCodec.ByteLength(row.Datatype))
                return Warn(
                    $"The device returned {octets2} octet(s) where the description declares "
                    + $"{IoddValueCodec.ByteLength(row.Datatype)}.",
                    actual: shown, steps: steps) with { Parts = parts };

            // A parameter answered both whole and per subindex gives two answers for one
            // fact. They are the same data at two addresses, so they must agree.
            if (HasSubindexes(row.Datatype) && row.Subindex == 0 && data is not null)
                return (await CrossCheckAsync(row, value, data, shown, steps, ct)) with { Parts = parts };

            return Pass("Read and decoded.", actual: shown, steps: steps) with { Parts = parts };
        }
        catch (SmiException x)
        {
            return Classify(x, variable, "read");
        }
        catch (IoddCodecException x)
        {
            // The device answered, but not with the data the description says it holds.
            return Fail("The declared layout does not fit what the device returned: " + x.Message);
        }
    }

    /// <summary>
    /// Checks the detailed device status answer against the declared array: no more octets than
    /// the declared entries, and a whole number of entries. Pending events are listed either way.
    /// </summary>
    private static ValidationResult DetailedDeviceStatusVerdict(IoddArrayType status, IoddArrayValue entries,
        int? octets, List<ValidationStep> steps)
    {
        var pending = PendingEvents(entries);
        var declaredBytes = IoddValueCodec.ByteLength(status);
        steps[0] = new ValidationStep("read", $"{entries.Items.Count} entries — {pending}");
        if (octets is not null && octets > declaredBytes)
            return Warn(
                $"The device returned {octets} octet(s), more than the {status.Count} entries "
                + $"the description declares.",
                actual: pending, steps: steps);
        // This is a bit check: 6 octets is 48 bits, which is 16 three-octet entries of 24 bits
        // each, while 7 octets leaves 56 % 24 = 8 and warns.
        if (octets is not null && octets * 8 % status.Element.BitLength != 0)
            return Warn($"{octets} octet(s) is not a whole number of "
                + $"{status.Element.BitLength / 8}-octet entries.",
                actual: pending, steps: steps);

        return Pass($"Read and decoded: {entries.Items.Count} of up to {status.Count} entries. " + pending + ".",
            actual: pending, steps: steps);
    }

    static bool HasSubindexes(IoddDatatype type)
        => type is IoddRecordType or IoddArrayType;

    /// <summary>The octets as colon-separated hex, or "nothing" when there are none.</summary>
    internal static string ByteArray(ReadOnlySpan<byte> data)
        => data.Length == 0
            ? "nothing"
            : string.Join(":", data.ToArray().Select(octet => $"{octet:X2}"));

    /// <summary>
    /// Reads every subindex the whole parameter's answer names and checks each against it. A
    /// refused subindex is listed but not compared; a disagreement is only blamed on the device
    /// when a second read of the whole gives the same bytes as the first.
    /// </summary>
    private async Task<ValidationResult> CrossCheckAsync(ParameterRow row, IoddValue whole, byte[] data,
        string shown, List<ValidationStep> steps, CancellationToken ct)
    {
        // When the description declares subindex access unsupported, a refusal per subindex would
        // be expected behaviour. The whole read therefore passes without a comparison.
        if (!SubindexAccessSupported(row.Datatype))
        {
            steps.Add(new ValidationStep("subindexes", "not compared: the description says this parameter is answered only as a whole"));
            return Pass("Read and decoded.", actual: shown, steps: steps);
        }

        var members = Members(row, whole).ToList();
        var disagreed = new List<string>();
        var refused = new List<string>();
        var compared = 0;

        foreach (var (subindex, type, expected) in members)
        {
            // A record's indexer yields null for an item the whole answer did not reach, as in a
            // short answer. Such an item has nothing to compare against.
            if (expected is null) // a member the whole answer did not reach
                continue;

            byte[] member;
            try
            {
                member = (await _smi.DeviceReadAsync(_port, row.Index, subindex, ct)).Data;
            }
            catch (SmiException x)
            {
                // A refused subindex is listed but left out of compared. If every subindex is
                // refused, the case ends as a warning rather than a pass.
                refused.Add($"{subindex} ({x.ErrorCode})");
                continue;
            }

            var memberRow = new ParameterRow
            {
                VariableId = row.VariableId, Index = row.Index, Subindex = subindex,
                Datatype = type, Access = row.Access, Display = row.Display,
            };
            IoddValue offRest;
            try
            {
                offRest = IoddValueCodec.Decode(member, type);
            }
            catch (IoddCodecException x)
            {
                disagreed.Add($"subindex {subindex} did not decode on its own: {x.Message}");
                continue;
            }

            compared++;
            if (!SameValue(offRest, expected, type))
                disagreed.Add($"subindex {subindex} reads {Show(memberRow, offRest)} on its own "
                    + $"but {Show(memberRow, expected)} within the whole parameter");
        }

        if (refused.Count > 0)
            steps.Add(new ValidationStep("refused", "subindex " + string.Join(", ", refused)));
        steps.Add(new ValidationStep("subindexes", disagreed.Count == 0
            ? $"{compared} compared, all agree with the whole"
            : $"{compared} compared, {disagreed.Count} disagree"));

        if (disagreed.Count > 0)
        {
            // Two reads apart, the parameter may itself have changed, and then the whole and
            // the members each answer for a different moment. Only a disagreement that survives
            // a second look at the whole may blame the device's bookkeeping.
            if (await ChangedWhileReadingAsync(row, data, ct) is { } again)
            {
                steps.Add(new ValidationStep("read again", ByteArray(again)));
                return Warn(
                    "This parameter answered differently each time it was read, so the whole of it and "
                    + "its subindexes cannot be compared. The description does not declare it as changing "
                    + "on its own.", actual: shown, steps: steps);
            }

            // Only the first four disagreements become steps; the message still counts them all.
            foreach (var reason in disagreed.Take(4))
                steps.Add(new ValidationStep("disagrees", reason));
            return Fail(
                "The whole parameter and its subindexes do not agree: " + disagreed[0]
                + (disagreed.Count > 1 ? $", and {disagreed.Count - 1} more." : "."),
                actual: shown, steps: steps);
        }

        if (compared == 0)
            return Warn("No subindex could be read, so the whole-parameter read stands unchecked.",
                actual: shown, steps: steps);

        return Pass($"Read and decoded; {compared} subindex value(s) agree with it.",
            actual: shown, steps: steps);
    }

    /// <summary>
    /// The whole parameter read again a moment after a disagreement — the same bytes means a
    /// stable finding; anything else means the parameter itself is moving between reads.
    /// </summary>
    private async Task<byte[]?> ChangedWhileReadingAsync(ParameterRow row, byte[] before, CancellationToken ct)
    {
        try
        {
            var again = (await _smi.DeviceReadAsync(_port, row.Index, 0, ct)).Data;
            // Identical bytes return null, which means the data is stable and the disagreement is
            // the device's. Any difference returns the new bytes.
            return again.AsSpan().SequenceEqual(before) ? null : again;
        }
        catch (SmiException)
        {
            // A failed second read also returns null, so the disagreement is then reported as a
            // Fail rather than as a value that moved.
            return null; // could not tell apart — the next step reports it as it is
        }
    }

    /// <summary>
    /// Every member a decoded parameter names, with its type and decoded value — a record's
    /// items by their subindex, or an array's elements. A record item the answer did not reach
    /// decodes to null and is skipped by the caller rather than compared.
    /// </summary>
    private static IEnumerable<(byte Subindex, IoddDatatype Type, IoddValue? Value)> Members(ParameterRow row, IoddValue whole)
    {
        if (row.Datatype is IoddRecordType record)
        {
            if (whole is not IoddRecordValue members)
                yield break;
            foreach (var item in record.Items)
                yield return (item.Subindex, item.Datatype, members[item.Subindex]);
        }
        else if (row.Datatype is IoddArrayType array)
        {
            if (whole is not IoddArrayValue items)
                yield break;
            // Array elements are numbered from subindex 1, so element i of the decoded list is
            // subindex i + 1.
            for (var subindex = 1; subindex <= items.Items.Count; subindex++)
                yield return ((byte)subindex, array.Element, items.Items[subindex - 1]);
        }
    }

    private static bool SubindexAccessSupported(IoddDatatype type)
        => type switch
        {
            IoddRecordType record => record.SubindexAccessSupported,
            IoddArrayType array => array.SubindexAccessSupported,
            _ => false,
        };

    /// <summary>
    /// Every element of an array or octet of an octet string as its own step — the whole answer
    /// buries them.
    /// </summary>
    private IReadOnlyList<ValidationStep> Parts(ParameterRow row, IoddValue value)
    {
        switch (row.Datatype, value)
        {
            case (IoddArrayType array, IoddArrayValue items):
                var element = new ParameterRow
                {
                    VariableId = row.VariableId, Index = row.Index, Datatype = array.Element,
                    Access = row.Access, Display = row.Display,
                };
                return items.Items.Select((item, i) => new ValidationStep($"subindex {i + 1}", Show(element, item))).ToList();
            case (IoddOctetStringType, IoddOctetsValue octets):
                return octets.Value.Select((octet, i) => new ValidationStep($"octet {i + 1}", $"{octet:X2}")).ToList();
            default:
                return Array.Empty<ValidationStep>();
        }
    }

    private async Task<ValidationResult> RunDataStorageAsync(ValidationCase item, CancellationToken ct)
    {
        // The id carries the subindex, so "datastorage:3" reads index 3.3. Subindex 0 is the whole
        // record and falls to the default arm.
        var subindex = byte.Parse(item.Id["datastorage:".Length..]);

        byte[] data;
        try
        {
            data = (await _smi.DeviceReadAsync(_port, DataStorageIndex, subindex, ct)).Data;
        }
        catch (SmiException x)
        {
            return Warn($"The device refused index {DataStorageIndex}.{subindex}: {x.ErrorCode} "
                + $"(0x{(ushort)x.ErrorCode:X4}).", x.ErrorCode);
        }

        var steps = new List<ValidationStep>(2) { new("read", ByteArray(data)), new("octets", $"{data.Length}") };

        return subindex switch
        {
            1 => Decoded(DsCommand(data), steps),
            2 => Decoded(StateProperty(data), steps),
            3 => DataStorageSize(data, steps),
            4 => Decoded(data.Length >= 4 ? $"0x{Unsigned(data):X8}" : "too short to be a checksum", steps),
            5 => IndexList(data, steps),
            _ => Pass($"The device holds {data.Length} octet(s) of data storage information.",
                    $"{data.Length} octets", steps: steps),
        };
    }

    private static ValidationResult Decoded(string shown, List<ValidationStep> steps)
        => Pass("Read and decoded.", actual: shown, steps: steps);

    static string DsCommand(byte[] data)
        => data.Length == 0 ? "nothing" : data[0] switch
        {
            0 => "Reserved",
            1 => "DS_UploadStart",
            2 => "DS_UploadEnd",
            3 => "DS_DownloadStart",
            4 => "DS_DownloadEnd",
            5 => "DS_Break",
            _ => $"Reserved (0x{data[0]:X2})",
        };

    static string StateProperty(byte[] data)
    {
        if (data.Length == 0) return "nothing";
        // Bits 1 and 2 hold the action. For example, 0x84 gives (0x84 >> 1) & 3 = 2, which is
        // Download, with bit 7 set, meaning an upload request is pending.
        var action = (data[0] >> 1 & 0b11) switch
        {
            0 => "Inactive", 1 => "Upload", 2 => "Download", _ => "Data Storage locked",
        };
        return action + ", " + ((data[0] & 0x80) != 0 ? "DS_UPLOAD_REQ pending" : "no DS_UPLOAD_REQ");
    }

    /// <summary>
    /// The size the device reports for its saved parameters, which may not exceed 2048 octets.
    /// An empty device reports zero, so zero is legal.
    /// </summary>
    private static ValidationResult DataStorageSize(byte[] data, List<ValidationStep> steps)
    {
        if (data.Length < 4)
            return Warn("Too short to be a 32-bit size.", steps: steps);
        var size = Unsigned(data);
        var shown = $"{size} octets";
        return size <= 2048
            ? Pass("Read and decoded.", actual: shown, steps: steps)
            : Warn($"The device reports {size} octets, above the 2048 the specification allows.",
                actual: shown, steps: steps);
    }

    private ValidationResult IndexList(byte[] data, List<ValidationStep> steps)
    {
        var parts = new List<ValidationStep>();
        foreach (var address in DataStorageComparison.ParseIndexList(data))
        {
            var name = _device.Variable(address.Index) is { } variable
                ? _device.Text(variable.Name) ?? variable.Id
                : "not in the description";
            parts.Add(new ValidationStep($"index {address}", name));
        }
        steps.Add(new ValidationStep("entries", $"{parts.Count}"));

        // A device whose list names no parameters at all has either never written it or
        // refuses outright; both are facts worth a warning.
        return (parts.Count == 0
                ? Warn("The device names no parameters to save, though its description declares data storage.", steps: steps)
                : Pass($"The device saves {parts.Count} parameter(s).",
                    actual: string.Join(", ", parts.Select(e => e.Label)), steps: steps))
            with { Parts = parts };
    }

    /// <summary>
    /// Big-endian over the first four octets, so callers must make sure there are at least four.
    /// For example, 00 00 08 00 gives 2048.
    /// </summary>
    static uint Unsigned(byte[] data)
        => (uint)(data[0] << 24 | data[1] << 16 | data[2] << 8 | data[3]);

    /// <summary>
    /// Every entry that shows anything other than all-zero, with its event qualifier and event
    /// code. An entry too short to hold both is shown as its raw octets.
    /// </summary>
    private static string PendingEvents(IoddArrayValue entries)
    {
        var pending = new List<string>();
        for (var i = 0; i < entries.Items.Count; i++)
        {
            var index = i + 1;
            if (entries.Items[i] is not IoddOctetsValue { Value: var octets })
            {
                pending.Add($"#{index} {entries.Items[i].ToText()}");
                continue;
            }
            // An all-zero entry is an empty slot rather than an event. It is left out, and so is
            // not counted as pending.
            if (octets.All(b => b == 0))
                continue;

            if (octets.Length < DetailedDeviceStatusEntryOctets)
            {
                pending.Add($"#{index} {string.Join("", octets.Select(b => $"{b:X2}"))}");
                continue;
            }

            // Octet 0 is the qualifier and octets 1 and 2 are the event code, high octet first.
            // For example, 0x31 0x8C 0x20 gives code 0x8C20.
            var code = (ushort)((octets[1] << 8) | octets[2]);
            pending.Add($"#{index} {EventQualifier(octets[0])} 0x{code:X4}");
        }

        return pending.Count == 0
            ? "no pending events"
            : $"{pending.Count} pending: {string.Join(", ", pending)}";
    }

    private static string EventQualifier(byte qualifier)
    {
        // Bits 4 and 5 give the type and bits 6 and 7 the mode. For example, qualifier 0xF4 is
        // error/appears.
        var type = (qualifier >> 4 & 0b11) switch
        {
            0b01 => "notification",
            0b10 => "warning",
            0b11 => "error",
            _ => "reserved",
        };

        var mode = (qualifier >> 6 & 0b11) switch
        {
            0b01 => "single-shot",
            0b10 => "disappears",
            0b11 => "appears",
            _ => "reserved",
        };

        return $"{type}/{mode}";
    }

    private async Task<ValidationResult> RunWriteAsync(ParameterRow row, CancellationToken ct)
    {
        var variable = _device.Variable(row.VariableId);

        IoddValue original;
        try
        {
            original = (await ReadAsync(row, ct)).Value;
        }
        catch (SmiException x)
        {
            // Classify runs twice only to reuse its message. The outcome and error code come from
            // the first call; the added sentence records that the device was never written.
            return Classify(x, variable, "read") with { Message = Classify(x, variable, "read").Message + " Nothing was written." };
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception x)
        {
            // Any failure other than a refusal, such as a decode error, also stops the case before
            // writing. Without a known original value, nothing could be put back.
            return Fail("The original value could not be read, so nothing was written: " + x.Message);
        }

        var steps = new List<ValidationStep>(1) { new("before", Show(row, original)) };

        // The in-range candidate is chosen relative to the original value. In the case builder,
        // the same probe runs with null only to decide whether the case can run at all.
        var candidate = IoddValueProbe.InRange(row.Datatype, original);
        if (!candidate.Found)
            return Skip(candidate.Reason, steps: steps);

        try
        {
            await _access.WriteAsync(row, candidate.Value!, ct);
        }
        catch (SmiException x)
        {
            steps.Add(new ValidationStep("refused", $"{Show(row, candidate.Value!)} — {x.ErrorCode}"));
            // A value refusal here is a Fail because the candidate lies within the description's
            // limits. A refusal carrying any other code is left to Classify.
            return x.ErrorCode switch
            {
                SmiErrorCode.ParValOutOfRng or SmiErrorCode.ParValGtLim or SmiErrorCode.ParValLtLim
                    => Fail("The device rejected " + Show(row, candidate.Value!) + ", which its own description permits.",
                        x.ErrorCode, expected: Show(row, candidate.Value!), steps: steps),
                // The device refused on length: its treatment of the declared width disagrees
                // with the declaration.
                SmiErrorCode.ValLenOvRun or SmiErrorCode.ValLenUndRun
                    => Fail($"The device rejected the declared width of this parameter ({x.ErrorCode}).",
                        x.ErrorCode, expected: Show(row, candidate.Value!), steps: steps),
                _ => Classify(x, variable, "write") with { Steps = steps },
            };
        }

        // Accepted: read it back before the original is put back.
        steps.Add(new ValidationStep("wrote", Show(row, candidate.Value!)));
        var verdict = await VerifyAsync(row, variable, candidate.Value!, candidate.Reason, steps, ct);
        // The restore runs even when the read-back failed or disagreed. The verdict from
        // VerifyAsync is kept unless the restore itself cannot be confirmed.
        return await RestoreThenAsync(row, original, candidate.Value!, verdict, steps);
    }

    /// <summary>
    /// Sends a value the description forbids and expects the device to refuse it. The device is
    /// left holding the value it was found with, whatever it answered.
    /// </summary>
    private async Task<ValidationResult> RunOutOfRangeAsync(ParameterRow row, CancellationToken ct)
    {
        var probe = IoddValueProbe.OutOfRange(row.Datatype);
        if (!probe.Found)
            return Skip(probe.Reason);

        IoddValue actual;
        try
        {
            actual = (await ReadAsync(row, ct)).Value;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception x)
        {
            // This is Skipped rather than Fail because the device was never sent the forbidden
            // value. Only the precondition for a safe probe was missing.
            return Skip("the original value could not be read, so a write that might not be undone was not attempted: " + x.Message);
        }

        var steps = new List<ValidationStep>(2) { new("before", Show(row, actual)),
            new("tried", Show(row, probe.Value!) + " — forbidden by " + Constraints(row.Datatype)) };

        try
        {
            // Unchecked, because a checked write would refuse the very value this case exists to
            // send.
            await _access.WriteUncheckedAsync(row, probe.Value!, ct);
        }
        catch (SmiException x)
        {
            steps.Add(new ValidationStep("device", $"refused with {x.ErrorCode}"));
            var result = x.ErrorCode switch
            {
                SmiErrorCode.ParValOutOfRng or SmiErrorCode.ParValGtLim or SmiErrorCode.ParValLtLim
                    => Pass("The device refused " + Show(row, probe.Value!) + ", as it should.",
                        expected: "refused", actual: $"{x.ErrorCode}") with
                    { ErrorCode = x.ErrorCode },
                SmiErrorCode.ValLenOvRun or SmiErrorCode.ValLenUndRun
                    => Warn("The device refused " + Show(row, probe.Value!) + " on length rather than "
                        + "on value, so it did not range-check the parameter.", x.ErrorCode),
                _ => Warn($"The device refused {Show(row, probe.Value!)} with {x.ErrorCode}; expected "
                    + "ParValOutOfRng, ParValGtLim or ParValLtLim.", x.ErrorCode),
            };

            // A device may refuse a write and yet have stored it anyway, so look before
            // deciding the refusal is the whole story.
            var (now, shown) = await ValueNowAsync(row);
            // A failed confirming read leaves now null. That counts as unchanged, and the refusal
            // verdict stands as it is.
            if (now is not null && !SameValue(now, actual, row.Datatype))
            {
                steps.Add(new ValidationStep("stored", shown + " — stored despite the refusal"));
                result = result with
                {
                    Outcome = ValidationOutcome.Warning,
                    Message = result.Message + " The write was refused but the value changed to " + shown + " anyway.",
                    Steps = steps.ToArray(),
                };
                return await RestoreThenAsync(row, actual, probe.Value!, result, steps);
            }
            else
            {
                steps.Add(new ValidationStep("after", shown ?? "unknown — the confirming read failed"));
                result = result with { Steps = steps.ToArray() };
            }
            return result;
        }

        // The device accepted a value its own description forbids. That is the finding, and
        // the original value still has to be put back.
        steps.Add(new ValidationStep("device", "accepted it"));
        var verdict = Fail(
            $"The device accepted {Show(row, probe.Value!)}, which its description forbids "
            + $"({Constraints(row.Datatype)}).",
            expected: "refused", actual: Show(row, probe.Value!));
        // The device accepted the forbidden value, so it is now holding it. The restore is
        // mandatory here, and a failed restore turns this Fail into a RESTORE FAILED Fail.
        return await RestoreThenAsync(row, actual, probe.Value!, verdict, steps);
    }

    private async Task<ValidationResult> RunLengthAsync(ParameterRow row, CancellationToken ct)
    {
        if (row.Datatype is not IoddStringType text)
            return Skip("only a StringT has a length to send it past.");

        // One send past either side of the permitted length, each its own finding: a device
        // can honour one side and mishandle the other.
        var attempts = new List<(byte[] Octets, SmiErrorCode Expected)>();
        if (IoddValueProbe.OverLength(text) is { } over)
            attempts.Add((over, SmiErrorCode.ValLenOvRun));
        if (IoddValueProbe.UnderLength(text) is { } under)
            attempts.Add((under, SmiErrorCode.ValLenUndRun));
        if (attempts.Count == 0)
            return Skip("the description declares no length this parameter can be sent past.");

        var between = text.ExactLength
            ? $"exactly {text.FixedLength} octets (fixedLengthRestriction)"
            : $"at most {text.FixedLength} octets";

        IoddValue originalRaw;
        try
        {
            originalRaw = (await ReadAsync(row, ct)).Value;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception x)
        {
            return Skip("the original value could not be read, so a write that might not be undone was not attempted: " + x.Message);
        }
        var original = originalRaw;

        var steps = new List<ValidationStep>(1) { new("before", Show(row, original)) };
        var results = new List<ValidationResult>();

        foreach (var (octets, expected) in attempts)
        {
            steps.Add(new ValidationStep("tried", $"{octets.Length} octets — the description allows {between}"));

            var refused = false;
            ValidationResult verdict;
            try
            {
                await _access.WriteOctetsUncheckedAsync(row, octets, ct);
                steps.Add(new ValidationStep("device", "accepted it"));
                verdict = Fail($"The device accepted {octets.Length} octets, where its description allows {between}.");
            }
            catch (SmiException x)
            {
                refused = true;
                steps.Add(new ValidationStep("device", $"refused with {x.ErrorCode}"));
                verdict = x.ErrorCode == expected
                    ? Pass($"The device refused {octets.Length} octets with {x.ErrorCode}.") with { ErrorCode = x.ErrorCode }
                    : Warn($"The device refused {octets.Length} octets with {x.ErrorCode}; expected {expected}.", x.ErrorCode);
            }

            // A refused write that left the stored value alone needs no restore; anything
            // else is put back.
            var (now, shown) = await ValueNowAsync(row);
            // As in the out-of-range case, a null read counts as unchanged, so a refused write is
            // then not restored.
            var changed = now is not null && !SameValue(now, original, row.Datatype);
            if (refused && !changed)
            {
                steps.Add(new ValidationStep("after", shown ?? "unknown — the confirming read failed"));
                results.Add(verdict);
                continue;
            }
            if (refused)
            {
                steps.Add(new ValidationStep("stored", $"{shown} — despite the refusal"));
                verdict = verdict with
                {
                    Outcome = ValidationOutcome.Warning,
                    Message = verdict.Message + " The write was refused but the value changed to " + shown + " anyway.",
                };
            }

            // The rejected value exists only to describe what may still be on the device if the
            // restore fails. It is decoded as ASCII whatever encoding the string declares.
            var rejected = new IoddStringValue(Encoding.ASCII.GetString(octets));
            verdict = await RestoreThenAsync(row, original, rejected, verdict, steps);
            results.Add(verdict);
            // After a failed restore the remaining attempts are abandoned. Sending more would
            // stack changes onto a device that is already in an unknown state.
            if (verdict.RestoreFailed)
                return verdict;
        }

        // The worst outcome wins. For example, one Pass and one Warning give Warning, and any Fail
        // gives Fail.
        var outcome = results.Any(v => v.Outcome == ValidationOutcome.Fail) ? ValidationOutcome.Fail
            : results.Any(v => v.Outcome == ValidationOutcome.Warning) ? ValidationOutcome.Warning
            : ValidationOutcome.Pass;
        var sent = string.Join(" and ", attempts.Select(a => a.Octets.Length));
        return new ValidationResult
        {
            CaseId = "",
            Outcome = outcome,
            Message = outcome == ValidationOutcome.Pass
                ? $"The device refused {sent} octets, as it should."
                : string.Join(" ", results.Where(v => v.Outcome != ValidationOutcome.Pass).Select(v => v.Message)),
            Expected = "refused",
            Actual = string.Join(" · ", results.Select(v => v.ErrorCode?.ToString() ?? "accepted")),
            Steps = steps.ToArray(),
        };
    }

    /// <summary>Reads the written value back and says whether the device kept it.</summary>
    private async Task<ValidationResult> VerifyAsync(ParameterRow row, IoddVariable? variable, IoddValue candidate,
        string note, List<ValidationStep> steps, CancellationToken ct)
    {
        IoddValue stored;
        try
        {
            stored = (await ReadAsync(row, ct)).Value;
        }
        catch (Exception x)
        {
            steps.Add(new ValidationStep("read back", "failed: " + x.Message));
            return Fail("Wrote " + Show(row, candidate) + " but could not read it back: " + x.Message,
                expected: Show(row, candidate), steps: steps);
        }

        steps.Add(new ValidationStep("read back", Show(row, stored)));
        if (!SameValue(stored, candidate, row.Datatype))
            return Fail($"Wrote {Show(row, candidate)} but read back {Show(row, stored)}.",
                expected: Show(row, candidate), actual: Show(row, stored), steps: steps);

        // Writing this variable may change others, and only this one value is restored —
        // a warning rather than a pass, because the rest of the device may not be as it was.
        if (variable?.ModifiesOtherVariables is true)
            return Warn("Written and read back, but the description says writing this changes other "
                + "variables — only this one was restored, so check the rest of the device.",
                actual: Show(row, candidate), steps: steps);

        // A non-empty note from the probe explains why this candidate was chosen, and it goes into
        // the pass message.
        return Pass(note.Length > 0 ? $"Wrote {Show(row, candidate)} — {note}." : "Wrote " + Show(row, candidate) + " and read it back.",
            actual: Show(row, candidate), steps: steps);
    }

    /// <summary>
    /// Last step of a write case: puts the original value back and says what the device now holds.
    /// </summary>
    /// <remarks>
    /// The case verdict survives a good restore untouched; only a restore this tool cannot
    /// confirm turns it into a failure, because an instrument left in a state its own
    /// description forbids, reported as passing, is the one outcome this tool must not produce.
    /// </remarks>
    private async Task<ValidationResult> RestoreThenAsync(ParameterRow row, IoddValue original,
        IoddValue written, ValidationResult verdict, List<ValidationStep> steps)
    {
        // The restore ignores the case's token on purpose. Cancelling mid-case must not leave the
        // probe value on the device, so the write and the confirming read run to completion.
        var (error, now) = await RestoreAsync(row, original);
        steps.Add(new ValidationStep("after", now ?? "unknown — the confirming read failed"));

        if (error is null)
            return verdict with { Steps = steps.ToArray() };

        _log.LogError($"Port {_port} restore of {row.VariableId}.{row.Subindex} failed: {error}");
        var message = $"RESTORE FAILED — the device may still hold {Show(row, written)} where it held "
            + $"{Show(row, original)}: {error}. {verdict.Message}";
        return verdict with
        {
            Outcome = ValidationOutcome.Fail,
            Message = message,
            RestoreFailed = true,
            Steps = steps.ToArray(),
        };
    }

    /// <summary>Sends <paramref name="original"/> back and confirms it, returning what the device now holds.</summary>
    private async Task<(string? Error, string? Shown)> RestoreAsync(ParameterRow row, IoddValue original)
    {
        try
        {
            // Unchecked, because the original came off the device and may be a value the
            // description forbids. A checked write could then refuse to put back what was there.
            await _access.WriteUncheckedAsync(row, original, CancellationToken.None);
            var now = (await ReadAsync(row, CancellationToken.None)).Value;
            var shown = Show(row, now);
            return SameValue(now, original, row.Datatype)
                ? (null, shown)
                : ("it now reads " + shown, shown);
        }
        catch (Exception x)
        {
            return (x.Message, null);
        }
    }

    /// <summary>The parameter as it is stored now, off the device — rendered, or null when the confirming read fails.</summary>
    private async Task<(IoddValue? Value, string? Rendered)> ValueNowAsync(ParameterRow row)
    {
        try
        {
            // This read ignores cancellation as well. It decides whether a restore is needed, and
            // a cancelled read would hide a value the device stored despite refusing it.
            var value = (await ReadAsync(row, CancellationToken.None)).Value;
            return (value, Show(row, value));
        }
        catch (Exception)
        {
            return (null, null);
        }
    }

    // ---------------------------------------------------------------- wire and rendering

    /// <summary>Reads a parameter the way the parameter page does — whole for subindex 0, its own access for the rest.</summary>
    private async Task<(IoddValue Value, byte[]? Data)> ReadAsync(ParameterRow row, CancellationToken ct)
    {
        // A member of a record without per-subindex access can only be read through the
        // record, so there are no octets of its own to return.
        if (row.ParentRecord is { SubindexAccessSupported: false })
            return (await _access.ReadAsync(row, ct), null);

        // The raw octets are returned with the decoded value. Length checks and the
        // whole-against-subindex comparison need what the device actually sent, because decoding
        // can pad or cut the answer.
        var data = (await _smi.DeviceReadAsync(_port, row.Index, row.Subindex, ct)).Data;
        return (IoddValueCodec.Decode(data, row.Datatype), data);
    }

    /// <summary>What a refused read or write says about the device, by the error it answered with.</summary>
    private static ValidationResult Classify(SmiException ex, IoddVariable? variable, string action)
    {
        var mandatory = variable?.Mandatory ?? false;
        return ex.ErrorCode switch
        {
            SmiErrorCode.IdxNotAvail or SmiErrorCode.SubIdxNotAvail
                => mandatory
                    ? Fail($"The device does not implement this mandatory parameter ({ex.ErrorCode}).", ex.ErrorCode)
                    : Warn($"The device does not implement this parameter ({ex.ErrorCode}).", ex.ErrorCode),
            SmiErrorCode.IdxNotAccessible
                => Warn($"The device denied access to this parameter ({ex.ErrorCode}); it may be locked, "
                    + "or read-only in a way the description does not say.", ex.ErrorCode),
            SmiErrorCode.ServNotAvail or SmiErrorCode.ServNotAvailLocCtrl or SmiErrorCode.ServNotAvailDevCtrl
                or SmiErrorCode.FuncUnavailTemp or SmiErrorCode.AppDevNotRdy
                => Warn($"The device refused the {action} for now ({ex.ErrorCode}); it may answer in another state.", ex.ErrorCode),
            _ => Fail($"The {action} was refused: {ex.ErrorCode} (0x{(ushort)ex.ErrorCode:X4}).", ex.ErrorCode),
        };
    }

    /// <summary>Renders a value with the description's own display knowledge, which the codec alone does not have.</summary>
    private string Show(ParameterRow row, IoddValue value)
        => IoddValueFormatter.Format(value, row.Datatype, row.Display, _device);

    private static string Constraints(IoddDatatype type)
        => type is IoddSimpleDatatype simple
            ? simple.ValueRanges.Count > 0
                ? "permitted range " + string.Join(", ", simple.ValueRanges.Select(r => IoddValueParser.Describe(r, type)))
                : simple.SingleValues.Count > 0
                    ? "permitted values " + string.Join(", ", simple.SingleValues.Select(v => v.Value).Take(12))
                    : "no declared restriction"
            : "no declared restriction";

    /// <summary>
    /// Whether a type's length is its size rather than a ceiling — the codec pads and cuts on
    /// encode, so only such types expose an answer of the wrong length as a decodable value.
    /// </summary>
    private static bool FixedWidth(IoddDatatype type)
        => type is not (IoddStringType or IoddTimeType or IoddTimeSpanType or IoddProcessDataUnionType)
            && IoddValueCodec.ByteLength(type) > 0;

    /// <summary>
    /// Why a returned string answer does not match what its description declares —
    /// fixedLengthRestriction is an exact length, so a shorter answer there is the defect;
    /// without the restriction the declared length is only the ceiling.
    /// </summary>
    private static string? WrongStringLength(IoddStringType type, int received)
    {
        if (type.ExactLength)
            return received != type.FixedLength
                ? $"The device returned {received} octet(s) where fixedLengthRestriction makes the length "
                    + $"exactly {type.FixedLength}."
                : null;
        return received > type.FixedLength
            ? $"The device returned {received} octet(s) where the description allows at most {type.FixedLength}."
            : null;
    }

    // ---------------------------------------------------------------- comparison

    /// <summary>
    /// Value equality that ignores trailing padding on strings and compares octet values by
    /// their encoded bytes.
    /// </summary>
    internal static bool SameValue(IoddValue left, IoddValue right, IoddDatatype type)
    {
        if (left.Equals(right))
            return true;

        // Trailing whitespace is ignored so that a padded read-back still matches the value that
        // was written.
        if (left is IoddStringValue ls && right is IoddStringValue rs)
            return string.Equals(ls.Value.TrimEnd(), rs.Value.TrimEnd(), StringComparison.Ordinal);

        if (left is IoddOctetsValue && right is IoddOctetsValue)
        {
            try
            {
                // Octet values are compared by their encoded form, and a value that cannot be
                // encoded counts as different.
                return IoddValueCodec.Encode(left, type).AsSpan().SequenceEqual(IoddValueCodec.Encode(right, type));
            }
            catch (IoddCodecException)
            {
                return false;
            }
        }

        return false;
    }

    // ---------------------------------------------------------------- results

    private static ValidationResult Pass(string message, string? expected = null, string? actual = null,
        IReadOnlyList<ValidationStep>? steps = null)
        => new() { CaseId = "", Outcome = ValidationOutcome.Pass, Message = message,
            Expected = expected, Actual = actual, Steps = Frozen(steps) };

    private static ValidationResult Warn(string message, SmiErrorCode? code = null,
        string? expected = null, string? actual = null, IReadOnlyList<ValidationStep>? steps = null)
        => new() { CaseId = "", Outcome = ValidationOutcome.Warning, Message = message,
            Expected = expected, Actual = actual, ErrorCode = code, Steps = Frozen(steps) };

    private static ValidationResult Fail(string message, SmiErrorCode? code = null,
        string? expected = null, string? actual = null, IReadOnlyList<ValidationStep>? steps = null)
        => new() { CaseId = "", Outcome = ValidationOutcome.Fail, Message = message,
            Expected = expected, Actual = actual, ErrorCode = code, Steps = Frozen(steps) };

    private static ValidationResult Skip(string message, IReadOnlyList<ValidationStep>? steps = null)
        => new() { CaseId = "", Outcome = ValidationOutcome.Skipped, Message = message,
            Steps = Frozen(steps) };

    private static IReadOnlyList<ValidationStep> Frozen(IReadOnlyList<ValidationStep>? steps)
        => steps is { Count: > 0 } ? steps.ToArray() : Array.Empty<ValidationStep>();
}
