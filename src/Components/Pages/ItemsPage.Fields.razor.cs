/*
 * Holds the shared state of the items page: collection and tag lists, item id selection sets, sort
 * keys, suffix and word exclusion lists, preview entries and small nested enums and data types.
 * The one method here, ConfirmDeleteCollection, deletes the collection marked for deletion from
 * the database and removes it from the local list. If that collection was selected, it moves the
 * selection to the first remaining collection and reloads. It then always clears the
 * pending-delete fields and asks for a new render.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using VarManager.Shared.dto;

namespace VarManager.Components.Pages
{
    public partial class ItemsPage : ComponentBase
    {
        protected List<CollectionDto> collections = new();
        /// <summary>
        /// Both dependency activation depths start at 1.
        /// </summary>
        private int dependencyActivationDepth = 1;
        private int dependencyActivationDepthForItems = 1;
        private List<ItemDto> lastMissingDependencies = new();
        // Selection state
        protected HashSet<int> selectedAllItemIds = new();
        protected HashSet<int> selectedCollectionItemIds = new();
        private HashSet<int> bulkTagItemIds = new();
        /// <summary>
        /// Starts at -1, which is below every valid list index.
        /// </summary>
        private int bulkTagSuggestionIndex = -1;
        private HashSet<int> activeCollectionItemIds = new();
        enum BulkTagSourceList
        {
            None = 0,
            AllItems = 1,
            CollectionItems = 2
        }
        /// <summary>
        /// Public and mutable, so these default suffixes can be changed at runtime.
        /// NewExcludedEnding holds the text for a new entry.
        /// </summary>
        public List<string> ExcludedEndings = new() { "_Diffuse", "_Glossiness", "_Normal", "_Specular", "_sim", "_MRO", "alpha", "normal", "template", "normal"};
        public bool ExcludeSingleCharSuffixEnding = true;
        /// <summary>
        /// Public, mutable default list of words, paired with NewExcludedWord for input.
        /// </summary>
        public List<string> ExcludedWords = new() { "_MAKEUP", "morphs" };

        protected string allItemsSortBy = "DisplayName";
        protected string collectionSortBy = "DisplayName";
        protected List<string> allCreators = new();
        private HashSet<int> alwaysActiveCollectionIds = new();
        private string tagInputText = string.Empty;
        private List<tagDto> tagSuggestions = new();
        protected List<tagDto> allItemsTagFilterSuggestions = new();
        protected List<tagDto> allItemsSelectedTags = new();
        protected List<tagDto> collectionTagFilterSuggestions = new();
        protected List<tagDto> collectionSelectedTags = new();
        private bool RefreshItemDependencies = true;
        /// <summary>
        /// Extensions are lowercase and include the leading dot. The array is static and so shared
        /// by every page instance.
        /// </summary>
        private static readonly string[] AllowedImageExts = new[]
        {
            ".png", ".jpg", ".jpeg", ".bmp", ".webp", ".gif"
        };
        private enum PreviewSource
        {
            None = 0,
            AllItems = 1,
            Collection = 2
        }
        protected string NewExcludedEnding = string.Empty;
        protected string NewExcludedWord = string.Empty;

        public enum searchProvider
        {
            google = 0,
            vamHub = 1,
            duckduckgo = 2
        }
        /// <summary>
        /// The three strings start as null! and must be assigned before they are read.
        /// </summary>
        private class DependencyInfo
        {
            public string CreatorName { get; set; } = null!;
            public string PackageName { get; set; } = null!;
            public string Version { get; set; } = null!;
        }
        private class PreviewImage
        {
            public string ThumbSrc { get; set; } = null!;
            public string FullPath { get; set; } = null!;
        }
        /// <summary>
        /// Images starts as an empty list, so it is never null unless it is replaced.
        /// </summary>
        private class PreviewItem
        {
            public ItemDto Item { get; set; } = default!;
            public bool FromAllItems { get; set; } = false;
            public List<ImageRowDto> Images { get; set; } = new();
        }

        private List<PreviewItem> previewItems = new();

        public enum ThumbnailSizePreset
        {
            Small,
            Medium,
            Large
        }

        /// <summary>
        /// The thumbnail size starts at Medium.
        /// </summary>
        protected ThumbnailSizePreset SelectedThumbnailSizePreset = ThumbnailSizePreset.Medium;
        private enum ScanDialogAction
    {
        None = 0,
        ScanFiles = 1,
        RescanImages = 2,
        RescanActiveCollectionImages = 3
    }
        /// <summary>
        /// Recursive node type. Children has only a getter, so the tree is built by adding to the
        /// existing list and never by replacing it.
        /// </summary>
        private class DependencyTreeNode
        {
            public ItemDto Item { get; set; } = default!;
            public List<DependencyTreeNode> Children { get; } = new();
        }

        private async Task ConfirmDeleteCollection()
        {
            // With no pending id, the database and the list are left alone, but the dialog state
            // below is still reset.
            if (collectionIdPendingDelete.HasValue)
            {
                var id = collectionIdPendingDelete.Value;

                // Delete from database
                await Db.DeleteCollectionAsync(id);

                // Remove from local list
                collections.RemoveAll(c => c.Id == id);

                // Update selected collection if needed
                if (selectedCollectionId == id)
                {
                    // FirstOrDefault gives null when no collection remains, so
                    // selectedCollectionId becomes null. For example, deleting the only collection
                    // leaves it null.
                    selectedCollectionId = collections.FirstOrDefault()?.Id;
                    // The active item ids are cleared because the selection has just changed.
                    activeCollectionItemIds.Clear();
                    if (selectedCollectionId.HasValue)
                    {
                        // Only reached when another collection remains; if the deleted one was the
                        // last, the selection stays null and only the lists are refreshed.
                        await LoadCollectionsAsync();
                    }
                    else
                    {
                        await RefreshListsAsync();
                    }
                }
            }

            // These three resets run on every path, including the one where nothing was pending,
            // so the confirm dialog always closes.
            showDeleteCollectionConfirm = false;
            collectionIdPendingDelete = null;
            collectionNamePendingDelete = null;

            // InvokeAsync runs StateHasChanged on the component's dispatcher after the awaited
            // database calls.
            await InvokeAsync(StateHasChanged);
        }
        
       
        
    }
}
