/*
 * Renders a tag as a chip showing its text, with an optional remove button that passes the tag
 * back to the parent through OnRemoveClicked. Setting DisableBtn leaves out the button, so the
 * chip is display-only.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using VarManager.Shared.dto;

namespace VarManager.Components.Components
{
    public class Tag : ComponentBase
    {
        [Parameter] public EventCallback<tagDto> OnRemoveClicked { get; set; }
        [Parameter] public tagDto tagInfo { get; set; } = default!;
        [Parameter] public bool DisableBtn { get; set; } = false;

        /// <summary>
        /// When no handler is bound, this returns a completed task, so a click does nothing instead
        /// of failing.
        /// </summary>
        public Task RemoveTag()
        {
            if (OnRemoveClicked.HasDelegate)
            {
                return OnRemoveClicked.InvokeAsync(tagInfo);
            }

            return Task.CompletedTask;
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "chip");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "chip-text");
            builder.AddContent(4, tagInfo.Tag);
            builder.CloseElement();

            if (!DisableBtn)
            {
                builder.OpenElement(5, "button");
                builder.AddAttribute(6, "type", "button");
                builder.AddAttribute(7, "class", "chip-btn");
                // The lambda discards the mouse event args and only forwards the click to
                // RemoveTag.
                builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, (MouseEventArgs e) => RemoveTag()));
                builder.AddMarkupContent(9, "\r\n        ×\r\n    ");
                builder.CloseElement();
            }

            builder.CloseElement();
        }
    }
}
