namespace iqToolPro.Services;

/// <summary>
/// Which part of the report a row belongs to. Commands tail off into an expandable disclosure and Backup & Restore has
/// its own heading, so the section travels with the row instead of being inferred from the title.
/// </summary>
public enum CheckSection { Before, Identity, Parameters, DataStorage, Commands, BackupRestore, After }

/// <summary>
/// Which column of the report a check is shown in. Single covers the rows that have no column at all.
/// </summary>
public enum CheckColumn { Read, Write, OutOfRange, Single }
