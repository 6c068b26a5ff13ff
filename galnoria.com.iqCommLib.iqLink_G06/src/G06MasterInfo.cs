namespace galnoria.com.iqCommLib.iqLink_G06;

/// <summary>OSS#07 master information: firmware version and serial number parsing.</summary>
public static class G06MasterInfo
{
    /// <summary>Firmware version size: 4 bytes according to OSS#01 §2.3.4.11.</summary>
    public const int VersionSize = 4;

    /// <summary>Converts the serial number to text (trailing 0x00/0xFF bytes cut off).</summary>
    public static string? SerialNumberText(byte[] serialNumber)
    {
        var length = serialNumber.Length;
        // Both 0x00 and 0xFF count as padding; an empty or all-padding number yields null.
        while (length > 0 && serialNumber[length - 1] is 0x00 or 0xFF)
            length--;

        return length == 0 ? null : System.Text.Encoding.ASCII.GetString(serialNumber, 0, length);
    }

    /// <summary>Converts the firmware version to text, e.g. 1.20.0.0.</summary>
    public static string VersionText(byte[] version)
    {
        if (version.Length != VersionSize)
            throw new InvalidDataException(
                $"Firmware version must be {VersionSize} bytes, but {version.Length} were returned.");

        return string.Join('.', version);
    }
}
