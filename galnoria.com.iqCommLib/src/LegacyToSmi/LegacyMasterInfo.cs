using System.Collections.Generic;
using galnoria.com.iqCommLib.Utils.IOLink.Smi;

namespace galnoria.com.iqCommLib.LegacyToSmi;

/// <summary>
/// The legacy master-description texts: the gadget <b>Name</b>, the
/// <b>SerialNumber</b> and the <b>Version</b>, carried by IQLink /
/// IQInterface gadgets only.
/// </summary>
public static class LegacyMasterInfo
{
    // The serial number sits at byte offset 6, bytes 6-9 of the product info.
    private const int SerialNumberOffset = 6;

    /// <summary>
    /// The gadget's name: <c>"iqLink"</c> / <c>"iqInterface"</c>;
    /// <c>null</c> for the others.
    /// </summary>
    /// <param name="identification">
    /// The gadget identity the master-identification read produced.
    /// </param>
    public static string? Name(MasterIdentResult identification) =>
        (IQGadgetID)identification.MasterId is IQGadgetID.IQLink ? "iqLink"
        : (IQGadgetID)identification.MasterId is IQGadgetID.IQInterface ? "iqInterface"
        : null;

    /// <summary>
    /// The serial number as decimal text; <c>null</c> for the
    /// 0x00000000 / 0xFFFFFFFF placeholders.
    /// </summary>
    /// <param name="productInfo">
    /// The gadget's product-info response, at least the bytes the serial
    /// field occupies.
    /// </param>
    /// <exception cref="System.IO.InvalidDataException">
    /// The response is shorter than ten bytes, too short for the serial field.
    /// </exception>
    public static string? SerialNumberText(List<byte> productInfo)
    {
        // A short response throws; null is reserved for the placeholder serial values.
        if (productInfo.Count < 10)
        {
            throw new System.IO.InvalidDataException(
                $"The product info carries {productInfo.Count} bytes, too few for the serial number at bytes 6-9.");
        }

        // Big-endian: bytes 6-9 of 00 01 E2 40 give 0x0001E240, which becomes the text "123456".
        uint serial = (uint)productInfo[6] << 24 | (uint)productInfo[7] << 16
            | (uint)productInfo[8] << 8 | productInfo[9];
        return serial is 0 or uint.MaxValue ? null : serial.ToString();
    }

    /// <summary>
    /// The master version text, built from at most the first four bytes of
    /// the software-version response.
    /// </summary>
    /// <param name="applVersion">
    /// The gadget's software-version response — possibly empty.
    /// </param>
    /// <returns>
    /// The text, or <c>null</c> when the read yielded no version or an
    /// all-zero one.
    /// </returns>
    public static string? VersionText(List<byte> applVersion)
    {
        if (applVersion.Count == 0)
        {
            return null;
        }

        // Longer responses are cut to their first four bytes. A two-byte response passes both
        // bytes with a count of 2.
        var version = new IQVersion(applVersion, (uint)System.Math.Min(applVersion.Count, 4));
        return version.IsEqual(0, 0, 0, 0) ? null : version.ToString();
    }
}
