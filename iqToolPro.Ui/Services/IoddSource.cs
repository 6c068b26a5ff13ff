namespace iqToolPro.Services;

/// <summary>Where a loaded IODD came from.</summary>
public enum IoddSource { Library, File, Portal, Cache }
