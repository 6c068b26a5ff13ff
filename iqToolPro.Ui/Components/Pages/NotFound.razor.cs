/*
 * Static page routed at /not-found inside MainLayout, showing a heading and a one-line message
 * that the requested content does not exist.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using iqToolPro.Components.Layout;

namespace iqToolPro.Components.Pages;

[Route("/not-found")]
[Layout(typeof(MainLayout))]
public class NotFound : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<div class=\"page-header\"><h3 class=\"mb-0\">Not Found</h3></div>\r\n");
        builder.AddMarkupContent(1, "<p>Sorry, the content you are looking for does not exist.</p>");
    }
}
