/*
 * Tests the IODD library on the sample files under Data/888/66051. IoddLibrary finds and loads the
 * device, IoddPackageReader reads the same files from a zip, and IoddResolver merges in the
 * standard definitions. IoddValueCodec, IoddValueParser and IoddValueFormatter then turn raw
 * bytes, text and values into one another. The tests check language selection, scaled display,
 * process data records, standard references, and the validation that refuses values the
 * description forbids.
 */
using System.IO.Compression;
using galnoria.com.braroLia.Codec;
using galnoria.com.braroLia.Library;
using galnoria.com.braroLia.Model;
using galnoria.com.braroLia.Parsing;
using galnoria.com.braroLia.Resolution;
using galnoria.com.braroLia.Standard;

namespace Libraries.Tests;

/// <summary>The IODD library (006) as the app uses it: found, loaded, resolved, values shown and written.</summary>
public class IoddTests
{
    /// <summary>
    /// Data holds the folder 888/66051, for which Find must return exactly one entry.
    /// </summary>
    static readonly string Library = Path.Combine(AppContext.BaseDirectory, "Data");
    static readonly string DeviceFolder = Path.Combine(Library, "888", "66051");

    /// <summary>
    /// Single() fails the test unless Find returns exactly one match, and language picks the texts,
    /// such as "fr" for French.
    /// </summary>
    static ResolvedDevice LoadSample(string? language = null) =>
        IoddLibrary.Load(new IoddLibrary(Library).Find(888, 66051).Single(), language);

    [Fact]
    public void LibraryDevice_IsResolvedAndItsParameterDecodedFormattedAndEncoded()
    {
        var device = LoadSample("fr");
        Assert.Empty(device.Warnings);
        Assert.Equal("Capteur de distance FX-DS300", device.DisplayName);

        var setpoint = device.Variable("V_Setpoint")!.Datatype;
        var display = ((MenuVariableRef)device.Menu("M_Parameter")!.Items[0]).Display;
        // 0x01F4 is 500 raw counts, which the menu's display shows as 50.0 mm. Parsing "75.0"
        // gives 750, encoded high byte first as 0x02, 0xEE.
        var value = IoddValueCodec.Decode([0x01, 0xF4], setpoint);
        Assert.Equal("50.0 mm", IoddValueFormatter.Format(value, setpoint, display, device));
        Assert.Equal([0x02, 0xEE], IoddValueCodec.Encode(IoddValueParser.Parse("75.0", setpoint, display), setpoint));

        // Variable 68 is found by index rather than by id. Raw 2 shows as its single value's text
        // "Fast", and parsing turns the text id TI_Mode_Precise into 3.
        var mode = device.Variable(68)!.Datatype;
        Assert.Equal("Fast", IoddValueFormatter.Format(IoddValueCodec.Decode([2], mode), mode, device: device));
        Assert.Equal(new IoddUIntegerValue(3), IoddValueParser.Parse("TI_Mode_Precise", mode));
    }

    [Fact]
    public void UploadedZip_IsReadWithItsLanguageFileAndIcon_AndDecodesProcessData()
    {
        using var zip = new MemoryStream();
        // Each entry sits under a subfolder, and leaveOpen keeps the stream usable after disposing
        // the archive has written the zip's directory into it.
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
            foreach (var file in Directory.GetFiles(DeviceFolder))
                archive.CreateEntryFromFile(file, "Fictronic/66051/" + Path.GetFileName(file));
        // Rewinds the stream so the reader starts at the beginning of the zip.
        zip.Position = 0;

        // The package gives access to its images by file name, and the French texts come from the
        // language file packed beside the IODD.
        var package = IoddPackageReader.Read(zip, "upload.zip");
        Assert.NotNull(package.Image("Fictronic-FXDS300-icon.png"));
        var device = IoddResolver.Resolve(package.Document, language: "fr");
        Assert.Equal("Consigne d'apprentissage", device.Text(device.Variable("V_Setpoint")!.Name));

        // Distance 1234 in the 14 bits above the switching bit, which is set.
        var input = device.ProcessData[0].In;
        // 0x1349 is 4937, and shifted right by two it is 1234, shown in tenths as 123.4 mm. Record
        // item 2 decodes as true.
        var record = (IoddRecordValue)IoddValueCodec.Decode([0x13, 0x49], input.Datatype);
        var distance = ((IoddRecordType)input.Datatype).Item(1)!.Datatype;
        // DisplayFor takes the process data id, and For(1) picks the display of record item 1.
        var display = device.DisplayFor(input.Id)!.For(1);
        Assert.Equal("123.4 mm", IoddValueFormatter.Format(record[1]!, distance, display, device));
        Assert.Equal(new IoddBooleanValue(true), record[2]);
    }

    [Fact]
    public void StandardReferences_AreMergedWithTheStandardDefinitions()
    {
        var device = LoadSample();

        // A kept subset of the standard single values, named by the standard texts.
        var command = device.Variable(2)!;
        Assert.Equal("V_SystemCommand", command.Id);
        Assert.Equal(AccessRights.WriteOnly, command.AccessRights);
        Assert.Equal(["128", "130"], ((IoddSimpleDatatype)command.Datatype).SingleValues.Select(v => v.Value));
        Assert.Equal("Restore factory settings", IoddValueFormatter.Format(new IoddUIntegerValue(130), command.Datatype, device: device));

        // The reference's default and length restriction override the standard's.
        Assert.Equal("Fictronic GmbH", device.Variable(16)!.DefaultValue);
        Assert.Equal(16, ((IoddStringType)device.Variable("V_ApplicationSpecificTag")!.Datatype).FixedLength);
        Assert.Equal("Failure", IoddValueFormatter.Format(new IoddUIntegerValue(4), device.Variable(36)!.Datatype, device: device));

        // Events, error types and units also resolve from the standard: event 0x4000 has the type
        // Error, and error 0x80/0x11 and unit 1001 carry their standard name and symbol.
        Assert.Equal(EventType.Error, device.Event(0x4000)!.Type);
        Assert.Equal("Temperature fault – overload", device.Text(device.Event(0x4000)!.Name));
        Assert.Equal("Index not available", device.Text(device.ErrorType(0x80, 0x11)!.Name));
        Assert.Equal("°C", device.UnitSymbol(1001));

        // StandardDefinitions.Default can be queried without a device, here for the description of
        // event 0x8C10.
        var standard = StandardDefinitions.Default;
        Assert.Equal("Process data uncertain", standard.Texts.Get(standard.Event(0x8C10)!.Description));

        var document = IoddFileLoader.Load(Path.Combine(DeviceFolder, "Fictronic-FXDS300-20250115-IODD1.1.xml"));
        // A with-copy replaces the standard references with one unknown id. The resolver does not
        // throw but lists a warning that names it.
        var unknown = document with { Variables = document.Variables with { StandardRefs = [new StdVariableRef { Id = "V_Nope" }] } };
        Assert.Contains("StdVariableRef 'V_Nope' is not a standard variable.", IoddResolver.Resolve(unknown).Warnings);
    }

    [Fact]
    public void ValuesTheDescriptionForbids_AreRefused()
    {
        var device = LoadSample();
        var setpoint = device.Variable("V_Setpoint")!.Datatype;
        var mode = device.Variable("V_OperatingMode")!.Datatype;
        var label = device.Variable("V_UserLabel")!.Datatype;
        // The first argument scales raw counts by 0.1, so raw 50 and 3000 show as 5.0 and 300.0.
        var tenths = new DisplayInfo(0.1, null, 1013, "Dec.1");

        // Raw 20 shows as 2.0, below the range. Raw 0 lies outside the range yet returns null, so
        // it is allowed.
        Assert.Equal("'2.0' is outside the permitted range (5.0…300.0).", IoddValueParser.Validate(new IoddUIntegerValue(20), setpoint, tenths));
        Assert.Null(IoddValueParser.Validate(new IoddUIntegerValue(0), setpoint, tenths));
        // 4 is not among the mode's single values 1, 2 and 3, and the 17-byte string exceeds the
        // label's 16 bytes.
        Assert.Equal("'4' is not one of the permitted values (1, 2, 3).", IoddValueParser.Validate(new IoddUIntegerValue(4), mode));
        Assert.Equal("Too long: 17 of 16 bytes used.", IoddValueParser.Validate(new IoddStringValue("seventeen letters"), label));

        // Parse refuses text as well: 300 is no single value of the mode, and lower-case "fast" is
        // not taken even though "Fast" is one value's text.
        Assert.Throws<IoddCodecException>(() => IoddValueParser.Parse("300", mode));
        Assert.Throws<IoddCodecException>(() => IoddValueParser.Parse("fast", mode));
        // Shown in tenths, -0.5 would be -5 raw counts, which an unsigned value cannot hold.
        Assert.Throws<IoddCodecException>(() => IoddValueParser.Parse("-0.5", setpoint, tenths));
        // Encode refuses the over-long string on its own, without Validate being called first.
        Assert.Throws<IoddCodecException>(() => IoddValueCodec.Encode(new IoddStringValue("seventeen letters"), label));
    }
}
