/*
 * Runs a Blazor page for stored packages, with two virtualized lists that are filtered and sorted
 * in the database: all items, and the items of the selected collection. A scan reads the meta.json
 * of each .var in the game's AddonPackages folder, moves the file into a Database folder under the
 * instance storage path, creates or fills its item row, extracts thumbnails and records
 * placeholder items for dependencies that are not stored yet. During a scan,
 * _itemsByCreatorPackage caches items by lower-cased creator and package so that later files see
 * earlier ones. Dependency ids then drive dependency activation, the dependency tree and the
 * missing-dependency dialog, and deployment links collection packages back into AddonPackages as
 * symbolic links. Selections in either list feed a preview of cards with images, tags and
 * favourites, and every database call goes through the injected SqliteDbService.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Linq;
using System.Threading.Tasks;
using VarManager.Components.Components;
using VarManager.Services;
using VarManager.Shared.dto;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using System.IO.Compression;

namespace VarManager.Components.Pages
{
    public partial class ItemsPage
    {
        /// <summary>
        /// Replaces currentItem.Dependencies with the ids of stored items that match deps, using
        /// one database query per entry. Entries without a creator or package name, or with no
        /// stored candidate, are dropped silently. When deps is null or empty the method returns
        /// before Clear, so the item keeps the ids it already had.
        /// </summary>
        private async Task BuildDependenciesForItemAsync(ItemDto currentItem, List<DependencyInfo> deps)
        {
            if (currentItem == null || deps == null || deps.Count == 0)
                return;

            // Clearing first means the result reflects only the current deps and drops ids
            // gathered by an earlier build.
            currentItem.Dependencies.Clear();

            foreach (var dep in deps)
            {
                if (dep != null &&
                    !string.IsNullOrWhiteSpace(dep.CreatorName) &&
                    !string.IsNullOrWhiteSpace(dep.PackageName))
                {
                    // Candidates can include placeholders (IsExisting false) made by
                    // EnsureDependencyItemExistsAsync, so a dependency can resolve to a package
                    // that has no .var yet.
                    var candidates = await Db.GetItemsByPackageAndCreatorAsync(dep.PackageName, dep.CreatorName);

                    if (candidates == null || candidates.Count == 0)
                        continue;

                    // Example: requested "5" with candidate versions "3" and "12" has no exact
                    // match, so the "12" item is chosen as the newest.
                    var target = SelectDependencyTarget(candidates, dep.Version);
                    if (target == null)
                        continue;

                    currentItem.Dependencies.Add(target.Id);
                }
            }
        }

        /// <summary>
        /// Chooses which stored item a dependency refers to. The requested version is trimmed and
        /// compared ignoring case. Blank, "latest" and "none" all mean newest, and
        /// ParseDependencyIdentifier has already turned "latest" into "none". Example: " 4 " with
        /// candidates "3" and "4" returns the "4" item; "9" with the same candidates finds no exact
        /// match and falls back to SelectLatestVersionItem, which also returns "4".
        /// </summary>
        private static ItemDto? SelectDependencyTarget(List<ItemDto> candidates, string requestedVersion)
        {
            if (candidates == null || candidates.Count == 0)
                return null;

            // A null requestedVersion stays null and counts as blank in the test below.
            var requested = requestedVersion?.Trim();

            // No specific version requested => use latest version, like "latest" behavior.
            if (string.IsNullOrWhiteSpace(requested)
                || string.Equals(requested, "latest", StringComparison.OrdinalIgnoreCase)
                || string.Equals(requested, "none", StringComparison.OrdinalIgnoreCase))
            {
                return SelectLatestVersionItem(candidates);
            }

            // Specific version requested: try to find exact match; fallback to latest known one.
            var exact = candidates.FirstOrDefault(i =>
                !string.IsNullOrWhiteSpace(i.Version)
                && string.Equals(i.Version, requested, StringComparison.OrdinalIgnoreCase));

            if (exact != null)
                return exact;

            return SelectLatestVersionItem(candidates);
        }

        /// <summary>
        /// Builds an unsaved ItemDto from a meta.json root and the .var path. Only creatorName
        /// falls back to the file name. The version always comes from the last dot-separated part
        /// of the file name and is never read from meta.json. Example: "Creator.Pack.7.var" whose
        /// meta.json lacks creatorName and packageName gives creator "Creator", version "7", an
        /// empty PackageName and DisplayName "Creator.Pack.7", with IsExisting true and
        /// IsActivated, IsFavorite and IsHiden false.
        /// </summary>
        private static ItemDto? CreateItemFromMetaJson(JsonElement root, string varFilePath)
        {
            try
            {
                var creatorName = GetString(root, "creatorName");
                if (string.IsNullOrEmpty(creatorName))
                {
                    // Fallback : le créateur est extrait du nom de fichier
                    creatorName = ExtractCreatorFromVarPath(varFilePath);
                }

                var packageName = GetString(root, "packageName");
                var description = GetString(root, "description");
                var instructions = GetString(root, "instructions");
                var promotionalLink = GetString(root, "promotionalLink");
                // Example: "Creator.Pack.7.var" gives "7"; a file name with fewer than three dot
                // parts gives "".
                var version = ExtractVersionFromVarPath(varFilePath);

                // A missing or blank packageName falls back to the file name without its
                // extension.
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
                    PromotionalLink = promotionalLink,
                    IsExisting = true,
                    IsActivated = false,
                    IsFavorite = false,
                    IsHiden = false,
                    Dependencies = new List<int>(),
                    Tags = new List<tagDto>()
                };

                // The item has no Id yet; ScanVarFileAsync takes one from a matching placeholder
                // or from CreateItemAsync.
                return item;
            }
            catch (JsonException)
            {
                // A null result here makes ScanVarFileAsync return null, which ScanFilesAsync
                // counts as a skipped file.
                return null;
            }
        }

        /// <summary>
        /// Reads one top-level string property. An absent property, or a value of another kind such
        /// as a number, null or an object, gives "". Example: {"packageName": 5} gives "". Callers
        /// therefore test with IsNullOrEmpty rather than for null.
        /// </summary>
        private static string GetString(JsonElement root, string propertyName)
        {
            if (root.TryGetProperty(propertyName, out var el) && el.ValueKind == JsonValueKind.String)
                return el.GetString();

            return string.Empty;
        }

        /// <summary>
        /// Separates deployment links made by ActivateCollectionAsync from real package files:
        /// scans skip the links, and deployment deletes only them.
        /// </summary>
        private static bool IsSymlink(string path)
        {
            try
            {
                // .NET sets ReparsePoint for symbolic links on every system; any error reading the
                // attributes returns false.
                return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Checks paths built from meta.json text. Both sides go through Path.GetFullPath, which
        /// resolves "." and ".." segments. The base gets a trailing separator so that a sibling
        /// sharing its prefix doesn't pass. Example: base "/s/Database" becomes "/s/Database/";
        /// "/s/Database/../x" resolves to "/s/x" and fails, "/s/Database2/a" fails, and
        /// "/s/Database/Creator" passes. The comparison ignores case.
        /// </summary>
        private static bool IsPathInsideDirectory(string baseDir, string candidate)
        {
            var root = Path.GetFullPath(baseDir);
            if (!Path.EndsInDirectorySeparator(root))
                root += Path.DirectorySeparatorChar;

            var full = Path.GetFullPath(candidate);
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns path unchanged when no file has it; otherwise it inserts an increasing counter
        /// before the extension until the name is free. Example: with "a.var" and "a_1.var"
        /// present, the result is "a_2.var". Only files are checked, not directories.
        /// </summary>
        private static string GetUniquePath(string path)
        {
            if (!File.Exists(path))
                return path;

            var dir = Path.GetDirectoryName(path);
            var name = Path.GetFileNameWithoutExtension(path);
            var ext = Path.GetExtension(path);

            int i = 1;
            string candidate;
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
            // The request supplies the window to load. Tag ids are null when there is no tag list.
            // The count query and the page query get the same filters so the total matches the
            // pages; only the page query also gets the sort column, the sort direction and
            // StartIndex/Count. Example: StartIndex 40 and Count 20 with 45 matches yields items
            // 40–44 and total 45.
            List<int> tagIds = allItemsSelectedTags?.Select(t => t.Id).ToList();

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
            // With no collection selected, the list gets zero rows without a database call.
            if (!selectedCollectionId.HasValue)
                return new ItemsProviderResult<ItemDto>(new List<ItemDto>(), 0);

            int collectionId = selectedCollectionId.Value;

            // Mirrors LoadAllItemsProvider with the collection-side filter fields, and passes the
            // collection id as the first argument to both queries.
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
            // The list reference is null until it has been assigned, and the refresh is skipped
            // while it is null.
            if (allItemsList != null)
                await allItemsList.RefreshAsync();
        }

        // Relance le provider de collection pour refléter les filtres/tri courants
        protected async Task ApplyCollectionFiltersAsync()
        {
            if (collectionItemsList != null)
                await collectionItemsList.RefreshAsync();
        }

        /// <summary>
        /// Splits a dependency identifier on '.'. The first part is the creator, the last part is
        /// the version, and everything between them, dots kept, is the package. Example:
        /// "Creator.Some.Pack.5" gives creator "Creator", package "Some.Pack" and version "5";
        /// "Creator.Pack.latest" gives version "none"; "Creator.Pack" has only two parts and gives
        /// null. "Creator.Pack." keeps version "", which SelectDependencyTarget also treats as
        /// newest.
        /// </summary>
        private static DependencyInfo? ParseDependencyIdentifier(string identifier)
        {
            if (string.IsNullOrWhiteSpace(identifier))
                return null;

            var parts = identifier.Split('.');
            if (parts.Length < 3)
                return null; // on s'attend à au moins Creator.Package.Version

            var creatorName = parts[0];
            var version = parts[parts.Length - 1];
            // Join with start index 1 and count Length-2 takes only the middle parts.
            var packageName = string.Join('.', parts, 1, parts.Length - 2);

            if (string.IsNullOrWhiteSpace(creatorName) || string.IsNullOrWhiteSpace(packageName))
                return null;

            // Si la version est "latest", on remplace par "none"
            var normalizedVersion = version;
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

        /// <summary>
        /// Gathers dependency entries from meta.json through CollectDependencies and makes sure
        /// each one has an item. The entries are handled one at a time, so during a scan a
        /// placeholder created for one entry is already in the cache when a later entry names the
        /// same package and version.
        /// </summary>
        private async Task ProcessDependenciesAsync(JsonElement root)
        {
            var deps = new List<DependencyInfo>();
            CollectDependencies(root, deps);

            foreach (var dep in deps)
            {
                await EnsureDependencyItemExistsAsync(dep);
            }
        }

        /// <summary>
        /// Moves a scanned .var out of the game folder into Database/&lt;creator&gt;/ under the
        /// instance storage path and returns the new path, which becomes the item's VarPath. The
        /// creator may come from meta.json text, so a value such as "../x" that would leave
        /// Database is replaced by "Unknown". Example: "Creator.Pack.3.var" lands at
        /// Database/Creator/Creator.Pack.3.var, or at Creator.Pack.3_1.var when that name is taken.
        /// Needs activeInstance, which CanScan ensures.
        /// </summary>
        private string MoveVarToDatabase(string srcPath, ItemDto metaItem)
        {
            var creatorFolder = string.IsNullOrWhiteSpace(metaItem.CreatorName)
                ? "Unknown"
                : metaItem.CreatorName;

            var databaseRoot = Path.Combine(activeInstance.StoragePath, "Database");
            var creatorRoot = Path.Combine(databaseRoot, creatorFolder);

            // Le dossier créateur doit rester sous Database
            if (!IsPathInsideDirectory(databaseRoot, creatorRoot))
                creatorRoot = Path.Combine(databaseRoot, "Unknown");

            // The folder is created before the move because File.Move does not create missing
            // folders.
            Directory.CreateDirectory(creatorRoot);

            // The original file name is kept, and ActivateCollectionAsync later names its link
            // after it.
            var fileName = Path.GetFileName(srcPath);
            var destPath = Path.Combine(creatorRoot, fileName);

            // S'assure de ne pas écraser un .var existant
            destPath = GetUniquePath(destPath);

            // Déplacement pur et simple (pas de symlink pour les .var dans Database)
            File.Move(srcPath, destPath);

            return destPath;
        }

        /// <summary>
        /// Returns the image paths listed in meta.json's contentList array, with '\\' turned into
        /// '/'. A contentList that isn't an array gives an empty list; non-string and blank entries
        /// are skipped. Every kept entry passes IsAcceptableImageEntry, so the extension, texture,
        /// excluded-word and excluded-ending rules apply here just as they do to archive entries.
        /// Example: "Custom\\Images\\a.jpg" becomes "Custom/Images/a.jpg" if ".jpg" is an allowed
        /// extension.
        /// </summary>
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

        /// <summary>
        /// Shows one image at full size by reading its entry straight from the package archive,
        /// because ExtractAndStoreImagesAsync keeps only thumbnails on disk. The entry is looked up
        /// by VarInternalPath exactly as stored. Example: ".PNG" is lowercased and maps to
        /// "image/png"; an unknown extension maps to "application/octet-stream". A missing file, a
        /// missing entry or any read error leaves the overlay closed.
        /// </summary>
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
                string mime = ext switch
                {
                    ".jpg" or ".jpeg" => "image/jpeg",
                    ".png"            => "image/png",
                    ".bmp"            => "image/bmp",
                    ".gif"            => "image/gif",
                    _                 => "application/octet-stream"
                };

                var base64 = Convert.ToBase64String(data);
                // The base64 data URL carries the whole image inline, so the overlay needs no file
                // endpoint.
                overlayImageSrc = $"data:{mime};base64,{base64}";
                isImageOverlayOpen = true;
                StateHasChanged();
            }
            catch
            {
                // En cas d'erreur d'extraction, on ignore simplement l'aperçu.
            }
        }

        /// <summary>
        /// Extracts thumbnails for one package. It gathers entry paths from meta.json and from the
        /// archive, writes each image that needs a thumbnail to a temporary file, starts thumbnail
        /// generation on the thread pool, and records one image row per such entry with Path set to
        /// the thumbnail. The full image is never kept; OpenImageOverlayAsync reads it from the
        /// archive. An entry whose thumbnail already exists is skipped with no new row, which is
        /// why RebuildImagesAsync deletes thumbnails first. Errors from opening the archive reach
        /// the caller.
        /// </summary>
        private async Task ExtractAndStoreImagesAsync(string varFilePath, List<string> imagePaths, ItemDto item)
        {
            if (string.IsNullOrWhiteSpace(varFilePath) || item == null)
                return;

            // Blank names become "Unknown" and a blank version becomes "none". Example: creator
            // "Creator", package "Pack" and version "" give Database/Creator/Pack/none/images.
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
                // Both callers pass ExtractImagePaths output, which is already filtered, so the
                // paths are only normalised here.
                foreach (var p in imagePaths)
                {
                    toExtract.Add(p.Replace('\\', '/'));
                }
            }

            // 2) Tous les fichiers du .var dont le chemin est dans un dossier "Images"
            using var archive = ZipFile.OpenRead(varFilePath);
            // Entries by their '/' path, whatever the case and separators stored in the archive
            var entriesByPath = new Dictionary<string, ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);
            // Every file entry is indexed, but only accepted images join toExtract. The set
            // ignores case, so "Custom/Images/A.png" from meta.json and "custom/images/a.png" in
            // the archive count once.
            foreach (var varEntry in archive.Entries)
            {
                // Directory entries have an empty Name because their FullName ends in '/'.
                if (string.IsNullOrEmpty(varEntry.Name))
                    continue; // dossier

                var internalPath = varEntry.FullName.Replace('\\', '/');
                // When two entries differ only in case or separator, the later one in the archive
                // wins.
                entriesByPath[internalPath] = varEntry;

                // Ne retient que les fichiers d'image situés dans un répertoire "Images"
                if (!IsAcceptableImageEntry(internalPath))
                    continue;

                toExtract.Add(internalPath);
            }

            // Tâches de génération de thumbnails lancées en arrière-plan
            var thumbTasks = new List<Task>();

            // Images sources extraites temporairement, supprimées une fois les thumbnails générés
            var tmpImages = new List<string>();

            try
            {
                // The try/finally makes sure temporary files are awaited and removed even when an
                // extraction or a database call throws partway through.
                foreach (var entryPath in toExtract)
                {
                    // A declared path whose case or separators differ from the archive entry still finds it.
                    var entry = entriesByPath.GetValueOrDefault(entryPath);
                    if (entry == null)
                        continue;

                    // Sous-dossier de catégorie (Scenes / Person / Hair / Textures / Clothing) sous Images
                    var categoryFolder = GetCategoryFolderFor(entryPath);
                    // Example: "Custom/Hair/x.png" goes to images/Hair/, while
                    // "Custom/Images/x.png" has no category and stays in images/.
                    var targetDir = string.IsNullOrEmpty(categoryFolder)
                        ? baseImagesDir
                        : Path.Combine(baseImagesDir, categoryFolder);

                    Directory.CreateDirectory(targetDir);

                    var fileName = Path.GetFileName(entryPath);
                    var destPath = Path.Combine(targetDir, fileName);
                    // destPath is never written; it only fixes where the thumbnail goes. Example:
                    // images/Hair/x.png gives images/Hair/x_thumb.png.
                    var thumbPath = GetThumbnailPath(destPath);

                    // Si le thumbnail n'existe pas encore, on extrait l'image dans un fichier temporaire
                    if (!File.Exists(thumbPath))
                    {
                        // A new GUID name keeps temporary files of different entries apart, and
                        // the original extension is kept on the file.
                        var tempFullPath = Path.Combine(
                            Path.GetTempPath(),
                            Guid.NewGuid().ToString("N") + Path.GetExtension(fileName));
                        // The path is registered before the file is created, so a partly written
                        // file is also deleted in finally.
                        tmpImages.Add(tempFullPath);

                        using (var entryStream = entry.Open())
                        using (var outStream = File.Create(tempFullPath))
                        {
                            await entryStream.CopyToAsync(outStream);
                        }

                        // Lancer la génération de thumbnail en parallèle
                        if (!File.Exists(thumbPath))
                        {
                            // The dimensions are read here from the current preset and captured as
                            // values, so the background task is not affected if the preset changes
                            // later.
                            var (maxWidth, maxHeight) = GetThumbnailDimensions();
                            // Thumbnail failures are swallowed inside the task, so Task.WhenAll
                            // below doesn't throw for them. The image row is still stored, and
                            // BuildPreviewAsync later leaves out images whose file is missing.
                            thumbTasks.Add(Task.Run(() =>
                            {
                                try
                                {
                                    GenerateThumbnail(tempFullPath, thumbPath, maxWidth, maxHeight);
                                }
                                catch
                                {
                                    // Erreur de génération de thumbnail ignorée pour ne pas bloquer l'extraction
                                }
                            }));
                        }

                        // The flags come from the normalised path so that preview filters can pick
                        // images by folder type.
                        ComputeImageFlags(
                            entryPath,
                            out var isPerson,
                            out var isHair,
                            out var isTexture,
                            out var isClothing,
                            out var isScene,
                            out var isAtom,
                            out var isImage);

                        // The row is written while the thumbnail task may still be running.
                        var imageRow = new ImageRowDto
                        {
                            Name = fileName,
                            Path = thumbPath, // on stocke le chemin du thumbnail pour l'affichage
                            VarInternalPath = entry.FullName, // nom exact, relu par GetEntry pour l'image pleine
                            ParentId = item.Id,
                            IsPerson = isPerson,
                            IsHair = isHair,
                            IsTexture = isTexture,
                            IsClothing = isClothing,
                            IsScene = isScene,
                            IsAtom = isAtom,
                            IsImage = isImage
                        };

                        await Db.CreateImageAsync(imageRow);
                    }
                }
            }
            finally
            {
                // On attend la fin de toutes les générations de thumbnail lancées pour ce package
                if (thumbTasks.Count > 0)
                {
                    // The tasks are awaited before the cleanup loop because each thumbnail task
                    // reads its temporary source file.
                    await Task.WhenAll(thumbTasks);
                }

                // Nettoyage des images temporaires
                foreach (var tmp in tmpImages)
                {
                    // A temporary file that can't be deleted doesn't stop cleanup of the others.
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
        }

        /// <summary>
        /// Extracts images for one package like ExtractAndStoreImagesAsync, except that each
        /// accepted image is written in full under the package's images folder and kept there. Its
        /// thumbnail is generated next to it, and the row stores the full image path with no
        /// VarInternalPath. An entry is skipped when its extracted file already exists, not when
        /// its thumbnail does. RebuildImagesAsync deletes such rows' files by their Path.
        /// </summary>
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
                // Found only when the normalised path equals the entry name stored in the archive.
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
                    // The image is written straight to its final file, so no temporary copy is
                    // needed.
                    using (var entryStream = entry.Open())
                    using (var outStream = File.Create(destPath))
                    {
                        await entryStream.CopyToAsync(outStream);
                    }

                    // Lancer la génération de thumbnail en parallèle
                    if (!File.Exists(thumbPath))
                    {
                        var (maxWidth, maxHeight) = GetThumbnailDimensions();
                        thumbTasks.Add(Task.Run(() =>
                        {
                            try
                            {
                                // The task reads the kept full image, so nothing has to be cleaned
                                // up after it.
                                GenerateThumbnail(destPath, thumbPath, maxWidth, maxHeight);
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

                    var imageRow = new ImageRowDto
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

                    await Db.CreateImageAsync(imageRow);
                }
            }

            // On attend la fin de toutes les générations de thumbnail lancées pour ce package
            if (thumbTasks.Count > 0)
            {
                // The method completes only after every started thumbnail has been written or has
                // failed.
                await Task.WhenAll(thumbTasks);
            }
        }

        /// <summary>
        /// Adds "_thumb" before the extension, in the same folder. Example: "a/b/x.png" gives
        /// "a/b/x_thumb.png"; "x" with no extension gives "x_thumb".
        /// </summary>
        private static string? GetThumbnailPath(string originalPath)
        {
            var directory = Path.GetDirectoryName(originalPath) ?? string.Empty;
            var fileNameWithoutExt = Path.GetFileNameWithoutExtension(originalPath);
            var ext = Path.GetExtension(originalPath);

            var thumbFileName = $"{fileNameWithoutExt}_thumb{ext}";
            return Path.Combine(directory, thumbFileName);
        }

        /// <summary>
        /// Rebuilds the preview cards for the given ids in order and skips ids with no item. It
        /// records which list the ids came from, so OnPreviewFiltersChangedAsync can rebuild from
        /// the same selection. Each id costs two database calls: one for the item and one for its
        /// images.
        /// </summary>
        private async Task BuildPreviewAsync(IEnumerable<int> ids, bool fromAllItems)
        {
            previewSource = fromAllItems ? PreviewSource.AllItems : PreviewSource.Collection;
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
                    // Tries the thumbnail of the stored path first, then the stored path itself.
                    // Example: a row holding "d/x_thumb.png" tries "d/x_thumb_thumb.png" and is
                    // then kept if "d/x_thumb.png" exists.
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

            // Virtualize doesn't notice changes to previewItems on its own, so it is told to call
            // PreviewProvider again; the reference is null until the preview has rendered.
            if (previewVirtualize != null)
            {
                await previewVirtualize.RefreshDataAsync();
            }

            StateHasChanged();
        }

        /// <summary>
        /// Opens the overlay with a file from disk rather than an archive entry; a blank or missing
        /// path does nothing. ToDataUrl turns the bytes and the path into the overlay source.
        /// </summary>
        private async Task OnThumbnailClickedAsync(string fullPath)
        {
            if (string.IsNullOrWhiteSpace(fullPath) || !File.Exists(fullPath))
                return;

            var bytes = await File.ReadAllBytesAsync(fullPath);
            overlayImageSrc = ToDataUrl(bytes, fullPath);
            isImageOverlayOpen = true;
            StateHasChanged();
        }

        /// <summary>
        /// Pages the in-memory previewItems. Example: 25 cards with StartIndex 20 and Count 10
        /// return cards 20–24 and total 25. ToList copies the window, so later changes to
        /// previewItems don't alter a page already returned.
        /// </summary>
        private ValueTask<ItemsProviderResult<PreviewItem>> PreviewProvider(ItemsProviderRequest request)
        {
            var total = previewItems.Count;
            var page = previewItems.Skip(request.StartIndex).Take(request.Count).ToList();
            return new ValueTask<ItemsProviderResult<PreviewItem>>(new ItemsProviderResult<PreviewItem>(page, total));
        }

        /// <summary>
        /// Makes sure a dependency has at least one item so that its id can be referenced. During a
        /// scan the lookup uses the case-insensitive cache; otherwise it asks the database. Nothing
        /// is created when the package has an item and no version is asked for, or when an item
        /// with the asked version exists. Otherwise a placeholder with IsExisting false and no
        /// VarPath is stored. Example: with Pack versions "3" and "5" cached, version "4" creates a
        /// placeholder and "none" creates nothing.
        /// </summary>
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
            // ToLowerInvariant on both parts gives the same key shape that ScanFilesAsync uses to
            // build the cache.
            var cacheKeyLocal = (
                dependency.CreatorName.ToLowerInvariant(),
                dependency.PackageName.ToLowerInvariant()
            );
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

            // A null or empty list falls through to creating a placeholder.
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

                // Outside a scan there is no cache, and the new row is found through the database
                // next time.
                if (_itemsByCreatorPackage is not null)
                {
                    // The first placeholder for a package creates that package's cache list.
                    if (!_itemsByCreatorPackage.TryGetValue(cacheKeyNew, out var list))
                    {
                        list = new List<ItemDto>();
                        _itemsByCreatorPackage[cacheKeyNew] = list;
                    }

                    list.Add(newItem);
                }
            }
        }

        /// <summary>
        /// Maps the preset to a bounding box for GenerateThumbnail. Any value other than the three
        /// named presets gets the medium 256×256 box.
        /// </summary>
        private (int maxWidth, int maxHeight) GetThumbnailDimensions()
        {
            return SelectedThumbnailSizePreset switch
            {
                ThumbnailSizePreset.Small  => (128, 128),
                ThumbnailSizePreset.Medium => (256, 256),
                ThumbnailSizePreset.Large  => (512, 512),
                _                           => (256, 256)
            };
        }

        /// <summary>
        /// Adds the trimmed input to ExcludedEndings unless it is blank or already listed ignoring
        /// case. A non-blank input is cleared whether it was added or not. Example: with "_N"
        /// listed, typing " _n " adds nothing and empties the box. IsAcceptableImageEntry reads the
        /// list on the next scan or rebuild.
        /// </summary>
        protected void AddExcludedEnding()
        {
            var v = (NewExcludedEnding ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(v))
                return;

            if (!ExcludedEndings.Any(s => string.Equals(s, v, StringComparison.OrdinalIgnoreCase)))
            {
                ExcludedEndings.Add(v);
            }

            NewExcludedEnding = string.Empty;
        }

        /// <summary>
        /// Removes the first entry equal to suffix ignoring case. The stored spelling is looked up
        /// first because List.Remove compares exactly.
        /// </summary>
        protected void RemoveExcludedEnding(string suffix)
        {
            if (string.IsNullOrWhiteSpace(suffix))
                return;

            var existing = ExcludedEndings.FirstOrDefault(s => string.Equals(s, suffix, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                ExcludedEndings.Remove(existing);
            }
        }

        /// <summary>
        /// Works like AddExcludedEnding, but for ExcludedWords, which IsAcceptableImageEntry
        /// matches anywhere in an entry path rather than at the end of the name.
        /// </summary>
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

        /// <summary>
        /// Uses the same case-insensitive lookup-then-remove as RemoveExcludedEnding.
        /// </summary>
        protected void RemoveExcludedWord(string word)
        {
            if (string.IsNullOrWhiteSpace(word))
                return;

            var existing = ExcludedWords.FirstOrDefault(s => string.Equals(s, word, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                ExcludedWords.Remove(existing);
            }
        }

        #region page state

        /// <summary>
        /// Every database read and write on this page goes through this service.
        /// </summary>
        [Inject] private SqliteDbService Db { get; set; } = default!;

        /// <summary>
        /// The profile to open, from /items?instanceId=N as StartPage navigates.
        /// </summary>
        [SupplyParameterFromQuery] public int? instanceId { get; set; }

        /// <summary>
        /// Stays null without an instanceId; while it is null, CanScan and CanActivateCollection
        /// are false.
        /// </summary>
        private VamInstanceDto? activeInstance;

        /// <summary>
        /// Null until assigned. The Apply filter methods skip the refresh while a reference is
        /// null, and CancelBulkTagAsync returns focus to one of them.
        /// </summary>
        private ItemList? allItemsList;
        private ItemList? collectionItemsList;

        /// <summary>
        /// Filter and sort state of the all-items list, passed unchanged to both queries in
        /// LoadAllItemsProvider; the collection fields below mirror them for the collection list.
        /// allItemsTagFilterText holds only the tag search input; the selected tags are sent as ids
        /// together with allItemsTagFilterUseAnd.
        /// </summary>
        protected bool allItemsFavoritesOnly;
        protected string allItemsCreatorFilter = string.Empty;
        protected string allItemsDisplayNameFilter = string.Empty;
        protected bool allItemsSortDescending;
        protected bool allItemsFilterHasImage;
        protected bool allItemsFilterIsPerson;
        protected bool allItemsFilterIsHair;
        protected bool allItemsFilterIsTexture;
        protected bool allItemsFilterIsClothing;
        protected bool allItemsFilterIsScene;
        protected bool allItemsFilterIsAtom;
        protected bool allItemsFilterIsImage;
        protected string allItemsTagFilterText = string.Empty;
        protected bool allItemsTagFilterUseAnd;

        protected bool collectionFavoritesOnly;
        protected string collectionCreatorFilter = string.Empty;
        protected string collectionDisplayNameFilter = string.Empty;
        protected bool collectionSortDescending;
        protected bool collectionFilterHasImage;
        protected bool collectionFilterIsPerson;
        protected bool collectionFilterIsHair;
        protected bool collectionFilterIsTexture;
        protected bool collectionFilterIsClothing;
        protected bool collectionFilterIsScene;
        protected bool collectionFilterIsAtom;
        protected bool collectionFilterIsImage;
        protected string collectionTagFilterText = string.Empty;
        protected bool collectionTagFilterUseAnd;

        /// <summary>
        /// The instance is loaded only when the query carries an id; creators and collections are
        /// loaded in either case.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            if (instanceId.HasValue)
                activeInstance = await Db.GetVamInstanceByIdAsync(instanceId.Value);

            allCreators = await Db.GetAllCreatorsAsync();
            await LoadCollectionsAsync();
        }

        /// <summary>
        /// Reloads both lists, then re-renders once.
        /// </summary>
        private async Task RefreshListsAsync()
        {
            await ApplyAllItemsFiltersAsync();
            await ApplyCollectionFiltersAsync();
            StateHasChanged();
        }

        #endregion

        #region collections

        /// <summary>
        /// selectedCollectionId is the collection shown in the second list and the target of adding
        /// and removing. appendCollectionId names another collection whose items
        /// AppendSelectedCollectionToActiveAsync copies in.
        /// </summary>
        protected int? selectedCollectionId;
        protected int? appendCollectionId;
        private bool showNewCollectionModal;
        private string newCollectionName = string.Empty;
        private bool showDeleteCollectionConfirm;
        /// <summary>
        /// Snapshot of the collection named in the delete confirmation; both fields are cleared on
        /// cancel.
        /// </summary>
        private int? collectionIdPendingDelete;
        private string? collectionNamePendingDelete;

        /// <summary>
        /// Reloads every collection and the always-active set, then the active collection's item
        /// ids and both lists. Creating a collection or changing its flag ends here, so every
        /// derived set stays in step with the database.
        /// </summary>
        protected async Task LoadCollectionsAsync()
        {
            collections = await Db.GetAllCollectionsAsync();
            // Kept as a set for IsCollectionAlwaysActive, CanActivateCollection and deployment.
            alwaysActiveCollectionIds = collections.Where(c => c.IsAlwaysActive).Select(c => c.Id).ToHashSet();
            await ReloadActiveCollectionAsync();
        }

        /// <summary>
        /// Reloads the ids of the selected collection's items and refreshes both lists.
        /// </summary>
        private async Task ReloadActiveCollectionAsync()
        {
            // activeCollectionItemIds drives CanAddSelected, CanRemoveSelected, collection image
            // rescans and deployment; it is empty with no collection selected.
            activeCollectionItemIds = selectedCollectionId.HasValue
                ? (await Db.GetCollectionItemIdsAsync(selectedCollectionId.Value)).ToHashSet()
                : new HashSet<int>();
            await RefreshListsAsync();
        }

        protected async Task OnCollectionChanged(ChangeEventArgs e)
        {
            // The empty option fails the parse and clears the selection.
            selectedCollectionId = int.TryParse(e.Value?.ToString(), out var id) ? id : null;
            // Ids picked in the previous collection's list don't belong to the new one, so the
            // selection is cleared.
            selectedCollectionItemIds = new HashSet<int>();
            await ReloadActiveCollectionAsync();
        }

        /// <summary>
        /// Empty when nothing is selected or the id is not among the loaded collections.
        /// </summary>
        protected string GetSelectedCollectionName()
            => collections.FirstOrDefault(c => c.Id == selectedCollectionId)?.Name ?? string.Empty;

        protected void ShowNewCollectionModal()
        {
            newCollectionName = string.Empty;
            showNewCollectionModal = true;
        }

        protected bool CanCreateCollection => !string.IsNullOrWhiteSpace(newCollectionName);

        protected async Task CreateCollectionAsync()
        {
            if (!CanCreateCollection)
                return;

            // The new collection becomes the selected one. The name is trimmed, so "  Hair " is
            // stored as "Hair"; CanCreateCollection has already rejected blank names.
            selectedCollectionId = await Db.CreateCollectionAsync(newCollectionName.Trim());
            selectedCollectionItemIds = new HashSet<int>();
            CancelNewCollection();
            // The reload adds the new collection to the list and loads its item ids, which are
            // empty.
            await LoadCollectionsAsync();
        }

        protected void CancelNewCollection()
        {
            showNewCollectionModal = false;
            newCollectionName = string.Empty;
        }

        protected void ShowDeleteCollectionConfirm()
        {
            if (!selectedCollectionId.HasValue)
                return;

            // The id and name are copied, so the confirmation keeps naming the same collection
            // even if the selection changes while it is open.
            collectionIdPendingDelete = selectedCollectionId;
            collectionNamePendingDelete = GetSelectedCollectionName();
            showDeleteCollectionConfirm = true;
        }

        protected void CancelDeleteCollection()
        {
            showDeleteCollectionConfirm = false;
            collectionIdPendingDelete = null;
            collectionNamePendingDelete = null;
        }

        protected bool IsCollectionAlwaysActive(int collectionId) => alwaysActiveCollectionIds.Contains(collectionId);

        protected async Task ToggleCollectionAlwaysActiveAsync(int collectionId, bool isAlwaysActive)
        {
            // The always-active set is rebuilt from the database afterwards rather than edited
            // locally.
            await Db.SetCollectionAlwaysActiveAsync(collectionId, isAlwaysActive);
            await LoadCollectionsAsync();
        }

        /// <summary>
        /// The column that already sorts the list flips its direction; another column sorts ascending.
        /// </summary>
        protected async Task SortBy(string column, bool isAllList)
        {
            if (isAllList)
            {
                // The new direction is computed before the column is stored, so the comparison
                // sees the previous column; reversing the two lines would make every click on a
                // new column sort descending.
                allItemsSortDescending = allItemsSortBy == column && !allItemsSortDescending;
                allItemsSortBy = column;
                await ApplyAllItemsFiltersAsync();
            }
            else
            {
                collectionSortDescending = collectionSortBy == column && !collectionSortDescending;
                collectionSortBy = column;
                await ApplyCollectionFiltersAsync();
            }
        }

        /// <summary>
        /// Up to 10 tags containing the text, ignoring case, that are not selected yet; none for blank text.
        /// </summary>
        private async Task<List<tagDto>> SuggestFilterTagsAsync(string? text, List<tagDto> selectedTags)
        {
            if (string.IsNullOrWhiteSpace(text))
                return new List<tagDto>();

            // Asks for 10 more tags than are already selected, so that up to 10 remain after the
            // selected ones are dropped. Example: with 3 selected, 13 are fetched; if all 3 are
            // among them, 10 are left.
            var found = await Db.SearchTagsAsync(text.Trim(), 10 + selectedTags.Count);
            return found.Where(t => selectedTags.All(s => s.Id != t.Id)).Take(10).ToList();
        }

        private async Task SelectFilterTagAsync(tagDto tag, bool isAllList)
        {
            // selectedTags is the field's own list, so Add changes that list's filter state
            // directly.
            var selectedTags = isAllList ? allItemsSelectedTags : collectionSelectedTags;
            // A tag already selected, compared by Id, is not added a second time.
            if (selectedTags.All(t => t.Id != tag.Id))
                selectedTags.Add(tag);

            if (isAllList)
            {
                // Clearing the input and the suggestions closes the suggestion list after a pick.
                allItemsTagFilterText = string.Empty;
                allItemsTagFilterSuggestions = new List<tagDto>();
                await ApplyAllItemsFiltersAsync();
            }
            else
            {
                collectionTagFilterText = string.Empty;
                collectionTagFilterSuggestions = new List<tagDto>();
                await ApplyCollectionFiltersAsync();
            }
        }

        protected async Task OnAllItemsTagFilterInputChangedAsync(ChangeEventArgs e)
            => allItemsTagFilterSuggestions = await SuggestFilterTagsAsync(e.Value?.ToString(), allItemsSelectedTags);

        protected async Task OnCollectionTagFilterInputChangedAsync(ChangeEventArgs e)
            => collectionTagFilterSuggestions = await SuggestFilterTagsAsync(e.Value?.ToString(), collectionSelectedTags);

        protected Task OnAllItemsTagFilterSuggestionClickedAsync(tagDto tag) => SelectFilterTagAsync(tag, true);

        protected Task OnCollectionTagFilterSuggestionClickedAsync(tagDto tag) => SelectFilterTagAsync(tag, false);

        protected async Task OnAllItemsTagFilterKeyDownAsync(KeyboardEventArgs e)
        {
            // Enter takes the first suggestion; with no suggestions shown it does nothing.
            if (e.Key == "Enter" && allItemsTagFilterSuggestions.Count > 0)
                await SelectFilterTagAsync(allItemsTagFilterSuggestions[0], true);
        }

        protected async Task OnCollectionTagFilterKeyDownAsync(KeyboardEventArgs e)
        {
            if (e.Key == "Enter" && collectionTagFilterSuggestions.Count > 0)
                await SelectFilterTagAsync(collectionTagFilterSuggestions[0], false);
        }

        protected async Task RemoveAllItemsFilterTagAsync(tagDto tag)
        {
            // Removes by Id, so a tag object from another query with the same Id is still removed.
            allItemsSelectedTags.RemoveAll(t => t.Id == tag.Id);
            await ApplyAllItemsFiltersAsync();
        }

        protected async Task RemoveCollectionFilterTagAsync(tagDto tag)
        {
            collectionSelectedTags.RemoveAll(t => t.Id == tag.Id);
            await ApplyCollectionFiltersAsync();
        }

        /// <summary>
        /// Every selection change also rebuilds the preview.
        /// </summary>
        protected async Task OnAllItemsSelectionChanged(HashSet<int> ids)
        {
            selectedAllItemIds = ids;
            await ShowPreviewAsync(ids, true);
        }

        protected async Task OnCollectionItemsSelectionChanged(HashSet<int> ids)
        {
            selectedCollectionItemIds = ids;
            await ShowPreviewAsync(ids, false);
        }

        /// <summary>
        /// Adding is offered only when a collection is selected and at least one selected item is
        /// not in it yet. Removing needs at least one selected item that is in it.
        /// </summary>
        protected bool CanAddSelected
            => selectedCollectionId.HasValue && selectedAllItemIds.Any(id => !activeCollectionItemIds.Contains(id));

        protected bool CanRemoveSelected
            => selectedCollectionId.HasValue && selectedCollectionItemIds.Any(id => activeCollectionItemIds.Contains(id));

        /// <summary>
        /// Sends the ids to the database as a list, then reloads the active ids and both lists.
        /// Example: OnAllItemsDoubleClick passes a single id.
        /// </summary>
        private async Task AddToActiveCollectionAsync(IEnumerable<int> itemIds)
        {
            if (!selectedCollectionId.HasValue)
                return;

            await Db.AddItemsToCollectionAsync(selectedCollectionId.Value, itemIds.ToList());
            await ReloadActiveCollectionAsync();
        }

        private async Task RemoveFromActiveCollectionAsync(IEnumerable<int> itemIds)
        {
            if (!selectedCollectionId.HasValue)
                return;

            await Db.RemoveItemsFromCollectionAsync(selectedCollectionId.Value, itemIds.ToList());
            await ReloadActiveCollectionAsync();
        }

        protected Task AddSelectedToActiveCollectionAsync() => AddToActiveCollectionAsync(selectedAllItemIds);

        protected Task OnAllItemsEnterKeyAsync(HashSet<int> ids) => AddToActiveCollectionAsync(ids);

        /// <summary>
        /// Double-click and Enter in the all-items list add to the active collection; the
        /// collection list's handlers below remove instead.
        /// </summary>
        protected Task OnAllItemsDoubleClick(ItemDto item) => AddToActiveCollectionAsync(new[] { item.Id });

        protected Task RemoveSelectedFromActiveCollectionAsync() => RemoveFromActiveCollectionAsync(selectedCollectionItemIds);

        protected Task OnCollectionItemsEnterKeyAsync(HashSet<int> ids) => RemoveFromActiveCollectionAsync(ids);

        protected Task OnCollectionItemsDoubleClick(ItemDto item) => RemoveFromActiveCollectionAsync(new[] { item.Id });

        protected async Task AppendSelectedCollectionToActiveAsync()
        {
            if (!appendCollectionId.HasValue)
                return;

            // Copies every item of the append collection into the active one and leaves the source
            // collection unchanged. Example: active {1,2} and source {2,3} send [2,3] to the
            // database, and the reload then shows what the database holds.
            await AddToActiveCollectionAsync(await Db.GetCollectionItemIdsAsync(appendCollectionId.Value));
        }

        #endregion

        #region scan

        private bool isScanSettingsOpen;
        private bool isScanning;
        /// <summary>
        /// The action picked before the settings dialog opens; it goes back to None when the dialog
        /// closes.
        /// </summary>
        private ScanDialogAction pendingScanAction = ScanDialogAction.None;
        /// <summary>
        /// ScanTextures lets texture images pass IsAcceptableImageEntry. FullDependencyRefresh
        /// makes a scan rebuild the dependencies of every stored package with a .var instead of
        /// only the new ones.
        /// </summary>
        private bool ScanTextures = false;
        private bool FullDependencyRefresh = false;
        /// <summary>
        /// Progress text, updated per file during scans and rebuilds.
        /// </summary>
        private string scanStatus = string.Empty;

        /// <summary>
        /// Items by lower-cased (creator, package); built when a scan starts, null outside a scan.
        /// </summary>
        private Dictionary<(string, string), List<ItemDto>>? _itemsByCreatorPackage;

        /// <summary>
        /// False while a scan or rebuild runs, which also stops a second one from starting through
        /// another button.
        /// </summary>
        protected bool CanScan => activeInstance != null && !isScanning;

        protected void OpenScanSettingsForScan() => OpenScanSettings(ScanDialogAction.ScanFiles);

        protected void OpenScanSettingsForRescan() => OpenScanSettings(ScanDialogAction.RescanImages);

        protected void OpenScanSettingsForCollectionRescan() => OpenScanSettings(ScanDialogAction.RescanActiveCollectionImages);

        /// <summary>
        /// One settings dialog serves three actions, and the chosen action is kept until the dialog
        /// is confirmed.
        /// </summary>
        private void OpenScanSettings(ScanDialogAction action)
        {
            pendingScanAction = action;
            isScanSettingsOpen = true;
        }

        protected void CloseScanSettings()
        {
            isScanSettingsOpen = false;
            pendingScanAction = ScanDialogAction.None;
        }

        protected async Task ConfirmScanSettingsAsync()
        {
            // The action is read before CloseScanSettings resets pendingScanAction to None; in the
            // other order no branch would run.
            var action = pendingScanAction;
            CloseScanSettings();

            // A collection rescan loads every item and keeps those whose id is in
            // activeCollectionItemIds.
            if (action == ScanDialogAction.ScanFiles)
                await ScanFilesAsync();
            else if (action == ScanDialogAction.RescanImages)
                await RebuildImagesAsync(await Db.GetAllItemsAsync());
            else if (action == ScanDialogAction.RescanActiveCollectionImages)
                await RebuildImagesAsync((await Db.GetAllItemsAsync()).Where(i => activeCollectionItemIds.Contains(i.Id)).ToList());
        }

        /// <summary>
        /// The parsed meta.json of a .var, or null when the file or its meta.json can't be read.
        /// </summary>
        private static async Task<JsonDocument?> ReadMetaJsonAsync(string varPath)
        {
            // Only these four exception types count as unreadable; any other exception reaches the
            // caller. The caller owns the returned document and disposes it. ParseAsync reads the
            // entry to the end, so the document stays usable after the archive is closed.
            try
            {
                using var archive = ZipFile.OpenRead(varPath);
                var entry = archive.GetEntry("meta.json");
                if (entry == null)
                    return null;

                using var stream = entry.Open();
                var doc = await JsonDocument.ParseAsync(stream);
                // A root that isn't an object, such as an array or a string, can't hold the
                // properties CreateItemFromMetaJson reads, so it counts as unreadable and the
                // document is disposed here.
                if (doc.RootElement.ValueKind == JsonValueKind.Object)
                    return doc;

                doc.Dispose();
                return null;
            }
            catch (Exception e) when (e is IOException or InvalidDataException or JsonException or UnauthorizedAccessException)
            {
                return null;
            }
        }

        /// <summary>
        /// Scans every .var under the instance's AddonPackages folder, subfolders included, one
        /// file at a time. Files that can't be read are counted as skipped and left in place.
        /// Dependencies are resolved only after all files are stored, so a package can point at
        /// another package from the same scan. The cache is cleared in finally even when a file
        /// throws, and an exception then ends the scan without the final list refresh.
        /// </summary>
        private async Task ScanFilesAsync()
        {
            if (!CanScan)
                return;

            isScanning = true;
            int skipped = 0;
            var addedItems = new List<ItemDto>();
            try
            {
                // Groups every stored item by lower-cased creator and package; ScanVarFileAsync
                // and EnsureDependencyItemExistsAsync use the same key shape.
                _itemsByCreatorPackage = (await Db.GetAllItemsAsync())
                    .GroupBy(i => (i.CreatorName.ToLowerInvariant(), i.PackageName.ToLowerInvariant()))
                    .ToDictionary(g => g.Key, g => g.ToList());

                var addonDir = Path.Combine(activeInstance!.VamPath, "AddonPackages");
                // Symbolic links here are the ones ActivateCollectionAsync created, so skipping
                // them leaves deployed packages alone and only real files are scanned and moved.
                var files = Directory.Exists(addonDir)
                    ? Directory.GetFiles(addonDir, "*.var", SearchOption.AllDirectories).Where(f => !IsSymlink(f)).ToList()
                    : new List<string>();

                for (int n = 0; n < files.Count; n++)
                {
                    // Example: "Scanning 3/40: Creator.Pack.3.var".
                    scanStatus = $"Scanning {n + 1}/{files.Count}: {Path.GetFileName(files[n])}";
                    StateHasChanged();
                    // The database calls finish synchronously, so yield to let the status render.
                    await Task.Yield();

                    var item = await ScanVarFileAsync(files[n]);
                    if (item == null)
                    {
                        skipped++;
                        continue;
                    }

                    addedItems.Add(item);
                }

                // RefreshItemDependencies turns the pass on; a full refresh covers every stored
                // item whose .var exists, otherwise only the items added in this scan.
                if (RefreshItemDependencies)
                {
                    var toRefresh = FullDependencyRefresh
                        ? (await Db.GetAllItemsAsync()).Where(i => File.Exists(i.VarPath)).ToList()
                        : addedItems;
                    foreach (var item in toRefresh)
                        await RefreshItemDependenciesAsync(item);
                }

                // Reloaded because new packages may bring new creators.
                allCreators = await Db.GetAllCreatorsAsync();
                scanStatus = $"Scan done: {addedItems.Count} added, {skipped} skipped";
            }
            finally
            {
                // With the cache cleared, EnsureDependencyItemExistsAsync queries the database
                // again outside scans.
                _itemsByCreatorPackage = null;
                isScanning = false;
            }

            await RefreshListsAsync();
        }

        /// <summary>
        /// Stores one .var: the item (filling a placeholder of the same creator, package and version in place),
        /// its images and placeholders for its missing dependencies. Null when it has no readable meta.json.
        /// </summary>
        private async Task<ItemDto?> ScanVarFileAsync(string varPath)
        {
            // The document stays open until the method ends because root, and every JsonElement
            // taken from it, depend on it.
            using var doc = await ReadMetaJsonAsync(varPath);
            if (doc == null)
                return null;

            var root = doc.RootElement;
            var item = CreateItemFromMetaJson(root, varPath);
            if (item == null)
                return null;

            // The move happens before the row is written so that VarPath holds the Database
            // location; after this line the file is no longer in AddonPackages.
            item.VarPath = MoveVarToDatabase(varPath, item);

            // Same key shape as the scan cache. A missing list is created so that later files and
            // dependency placeholders see this item.
            var key = (item.CreatorName.ToLowerInvariant(), item.PackageName.ToLowerInvariant());
            // Assumes a running scan, since the cache is null outside ScanFilesAsync.
            if (!_itemsByCreatorPackage!.TryGetValue(key, out var known))
                _itemsByCreatorPackage[key] = known = new List<ItemDto>();

            // Looks for a placeholder that EnsureDependencyItemExistsAsync made for this creator,
            // package and version. Example: an earlier package needed "Creator.Pack.4"; scanning
            // Creator.Pack.4.var now reuses that placeholder's id, so dependency ids that already
            // point at it reach the real package.
            var placeholder = known.FirstOrDefault(i => !i.IsExisting && string.Equals(i.Version, item.Version, StringComparison.OrdinalIgnoreCase));
            if (placeholder != null)
            {
                item.Id = placeholder.Id;
                await Db.UpdateItemAsync(item);
                // The placeholder object leaves the cache, and the full item takes its place
                // below.
                known.Remove(placeholder);
            }
            else
            {
                item.Id = await Db.CreateItemAsync(item);
            }
            known.Add(item);

            // Images are read from the moved file.
            await ExtractAndStoreImagesAsync(item.VarPath, ExtractImagePaths(root), item);
            // Runs after this item is in the cache, so a dependency on this same package and
            // version finds it instead of creating a placeholder.
            await ProcessDependenciesAsync(root);
            return item;
        }

        /// <summary>
        /// Re-reads meta.json from VarPath, which must be set; if the .var can no longer be read,
        /// the stored dependencies are left untouched. The list is saved even when
        /// BuildDependenciesForItemAsync kept the old ids because meta.json names no dependency.
        /// </summary>
        private async Task RefreshItemDependenciesAsync(ItemDto item)
        {
            using var doc = await ReadMetaJsonAsync(item.VarPath!);
            if (doc == null)
                return;

            var deps = new List<DependencyInfo>();
            CollectDependencies(doc.RootElement, deps);
            await BuildDependenciesForItemAsync(item, deps);
            await Db.SetItemDependenciesAsync(item.Id, item.Dependencies);
        }

        /// <summary>
        /// Deletes the image rows and thumbnails of each package whose .var exists and extracts them again
        /// with the current settings.
        /// </summary>
        private async Task RebuildImagesAsync(List<ItemDto> items)
        {
            if (!CanScan)
                return;

            isScanning = true;
            try
            {
                // Items whose .var is gone can't be re-extracted and are skipped; the status
                // counts only the rest.
                var withVar = items.Where(i => File.Exists(i.VarPath)).ToList();
                for (int n = 0; n < withVar.Count; n++)
                {
                    var item = withVar[n];
                    scanStatus = $"Rebuilding images {n + 1}/{withVar.Count}: {item.DisplayName}";
                    StateHasChanged();
                    await Task.Yield();

                    // Deletes the file each row points at: the thumbnail for rows from
                    // ExtractAndStoreImagesAsync, the full image for rows that stored one.
                    // Removing the thumbnails is required because extraction skips any entry whose
                    // thumbnail already exists.
                    foreach (var image in await Db.GetImagesForItemAsync(item.Id))
                    {
                        if (File.Exists(image.Path))
                            File.Delete(image.Path);
                    }
                    await Db.DeleteImagesForItemAsync(item.Id);

                    using var doc = await ReadMetaJsonAsync(item.VarPath!);
                    // Without a readable meta.json, only the images found in the archive are
                    // extracted.
                    var imagePaths = doc == null ? new List<string>() : ExtractImagePaths(doc.RootElement);
                    await ExtractAndStoreImagesAsync(item.VarPath!, imagePaths, item);
                }

                scanStatus = $"Images rebuilt for {withVar.Count} packages";
            }
            finally
            {
                isScanning = false;
            }

            await RefreshListsAsync();
        }

        /// <summary>
        /// Splits the file name without its extension on '.'. Fewer than three parts give an empty
        /// array, so both extractors return "" rather than a wrong part. Example:
        /// "Creator.Pack.3.var" gives ["Creator","Pack","3"], while "Pack.var" gives [].
        /// </summary>
        private static string[] SplitVarFileName(string path)
        {
            var parts = Path.GetFileNameWithoutExtension(path).Split('.');
            return parts.Length < 3 ? Array.Empty<string>() : parts;
        }

        /// <summary>
        /// "Creator.Package.Version.var" gives "Creator"; a name with fewer than three parts gives "".
        /// </summary>
        private static string ExtractCreatorFromVarPath(string path) => SplitVarFileName(path).FirstOrDefault() ?? string.Empty;

        /// <summary>
        /// Example: "Creator.My.Pack.7.var" gives "7"; the last part is taken whatever it holds,
        /// "latest" included.
        /// </summary>
        private static string ExtractVersionFromVarPath(string path) => SplitVarFileName(path).LastOrDefault() ?? string.Empty;

        /// <summary>
        /// Among existing items if there are any, else among all: the highest whole-number version; with none, the last.
        /// </summary>
        private static ItemDto? SelectLatestVersionItem(List<ItemDto> candidates)
        {
            // Placeholders are considered only when the package has no real item. Example:
            // existing versions "2", "10" and "beta" plus a placeholder "12" give "10", because
            // "beta" doesn't parse and the placeholder is not in the pool. If no version parses,
            // the last pool entry is returned; an empty list gives null.
            var pool = candidates.Where(c => c.IsExisting).ToList();
            if (pool.Count == 0)
                pool = candidates;

            ItemDto? latest = null;
            int latestVersion = int.MinValue;
            foreach (var candidate in pool)
            {
                if (int.TryParse(candidate.Version, out var version) && version > latestVersion)
                {
                    latest = candidate;
                    latestVersion = version;
                }
            }

            return latest ?? pool.LastOrDefault();
        }

        private static void ComputeImageFlags(string entryPath, out bool isPerson, out bool isHair, out bool isTexture,
            out bool isClothing, out bool isScene, out bool isAtom, out bool isImage)
        {
            // The flags come from path prefixes, ignoring case, after '\\' becomes '/', and
            // several can be true at once. Example: "Custom/Atom/Person/Hair/x.png" sets isPerson
            // and isHair, while "Custom/Atom/Empty/x.png" sets only isAtom, which excludes person
            // paths. Paths outside these folders set no flag.
            var path = entryPath.Replace('\\', '/');
            bool Under(string folder) => path.StartsWith(folder, StringComparison.OrdinalIgnoreCase);

            isScene = Under("Saves/scene/");
            isPerson = Under("Custom/Atom/Person/");
            isHair = Under("Custom/Hair/") || Under("Custom/Atom/Person/Hair/");
            isClothing = Under("Custom/Clothing/") || Under("Custom/Atom/Person/Clothing/");
            isTexture = Under("Custom/Textures/") || Under("Custom/Atom/Person/Textures/");
            isAtom = Under("Custom/Atom/") && !isPerson;
            isImage = Under("Custom/Images/");
        }

        /// <summary>
        /// Picks one folder when several flags are set, in the order Scenes, Textures, Hair,
        /// Clothing, Person. Example: "Custom/Atom/Person/Textures/skin.png" gives "Textures",
        /// "Custom/Atom/Person/x.png" gives "Person", and atom-only or "Custom/Images/" paths give
        /// "", which is the base images folder.
        /// </summary>
        private static string GetCategoryFolderFor(string entryPath)
        {
            ComputeImageFlags(entryPath, out var isPerson, out var isHair, out var isTexture, out var isClothing,
                out var isScene, out _, out _);

            if (isScene) return "Scenes";
            if (isTexture) return "Textures";
            if (isHair) return "Hair";
            if (isClothing) return "Clothing";
            if (isPerson) return "Person";
            return string.Empty;
        }

        /// <summary>
        /// Decides whether a path is extracted, checking in order: an allowed extension
        /// (Path.GetExtension includes the dot, compared ignoring case); texture paths only when
        /// ScanTextures is on; no excluded word anywhere in the path; no excluded ending on the
        /// name without extension; and, when ExcludeSingleCharSuffixEnding is on, a name not ending
        /// in '_' plus one character. Example: "a_x.png" is refused by that last rule, but
        /// "skin_12.png" is not, since its second-to-last character is '1'. The Length test keeps
        /// one-character names from indexing out of range.
        /// </summary>
        private bool IsAcceptableImageEntry(string path)
        {
            if (!AllowedImageExts.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase))
                return false;

            ComputeImageFlags(path, out _, out _, out var isTexture, out _, out _, out _, out _);
            if (isTexture && !ScanTextures)
                return false;

            if (ExcludedWords.Any(w => path.Contains(w, StringComparison.OrdinalIgnoreCase)))
                return false;

            var name = Path.GetFileNameWithoutExtension(path);
            if (ExcludedEndings.Any(e => name.EndsWith(e, StringComparison.OrdinalIgnoreCase)))
                return false;

            // For example "skin_N".
            return !(ExcludeSingleCharSuffixEnding && name.Length >= 2 && name[^2] == '_');
        }

        #endregion

        #region dependencies and deploy

        private bool isMissingDepsDialogOpen;
        private bool showDependencyTreeModal;
        /// <summary>
        /// Root of the tree shown in the dependency modal; cleared when the modal closes.
        /// </summary>
        private DependencyTreeNode? dependencyTreeRoot;
        private bool showDeployToast;
        private string deployToastMessage = string.Empty;

        /// <summary>
        /// The whole active collection uses dependencyActivationDepth, while the selected
        /// collection items use the separate depth for items.
        /// </summary>
        protected Task ActivateDependenciesForActiveCollectionAsync()
            => ActivateDependenciesAsync(activeCollectionItemIds.ToList(), dependencyActivationDepth);

        protected Task ActivateDependenciesForActiveItemsAsync()
            => ActivateDependenciesAsync(selectedCollectionItemIds.ToList(), dependencyActivationDepthForItems);

        /// <summary>
        /// Follows Dependencies from the start items for the given number of levels: every existing dependency
        /// joins the active collection, every placeholder goes once into lastMissingDependencies.
        /// </summary>
        private async Task ActivateDependenciesAsync(List<int> startIds, int depth)
        {
            if (!selectedCollectionId.HasValue)
                return;

            // Reset on each run so the dialog lists only this run's placeholders.
            lastMissingDependencies = new List<ItemDto>();
            var found = new List<ItemDto>();
            // Start ids begin as seen, so a start item reached again as a dependency isn't added
            // twice. seen.Add inside Where both drops repeats and marks new ids, and ToList runs
            // it once before the awaits. Placeholders are listed as missing but not followed
            // further. Example: with depth 2 and the chain A→B→C→D, B and C join the collection
            // and D is not reached.
            var seen = new HashSet<int>(startIds);
            var level = new List<ItemDto>();
            foreach (var id in startIds)
                if (await Db.GetItemByIdAsync(id) is { } start)
                    level.Add(start);

            // A depth of 0 adds nothing; the loop also stops early when a level yields no existing
            // items.
            for (int d = 0; d < depth && level.Count > 0; d++)
            {
                var next = new List<ItemDto>();
                foreach (var depId in level.SelectMany(i => i.Dependencies).Where(seen.Add).ToList())
                {
                    var dep = await Db.GetItemByIdAsync(depId);
                    if (dep == null)
                        continue;
                    if (dep.IsExisting)
                        next.Add(dep);
                    else
                        lastMissingDependencies.Add(dep);
                }
                found.AddRange(next);
                level = next;
            }

            await Db.AddItemsToCollectionAsync(selectedCollectionId.Value, found.Select(i => i.Id));
            // The dialog opens only when some dependency reached is a placeholder.
            isMissingDepsDialogOpen = lastMissingDependencies.Count > 0;
            await ReloadActiveCollectionAsync();
        }

        protected void CloseMissingDepsDialog() => isMissingDepsDialogOpen = false;

        /// <summary>
        /// Builds a search link for "Creator.Package" with the query escaped. Example: creator "My
        /// Creator" and package "Pack" give "My%20Creator.Pack". Any provider value other than the
        /// first two falls through to the general web search.
        /// </summary>
        protected string BuildHubSearchUrl(ItemDto dep, searchProvider provider)
        {
            var query = Uri.EscapeDataString($"{dep.CreatorName}.{dep.PackageName}");
            return provider switch
            {
                searchProvider.vamHub => $"https://hub.virtamate.com/search/?q={query}",
                searchProvider.duckduckgo => $"https://duckduckgo.com/?q={query}",
                _ => $"https://www.google.com/search?q={query}"
            };
        }

        protected async Task ShowDependencyTreeForSelectedItemAsync(int itemId)
        {
            var item = await Db.GetItemByIdAsync(itemId);
            if (item == null)
                return;

            // Each tree starts with a fresh, empty path set.
            dependencyTreeRoot = await BuildDependencyNodeAsync(item, new HashSet<int>());
            showDependencyTreeModal = true;
        }

        /// <summary>
        /// An item already on the path from the root is not expanded again, so a cycle ends.
        /// </summary>
        private async Task<DependencyTreeNode> BuildDependencyNodeAsync(ItemDto item, HashSet<int> path)
        {
            var node = new DependencyTreeNode { Item = item };
            // path holds only the current chain of ancestors: an id is added on entry and removed
            // on exit. A package shared by two branches is therefore expanded under both, while
            // A→B→A stops at the second A, which becomes a leaf. Dependency ids with no stored
            // item are left out.
            if (!path.Add(item.Id))
                return node;

            foreach (var depId in item.Dependencies)
            {
                var dep = await Db.GetItemByIdAsync(depId);
                if (dep != null)
                    node.Children.Add(await BuildDependencyNodeAsync(dep, path));
            }

            path.Remove(item.Id);
            return node;
        }

        /// <summary>
        /// Renders a node as a ul holding one li with its name, its version and " (missing)" for
        /// placeholders. Each child's fragment is nested inside that li. The sequence numbers are
        /// constants per call site, as the render tree builder expects, and each child fragment
        /// produces its own nested ul.
        /// </summary>
        private RenderFragment RenderDependencyNode(DependencyTreeNode node) => builder =>
        {
            builder.OpenElement(0, "ul");
            builder.OpenElement(1, "li");
            builder.AddContent(2, $"{node.Item.DisplayName} {node.Item.Version}{(node.Item.IsExisting ? "" : " (missing)")}");
            foreach (var child in node.Children)
                builder.AddContent(3, RenderDependencyNode(child));
            builder.CloseElement();
            builder.CloseElement();
        };

        protected void CloseDependencyTreeModal()
        {
            showDependencyTreeModal = false;
            dependencyTreeRoot = null;
        }

        /// <summary>
        /// Deploying needs an instance plus a selected collection or at least one always-active
        /// collection.
        /// </summary>
        protected bool CanActivateCollection
            => activeInstance != null && (selectedCollectionId.HasValue || alwaysActiveCollectionIds.Count > 0);

        /// <summary>
        /// Replaces the links in the game's package folder by links to the .var files of the active collection
        /// and of every always-active collection.
        /// </summary>
        protected async Task ActivateCollectionAsync()
        {
            if (!CanActivateCollection)
                return;

            var addonDir = Path.Combine(activeInstance!.VamPath, "AddonPackages");
            Directory.CreateDirectory(addonDir);
            // Deleting every linked .var first, subfolders included, removes the previous
            // deployment; real .var files are not links and stay.
            foreach (var link in Directory.GetFiles(addonDir, "*.var", SearchOption.AllDirectories).Where(IsSymlink))
                File.Delete(link);

            // The union means an item that is in several collections is linked once.
            var ids = new HashSet<int>(activeCollectionItemIds);
            foreach (var collectionId in alwaysActiveCollectionIds)
                ids.UnionWith(await Db.GetCollectionItemIdsAsync(collectionId));

            var linked = new List<int>();
            foreach (var id in ids)
            {
                var item = await Db.GetItemByIdAsync(id);
                if (item == null || !File.Exists(item.VarPath))
                    continue;

                // A name taken by a real file is left alone.
                var linkPath = Path.Combine(addonDir, Path.GetFileName(item.VarPath));
                // Links sit flat in AddonPackages and are named after the .var file. If two stored
                // packages share a file name, the first one reached gets the link and the other is
                // skipped.
                if (File.Exists(linkPath))
                    continue;

                File.CreateSymbolicLink(linkPath, item.VarPath);
                linked.Add(id);
            }

            // Only ids that got a link are recorded as activated.
            await Db.SetActivatedItemsAsync(linked);
            ShowToast($"Deployed {linked.Count} packages");
        }

        /// <summary>
        /// The hide timer is started without being awaited, so the caller continues at once.
        /// </summary>
        private void ShowToast(string message)
        {
            deployToastMessage = message;
            showDeployToast = true;
            StateHasChanged();
            _ = HideToastLaterAsync();
        }

        private async Task HideToastLaterAsync()
        {
            // After 3 seconds the toast is hidden; InvokeAsync runs the re-render through the
            // component's dispatcher because this continuation doesn't come from an event handler.
            await Task.Delay(3000);
            showDeployToast = false;
            await InvokeAsync(StateHasChanged);
        }

        #endregion

        #region preview, tags and favourites

        private PreviewSource previewSource = PreviewSource.None;
        /// <summary>
        /// Null until the preview renders; BuildPreviewAsync and ShowPreviewAsync refresh it only
        /// when it is set.
        /// </summary>
        private Virtualize<PreviewItem>? previewVirtualize;
        /// <summary>
        /// previewFilterHasImage drops cards that have no matching image, and the type flags below
        /// decide which images match.
        /// </summary>
        private bool previewFilterHasImage;
        private bool previewFilterIsPerson;
        private bool previewFilterIsHair;
        private bool previewFilterIsTexture;
        private bool previewFilterIsClothing;
        private bool previewFilterIsScene;
        private bool previewFilterIsAtom;
        private bool previewFilterIsImage;
        private bool isPreviewOverlayOpen;
        private bool isImageOverlayOpen;
        private string? overlayImageSrc;
        /// <summary>
        /// Id of the single item whose inline tag editor is open, or null when none is open.
        /// </summary>
        private int? tagEditorItemId;
        /// <summary>
        /// Stops PutTagOnItemsAsync from starting a second save while one is running.
        /// </summary>
        private bool isSavingTag;
        private bool isBulkTagModalOpen;
        private bool focusBulkTagInput;
        private ElementReference bulkTagInputRef;
        private BulkTagSourceList bulkTagSourceList = BulkTagSourceList.None;
        /// <summary>
        /// Id of the card whose add-to-collection dropdown is open; only one can be open at a time.
        /// </summary>
        private int? previewAddDropdownItemId;

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // The flag is cleared before awaiting FocusAsync, so a render during the await doesn't
            // focus the input again.
            if (focusBulkTagInput)
            {
                focusBulkTagInput = false;
                await bulkTagInputRef.FocusAsync();
            }
        }

        /// <summary>
        /// Builds the cards and, with Have Image, drops the cards that the image filters leave empty.
        /// </summary>
        private async Task ShowPreviewAsync(IEnumerable<int> ids, bool fromAllItems)
        {
            // BuildPreviewAsync has already refreshed the list, so a second refresh happens only
            // when cards were removed. Example: with Have Image on and 5 cards, 2 of them without
            // an image that passes FilterPreviewImages, 3 cards remain and the list refreshes once
            // more.
            await BuildPreviewAsync(ids, fromAllItems);
            if (previewFilterHasImage && previewItems.RemoveAll(p => !FilterPreviewImages(p.Images).Any()) > 0 && previewVirtualize != null)
                await previewVirtualize.RefreshDataAsync();
        }

        /// <summary>
        /// Every image while no type box is checked, else the images with any checked flag.
        /// </summary>
        private IEnumerable<ImageRowDto> FilterPreviewImages(IEnumerable<ImageRowDto> images)
        {
            if (!(previewFilterIsPerson || previewFilterIsHair || previewFilterIsTexture || previewFilterIsClothing
                  || previewFilterIsScene || previewFilterIsAtom || previewFilterIsImage))
                return images;

            // An image matches when any checked type is set on it. Example: with Hair and Scene
            // checked, an image flagged IsHair is kept even though IsScene is false.
            return images.Where(i => (previewFilterIsPerson && i.IsPerson) || (previewFilterIsHair && i.IsHair)
                || (previewFilterIsTexture && i.IsTexture) || (previewFilterIsClothing && i.IsClothing)
                || (previewFilterIsScene && i.IsScene) || (previewFilterIsAtom && i.IsAtom) || (previewFilterIsImage && i.IsImage));
        }

        /// <summary>
        /// Rebuilds the cards from the current selection of the list the preview came from.
        /// </summary>
        protected Task OnPreviewFiltersChangedAsync()
            => previewSource == PreviewSource.Collection
                ? ShowPreviewAsync(selectedCollectionItemIds, false)
                : ShowPreviewAsync(selectedAllItemIds, true);

        /// <summary>
        /// Used after tag and favourite changes so that both the cards and the lists show the new
        /// state.
        /// </summary>
        private async Task RefreshPreviewAndListsAsync()
        {
            await OnPreviewFiltersChangedAsync();
            await RefreshListsAsync();
        }

        protected void OpenPreviewOverlay() => isPreviewOverlayOpen = true;

        protected void ClosePreviewOverlay() => isPreviewOverlayOpen = false;

        protected Task OnPreviewThumbOpenFull((ItemDto item, ImageRowDto image) thumb) => OpenImageOverlayAsync(thumb.item, thumb.image);

        protected void CloseImageOverlay()
        {
            isImageOverlayOpen = false;
            // Dropping the data URL releases the base64 string of the last image shown.
            overlayImageSrc = null;
        }

        protected void StartAddTag(ItemDto item)
        {
            // Opening the editor for another item moves it there, because only one id is held.
            tagEditorItemId = item.Id;
            tagInputText = string.Empty;
            tagSuggestions = new List<tagDto>();
        }

        protected bool IsTagEditorOpenFor(ItemDto item) => tagEditorItemId == item.Id;

        protected void CloseTagEditor()
        {
            tagEditorItemId = null;
            tagInputText = string.Empty;
            tagSuggestions = new List<tagDto>();
        }

        protected async Task OnTagInputChangedAsync(ChangeEventArgs e)
        {
            tagInputText = e.Value?.ToString() ?? string.Empty;
            // New suggestions make any index highlighted in the bulk dialog meaningless, so the
            // index is reset.
            bulkTagSuggestionIndex = -1;
            tagSuggestions = string.IsNullOrWhiteSpace(tagInputText)
                ? new List<tagDto>()
                : await Db.SearchTagsAsync(tagInputText.Trim(), 10);
        }

        /// <summary>
        /// Puts the tag of that name (the stored one ignoring case, else a new one) once on each item.
        /// </summary>
        private async Task PutTagOnItemsAsync(string tagName, IEnumerable<int> itemIds)
        {
            if (string.IsNullOrWhiteSpace(tagName) || isSavingTag)
                return;

            // The flag is set before the first await, so a second call during the save returns at
            // the check; finally resets it even if the database throws.
            isSavingTag = true;
            try
            {
                var tag = await Db.GetOrCreateTagAsync(tagName);
                await Db.AddTagToItemsAsync(tag.Id, itemIds.ToList());
            }
            finally
            {
                isSavingTag = false;
            }
        }

        protected async Task AddTagToItemAsync(ItemDto item)
        {
            if (string.IsNullOrWhiteSpace(tagInputText))
                return;

            // The editor closes and the lists refresh only after the save call returns.
            await PutTagOnItemsAsync(tagInputText, new[] { item.Id });
            CloseTagEditor();
            await RefreshPreviewAndListsAsync();
        }

        protected async Task OnTagSuggestionClickedAsync(tagDto tag, ItemDto item)
        {
            // The clicked suggestion replaces the typed text, so the tag's stored spelling is
            // used.
            tagInputText = tag.Tag;
            await AddTagToItemAsync(item);
        }

        protected async Task OnTagInputKeyDownAsync(KeyboardEventArgs e, ItemDto item)
        {
            if (e.Key == "Enter")
                await AddTagToItemAsync(item);
            else if (e.Key == "Escape")
                CloseTagEditor();
        }

        protected async Task RemoveTagFromItemAsync(ItemDto item, tagDto tag)
        {
            await Db.RemoveTagFromItemAsync(item.Id, tag.Id);
            await RefreshPreviewAndListsAsync();
        }

        protected void OnAllItemsAddTagKeyAsync(HashSet<int> ids) => OpenBulkTagModal(ids, BulkTagSourceList.AllItems);

        protected void OnCollectionItemsAddTagKeyAsync(HashSet<int> ids) => OpenBulkTagModal(ids, BulkTagSourceList.CollectionItems);

        private void OpenBulkTagModal(HashSet<int> ids, BulkTagSourceList source)
        {
            // The ids are copied, so changing the list selection while the dialog is open doesn't
            // change which items get the tag.
            bulkTagItemIds = new HashSet<int>(ids);
            bulkTagSourceList = source;
            // CloseTagEditor also empties the input and the suggestions, which the inline editor
            // and this dialog share.
            CloseTagEditor();
            bulkTagSuggestionIndex = -1;
            isBulkTagModalOpen = true;
            // The input exists only after the next render, so OnAfterRenderAsync focuses it.
            focusBulkTagInput = true;
        }

        protected async Task OnBulkTagInputKeyDownAsync(KeyboardEventArgs e)
        {
            // bulkTagSuggestionIndex -1 means no suggestion is highlighted; Down stops at the last
            // suggestion and Up stops at -1. Example with 3 suggestions: from -1, Down gives 0,
            // three more Downs stay at 2, and Up then gives 1. Enter takes the highlighted
            // suggestion, or the typed text when the index is -1.
            if (e.Key == "ArrowDown" && tagSuggestions.Count > 0)
            {
                bulkTagSuggestionIndex = Math.Min(bulkTagSuggestionIndex + 1, tagSuggestions.Count - 1);
            }
            else if (e.Key == "ArrowUp")
            {
                bulkTagSuggestionIndex = Math.Max(bulkTagSuggestionIndex - 1, -1);
            }
            else if (e.Key == "Enter")
            {
                if (bulkTagSuggestionIndex >= 0 && bulkTagSuggestionIndex < tagSuggestions.Count)
                    tagInputText = tagSuggestions[bulkTagSuggestionIndex].Tag;
                await ConfirmBulkTagAsync();
            }
            else if (e.Key == "Escape")
            {
                await CancelBulkTagAsync();
            }
        }

        protected async Task OnBulkTagSuggestionClickedAsync(tagDto tag)
        {
            tagInputText = tag.Tag;
            await ConfirmBulkTagAsync();
        }

        protected async Task ConfirmBulkTagAsync()
        {
            if (string.IsNullOrWhiteSpace(tagInputText))
                return;

            await PutTagOnItemsAsync(tagInputText, bulkTagItemIds);
            // The dialog closes only after non-blank text has been sent to PutTagOnItemsAsync;
            // blank text keeps it open.
            isBulkTagModalOpen = false;
            CloseTagEditor();
            await RefreshPreviewAndListsAsync();
        }

        protected async Task CancelBulkTagAsync()
        {
            isBulkTagModalOpen = false;
            CloseTagEditor();
            // Focus goes back to the list the dialog was opened from, so keyboard use can continue
            // there.
            var list = bulkTagSourceList == BulkTagSourceList.CollectionItems ? collectionItemsList : allItemsList;
            if (list != null)
                await list.FocusAsync();
        }

        /// <summary>
        /// Flips each item on its own, so a mixed selection swaps states. Example: with A a
        /// favourite and B not, A stops being a favourite and B becomes one. Each id costs a read
        /// and a write, and ids with no item are skipped.
        /// </summary>
        private async Task ToggleFavoritesAsync(IEnumerable<int> itemIds)
        {
            foreach (var id in itemIds)
            {
                var item = await Db.GetItemByIdAsync(id);
                if (item != null)
                    await Db.SetItemFavoriteAsync(id, !item.IsFavorite);
            }
            await RefreshPreviewAndListsAsync();
        }

        protected Task OnToggleFavoriteKeyAsyncAll(HashSet<int> ids) => ToggleFavoritesAsync(ids);

        protected Task OnToggleFavoriteKeyAsyncSelected(HashSet<int> ids) => ToggleFavoritesAsync(ids);

        private Task ToggleFavoriteAsync(PreviewItem preview) => ToggleFavoritesAsync(new[] { preview.Item.Id });

        private Task AddPreviewItemToCollectionAsync(PreviewItem preview) => AddToActiveCollectionAsync(new[] { preview.Item.Id });

        private Task RemovePreviewItemFromCollectionAsync(PreviewItem preview) => RemoveFromActiveCollectionAsync(new[] { preview.Item.Id });

        /// <summary>
        /// Clicking the button of the card whose dropdown is open closes it; another card's button
        /// moves the dropdown to that card.
        /// </summary>
        private void TogglePreviewAddDropdown(PreviewItem preview)
            => previewAddDropdownItemId = previewAddDropdownItemId == preview.Item.Id ? null : preview.Item.Id;

        private bool IsPreviewAddDropdownOpen(PreviewItem preview) => previewAddDropdownItemId == preview.Item.Id;

        /// <summary>
        /// Adds to any collection picked in the dropdown, not only the selected one; the active
        /// collection is reloaded in case it was the target.
        /// </summary>
        private async Task AddPreviewItemToChosenCollectionAsync(PreviewItem preview, int collectionId, string collectionName)
        {
            await Db.AddItemsToCollectionAsync(collectionId, new[] { preview.Item.Id });
            previewAddDropdownItemId = null;
            ShowToast($"Added {preview.Item.PackageName} to {collectionName}");
            await ReloadActiveCollectionAsync();
        }

        #endregion
    }
}
