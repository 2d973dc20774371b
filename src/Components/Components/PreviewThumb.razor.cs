/*
 * Renders a clickable image thumbnail by reading the file at Image.Path from local disk and
 * embedding its bytes as a base64 data URL. OnParametersSetAsync rebuilds the cached _dataUrl each
 * time parameters are set, and BuildRenderTree chooses between an img element and an empty
 * placeholder div based on that cache. Clicking the image sends the parent item and image pair to
 * OnOpenFull.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using VarManager.Shared.dto;

namespace VarManager.Components.Components
{
    public class PreviewThumb : ComponentBase
    {
        [Parameter] public ImageRowDto Image { get; set; } = default!;
        [Parameter] public ItemDto ParentItem { get; set; } = default!;
        [Parameter] public EventCallback<(ItemDto, ImageRowDto)> OnOpenFull { get; set; }

        private string? _dataUrl;

        protected override async Task OnParametersSetAsync()
        {
            // A blank path or a missing file clears the cache, so an image loaded for earlier
            // parameters is not shown.
            if (string.IsNullOrWhiteSpace(Image.Path) || !File.Exists(Image.Path))
            {
                _dataUrl = null;
                return;
            }

            var bytes = await File.ReadAllBytesAsync(Image.Path);
            _dataUrl = ToDataUrl(bytes, Image.Path);
        }

        private async Task HandleClick()
        {
            if (OnOpenFull.HasDelegate)
                await OnOpenFull.InvokeAsync((ParentItem, Image));
        }

        private static string ToDataUrl(byte[] bytes, string path)
        {
            string ext = Path.GetExtension(path)?.ToLowerInvariant();
            // The MIME type comes from the lowercased extension, and anything unmatched falls back
            // to image/png; for example, "a.JPG" becomes ".jpg" and maps to image/jpeg.
            string mime = ext switch
            {
                ".jpg" or ".jpeg" => "image/jpeg",
                ".png" => "image/png",
                ".gif" => "image/gif",
                ".bmp" => "image/bmp",
                ".webp" => "image/webp",
                _ => "image/png"
            };
            return $"data:{mime};base64," + Convert.ToBase64String(bytes);
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (!string.IsNullOrEmpty(_dataUrl))
            {
                builder.OpenElement(0, "img");
                builder.AddAttribute(1, "style", "height: 214px;");
                builder.AddAttribute(2, "src", _dataUrl);
                builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleClick));
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(4, "<div class=\"preview-thumb-placeholder\"></div>");
            }
        }
    }
}
