/*
 * Extends the dashboard line record with an extra reason string.
 */
using System.Numerics;

namespace iqToolPro.Services;

/// <summary>
/// Item and Label pass to the base record; only Reason is added here.
/// </summary>
public sealed record MissingLine(DashboardItem Item, string Label, string Reason) : DashboardLine(Item, Label);
