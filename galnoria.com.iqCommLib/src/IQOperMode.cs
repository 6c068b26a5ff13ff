namespace galnoria.com.IQCommLib
{
    /// <summary>
    /// DirectMode sits at 253, outside the contiguous range from 0 to 3.
    /// </summary>
    public enum IQOperMode
    {
        Boot = 0,                   // IOL Boot mode
        IOLMaster = 1,              // IOL Master mode
        IOLDevice = 2,              // IOL Slave mode
        IOLMonitor = 3,             // IOL Monitoring Mode
        DirectMode = 253            // Direct connection to the IQC module via RS232
    }
}
