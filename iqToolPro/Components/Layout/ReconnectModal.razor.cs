/*
 * Renders the reconnect UI as two fixed pieces: a module script tag, then the dialog markup as one
 * raw block. The script's source comes from the Assets lookup, and every element carries the Scope
 * attribute so the scoped styles match it.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace iqToolPro.Components.Layout
{
    /// <summary>
    /// The dialog shown while the browser rejoins the server, with its script module.
    /// </summary>
    public class ReconnectModal : ComponentBase
    {
        // The attribute that ties the markup to the component's scoped styles.
        private const string Scope = "b-6dpiir91j5";

        /// <summary>
        /// Each message and button has a components-…-visible class, so which text appears depends
        /// on styles keyed to those classes rather than on this component.
        /// </summary>
        private const string Dialog = """
            <dialog id="components-reconnect-modal" data-nosnippet b-6dpiir91j5><div class="components-reconnect-container" b-6dpiir91j5><div class="components-rejoining-animation" aria-hidden="true" b-6dpiir91j5><div b-6dpiir91j5></div>
                        <div b-6dpiir91j5></div></div>
                    <p class="components-reconnect-first-attempt-visible" b-6dpiir91j5>
                        Rejoining the server...
                    </p>
                    <p class="components-reconnect-repeated-attempt-visible" b-6dpiir91j5>
                        Rejoin failed... trying again in <span id="components-seconds-to-next-attempt" b-6dpiir91j5></span> seconds.
                    </p>
                    <p class="components-reconnect-failed-visible" b-6dpiir91j5>
                        Failed to rejoin.<br b-6dpiir91j5>Please retry or reload the page.
                    </p>
                    <button id="components-reconnect-button" class="components-reconnect-failed-visible" b-6dpiir91j5>
                        Retry
                    </button>
                    <p class="components-pause-visible" b-6dpiir91j5>
                        The session has been paused by the server.
                    </p>
                    <p class="components-resume-failed-visible" b-6dpiir91j5>
                        Failed to resume the session.<br b-6dpiir91j5>Please retry or reload the page.
                    </p>
                    <button id="components-resume-button" class="components-pause-visible components-resume-failed-visible" b-6dpiir91j5>
                        Resume
                    </button></div></dialog>
            """;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The sequence numbers 0 to 5 are fixed per call rather than computed, so the renderer
            // can match frames between renders; they must stay constant and ascending.
            builder.OpenElement(0, "script");
            builder.AddAttribute(1, "type", "module");
            builder.AddAttribute(2, "src", Assets["Components/Layout/ReconnectModal.razor.js"]);
            // Added with a name only, this renders as a bare attribute, the same scope marker the
            // dialog markup carries.
            builder.AddAttribute(3, Scope);
            builder.CloseElement();
            // Raw markup, so the line break is emitted as it stands between the script and the
            // dialog.
            builder.AddMarkupContent(4, "\r\n\r\n");
            builder.AddMarkupContent(5, Dialog);
        }
    }
}
