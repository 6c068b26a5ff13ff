using galnoria.com.iqCommLib.Utils.IOLink.Smi;
using galnoria.com.braroLia.Model;
using galnoria.com.braroLia.Resolution;

namespace iqToolPro.Services;

/// <summary>
/// One line of the Test page's menus.
///
/// `Depth` is assigned by the builder, not taken from the IODD.
/// </summary>
public abstract record MenuEntry
{
    /// The IODD condition attached to the menu line.
    public required IoddCondition Condition { get; init; }

    public int Depth { get; init; }
}

/// One parameter row.
public sealed record ParameterEntry(ParameterRow Row) : MenuEntry;

/// A line that opens another menu.
public sealed record SubmenuEntry(string MenuId, string Name) : MenuEntry;

/// A line that triggers a device button rather than reading a parameter.
public sealed record ButtonEntry(MenuButton Button, string Label, string? StartedMessage) : MenuEntry;

/// <summary>
/// Turning the IODD's menu structure into rows we can show and can operate.
///
/// A MenuVariableRef names one variable for the whole variable, and a
/// MenuRecordItemRef names one member of a RecordT so that it gets its own row.
/// </summary>
public static class IoddMenuBuilder
{
    /// A menu and everything under it, depth-first, lines in document order.
    ///
    /// Returned flat rather than nested: the page renders one list and indents
    /// by Depth.
    public static IReadOnlyList<MenuEntry> BuildTree(ResolvedDevice device, IoddMenu menu)
    {
        var entries = new List<MenuEntry>();
        Expand(device, menu, 0, new HashSet<string>(), entries);
        return entries;
    }

    private static void Expand(ResolvedDevice device, IoddMenu? menu, int depth,
        HashSet<string> ancestors, List<MenuEntry> entries)
    {
        if (menu is null)
        {
            return;
        }

        // A menu that reaches itself through its own submenus is not expanded a
        // second time. Only the menus on the current path are tracked, so a menu
        // used in two separate places is expanded in both.
        if (!ancestors.Add(menu.Id))
        {
            return;
        }

        foreach (var line in Build(device, menu))
        {
            // Build leaves every line at depth zero. The real depth is stamped on a copy here, so
            // the records from Build are never changed.
            var placed = line with { Depth = depth };
            entries.Add(placed);

            if (placed is SubmenuEntry submenu)
            {
                // A submenu whose id does not resolve gives null and adds nothing under its line.
                // The submenu line itself still stays in the list.
                Expand(device, device.Menu(submenu.MenuId), depth + 1, ancestors, entries);
            }
        }

        // Without this removal, a menu used under two different parents would only be expanded
        // under the first.
        ancestors.Remove(menu.Id);
    }

    public static IReadOnlyList<MenuEntry> Build(ResolvedDevice device, IoddMenu? menu)
    {
        if (menu is null)
        {
            return Array.Empty<MenuEntry>();
        }

        var entries = new List<MenuEntry>();

        foreach (var item in menu.Items)
        {
            // Item kinds not matched here are skipped without adding a line.
            switch (item)
            {
                // The whole variable as one row (MenuVariableRef).
                case MenuVariableRef reference:
                    AddVariable(device, entries, reference);
                    break;

                // One member of a record variable (MenuRecordItemRef).
                case MenuRecordItemRef reference:
                    AddRecordItem(device, entries, reference);
                    break;

                case MenuSubmenuRef sub:
                    entries.Add(new SubmenuEntry(
                        sub.MenuId, device.Text(device.Menu(sub.MenuId)?.Name) ?? sub.MenuId)
                    { Condition = sub.Condition });
                    break;

                case MenuButton button:
                    // The device's own label for the button, falling back to
                    // its button value.
                    entries.Add(new ButtonEntry(button,
                        device.Text(button.Description) ?? button.ButtonValue,
                        device.Text(button.ActionStartedMessage))
                    { Condition = button.Condition });
                    break;
            }
        }

        return entries;
    }

    /// The rows for one variable, without any menu at all.
    ///
    /// A record variable gives one row per member; any other variable gives
    /// a single row.
    public static IReadOnlyList<ParameterRow> Rows(
        ResolvedDevice device, IoddVariable variable,
        DisplayInfo? display = null)
    {
        display ??= DisplayInfo.None;

        // A record variable gives one row per member, all with the same Index and each with its
        // own Subindex. For a record with members 1..3, the result is three rows.
        if (variable.Datatype is IoddRecordType record)
        {
            return record.Items
                .Select(member => MemberRow(device, variable, record, member,
                    variable.AccessRights, display))
                .ToList();
        }

        return new[]
        {
            new ParameterRow
            {
                // Subindex 0 stands for the whole variable.
                VariableId = variable.Id,
                Index = variable.Index,
                Subindex = 0,
                Datatype = variable.Datatype,
                Access = variable.AccessRights,
                Name = device.Text(variable.Name) ?? variable.Id,
                Description = device.Text(variable.Description),
                Display = display,
                Dynamic = variable.Dynamic,
            },
        };
    }

    private static void AddVariable(ResolvedDevice device, List<MenuEntry> entries,
        MenuVariableRef reference)
    {
        var variable = device.Variable(reference.VariableId);
        if (variable is null)
        {
            return;
        }

        // Each row keeps the variable's own rights until they are replaced here by the narrowed
        // rights.
        var access = Narrow(variable.AccessRights, reference.AccessRightRestriction);

        foreach (var row in Rows(device, variable, reference.Display))
        {
            // Every row from a record variable gets the same condition and the same narrowed
            // access.
            entries.Add(new ParameterEntry(row with { Access = access })
            {
                Condition = reference.Condition,
            });
        }
    }

    private static void AddRecordItem(ResolvedDevice device, List<MenuEntry> entries,
        MenuRecordItemRef reference)
    {
        var variable = device.Variable(reference.VariableId);
        if (variable?.Datatype is not IoddRecordType record)
        {
            return;
        }

        // A subindex that is not among the record's members produces no row.
        if (record.Item(reference.Subindex) is not { } member)
        {
            return;
        }

        // The restriction applies to this one member only. Other rows of the same variable are
        // left unchanged.
        var access = Narrow(variable.AccessRights, reference.AccessRightRestriction);
        entries.Add(new ParameterEntry(
            MemberRow(device, variable, record, member, access, reference.Display))
        { Condition = reference.Condition });
    }

    /// <summary>
    /// The name falls back from member to variable to id. For example, a member with no text takes
    /// the variable's display name.
    /// </summary>
    private static ParameterRow MemberRow(ResolvedDevice device, IoddVariable variable,
        IoddRecordType record, IoddRecordItem member, AccessRights access,
        DisplayInfo display)
        => new()
        {
            VariableId = variable.Id,
            Index = variable.Index,
            Subindex = member.Subindex,
            Datatype = member.Datatype,
            Access = access,
            Name = device.Text(member.Name) ?? device.Text(variable.Name) ?? variable.Id,
            Description = device.Text(member.Description),
            Display = display,
            Dynamic = variable.Dynamic,
            ParentRecord = record,
            BitOffset = member.BitOffset,
        };

    /// A restriction replaces the variable's rights, except on a variable that
    /// has no rights at all, which stays without any.
    private static AccessRights Narrow(AccessRights variable, AccessRights? restriction)
        => restriction is { } value
            ? (variable == default ? default : value)
            : variable;
}
