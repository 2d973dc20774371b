using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Linq;
using System.Threading.Tasks;
using VarManager.Services;
using VarManager.Shared.dto;
using VarManager.Database.DataAccess;
using VarManager.Shared.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using System.IO.Compression;

namespace VarManager.Components.Pages
{
    [Route("/items")]
    public partial class ItemsPage
    {
        private async Task BuildDependenciesForItemAsync(ItemDto currentItem, List<DependencyInfo> deps)
        {
            if (currentItem == null || deps == null || deps.Count == 0)
                return;

            // The existing links are cleared only when there are dependencies to process. An empty
            // or null list leaves the previous links untouched.
            currentItem.Dependencies.Clear();

            foreach (var dep in deps)
            {
                if (dep != null &&
                    !string.IsNullOrWhiteSpace(dep.CreatorName) &&
                    !string.IsNullOrWhiteSpace(dep.PackageName))
                {
                    var candidates = await Db.GetItemsByPackageAndCreatorAsync(dep.PackageName, dep.CreatorName);

                    if (candidates == null || candidates.Count == 0)
                        continue;

                    // A dependency that names a missing version still links to the latest known
                    // item, because SelectDependencyTarget falls back to it.
                    var target = SelectDependencyTarget(candidates, dep.Version);
                    if (target == null)
                        continue;

                    currentItem.Dependencies.Add(target.Id);
                }
            }
        }

        private static ItemDto? SelectDependencyTarget(List<ItemDto> candidates, string requestedVersion)
        {
            if (candidates == null || candidates.Count == 0)
                return null;

            var requested = requestedVersion?.Trim();

            // No specific version requested => use latest version, like "latest" behavior.
            if (string.IsNullOrWhiteSpace(requested)
                || string.Equals(requested, "latest", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(requested, "none", System.StringComparison.OrdinalIgnoreCase))
            {
                return SelectLatestVersionItem(candidates);
            }

            // Specific version requested: try to find exact match; fallback to latest known one.
            var exact = candidates.FirstOrDefault(i =>
                !string.IsNullOrWhiteSpace(i.Version)
                && string.Equals(i.Version, requested, System.StringComparison.OrdinalIgnoreCase));

            if (exact != null)
                return exact;

            return SelectLatestVersionItem(candidates);
        }

        private static ItemDto? CreateItemFromMetaJson(JsonElement root, string varFilePath)
        {
            try
            {
                var creatorName = GetString(root, "creatorName");
                // An empty string here covers a missing key, a non-string value and an empty
                // string alike, because GetString returns empty in every such case.
                if (string.IsNullOrEmpty(creatorName))
                {
                    // Fallback : le créateur est extrait du nom de fichier
                    creatorName = ExtractCreatorFromVarPath(varFilePath);
                }

                var packageName = GetString(root, "packageName");
                var description = GetString(root, "description");
                var instructions = GetString(root, "instructions");
                var promoLocalLink = GetString(root, "promotionalLink");
                // The version comes from the file name, not from meta.json.
                var version = ExtractVersionFromVarPath(varFilePath);

                var displayName = !string.IsNullOrWhiteSpace(packageName)
                    ? packageName
                    : Path.GetFileNameWithoutExtension(varFilePath);

                var item = new ItemDto
                {
                    DisplayName = displayName,
                    CreatorName = creatorName,
                    PackageName = packageName,
                    VarPath = varFilePath,
                    Description = description,
                    Instructions = instructions,
                    Version = version,
                    PromotionalLink = promoLocalLink,
                    IsExisting = true,
                    IsActivated = false,
                    IsFavorite = false,
                    IsHiden = false,
                    Dependencies = new List<int>(),
                    Tags = new List<tagDto>()
                };

                return item;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        private static string GetString(JsonElement root, string propertyName)
        {
            // A value that is not a string, such as a number or null, is read as empty rather than
            // converted.
            if (root.TryGetProperty(propertyName, out var el) && el.ValueKind == JsonValueKind.String)
                return el.GetString();

            return string.Empty;
        }

        private static bool IsSymlink(string path)
        {
            try
            {
                // On platforms other than Windows this always returns false, and any error reading
                // the attributes also returns false.
                if (OperatingSystem.IsWindows())
                {
                    return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        private static bool IsPathInsideDirectory(string baseDir, string candidate)
        {
            var root = Path.GetFullPath(baseDir);
            // Appends the separator only when it is missing, so a root given with or without a
            // trailing slash yields the same prefix.
            if (!Path.EndsInDirectorySeparator(root))
                root += Path.DirectorySeparatorChar;

            var full = Path.GetFullPath(candidate);
            // Requires the full path to begin with the root plus a trailing separator, so a
            // sibling such as "DatabaseX" never counts as inside "Database". The comparison
            // ignores case, matching how Windows treats paths.
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        private static string GetUniquePath(string path)
        {
            if (!File.Exists(path))
                return path;

            var dir = Path.GetDirectoryName(path);
            var name = Path.GetFileNameWithoutExtension(path);
            var ext = Path.GetExtension(path);

            int i = 1;
            string candidate;
            // The suffix starts at 1 and increases until a free name is found. For example,
            // "a.var" becomes "a_1.var", then "a_2.var". There is a race if another writer creates
            // the candidate before the caller uses it.
            do
            {
                candidate = Path.Combine(dir ?? string.Empty, $"{name}_{i}{ext}");
                i++;
            }
            while (File.Exists(candidate));

            return candidate;
        }

        // Items provider pour la vue "AllItems" (filtrée et triée)
        protected async ValueTask<ItemsProviderResult<ItemDto>> LoadAllItemsProvider(ItemsProviderRequest request)
        {
            // A null tag selection is passed as a null list, and the database methods decide what
            // that means.
            List<int> tagIds = allItemsSelectedTags?.Select(t => t.Id).ToList();

            // The count and the page are separate queries with the same filters. Both argument
            // lists must stay in step, or the virtualized list will show a wrong total.
            int totalCount = await Db.GetItemsCountFilteredAsync(
                allItemsFavoritesOnly,
                allItemsCreatorFilter,
                allItemsDisplayNameFilter,
                allItemsFilterHasImage,
                allItemsFilterIsPerson,
                allItemsFilterIsHair,
                allItemsFilterIsTexture,
                allItemsFilterIsClothing,
                allItemsFilterIsScene,
                allItemsFilterIsAtom,
                allItemsFilterIsImage,
                tagIds,
                allItemsTagFilterUseAnd);

            var items = await Db.GetItemsPagedFilteredAsync(
                request.StartIndex,
                request.Count,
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
                tagIds,
                allItemsTagFilterUseAnd);

            return new ItemsProviderResult<ItemDto>(items, totalCount);
        }

        // Items provider pour une collection (filtrée et triée)
        protected async ValueTask<ItemsProviderResult<ItemDto>> LoadCollectionItemsProvider(ItemsProviderRequest request)
        {
            // With no collection selected the provider reports zero items without querying.
            if (!selectedCollectionId.HasValue)
                return new ItemsProviderResult<ItemDto>(new List<ItemDto>(), 0);

            int collectionId = selectedCollectionId.Value;

            List<int> tagIds = collectionSelectedTags?.Select(t => t.Id).ToList();

            int totalCount = await Db.GetItemsCountForCollectionFilteredAsync(
                collectionId,
                collectionFavoritesOnly,
                collectionCreatorFilter,
                collectionDisplayNameFilter,
                collectionFilterHasImage,
                collectionFilterIsPerson,
                collectionFilterIsHair,
                collectionFilterIsTexture,
                collectionFilterIsClothing,
                collectionFilterIsScene,
                collectionFilterIsAtom,
                collectionFilterIsImage,
                tagIds,
                collectionTagFilterUseAnd);

            var items = await Db.GetItemsForCollectionPagedFilteredAsync(
                collectionId,
                request.StartIndex,
                request.Count,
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
                tagIds,
                collectionTagFilterUseAnd);

            return new ItemsProviderResult<ItemDto>(items, totalCount);
        }

        // Relance le provider AllItems pour refléter les filtres/tri courants
        protected async Task ApplyAllItemsFiltersAsync()
        {
            if (allItemsList != null)
                await allItemsList.RefreshAsync();
        }

        // Relance le provider de collection pour refléter les filtres/tri courants
        protected async Task ApplyCollectionFiltersAsync()
        {
            if (collectionItemsList != null)
                await collectionItemsList.RefreshAsync();
        }

        private static DependencyInfo? ParseDependencyIdentifier(string identifier)
        {
            if (string.IsNullOrWhiteSpace(identifier))
                return null;

            var parts = identifier.Split('.');
            if (parts.Length < 3)
                return null; // on s'attend à au moins Creator.Package.Version

            var creatorName = parts[0];
            // The version is always the last segment, even when it is not numeric, so
            // "Alice.Pack.latest" yields the version "latest" before normalisation.
            var version = parts[parts.Length - 1];
            // The middle parts are joined back together, so a package name may itself contain
            // dots. For example, "Alice.Big.Pack.3" gives creator "Alice", package "Big.Pack" and
            // version "3".
            var packageName = string.Join('.', parts, 1, parts.Length - 2);

            if (string.IsNullOrWhiteSpace(creatorName) || string.IsNullOrWhiteSpace(packageName))
                return null;

            // Si la version est "latest", on remplace par "none"
            var normalizedVersion = version;
            // "latest" is stored as "none", the value that EnsureDependencyItemExistsAsync treats
            // as "any existing version is enough".
            if (!string.IsNullOrEmpty(version) && string.Equals(version, "latest", StringComparison.OrdinalIgnoreCase))
            {
                normalizedVersion = "none";
            }

            return new DependencyInfo
            {
                CreatorName = creatorName,
                PackageName = packageName,
                Version = normalizedVersion
            };
        }

        private async Task ProcessDependenciesAsync(JsonElement root)
        {
            var deps = new List<DependencyInfo>();
            CollectDependencies(root, deps);

            foreach (var dep in deps)
            {
                await EnsureDependencyItemExistsAsync(dep);
            }
        }

        private string MoveVarToDatabase(string srcPath, ItemDto metaItem)
        {
            // The creator name becomes a folder name, so "Unknown" stands in for a blank name. The
            // containment check below also catches names such as ".." that would climb out of
            // Database.
            var creatorFolder = string.IsNullOrWhiteSpace(metaItem.CreatorName)
                ? "Unknown"
                : metaItem.CreatorName;

            var databaseRoot = Path.Combine(activeInstance.StoragePath, "Database");
            var creatorRoot = Path.Combine(databaseRoot, creatorFolder);

            // Le dossier créateur doit rester sous Database
            if (!IsPathInsideDirectory(databaseRoot, creatorRoot))
                creatorRoot = Path.Combine(databaseRoot, "Unknown");

            Directory.CreateDirectory(creatorRoot);

            var fileName = Path.GetFileName(srcPath);
            var destPath = Path.Combine(creatorRoot, fileName);

            // S'assure de ne pas écraser un .var existant
            destPath = GetUniquePath(destPath);

            // Déplacement pur et simple (pas de symlink pour les .var dans Database)
            File.Move(srcPath, destPath);

            return destPath;
        }

        private List<string> ExtractImagePaths(JsonElement root)
        {
            var list = new List<string>();
            if (!root.TryGetProperty("contentList", out var contentList))
                return list;

            if (contentList.ValueKind != JsonValueKind.Array)
                return list;

            foreach (var entry in contentList.EnumerateArray())
            {
                if (entry.ValueKind != JsonValueKind.String)
                    continue;

                var value = entry.GetString();
                if (string.IsNullOrWhiteSpace(value))
                    continue;

                // Normalisation vers des '/' pour rester cohérent avec PackageMetaData.ImagePaths et la base
                var normalized = value.Replace('\\', '/');

                // Ne conserve que les images qui sont réellement dans un dossier "Images"
                if (!IsAcceptableImageEntry(normalized))
                    continue;

                list.Add(normalized);
            }

            return list;
        }

        private async Task OpenImageOverlayAsync(ItemDto item, ImageRowDto image)
        {
            if (item == null || image == null)
                return;

            if (string.IsNullOrWhiteSpace(item.VarPath) || string.IsNullOrWhiteSpace(image.VarInternalPath))
                return;

            if (!File.Exists(item.VarPath))
                return;

            try
            {
                // The whole entry is read into memory and sent as base64, so the data URL is about
                // 4/3 the image size. For example, a 3 MB image becomes roughly 4 MB of text.
                using var archive = ZipFile.OpenRead(item.VarPath);
                var entry = archive.GetEntry(image.VarInternalPath);
                if (entry == null)
                    return;

                byte[] data;
                using (var entryStream = entry.Open())
                using (var ms = new MemoryStream())
                {
                    await entryStream.CopyToAsync(ms);
                    data = ms.ToArray();
                }

                var ext = Path.GetExtension(image.VarInternalPath)?.ToLowerInvariant();
                // An unknown extension falls back to application/octet-stream, which the browser
                // may not render as an image.
                string mime = ext switch
                {
                    ".jpg" or ".jpeg" => "image/jpeg",
                    ".png"            => "image/png",
                    ".bmp"            => "image/bmp",
                    ".gif"            => "image/gif",
                    _                 => "application/octet-stream"
                };

                var base64 = Convert.ToBase64String(data);
                overlayImageSrc = $"data:{mime};base64,{base64}";
                isImageOverlayOpen = true;
                StateHasChanged();
            }
            catch
            {
                // En cas d'erreur d'extraction, on ignore simplement l'aperçu.
            }
        }

        private async Task ExtractAndStoreImagesAsync(string varFilePath, List<string> imagePaths, ItemDto item)
        {
            if (string.IsNullOrWhiteSpace(varFilePath) || item == null)
                return;

            var creatorName = string.IsNullOrWhiteSpace(item.CreatorName) ? "Unknown" : item.CreatorName;
            var packageName = string.IsNullOrWhiteSpace(item.PackageName) ? "Unknown" : item.PackageName;
            var version = string.IsNullOrWhiteSpace(item.Version) ? "none" : item.Version;

            // Racine commune pour les images de ce package (toutes catégories confondues)
            var baseImagesDir = Path.Combine(
                activeInstance.StoragePath,
                "Database",
                creatorName,
                packageName,
                version,
                "images");

            // Le dossier d'images doit rester sous Database
            if (!IsPathInsideDirectory(Path.Combine(activeInstance.StoragePath, "Database"), baseImagesDir))
                return;

            Directory.CreateDirectory(baseImagesDir);

            // Ensemble des chemins internes à extraire : ceux connus via meta.json + toutes les entrées du .var qui sont dans des dossiers "Images"
            var toExtract = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // 1) Chemins déclarés dans meta.json.contentList
            if (imagePaths is not null)
            {
                foreach (var p in imagePaths)
                {
                    toExtract.Add(p.Replace('\\', '/'));
                }
            }

            // 2) Tous les fichiers du .var dont le chemin est dans un dossier "Images"
            using var archive = ZipFile.OpenRead(varFilePath);
            foreach (var varEntry in archive.Entries)
            {
                // Zip entries with an empty Name are directory entries and carry no data.
                if (string.IsNullOrEmpty(varEntry.Name))
                    continue; // dossier

                var internalPath = varEntry.FullName.Replace('\\', '/');

                // Ne retient que les fichiers d'image situés dans un répertoire "Images"
                if (!IsAcceptableImageEntry(internalPath))
                    continue;

                toExtract.Add(internalPath);
            }

            // Tâches de génération de thumbnails lancées en arrière-plan
            var thumbTasks = new List<Task>();

            // Images sources extraites temporairement, supprimées une fois les thumbnails générés
            var tmpImages = new List<string>();

            foreach (var entryPath in toExtract)
            {
                // GetEntry matches the exact stored name. A declared path whose case or separators
                // differ from the archive entry is skipped here.
                var entry = archive.GetEntry(entryPath);
                if (entry == null)
                    continue;

                // Sous-dossier de catégorie (Scenes / Person / Hair / Textures / Clothing) sous Images
                var categoryFolder = GetCategoryFolderFor(entryPath);
                var targetDir = string.IsNullOrEmpty(categoryFolder)
                    ? baseImagesDir
                    : Path.Combine(baseImagesDir, categoryFolder);

                Directory.CreateDirectory(targetDir);

                var fileName = Path.GetFileName(entryPath);
                var destPath = Path.Combine(targetDir, fileName);
                // The thumbnail's existence is the marker that an image was already handled. When
                // it exists, no extraction happens and no new image row is written.
                var thumbPath = GetThumbnailPath(destPath);

                // Si le thumbnail n'existe pas encore, on extrait l'image dans un fichier temporaire
                if (!File.Exists(thumbPath))
                {
                    // The full image goes to a uniquely named temp file, not to the store. Only
                    // the thumbnail is kept.
                    var tempFullPath = Path.Combine(
                        Path.GetTempPath(),
                        Guid.NewGuid().ToString("N") + Path.GetExtension(fileName));
                    tmpImages.Add(tempFullPath);

                    using (var entryStream = entry.Open())
                    using (var outStream = File.Create(tempFullPath))
                    {
                        await entryStream.CopyToAsync(outStream);
                    }

                    // Lancer la génération de thumbnail en parallèle
                    if (!File.Exists(thumbPath))
                    {
                        var src = tempFullPath;
                        var thumb = thumbPath;
                        // The dimensions are read on the calling thread before Task.Run, so the
                        // background work does not read the page's preset.
                        var (maxWidth, maxHeight) = GetThumbnailDimensions();
                        thumbTasks.Add(Task.Run(() =>
                        {
                            try
                            {
                                GenerateThumbnail(src, thumb, maxWidth, maxHeight);
                            }
                            catch
                            {
                                // Erreur de génération de thumbnail ignorée pour ne pas bloquer l'extraction
                            }
                        }));
                    }

                    ComputeImageFlags(
                        entryPath,
                        out var isPerson,
                        out var isHair,
                        out var isTexture,
                        out var isClothing,
                        out var isScene,
                        out var isAtom,
                        out var isImage);

                    var rv = new ImageRowDto
                    {
                        Name = fileName,
                        Path = thumbPath, // on stocke le chemin du thumbnail pour l'affichage
                        VarInternalPath = entryPath,
                        ParentId = item.Id,
                        IsPerson = isPerson,
                        IsHair = isHair,
                        IsTexture = isTexture,
                        IsClothing = isClothing,
                        IsScene = isScene,
                        IsAtom = isAtom,
                        IsImage = isImage
                    };

                    // The row is written before the thumbnail task finishes, so a row can exist
                    // for a thumbnail that was never produced.
                    await Db.CreateImageAsync(rv);
                }
            }

            // On attend la fin de toutes les générations de thumbnail lancées pour ce package
            if (thumbTasks.Count > 0)
            {
                // The temp files must outlive every thumbnail task, so the delete loop below runs
                // only after all the tasks have completed.
                await Task.WhenAll(thumbTasks);
            }

            // Nettoyage des images temporaires
            foreach (var tmp in tmpImages)
            {
                try
                {
                    if (File.Exists(tmp))
                        File.Delete(tmp);
                }
                catch
                {
                    // Fichier temporaire non supprimé : ignoré
                }
            }
        }

        private async Task ExtractAndStoreImagesAsyncOld(string varFilePath, List<string> imagePaths, ItemDto item)
        {
            if (string.IsNullOrWhiteSpace(varFilePath) || item == null)
                return;

            var creatorName = string.IsNullOrWhiteSpace(item.CreatorName) ? "Unknown" : item.CreatorName;
            var packageName = string.IsNullOrWhiteSpace(item.PackageName) ? "Unknown" : item.PackageName;
            var version = string.IsNullOrWhiteSpace(item.Version) ? "none" : item.Version;

            // Racine commune pour les images de ce package (toutes catégories confondues)
            var baseImagesDir = Path.Combine(
                activeInstance.StoragePath,
                "Database",
                creatorName,
                packageName,
                version,
                "images");

            // Le dossier d'images doit rester sous Database
            if (!IsPathInsideDirectory(Path.Combine(activeInstance.StoragePath, "Database"), baseImagesDir))
                return;

            Directory.CreateDirectory(baseImagesDir);

            // Ensemble des chemins internes à extraire : ceux connus via meta.json + toutes les entrées du .var qui sont dans des dossiers "Images"
            var toExtract = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // 1) Chemins déclarés dans meta.json.contentList
            if (imagePaths is not null)
            {
                foreach (var p in imagePaths)
                {
                    toExtract.Add(p.Replace('\\', '/'));
                }
            }

            // 2) Tous les fichiers du .var dont le chemin est dans un dossier "Images"
            using var archive = ZipFile.OpenRead(varFilePath);
            foreach (var varEntry in archive.Entries)
            {
                if (string.IsNullOrEmpty(varEntry.Name))
                    continue; // dossier

                var internalPath = varEntry.FullName.Replace('\\', '/');

                // Ne retient que les fichiers d'image situés dans un répertoire "Images"
                if (!IsAcceptableImageEntry(internalPath))
                    continue;

                toExtract.Add(internalPath);
            }

            // Tâches de génération de thumbnails lancées en arrière-plan
            var thumbTasks = new List<Task>();

            foreach (var entryPath in toExtract)
            {
                var entry = archive.GetEntry(entryPath);
                if (entry == null)
                    continue;

                // Sous-dossier de catégorie (Scenes / Person / Hair / Textures / Clothing) sous Images
                var categoryFolder = GetCategoryFolderFor(entryPath);
                var targetDir = string.IsNullOrEmpty(categoryFolder)
                    ? baseImagesDir
                    : Path.Combine(baseImagesDir, categoryFolder);

                Directory.CreateDirectory(targetDir);

                var fileName = Path.GetFileName(entryPath);
                var destPath = Path.Combine(targetDir, fileName);
                var thumbPath = GetThumbnailPath(destPath);

                // Si l'image n'est pas déjà extraite, on l'extrait
                if (!File.Exists(destPath))
                {
                    using (var entryStream = entry.Open())
                    using (var outStream = File.Create(destPath))
                    {
                        await entryStream.CopyToAsync(outStream);
                    }

                    // Lancer la génération de thumbnail en parallèle
                    if (!File.Exists(thumbPath))
                    {
                        var src = destPath;
                        var thumb = thumbPath;
                        var (maxWidth, maxHeight) = GetThumbnailDimensions();
                        thumbTasks.Add(Task.Run(() =>
                        {
                            try
                            {
                                GenerateThumbnail(src, thumb, maxWidth, maxHeight);
                            }
                            catch
                            {
                                // Erreur de génération de thumbnail ignorée pour ne pas bloquer l'extraction
                            }
                        }));
                    }

                    ComputeImageFlags(
                        entryPath,
                        out var isPerson,
                        out var isHair,
                        out var isTexture,
                        out var isClothing,
                        out var isScene,
                        out var isAtom,
                        out var isImage);

                    var rv = new ImageRowDto
                    {
                        Name = fileName,
                        Path = destPath,
                        ParentId = item.Id,
                        IsPerson = isPerson,
                        IsHair = isHair,
                        IsTexture = isTexture,
                        IsClothing = isClothing,
                        IsScene = isScene,
                        IsAtom = isAtom,
                        IsImage = isImage
                    };

                    await Db.CreateImageAsync(rv);
                }
            }

            // On attend la fin de toutes les générations de thumbnail lancées pour ce package
            if (thumbTasks.Count > 0)
            {
                await Task.WhenAll(thumbTasks);
            }
        }

        private static string? GetThumbnailPath(string originalPath)
        {
            var directory = Path.GetDirectoryName(originalPath) ?? string.Empty;
            var fileNameWithoutExt = Path.GetFileNameWithoutExtension(originalPath);
            var ext = Path.GetExtension(originalPath);

            // For example, "pic.png" becomes "pic_thumb.png" in the same folder.
            var thumbFileName = $"{fileNameWithoutExt}_thumb{ext}";
            return Path.Combine(directory, thumbFileName);
        }

        private async Task BuildPreviewAsync(IEnumerable<int> ids, bool fromAllItems)
        {
            previewSource = fromAllItems ? PreviewSource.AllItems : PreviewSource.Collection;
            // The list is rebuilt from scratch, so ids that no longer resolve to an item simply
            // drop out of the preview.
            previewItems.Clear();

            foreach (var id in ids)
            {
                var item = await Db.GetItemByIdAsync(id);
                if (item == null)
                    continue;

                // Charger les images associées à ce package
                var images = await Db.GetImagesForItemAsync(id);

                // Ne conserver que les images qui ont un thumbnail valide généré
                var imagesWithThumbs = new List<ImageRowDto>();
                foreach (var img in images)
                {
                    var originalPath = img.Path;
                    var thumbOnly = GetThumbnailPath(originalPath);
                    // The thumbnail is preferred. An image is kept when either its thumbnail or
                    // its stored file exists on disk.
                    var effective = File.Exists(thumbOnly) ? thumbOnly : originalPath;
                    if (File.Exists(effective))
                        imagesWithThumbs.Add(img);
                }

                previewItems.Add(new PreviewItem
                {
                    Item = item,
                    Images = imagesWithThumbs,
                    FromAllItems = fromAllItems
                });
            }

            if (previewVirtualize != null)
            {
                await previewVirtualize.RefreshDataAsync();
            }

            StateHasChanged();
        }

        private async Task OnThumbnailClickedAsync(string fullPath)
        {
            if (string.IsNullOrWhiteSpace(fullPath) || !File.Exists(fullPath))
                return;

            var bytes = await File.ReadAllBytesAsync(fullPath);
            overlayImageSrc = ToDataUrl(bytes, fullPath);
            isImageOverlayOpen = true;
            StateHasChanged();
        }

        private ValueTask<ItemsProviderResult<PreviewItem>> PreviewProvider(ItemsProviderRequest request)
        {
            // This pages over the in-memory list, so it reflects previewItems only as of the last
            // RefreshDataAsync.
            var total = previewItems.Count;
            var page = previewItems.Skip(request.StartIndex).Take(request.Count).ToList();
            return new ValueTask<ItemsProviderResult<PreviewItem>>(new ItemsProviderResult<PreviewItem>(page, total));
        }

        private async Task EnsureDependencyItemExistsAsync(DependencyInfo dependency)
        {
            if (dependency == null ||
                string.IsNullOrWhiteSpace(dependency.CreatorName) ||
                string.IsNullOrWhiteSpace(dependency.PackageName))
            {
                return;
            }

            // Préfère consulter le cache créateur.package -> items
            List<ItemDto>? existingForPackage = null;
            // The cache key is lower-cased on both parts, so lookups ignore case in the same way
            // as the version comparisons below. Entries added below must use the same key shape.
            var cacheKeyLocal = (
                dependency.CreatorName.ToLowerInvariant(),
                dependency.PackageName.ToLowerInvariant()
            );
            // When the cache has not been built, the database is queried instead, and nothing is
            // added to the cache afterwards.
            if (_itemsByCreatorPackage is not null)
            {
                _itemsByCreatorPackage.TryGetValue(cacheKeyLocal, out existingForPackage);
            }
            else
            {
                existingForPackage = await Db.GetItemsByPackageAndCreatorAsync(
                    dependency.PackageName,
                    dependency.CreatorName);
            }

            if (existingForPackage != null && existingForPackage.Count > 0)
            {
                // Si aucune version spécifique n'est demandée ("none"), on se contente du package existant
                if (string.IsNullOrWhiteSpace(dependency.Version) ||
                    string.Equals(dependency.Version, "none", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                var match = existingForPackage.FirstOrDefault(i =>
                    !string.IsNullOrWhiteSpace(i.Version) &&
                    string.Equals(i.Version, dependency.Version, StringComparison.OrdinalIgnoreCase));

                if (match != null)
                    return;
            }

            // Non présent (ou version spécifique manquante) -> on crée un ItemDto "léger"
            var newItem = new ItemDto
            {
                DisplayName = dependency.PackageName,
                CreatorName = dependency.CreatorName,
                PackageName = dependency.PackageName,
                Version = dependency.Version ?? string.Empty,
                VarPath = null,
                Description = null,
                Instructions = null,
                PromotionalLink = null,
                IsExisting = false,
                IsActivated = false,
                IsFavorite = false,
                IsHiden = false,
                Dependencies = new List<int>(),
                Tags = new List<tagDto>()
            };

            // A placeholder row is created with IsExisting false and no VarPath. A later
            // dependency on the same creator and package with a version that still matches none of
            // the known items will create another placeholder.
            var newId = await Db.CreateItemAsync(newItem);
            newItem.Id = newId;

            // Mettre à jour le cache créateur.package localement pour que les packages ajoutés plus haut
            // voient immédiatement ce nouvel item comme "existant"
            if (!string.IsNullOrWhiteSpace(newItem.CreatorName) &&
                !string.IsNullOrWhiteSpace(newItem.PackageName))
            {
                var cacheKeyNew = (
                    newItem.CreatorName.ToLowerInvariant(),
                    newItem.PackageName.ToLowerInvariant()
                );

                // The new item is appended to the cache so later dependencies in the same run find
                // it and do not create a duplicate placeholder.
                if (_itemsByCreatorPackage is not null)
                {
                    if (!_itemsByCreatorPackage.TryGetValue(cacheKeyNew, out var list))
                    {
                        list = new List<ItemDto>();
                        _itemsByCreatorPackage[cacheKeyNew] = list;
                    }

                    list.Add(newItem);
                }
            }
        }

        private (int maxWidth, int maxHeight) GetThumbnailDimensions()
        {
            // Any preset not listed falls back to Medium, 256x256.
            return SelectedThumbnailSizePreset switch
            {
                ThumbnailSizePreset.Small  => (128, 128),
                ThumbnailSizePreset.Medium => (256, 256),
                ThumbnailSizePreset.Large  => (512, 512),
                _                           => (256, 256)
            };
        }

        protected void AddExcludedEnding()
        {
            var v = (NewExcludedEnding ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(v))
                return;

            // Duplicates are checked ignoring case, so "Foo" is not added when "foo" is already in
            // the list. The input box is cleared in either case.
            if (!ExcludedEndings.Any(s => string.Equals(s, v, StringComparison.OrdinalIgnoreCase)))
            {
                ExcludedEndings.Add(v);
            }

            NewExcludedEnding = string.Empty;
        }

        protected void RemoveExcludedEnding(string suffix)
        {
            if (string.IsNullOrWhiteSpace(suffix))
                return;

            // The entry is matched ignoring case, and only the first match is removed.
            var existing = ExcludedEndings.FirstOrDefault(s => string.Equals(s, suffix, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                ExcludedEndings.Remove(existing);
            }
        }

        protected void AddExcludedWord()
        {
            var v = (NewExcludedWord ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(v))
                return;

            if (!ExcludedWords.Any(s => string.Equals(s, v, StringComparison.OrdinalIgnoreCase)))
            {
                ExcludedWords.Add(v);
            }

            NewExcludedWord = string.Empty;
        }

        protected void RemoveExcludedWord(string word)
        {
            if (string.IsNullOrWhiteSpace(word))
                return;

            // Only the first match that ignores case is removed. Duplicates cannot normally exist,
            // because AddExcludedWord rejects them.
            var existing = ExcludedWords.FirstOrDefault(s => string.Equals(s, word, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                ExcludedWords.Remove(existing);
            }
        }
    }
}
