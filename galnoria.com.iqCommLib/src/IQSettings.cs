/*
 * Mutable connection settings for IQComport: the port name ("auto" probes every port), baud rate
 * and millisecond timeouts. Clone makes a shallow copy, which is enough because every field is a
 * string or an int.
 */
namespace galnoria.com.IQCommLib;

public class IQSettings : ICloneable
{
    public const string AutoPort = "auto";
    string comport = IQSettings.AutoPort;
    public string Comport { get => comport; set => comport = value; }

    int baudrate = 115200;
    public int Baudrate { get => baudrate; set => baudrate = value; }
    public object Clone()
    {
        return MemberwiseClone();
    }
    public int CommTimeoutMS = 500;
    public int StatusTimerTickMS = 50;
    public int RequestTimeoutMS = 1000;
}
