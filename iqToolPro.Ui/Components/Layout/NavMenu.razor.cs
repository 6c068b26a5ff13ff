/*
 * Renders the side navigation menu by hand with a RenderTreeBuilder: a brand row with the app
 * version, an optional label and a tooltip, then a checkbox toggler, then a nav list built from
 * the static NavItems table. BuildRenderTree drives the output, calls BuildBrandTitle for the
 * tooltip, and calls AddNavItem once per table entry, each inside its own region. Every emitted
 * element carries ScopeAttribute.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using iqToolPro.Services;

namespace iqToolPro.Components.Layout;

public partial class NavMenu : ComponentBase
{
    /// <summary>
    /// Added as a valueless attribute to every element, and concatenated into the raw markup
    /// strings, so styles scoped to this component match everything it emits.
    /// </summary>
    private const string ScopeAttribute = "b-mwl19xcsud";

    private const string HomeIcon = "bi-house-door-fill-nav-menu";
    private const string ListIcon = "bi-list-nested-nav-menu";

    /// <summary>
    /// Array order is the rendered order. Only the root entry sets MatchAll, because under default
    /// prefix matching an empty href would be active on every page.
    /// </summary>
    private static readonly NavItem[] NavItems =
    {
        new NavItem("", "Connections", HomeIcon, true),
        new NavItem("port", "Port", ListIcon),
        new NavItem("data-storage", "Data Storage", ListIcon),
        new NavItem("device-access", "Device Access", ListIcon),
        new NavItem("process-data", "Process Data", ListIcon),
        new NavItem("dashboard", "Dashboard", ListIcon),
        new NavItem("visualization", "Visualization", ListIcon),
        new NavItem("iodd", "IODD", ListIcon),
        new NavItem("validation", "Validation", ListIcon),
        new NavItem("events", "Events", ListIcon),
        new NavItem("logs", "Logs", ListIcon),
    };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "top-row ps-3 navbar navbar-dark");
        builder.AddAttribute(2, ScopeAttribute);
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "container-fluid");
        builder.AddAttribute(5, ScopeAttribute);
        builder.OpenElement(6, "a");
        builder.AddAttribute(7, "class", "navbar-brand");
        builder.AddAttribute(8, "href");
        builder.AddAttribute(9, "title", BuildBrandTitle());
        builder.AddAttribute(10, ScopeAttribute);
        builder.AddMarkupContent(11, "\n            iqToolPro ");
        builder.OpenElement(12, "span");
        builder.AddAttribute(13, "class", "brand-version");
        builder.AddAttribute(14, ScopeAttribute);
        builder.AddContent(15, AppVersion.Number);
        builder.CloseElement();

        // When Label is null the label span is skipped entirely, rather than rendered empty.
        var label = AppVersion.Label;
        if (label != null)
        {
            builder.OpenElement(16, "span");
            builder.AddAttribute(17, "class", "brand-label");
            builder.AddAttribute(18, ScopeAttribute);
            builder.AddContent(19, label);
            builder.CloseElement();
        }

        // Closes the anchor, the container div and the top-row div, in that order.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // This is raw markup, so the scope attribute has to be concatenated in by hand.
        builder.AddMarkupContent(20, "\n\n<input type=\"checkbox\" title=\"Navigation menu\" class=\"navbar-toggler\" " + ScopeAttribute + ">\n\n");

        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "nav-scrollable");
        // Clicking anywhere in the scrollable area clicks the toggler checkbox, which toggles the
        // menu.
        builder.AddAttribute(23, "onclick", "document.querySelector('.navbar-toggler').click()");
        builder.AddAttribute(24, ScopeAttribute);
        builder.OpenElement(25, "nav");
        builder.AddAttribute(26, "class", "nav flex-column");
        builder.AddAttribute(27, ScopeAttribute);

        for (int index = 0; index < NavItems.Length; index++)
        {
            // Whitespace is emitted only between items, never before the first one.
            if (index > 0)
            {
                builder.AddMarkupContent(28, "\n\n        ");
            }

            // Each region restarts sequence numbering, so AddNavItem can reuse sequences 0 to 7 on
            // every iteration without colliding with the outer sequence numbers.
            builder.OpenRegion(29);
            AddNavItem(builder, NavItems[index]);
            builder.CloseRegion();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// With commit abc and number 1.2 this gives "Version 1.2, built from commit abc"; with no
    /// commit it gives just "Version 1.2".
    /// </summary>
    private static string BuildBrandTitle()
    {
        var commit = AppVersion.Commit;
        return commit != null
            ? "Version " + AppVersion.Number + ", built from commit " + commit
            : "Version " + AppVersion.Number;
    }

    private static void AddNavItem(RenderTreeBuilder builder, NavItem item)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "nav-item px-3");
        builder.AddAttribute(2, ScopeAttribute);
        builder.OpenComponent<NavLink>(3);
        builder.AddComponentParameter(4, "class", "nav-link");
        builder.AddComponentParameter(5, "href", item.Href);
        // Items without MatchAll keep NavLink's default prefix matching, so "port" also stays
        // active on paths below it.
        if (item.MatchAll)
        {
            builder.AddComponentParameter(6, "Match", NavLinkMatch.All);
        }
        // The child content is a single markup string: the icon span followed by the label text.
        builder.AddComponentParameter(7, "ChildContent", (RenderFragment)(content =>
            content.AddMarkupContent(0,
                "<span class=\"bi " + item.Icon + "\" aria-hidden=\"true\" " + ScopeAttribute + "></span> " + item.Label + "\n            ")));
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// MatchAll defaults to false, so only entries that pass true get exact matching.
    /// </summary>
    private sealed record NavItem(string Href, string Label, string Icon, bool MatchAll = false);
}
