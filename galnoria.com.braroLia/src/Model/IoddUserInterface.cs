using System;
using System.Collections.Generic;

namespace galnoria.com.braroLia.Model;

/// <summary>
/// A menu — a named set of items shown to a user.
/// </summary>
/// <param name="Id">Unique menu identifier.</param>
/// <param name="Name">Display name of the menu.</param>
/// <param name="Items">The ordered items of the menu.</param>
public sealed record IoddMenu(string Id, TextRef Name, IReadOnlyList<IoddMenuItem> Items);

/// <summary>
/// An item in a menu. It may be shown conditionally (<see cref="IoddMenuItem.Condition"/>), references
/// variables, lead to a submenu, or trigger a button action.
/// </summary>
public abstract record IoddMenuItem
{
    /// <summary>
    /// The condition that must hold for the item to be shown.
    /// </summary>
    public IoddCondition Condition { get; init; }
}

/// <summary>
/// Refers to a whole variable to be displayed.
/// </summary>
/// <param name="VariableId">The <c>Id</c> of the referenced variable.</param>
public sealed record MenuVariableRef(string VariableId) : IoddMenuItem
{
    /// <summary>Display hints controlling how the value is rendered.</summary>
    public DisplayInfo Display { get; init; } = DisplayInfo.None;

    /// <summary>
    /// Optional access-rights restriction for this item. When set, the item is only available
    /// if the user's role grants at least this level.
    /// </summary>
    public AccessRights? AccessRightRestriction { get; init; }
}

/// <summary>
/// Refers to a single record item (subindex) of an array variable to be displayed.
/// </summary>
/// <param name="VariableId">The <c>Id</c> of the array variable.</param>
/// <param name="Subindex">The 1-based subindex of the record item.</param>
public sealed record MenuRecordItemRef(string VariableId, byte Subindex) : IoddMenuItem
{
    /// <summary>Display hints controlling how the value is rendered.</summary>
    public DisplayInfo Display { get; init; } = DisplayInfo.None;

    /// <summary>
    /// Optional access-rights restriction for this item. When set, the item is only available
    /// if the user's role grants at least this level.
    /// </summary>
    public AccessRights? AccessRightRestriction { get; init; }
}

/// <summary>
/// Opens another menu.
/// </summary>
/// <param name="MenuId">The <c>Id</c> of the submenu to open.</param>
public sealed record MenuSubmenuRef(string MenuId) : IoddMenuItem;

/// <summary>
/// A button — visible when its condition is met — which performs a write to a variable.
/// The button's value is written to the referenced variable when pressed.
/// </summary>
/// <param name="VariableId">The <c>Id</c> of the variable that receives the button value.</param>
/// <param name="ButtonValue">The value written when the button is pressed.</param>
public sealed record MenuButton(string VariableId, string ButtonValue) : IoddMenuItem
{
    /// <summary>Optional button label.</summary>
    public TextRef? Description { get; init; }

    /// <summary>Optional localized message shown while the resulting action is executing.</summary>
    public TextRef? ActionStartedMessage { get; init; }
}

/// <summary>
/// The user interface of an IODD device: its menus, the process-data displays, and the optional
/// per-role menu filters.
/// </summary>
public sealed record IoddUserInterface(
    IReadOnlyList<IoddMenu> Menus,
    IReadOnlyList<ProcessDataDisplay> ProcessDataDisplays,
    RoleMenuSet? Observer,
    RoleMenuSet? Maintenance,
    RoleMenuSet? Specialist)
{
    /// <summary>An empty user interface, used when none is described.</summary>
    public static readonly IoddUserInterface Empty = new(
        Array.Empty<IoddMenu>(),
        Array.Empty<ProcessDataDisplay>(),
        null, null, null);

    /// <summary>
    /// The <see cref="RoleMenuSet"/> for the given role, or <c>null</c> when that role is not restricted.
    /// </summary>
    public RoleMenuSet? For(UserRole role) => role switch
    {
        UserRole.Observer => Observer,
        UserRole.Maintenance => Maintenance,
        UserRole.Specialist => Specialist,
        _ => null
    };
}
