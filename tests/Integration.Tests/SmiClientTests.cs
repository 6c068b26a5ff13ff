using galnoria.com.iqCommLib.Utils.IOLink.Smi;

namespace Integration.Tests;

/// <summary>The device parameter jobs, run by each SMI client against the master stand-in's device.</summary>
public abstract class SmiClientTests
{
    /// <summary>The sample device's teach setpoint: UIntegerT 16, 0 or 50..3000.</summary>
    private const ushort Setpoint = 64;

    protected abstract IAsyncSmiClient Smi { get; }

    [Fact]
    public async Task WritesADeviceParameterAndReadsItBack()
    {
        await Smi.DeviceWriteAsync(1, Setpoint, 0, [0x04, 0xD2]);

        Assert.Equal([0x04, 0xD2], (await Smi.DeviceReadAsync(1, Setpoint, 0)).Data);
    }

    [Fact]
    public async Task AnOutOfRangeWriteIsRefusedWithItsCode()
    {
        var refusal = await Assert.ThrowsAsync<SmiException>(() => Smi.DeviceWriteAsync(1, Setpoint, 0, [0x13, 0x88]));

        Assert.Equal(SmiErrorCode.ParValGtLim, refusal.ErrorCode);
    }
}
