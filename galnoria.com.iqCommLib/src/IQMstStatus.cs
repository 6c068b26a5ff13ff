/*
 * Plain data holders for master and device status flags and for an OD request. IOLEvent converts
 * between its fields and a 3-byte form: one byte combining instance, source, type and mode bits,
 * then a 16-bit code with the high byte first.
 */
namespace galnoria.com.IQCommLib;

public class IQMstStatus
{
    public IQMstState state;
    public bool isPDOutInvalid;
    public bool isPDInInvalid;
    public bool isEvent;
    public bool isODActive;
    public bool isNewPDOutSet;
}
public class IQMstStatus2 : IQMstStatus
{
    public bool IsIsduCaching;
    public bool IsIsduCacheEmpty;
}
public class IQDevStatus
{
    public IQDevState state;
    public bool isPDOutInvalid;
    public bool isPDInInvalid;
    public bool isEvent;
    public bool isODReq;
    public bool isNewPDInSet;
}
public class IQODRequest
{
    public IQODReqType Type = IQODReqType.Read;
    public ushort Index;
    public byte SubIndex;
    public List<byte> Data = [];
    public ushort Error;
}
public class IOLEvent
{
    public IOLEventInstance Instance;
    public IOLEventSource Source;
    public IOLEventType Type = IOLEventType.Notification;
    public IOLEventMode Mode = IOLEventMode.SingleShot;
    public ushort Code;

    public override string ToString()
    {
        return Instance.ToString() + ", " + Source + ", " + Type + ", " + Mode + ", Code " + string.Format("{0:X04}", Code);
    }

    /// <summary>
    /// Expects at least 3 bytes. Instance comes from bits 0-2, with 0 or 5-7 mapped to Unknown.
    /// Source, type and mode are masked from bits 3, 4-5 and 6-7 without shifting, so their enum
    /// values must sit at those bit positions. Code is byte1 * 256 + byte2, so 0x18, 0x00 gives
    /// 0x1800.
    /// </summary>
    public void parse(List<byte> _event)
    {
        byte mixed_byete = (byte)_event[0];
        short inst = (short)(mixed_byete & 0x07);
        if (inst == 0 || inst > 4)
        {
            Instance = IOLEventInstance.Unknown;
        }
        else
        {
            Instance = (IOLEventInstance)inst;
        }
        Source = (IOLEventSource)(mixed_byete & 0x08);
        Type = (IOLEventType)(mixed_byete & 0x30);
        Mode = (IOLEventMode)(mixed_byete & 0xc0);
        Code = (ushort)(_event[1] * 0x100 + _event[2]);
    }
    public List<byte> pack()
    {
        // The enum values are ORed back into one byte. GetBytes returns host byte order, so index
        // 1 is the high byte on little-endian hosts, which matches the order parse reads.
        return
        [
            (byte)((int)Instance | (int)Source | (int)Type | (int)Mode),
            BitConverter.GetBytes(Code)[1],
            BitConverter.GetBytes(Code)[0]
        ];
    }
}
