namespace iqToolPro.Services;

/// <summary>
/// How a scenario is grouped on the screen and in the report.
/// </summary>
public enum ValidationGroup { Identity, Read, Write, OutOfRange, DataStorage, BackupRestore, Snapshot, NotExercised }
