using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.JSInterop;
using VarManager.Shared.dto;

namespace VarManager.Components.Components
{
    public class ItemList : ComponentBase
    {
        [Parameter] public ItemsProviderDelegate<ItemDto> ItemsProvider { get; set; }

        [Parameter]
        public HashSet<int> SelectedIds { get; set; } = new();

        [Parameter] public EventCallback<HashSet<int>> SelectedIdsChanged { get; set; }

        [Parameter] public RenderFragment<ItemDto> ChildContent { get; set; }

        [Inject] private IJSRuntime JS { get; set; }


        // Double click on item
        [Parameter] public EventCallback<ItemDto> OnItemDoubleClick { get; set; }

        [Parameter] public Func<ItemDto, ItemDto, Task<IEnumerable<int>>> GetShiftRangeIds { get; set; }

        [Parameter] public float ItemSize { get; set; } = 32f; // taille d'un item (en pixels). Peut être ajusté si nécessaire.

        [Parameter] public Func<ItemDto, bool> IsDisabled { get; set; }

        [Parameter] public bool IsAllList { get; set; } = true;

        // Key events
        [Parameter] public EventCallback<HashSet<int>> OnEnterKey { get; set; } // " Enter "
        [Parameter] public EventCallback<HashSet<int>> OnToggleFavoriteKey { get; set; } // "F"
        [Parameter] public EventCallback<HashSet<int>> OnAddTagKey { get; set; } // "T"


        private async Task OnKeyDown(KeyboardEventArgs e)
        {
            if (e.Key == "ArrowDown")
            {
                await MoveSelectionGlobalAsync(1);
            }
            else if (e.Key == "ArrowUp")
            {
                await MoveSelectionGlobalAsync(-1);
            }
            else if (e.Key == "Enter" ||
                     (e.Key == "ArrowLeft" && !IsAllList || e.Key == "ArrowRight" && IsAllList))
            {
                await HandleEnterKeyAsync();
            }
            else if (string.Equals(e.Key, "f", StringComparison.OrdinalIgnoreCase))
            {
                await HandleToggleFavoriteKeyAsync();
            }
            else if (string.Equals(e.Key, "t", StringComparison.OrdinalIgnoreCase))
            {
                await HandleAddTagKeyAsync();
            }
        }

        /// <summary>
        /// Appelle le callback OnAddTagKey avec les IDs actuellement sélectionnés.
        /// </summary>
        private async Task HandleAddTagKeyAsync()
        {
            if (SelectedIds == null || SelectedIds.Count == 0) return;

            if (OnAddTagKey.HasDelegate)
                await OnAddTagKey.InvokeAsync(new HashSet<int>(SelectedIds));
        }

        /// <summary>
        /// Appelle le callback OnEnterKey avec les IDs actuellement sélectionnés.
        /// </summary>
        private async Task HandleEnterKeyAsync()
        {
            if (SelectedIds == null || SelectedIds.Count == 0) return;

            if (OnEnterKey.HasDelegate)
                await OnEnterKey.InvokeAsync(new HashSet<int>(SelectedIds));
        }

        private ElementReference _scrollContainer;

        public async Task FocusAsync()
        {
            if (JS != null)
                await JS.InvokeVoidAsync("vmFocusElement", _scrollContainer);
        }

        private async Task HandleToggleFavoriteKeyAsync()
        {
            if (SelectedIds == null || SelectedIds.Count == 0) return;

            if (OnToggleFavoriteKey.HasDelegate)
                await OnToggleFavoriteKey.InvokeAsync(new HashSet<int>(SelectedIds));
        }

        // Virtualize + contrôle par index
        private Virtualize<ItemDto> _virtualize;
        private List<ItemDto> _currentItems = new(); // page actuellement en mémoire
        private int? _lastClickedIndex; // ancre pour Shift+Flèches
        private int _totalItemCount; // total réel (DB)
        private int _currentStartIndex; // index global du 1er item de _currentItems
        private ItemDto _lastClickedItem; // dernier item cliqué (pour MoveSelection)

        /// <summary>
        /// Scans the whole data set through ItemsProvider, one item per request, so it can move
        /// past the page held in memory. For example, from index 10 with delta -1 and items 9 and 8
        /// disabled, it requests 9, then 8, then 7, and selects 7.
        /// </summary>
        private async Task MoveSelectionGlobalAsync(int delta)
        {
            if (ItemsProvider == null || _totalItemCount <= 0)
                return;

            // Calcule l'index global courant
            int currentGlobalIndex;

            // The anchor is looked up in the cached page. If it has scrolled out of that page,
            // the global index it had when it was reached is used.
            if (_lastClickedItem != null)
            {
                // Derniers cliqué : on prend son index dans la page courante + décalage global
                int localIdx = _currentItems?.FindIndex(i => i.Id == _lastClickedItem.Id) ?? -1;
                currentGlobalIndex = localIdx >= 0 ? _currentStartIndex + localIdx : _lastClickedIndex ?? 0;
            }
            else if (SelectedIds is { Count: 1 })
            {
                // Si une seule sélection, on s'aligne dessus
                int id = SelectedIds.First();
                int localIdx = _currentItems?.FindIndex(i => i.Id == id) ?? -1;
                currentGlobalIndex = localIdx >= 0 ? _currentStartIndex + localIdx : 0;
            }
            else
            {
                // Rien de sélectionné : on part du début, le premier item est le premier candidat
                currentGlobalIndex = -1;
                delta = 1;
            }

            // Only the sign of delta is kept for the skip direction. The first jump still uses the
            // full delta.
            int step = delta > 0 ? 1 : -1;
            int targetIndex = currentGlobalIndex + delta;

            // Boucle de recherche avec DB: on demande un item à la fois
            // tant qu'on ne trouve pas d'item non désactivé
            while (targetIndex >= 0 && targetIndex < _totalItemCount)
            {
                var req = new ItemsProviderRequest(
                    startIndex: targetIndex,
                    count: 1,
                    cancellationToken: CancellationToken.None);

                var result = await ItemsProvider(req);
                var candidate = result.Items?.FirstOrDefault();

                // An empty answer from the provider ends the move and leaves the selection
                // unchanged.
                if (candidate == null)
                    return;

                // Si l'item n'est pas désactivé --> on le sélectionne
                if (IsDisabled == null || !IsDisabled(candidate))
                {
                    // Scrolls before the selection changes, so the new row is within the
                    // virtualized window when it renders.
                    if (JS != null)
                        await JS.InvokeVoidAsync("vmScrollToIndex", _scrollContainer, targetIndex, ItemSize);

                    var newSelection = new HashSet<int> { candidate.Id };
                    SelectedIds = newSelection;
                    // The reached item becomes the anchor for the next arrow key and for
                    // Shift+click.
                    _lastClickedItem = candidate;
                    _lastClickedIndex = targetIndex;

                    if (SelectedIdsChanged.HasDelegate)
                        await SelectedIdsChanged.InvokeAsync(newSelection);

                    return;
                }

                // Sinon on continue dans le même sens
                targetIndex += step;
            }

            // S'il n'y a aucun item --> on fait rien
        }




        /// <summary>
        /// Déplace la sélection dans la liste en fonction du décalage.
        /// </summary>
        public async Task MoveSelectionAsync(int delta)
        {
            // Works only inside the page cached by InternalProvider. It never loads other pages,
            // so it stops at the page edges.
            if (_currentItems == null || _currentItems.Count == 0)
                return;

            // Détermine l'index de base
            int baseIndex;
            if (_lastClickedItem != null)
            {
                // On se place sur l'item cliqué le plus récemment
                baseIndex = _currentItems.FindIndex(i => i.Id == _lastClickedItem.Id);
                if (baseIndex == -1) baseIndex = 0;
            }
            else if (SelectedIds is { Count: 1 })
            {
                // Sinon, on se place sur la sélection unique
                int id = SelectedIds.First();
                baseIndex = _currentItems.FindIndex(i => i.Id == id);
                if (baseIndex == -1) baseIndex = 0;
            }
            else
            {
                // Sinon on part du début
                baseIndex = 0;
            }

            int targetIndex = baseIndex + delta;

            // Hors bornes : on ne fait rien
            if (targetIndex < 0 || targetIndex >= _currentItems.Count)
                return;

            // Sens de recherche : +1 pour descendre, -1 pour remonter
            int step = delta > 0 ? 1 : -1;

            // On bouge tant qu'on n'a pas trouvé un item non désactivé ou qu'on sort des bornes
            while (targetIndex >= 0 && targetIndex < _currentItems.Count)
            {
                var candidate = _currentItems[targetIndex];

                if (IsDisabled == null || !IsDisabled(candidate))
                    break;

                targetIndex += step;
            }

            // Re-vérifie les bornes après la boucle
            if (targetIndex < 0 || targetIndex >= _currentItems.Count)
                return;

            var selectedItem = _currentItems[targetIndex];

            // Mise à jour de la sélection
            var newSelection = new HashSet<int>();
            newSelection.Add(selectedItem.Id);

            SelectedIds = newSelection;
            _lastClickedItem = selectedItem;

            if (SelectedIdsChanged.HasDelegate)
                await SelectedIdsChanged.InvokeAsync(newSelection);
        }



        public async Task RefreshAsync()
        {
            if (_virtualize is not null)
                await _virtualize.RefreshDataAsync();
        }

        // Wrapper pour capturer le count global renvoyé par le parent
        private async ValueTask<ItemsProviderResult<ItemDto>> InternalProvider(ItemsProviderRequest request)
        {
            if (ItemsProvider == null)
                return new ItemsProviderResult<ItemDto>(new List<ItemDto>(), 0);

            var result = await ItemsProvider(request);
            // A null Items list is stored as empty, so the page-local lookups never see null.
            _currentItems = result.Items?.ToList() ?? new List<ItemDto>();
            // Items in the page map to global indexes as StartIndex plus their position. For
            // example, StartIndex 40 and position 3 give index 43.
            _currentStartIndex = request.StartIndex;
            _totalItemCount = result.TotalItemCount;

            return result;
        }

        private bool IsSelected(ItemDto item)
            => item != null && SelectedIds != null && SelectedIds.Contains(item.Id);

        private async Task OnItemClicked(ItemDto item, MouseEventArgs e)
        {
            if (item == null) return;

            // Bloque les éléments désactivés (déjà dans le pack)
            if (IsDisabled != null && IsDisabled(item))
                return;

            // Sélection actuelle (fallback si null)
            var newSet = new HashSet<int>(SelectedIds ?? new HashSet<int>());

            // Global index of the clicked row, which the arrow keys fall back on once its page is gone.
            int? clickedIndex = _currentItems.FindIndex(i => i.Id == item.Id) is var idx and >= 0 ? _currentStartIndex + idx : null;
            bool shift = e.ShiftKey;
            bool ctrl = e.CtrlKey || e.MetaKey;

            // Range selection needs an anchor and a range provider. Without either one,
            // Shift+click falls through to the Ctrl or single-click branches.
            if (shift && _lastClickedItem != null && GetShiftRangeIds != null)
            {
                // Shift + Clic --> sélection intervalle
                var rangeIds = await GetShiftRangeIds(_lastClickedItem, item);

                // On remplace la sélection par l'intervalle
                newSet.Clear();
                // The range provider decides which ids are in the interval, disabled or not. This
                // code adds them as given.
                foreach (var id in rangeIds)
                    newSet.Add(id);

                // _lastClickedItem reste fixé sur l'item d'origine
            }
            else if (ctrl)
            {
                // Ctrl + Clic --> ajoute/enlève de la sélection
                if (!newSet.Add(item.Id))
                    newSet.Remove(item.Id);

                // The anchor moves even when the item was just deselected.
                _lastClickedItem = item;
                _lastClickedIndex = clickedIndex;
            }
            else
            {
                // Clic simple --> sélection unique
                newSet.Clear();
                newSet.Add(item.Id);

                _lastClickedItem = item;
                _lastClickedIndex = clickedIndex;
            }

            // Met à jour la sélection
            SelectedIds = newSet;

            if (SelectedIdsChanged.HasDelegate)
                await SelectedIdsChanged.InvokeAsync(newSet);

            // Re-renders so each row recomputes its selected class from the new set.
            StateHasChanged();
        }

        private Task OnItemDoubleClickInternal(ItemDto item)
        {
            if (item == null)
                return Task.CompletedTask;

            // Ne déclenche pas si l'item est marqué comme "Disabled"
            if (IsDisabled != null && IsDisabled(item))
                return Task.CompletedTask;

            if (OnItemDoubleClick.HasDelegate)
                return OnItemDoubleClick.InvokeAsync(item);

            return Task.CompletedTask;
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "itemlist-keyboard-wrapper");
            builder.AddAttribute(2, "tabindex", "0");
            builder.AddAttribute(3, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDown));
            // Keeps the browser defaults (Tab, typing). app.js cancels only the arrow keys, which
            // would otherwise scroll the container natively.
            builder.AddEventPreventDefaultAttribute(4, "onkeydown", false);
            // Stops the keys from reaching parent handlers, so the shortcuts fire only here.
            builder.AddEventStopPropagationAttribute(5, "onkeydown", true);
            // The captured div is the element that the JS focus and scroll helpers receive.
            builder.AddElementReferenceCapture(6, value => _scrollContainer = value);

            builder.OpenComponent<Virtualize<ItemDto>>(7);
            // InternalProvider is passed instead of ItemsProvider so every fetch refreshes the
            // cached page and total.
            builder.AddAttribute(8, "ItemsProvider", new ItemsProviderDelegate<ItemDto>(InternalProvider));
            // ItemSize must match the real row height. The scroll helper also uses it to turn an
            // index into an offset.
            builder.AddAttribute(9, "ItemSize", ItemSize);
            builder.AddAttribute(10, "OverscanCount", 5);
            // Sequence numbers must stay constant between renders, because the diff compares
            // frames by them.
            builder.AddAttribute(11, "ItemContent", (RenderFragment<ItemDto>)(item => rowBuilder =>
            {
                rowBuilder.OpenElement(12, "div");
                // Extra spaces in the class string do no harm, since class names are split on
                // whitespace.
                rowBuilder.AddAttribute(13, "class",
                    "item-row " + (IsSelected(item) ? "item-row-selected" : "") + " " +
                    (IsDisabled != null && IsDisabled(item) ? " item-row-disabled" : ""));
                rowBuilder.AddAttribute(14, "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, e => OnItemClicked(item, e)));
                rowBuilder.AddAttribute(15, "ondblclick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, e => OnItemDoubleClickInternal(item)));

                if (ChildContent != null)
                {
                    rowBuilder.AddContent(16, ChildContent(item));
                }
                else
                {
                    rowBuilder.OpenElement(17, "span");
                    rowBuilder.AddContent(18, item.DisplayName);
                    rowBuilder.CloseElement();
                }

                rowBuilder.CloseElement();
            }));
            builder.AddAttribute(19, "EmptyContent", (RenderFragment)(emptyBuilder =>
                emptyBuilder.AddMarkupContent(20, "<div class=\"item-row\">Empty...</div>")));
            // The captured reference lets RefreshAsync ask Virtualize to reload its data.
            builder.AddComponentReferenceCapture(21, value => _virtualize = (Virtualize<ItemDto>)value);
            builder.CloseComponent();

            builder.CloseElement();
        }

    }
}
