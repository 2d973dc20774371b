/*
 * Helpers for the items page. Images are scaled to fit within a box and saved as JPEG thumbnails.
 * Dependency identifiers are collected recursively from a JSON "dependencies" object and then
 * handled one by one. Image bytes are turned into base64 data URLs. Shift-click selection asks the
 * database for the item ids between two clicked items, using the current filter and sort fields of
 * either the all-items view or the selected collection view.
 */
using Microsoft.AspNetCore.Components;
using VarManager.Shared.dto;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;


namespace VarManager.Components.Pages
{
    public partial class ItemsPage : ComponentBase
    {
        #region image methods

        private static void GenerateThumbnail(string sourcePath, string thumbPath, int maxWidth, int maxHeight)
        {
            using var img = Image.FromFile(sourcePath);

            int w = img.Width;
            int h = img.Height;

            // Uses the smaller ratio so both sides fit while keeping the aspect ratio, e.g.
            // 1000x500 into 200x200 gives min(0.2, 0.4) = 0.2, so 200x100. Images smaller than the
            // box get a ratio above 1 and are enlarged.
            float scale = Math.Min((float)maxWidth / w, (float)maxHeight / h);
            // Truncation can yield 0 for very thin images, e.g. 4000x10 into 200x200 gives a scale
            // of 0.05 and a height of 0.5, which becomes 0, so the result is clamped to 1.
            int newW = Math.Max(1, (int)(w * scale));
            int newH = Math.Max(1, (int)(h * scale));

            using var bmp = new Bitmap(newW, newH);
            using var g = Graphics.FromImage(bmp);

            g.CompositingQuality = CompositingQuality.HighQuality;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.SmoothingMode = SmoothingMode.HighQuality;
            g.DrawImage(img, 0, 0, newW, newH);

            var jpegCodec = GetJpegEncoder();
            if (jpegCodec != null)
            {
                using var ep = new EncoderParameters(1);
                // JPEG quality 80 on the 0 to 100 scale.
                ep.Param[0] = new EncoderParameter(Encoder.Quality, 80L);
                bmp.Save(thumbPath, jpegCodec, ep);
            }
            else
            {
                // Without a matching codec the default JPEG save settings are used, with no
                // quality parameter.
                bmp.Save(thumbPath, ImageFormat.Jpeg);
            }
        }
        private static ImageCodecInfo? GetJpegEncoder()
        {
            // Returns the first codec whose format id equals the JPEG format id, or null if none
            // matches.
            foreach (var c in ImageCodecInfo.GetImageDecoders())
                if (c.FormatID == ImageFormat.Jpeg.Guid)
                    return c;
            return null;
        }

        private async Task ProcessDependenciesAsync(List<DependencyInfo> deps)
        {
            // Null or empty input returns without doing any work.
            if (deps == null || deps.Count == 0) return;

            // Each call is awaited before the next, so dependencies are handled in list order,
            // never concurrently.
            foreach (var d in deps)
                await EnsureDependencyItemExistsAsync(d);
           
        }

        #endregion

        #region dependencies

        private static void CollectDependencies(JsonElement node, List<DependencyInfo> list)
        {
            // Quietly does nothing when the node has no "dependencies" property or it is not a
            // JSON object.
            if (!node.TryGetProperty("dependencies", out var deps) || deps.ValueKind != JsonValueKind.Object)
                return;

            foreach (var dep in deps.EnumerateObject())
            {
                // Names that fail to parse are skipped. There is no de-duplication, so a
                // dependency listed at several levels is added once per occurrence.
                var parsed = ParseDependencyIdentifier(dep.Name);
                if (parsed != null)
                    list.Add(parsed);

                // Check nested dependencies
                if (dep.Value.ValueKind == JsonValueKind.Object)
                {
                    // Recursion is depth-first, so a parent's nested dependencies follow it in the
                    // list before its next sibling.
                    CollectDependencies(dep.Value, list);
                }
            }
        }

        #endregion

        private static string ToDataUrl(byte[] bytes, string path)
        {
            // Lowercasing lets ".JPG" and ".jpg" map to the same MIME type.
            string? ext = Path.GetExtension(path)?.ToLowerInvariant();
            // Unknown or missing extensions fall back to image/png.
            string mime = ext switch
            {
                ".jpg" or ".jpeg" => "image/jpeg",
                ".png" => "image/png",
                ".gif" => "image/gif",
                ".bmp" => "image/bmp",
                ".webp" => "image/webp",
                _ => "image/png"
            };

            return $"data:{mime};base64,{Convert.ToBase64String(bytes)}";
        }

        #region Shift multi select
        private async Task<IEnumerable<int>> GetShiftRangeIdsForAllItemsAsync(ItemDto first, ItemDto second)
        {
            if (first == null || second == null) return Array.Empty<int>();
            // Passes the all-items view's filters, sort and selected tag ids so the range covers
            // the same order the user sees.
            return await Db.GetFilteredItemIdsRangeAsync(
                first.Id,
                second.Id,
                allItemsFavoritesOnly,
                allItemsCreatorFilter,
                allItemsDisplayNameFilter,
                allItemsSortBy,
                allItemsSortDescending,
                allItemsFilterHasImage,
                allItemsFilterIsPerson,
                allItemsFilterIsHair,
                allItemsFilterIsTexture,
                allItemsFilterIsClothing,
                allItemsFilterIsScene,
                allItemsFilterIsAtom,
                allItemsFilterIsImage,
                allItemsSelectedTags?.Select(t => t.Id).ToList(),
                allItemsTagFilterUseAnd);
        }

        private async Task<IEnumerable<int>> GetShiftRangeIdsForCollectionAsync(ItemDto first, ItemDto second)
        {
            // With no collection selected, or either endpoint null, the range is empty.
            if (!selectedCollectionId.HasValue || first == null || second == null) return Array.Empty<int>();

            return await Db.GetFilteredCollectionItemIdsRangeAsync(
                selectedCollectionId.Value,
                first.Id,
                second.Id,
                collectionFavoritesOnly,
                collectionCreatorFilter,
                collectionDisplayNameFilter,
                collectionSortBy,
                collectionSortDescending,
                collectionFilterHasImage,
                collectionFilterIsPerson,
                collectionFilterIsHair,
                collectionFilterIsTexture,
                collectionFilterIsClothing,
                collectionFilterIsScene,
                collectionFilterIsAtom,
                collectionFilterIsImage,
                collectionSelectedTags?.Select(t => t.Id).ToList(),
                collectionTagFilterUseAnd);
        }
        #endregion

    }
}
