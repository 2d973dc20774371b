/*
 * Renders an item filter toolbar by building the render tree by hand: a one-row table with a sort
 * column, a creator and display-name column and a tag column, followed by a bar of category
 * checkboxes. The parent owns every filter value. Each control reads the matching parameter and,
 * on user change, raises the paired ...Changed callback with the new value. For most controls it
 * then raises FiltersChanged so the parent can refresh its results. The only state kept here is
 * whether the creator dropdown is open, and each column uses its own fixed range of sequence
 * numbers so diffing stays stable across renders.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using VarManager.Shared.dto;
using Microsoft.AspNetCore.Components.Web;

namespace VarManager.Components.Components
{
    public class ItemsFilterToolbar : ComponentBase
    {
        /// <summary>
        /// True while the creator list is shown. It is flipped by the arrow button and cleared
        /// after a creator is picked, and it is never reported to the parent.
        /// </summary>
        private bool showCreatorDropdown;
        #region Parameters

        /// <summary>
        /// Applied as the class of the outer div, so the parent supplies the toolbar's styling
        /// hook.
        /// </summary>
        [Parameter]
        public string CssClass { get; set; } = string.Empty;
        
        /// <summary>
        /// Raw creator names from the parent. They may be null or contain blanks or duplicates that
        /// differ only in case; SortedCreatorOptions cleans these up before the dropdown shows
        /// them.
        /// </summary>
        [Parameter]
        public IEnumerable<string> CreatorOptions { get; set; } = Array.Empty<string>();

        [Parameter]
        public bool FavoritesOnly { get; set; }

        [Parameter]
        public EventCallback<bool> FavoritesOnlyChanged { get; set; }

        /// <summary>
        /// Current creator text. Unlike the other filter values, this component also writes it
        /// itself when the user types or picks a creator, and it keeps that value until the parent
        /// passes a new one.
        /// </summary>
        [Parameter]
        public string CreatorFilter { get; set; } = string.Empty;

        [Parameter]
        public EventCallback<string> CreatorFilterChanged { get; set; }

        [Parameter]
        public string DisplayNameFilter { get; set; } = string.Empty;

        [Parameter]
        public EventCallback<string> DisplayNameFilterChanged { get; set; }

        /// <summary>
        /// Must equal one of the option values built in BuildSortColumn (DisplayName, CreatorName
        /// or PackageName). OnSortByChanged falls back to DisplayName when the event carries no
        /// value.
        /// </summary>
        [Parameter]
        public string SortBy { get; set; } = "DisplayName";

        [Parameter]
        public EventCallback<string> SortByChanged { get; set; }

        [Parameter]
        public string TagFilterText { get; set; } = string.Empty;

        [Parameter]
        public EventCallback<string> TagFilterTextChanged { get; set; }

        [Parameter]
        public bool TagFilterUseAnd { get; set; }

        [Parameter]
        public EventCallback<bool> TagFilterUseAndChanged { get; set; }

        /// <summary>
        /// Shown as a clickable list under the tag input only when it is neither null nor empty.
        /// Clicking an entry raises TagFilterSuggestionClicked with that tag; nothing is added
        /// locally.
        /// </summary>
        [Parameter]
        public IEnumerable<tagDto> TagFilterSuggestions { get; set; } = Enumerable.Empty<tagDto>();

        [Parameter]
        public EventCallback<tagDto> TagFilterSuggestionClicked { get; set; }

        [Parameter]
        public IEnumerable<tagDto> SelectedTags { get; set; } = Enumerable.Empty<tagDto>();

        [Parameter]
        public EventCallback<tagDto> RemoveTag { get; set; }

        [Parameter]
        public bool FilterHasImage { get; set; }

        [Parameter]
        public EventCallback<bool> FilterHasImageChanged { get; set; }


        [Parameter]
        public bool FilterIsPerson { get; set; }

        [Parameter]
        public EventCallback<bool> FilterIsPersonChanged { get; set; }

        [Parameter]
        public bool FilterIsHair { get; set; }

        [Parameter]
        public EventCallback<bool> FilterIsHairChanged { get; set; }

        [Parameter]
        public bool FilterIsTexture { get; set; }

        [Parameter]
        public EventCallback<bool> FilterIsTextureChanged { get; set; }

        [Parameter]
        public bool FilterIsClothing { get; set; }

        [Parameter]
        public EventCallback<bool> FilterIsClothingChanged { get; set; }

        [Parameter]
        public bool FilterIsScene { get; set; }

        [Parameter]
        public EventCallback<bool> FilterIsSceneChanged { get; set; }

        [Parameter]
        public bool FilterIsAtom { get; set; }

        [Parameter]
        public EventCallback<bool> FilterIsAtomChanged { get; set; }

        [Parameter] 
        public bool FilterIsImage { get; set; }

        [Parameter] 
        public EventCallback<bool> FilterIsImageChanged { get; set; }

        /// <summary>
        /// Raised after the specific ...Changed callback by every checkbox, the sort select and the
        /// creator and display-name inputs. This lets the parent reapply all filters once the new
        /// value has been stored.
        /// </summary>
        [Parameter]
        public EventCallback FiltersChanged { get; set; }

        /// <summary>
        /// Receives the raw input event after TagFilterTextChanged has already been given the text.
        /// Neither this callback nor TagFilterKeyDown triggers FiltersChanged.
        /// </summary>
        [Parameter]
        public EventCallback<ChangeEventArgs> TagFilterInputChanged { get; set; }

        [Parameter]
        public EventCallback<KeyboardEventArgs> TagFilterKeyDown { get; set; }
        
        #endregion

        /// <summary>
        /// Recomputed on every access. Null becomes empty, blank entries are dropped,
        /// case-insensitive duplicates collapse to the first one seen, and the rest is sorted
        /// ignoring case. For example ["bob", "Alice", "BOB", " "] yields ["Alice", "bob"].
        /// </summary>
        private IEnumerable<string> SortedCreatorOptions =>
            (CreatorOptions ?? Enumerable.Empty<string>())
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(c => c, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Bound to the arrow button. The next render shows or hides the dropdown because
        /// BuildCreatorColumn reads this flag.
        /// </summary>
        private void ToggleCreatorDropdown()
        {
            showCreatorDropdown = !showCreatorDropdown;
        }

        /// <summary>
        /// Writes the choice into CreatorFilter so the input shows it at once, reports it, then
        /// asks the parent to refilter. A null creator becomes an empty string.
        /// </summary>
        private async Task SelectCreatorFromDropdownAsync(string creator)
        {
            CreatorFilter = creator ?? string.Empty;

            if (CreatorFilterChanged.HasDelegate)
            {
                await CreatorFilterChanged.InvokeAsync(CreatorFilter);
            }

            if (FiltersChanged.HasDelegate)
            {
                await FiltersChanged.InvokeAsync();
            }

            // Runs only after both awaited callbacks complete, so if either throws, the dropdown
            // stays open.
            showCreatorDropdown = false;
        }

        /// <summary>
        /// Bound to oninput, so it fires on each keystroke and pushes the creator filter to the
        /// parent while the user types. A null value becomes an empty string.
        /// </summary>
        private async Task OnCreatorFilterChanged(ChangeEventArgs e)
        {
            var value = e.Value?.ToString() ?? string.Empty;
            CreatorFilter = value;

            if (CreatorFilterChanged.HasDelegate)
            {
                await CreatorFilterChanged.InvokeAsync(value);
            }

            if (FiltersChanged.HasDelegate)
            {
                await FiltersChanged.InvokeAsync();
            }
        }

        /// <summary>
        /// Turns a checkbox change event into a bool. A boxed bool is used as is; a string is
        /// parsed as true/false ignoring case, and otherwise only the exact string "on" counts as
        /// checked. A null event, a null value, other strings and other types all give false. For
        /// example "True" gives true, "on" gives true and "yes" gives false.
        /// </summary>
        private static bool ToBool(ChangeEventArgs? e)
        {
            object? value = e?.Value;

            if (value is bool b)
                return b;

            if (value is string s)
            {
                if (bool.TryParse(s, out var parsed))
                    return parsed;
                // "on" is the standard value a browser reports for a checked box that has no value
                // attribute.
                return s == "on";
            }

            return false;
        }

        /// <summary>
        /// Same pattern as the checkbox handlers below: convert with ToBool, report the value, then
        /// raise FiltersChanged. The first callback is awaited before FiltersChanged is raised, so
        /// a parent that stores the value in its first handler already sees it when refiltering.
        /// </summary>
        private async Task OnFavoritesOnlyChanged(ChangeEventArgs e)
        {
            var value = ToBool(e);
            await FavoritesOnlyChanged.InvokeAsync(value);
            await FiltersChanged.InvokeAsync();
        }

        /// <summary>
        /// Unlike the creator handler, this leaves DisplayNameFilter untouched and relies on the
        /// parent to pass the new text back. A null value becomes an empty string.
        /// </summary>
        private async Task OnDisplayNameFilterChanged(ChangeEventArgs e)
        {
            var value = e.Value?.ToString() ?? string.Empty;
            await DisplayNameFilterChanged.InvokeAsync(value);
            await FiltersChanged.InvokeAsync();
        }

        /// <summary>
        /// A null value falls back to DisplayName, which matches the parameter's default.
        /// </summary>
        private async Task OnSortByChanged(ChangeEventArgs e)
        {
            var value = e.Value?.ToString() ?? "DisplayName";
            await SortByChanged.InvokeAsync(value);
            await FiltersChanged.InvokeAsync();
        }

        private async Task OnTagFilterUseAndChanged(ChangeEventArgs e)
        {
            var value = ToBool(e);
            await TagFilterUseAndChanged.InvokeAsync(value);
            await FiltersChanged.InvokeAsync();
        }

        private async Task OnFilterHasImageChanged(ChangeEventArgs e)
        {
            var value = ToBool(e);
            await FilterHasImageChanged.InvokeAsync(value);
            await FiltersChanged.InvokeAsync();
        }

        private async Task OnFilterIsPersonChanged(ChangeEventArgs e)
        {
            var value = ToBool(e);
            await FilterIsPersonChanged.InvokeAsync(value);
            await FiltersChanged.InvokeAsync();
        }

        private async Task OnFilterIsHairChanged(ChangeEventArgs e)
        {
            var value = ToBool(e);
            await FilterIsHairChanged.InvokeAsync(value);
            await FiltersChanged.InvokeAsync();
        }

        private async Task OnFilterIsTextureChanged(ChangeEventArgs e)
        {
            var value = ToBool(e);
            await FilterIsTextureChanged.InvokeAsync(value);
            await FiltersChanged.InvokeAsync();
        }

        private async Task OnFilterIsClothingChanged(ChangeEventArgs e)
        {
            var value = ToBool(e);
            await FilterIsClothingChanged.InvokeAsync(value);
            await FiltersChanged.InvokeAsync();
        }

        private async Task OnFilterIsSceneChanged(ChangeEventArgs e)
        {
            var value = ToBool(e);
            await FilterIsSceneChanged.InvokeAsync(value);
            await FiltersChanged.InvokeAsync();
        }

        private async Task OnFilterIsAtomChanged(ChangeEventArgs e)
        {
            var value = ToBool(e);
            await FilterIsAtomChanged.InvokeAsync(value);
            await FiltersChanged.InvokeAsync();
        }

        private async Task OnFilterIsImageChanged(ChangeEventArgs e)
        {
	        bool value = ToBool(e);
	        await FilterIsImageChanged.InvokeAsync(value);
	        await FiltersChanged.InvokeAsync();
        }

        /// <summary>
        /// Reports the text through TagFilterTextChanged unconditionally, then forwards the
        /// untouched event to TagFilterInputChanged if one is set. No FiltersChanged is raised, so
        /// typing alone does not refilter from here.
        /// </summary>
        private async Task OnTagFilterInputChangedInternal(ChangeEventArgs e)
        {
            var value = e.Value?.ToString() ?? string.Empty;
            await TagFilterTextChanged.InvokeAsync(value);

            if (TagFilterInputChanged.HasDelegate)
            {
                await TagFilterInputChanged.InvokeAsync(e);
            }
        }

        /// <summary>
        /// Pure pass-through; this component interprets no keys itself.
        /// </summary>
        private async Task OnTagFilterKeyDownInternal(KeyboardEventArgs e)
        {
            if (TagFilterKeyDown.HasDelegate)
            {
                await TagFilterKeyDown.InvokeAsync(e);
            }
        }

        /// <summary>
        /// Emits a div holding the label text and a checkbox, using six consecutive sequence
        /// numbers from sequence to sequence + 5. Callers must leave that range free; for example,
        /// the call at 130 uses 130 to 135, which is why the following markup uses 136. The handler
        /// is wrapped in an EventCallback bound to this component, so the component re-renders
        /// after the change.
        /// </summary>
        private void AddCheckboxFilter(RenderTreeBuilder builder, int sequence, string label, bool isChecked, Func<ChangeEventArgs, Task> onChange)
        {
            builder.OpenElement(sequence, "div");
            builder.AddMarkupContent(sequence + 1, "\r\n            " + label + ":\r\n            ");
            builder.OpenElement(sequence + 2, "input");
            builder.AddAttribute(sequence + 3, "type", "checkbox");
            // A bool value lets the renderer add or omit the checked attribute instead of writing
            // the text true or false.
            builder.AddAttribute(sequence + 4, "checked", isChecked);
            builder.AddAttribute(sequence + 5, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, onChange));
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Uses sequences 10 to 26. The select's value attribute picks the option whose value
        /// equals SortBy.
        /// </summary>
        private void BuildSortColumn(RenderTreeBuilder builder)
        {
            builder.OpenElement(10, "td");
            builder.AddAttribute(11, "style", "width:25%");
            builder.OpenElement(12, "div");
            builder.AddMarkupContent(13, "\r\n                    Sort By:\r\n                    ");

            builder.OpenElement(14, "select");
            builder.AddAttribute(15, "value", SortBy);
            builder.AddAttribute(16, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnSortByChanged));
            var sortOptions = new[]
            {
                ("DisplayName", "Display name"),
                ("CreatorName", "Creator"),
                ("PackageName", "Package")
            };
            // Each option reuses sequences 17 to 19. Sequence numbers identify positions in this
            // code, not items, so repeating them inside a loop is expected.
            foreach (var (optionValue, optionText) in sortOptions)
            {
                builder.OpenElement(17, "option");
                builder.AddAttribute(18, "value", optionValue);
                builder.AddContent(19, optionText);
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.AddMarkupContent(20, "\r\n                    ");
            // Starts at 21, so the checkbox takes 21 to 26 and stays below the creator column's
            // range, which starts at 30.
            AddCheckboxFilter(builder, 21, "Favorites only", FavoritesOnly, OnFavoritesOnlyChanged);

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Uses sequences 30 to 63: a creator text input with an arrow button, the dropdown when
        /// open, and a separate display-name input below the wrapper.
        /// </summary>
        private void BuildCreatorColumn(RenderTreeBuilder builder)
        {
            builder.OpenElement(30, "td");
            builder.AddAttribute(31, "style", "width:25%");
            builder.OpenElement(32, "div");

            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "creator-filter-wrapper");

            builder.OpenElement(35, "div");
            builder.AddAttribute(36, "class", "creator-filter-input-container");
            builder.OpenElement(37, "input");
            builder.AddAttribute(38, "type", "text");
            builder.AddAttribute(39, "class", "creator-filter-input");
            builder.AddAttribute(40, "placeholder", "Filter by creator");
            builder.AddAttribute(41, "value", CreatorFilter);
            builder.AddAttribute(42, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnCreatorFilterChanged));
            builder.CloseElement();
            builder.AddMarkupContent(43, "\r\n\r\n                            ");
            builder.OpenElement(44, "button");
            builder.AddAttribute(45, "type", "button");
            builder.AddAttribute(46, "class", "creator-filter-arrow");
            builder.AddAttribute(47, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleCreatorDropdown));
            // Keeps the arrow click from bubbling to the onclick handlers of ancestor elements.
            builder.AddEventStopPropagationAttribute(48, "onclick", true);
            builder.AddMarkupContent(49, "\r\n                                &#x25BE;\r\n                            ");
            builder.CloseElement();
            builder.CloseElement();

            // Rendered only when the flag is set and at least one non-blank creator exists.
            // SortedCreatorOptions is evaluated again by the loop below.
            if (showCreatorDropdown && SortedCreatorOptions.Any())
            {
                builder.OpenElement(50, "div");
                builder.AddAttribute(51, "class", "creator-filter-dropdown");
                // Clicks anywhere inside the list also stop here, so choosing an item does not
                // bubble past the dropdown.
                builder.AddEventStopPropagationAttribute(52, "onclick", true);
                foreach (var creator in SortedCreatorOptions)
                {
                    builder.OpenElement(53, "button");
                    builder.AddAttribute(54, "type", "button");
                    builder.AddAttribute(55, "class", "creator-filter-dropdown-item");
                    // The lambda captures the loop's creator, which is a fresh variable in each
                    // foreach iteration, so each button selects its own name.
                    builder.AddAttribute(56, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectCreatorFromDropdownAsync(creator)));
                    builder.AddContent(57, creator);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            builder.CloseElement();

            builder.AddMarkupContent(58, "\r\n\r\n                    ");
            builder.OpenElement(59, "input");
            builder.AddAttribute(60, "type", "text");
            builder.AddAttribute(61, "placeholder", "Filter by display name");
            builder.AddAttribute(62, "value", DisplayNameFilter);
            builder.AddAttribute(63, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnDisplayNameFilterChanged));
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Uses sequences 70 to 107: the tag text input with its suggestion list, the AND checkbox,
        /// and a pill for each selected tag.
        /// </summary>
        private void BuildTagColumn(RenderTreeBuilder builder)
        {
            builder.OpenElement(70, "td");
            builder.AddAttribute(71, "style", "width:50%");
            builder.OpenElement(72, "div");
            builder.AddAttribute(73, "class", "mt-1 tag-filter");
            builder.AddMarkupContent(74, "\r\n                    Tag filter:\r\n                    ");

            builder.OpenElement(75, "div");
            builder.AddAttribute(76, "class", "tag-filter-editor");
            builder.OpenElement(77, "input");
            builder.AddAttribute(78, "type", "text");
            builder.AddAttribute(79, "class", "form-control");
            builder.AddAttribute(80, "placeholder", "Type tag to filter...");
            builder.AddAttribute(81, "value", TagFilterText);
            builder.AddAttribute(82, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnTagFilterInputChangedInternal));
            builder.AddAttribute(83, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnTagFilterKeyDownInternal));
            builder.CloseElement();

            // Null and empty are treated alike: no list element is emitted at all.
            if (TagFilterSuggestions != null && TagFilterSuggestions.Any())
            {
                builder.OpenElement(84, "ul");
                builder.AddAttribute(85, "class", "tag-suggestions");
                foreach (var tag in TagFilterSuggestions)
                {
                    builder.OpenElement(86, "li");
                    // Invokes the callback directly with the clicked tag. Whether it joins
                    // SelectedTags is left to the parent.
                    builder.AddAttribute(87, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => TagFilterSuggestionClicked.InvokeAsync(tag)));
                    builder.AddContent(88, tag.Tag);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.AddMarkupContent(89, "\r\n                    ");
            builder.OpenElement(90, "div");
            builder.OpenElement(91, "input");
            builder.AddAttribute(92, "type", "checkbox");
            // Converted by ToBool like the other checkboxes, but written inline rather than
            // through AddCheckboxFilter because here the label follows the box.
            builder.AddAttribute(93, "checked", TagFilterUseAnd);
            builder.AddAttribute(94, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnTagFilterUseAndChanged));
            builder.CloseElement();
            builder.AddMarkupContent(95, "\r\n                        Match all tags (AND)\r\n                    ");
            builder.CloseElement();

            builder.AddMarkupContent(96, "\r\n\r\n                    ");
            builder.OpenElement(97, "div");
            builder.AddAttribute(98, "class", "selected-tags");
            // A null SelectedTags still renders the empty container div.
            if (SelectedTags != null)
            {
                foreach (var tag in SelectedTags)
                {
                    builder.OpenElement(99, "span");
                    builder.AddAttribute(100, "class", "tag-pill");
                    builder.AddContent(101, tag.Tag);
                    builder.AddMarkupContent(102, "\r\n                                    ");
                    builder.OpenElement(103, "button");
                    builder.AddAttribute(104, "type", "button");
                    builder.AddAttribute(105, "class", "tag-remove");
                    // Each pill's remove button passes its own tag to RemoveTag. The pill
                    // disappears only when the parent drops that tag from SelectedTags.
                    builder.AddAttribute(106, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveTag.InvokeAsync(tag)));
                    builder.AddMarkupContent(107, "\r\n                                        ×\r\n                                    ");
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Each checkbox gets a block of ten sequence numbers starting at 130, with the separating
        /// markup at offset 6, so the last checkbox at 200 ends at 205.
        /// </summary>
        private void BuildFilterOptionsBar(RenderTreeBuilder builder)
        {
            builder.OpenElement(120, "div");
            builder.AddAttribute(121, "class", "filter-options-bar");

            AddCheckboxFilter(builder, 130, "Have Image", FilterHasImage, OnFilterHasImageChanged);
            builder.AddMarkupContent(136, "\r\n        ");
            AddCheckboxFilter(builder, 140, "Person", FilterIsPerson, OnFilterIsPersonChanged);
            builder.AddMarkupContent(146, "\r\n\r\n        ");
            AddCheckboxFilter(builder, 150, "Hair", FilterIsHair, OnFilterIsHairChanged);
            builder.AddMarkupContent(156, "\r\n\r\n        ");
            AddCheckboxFilter(builder, 160, "Texture", FilterIsTexture, OnFilterIsTextureChanged);
            builder.AddMarkupContent(166, "\r\n\r\n        ");
            AddCheckboxFilter(builder, 170, "Clothing", FilterIsClothing, OnFilterIsClothingChanged);
            builder.AddMarkupContent(176, "\r\n\r\n        ");
            AddCheckboxFilter(builder, 180, "Scene", FilterIsScene, OnFilterIsSceneChanged);
            builder.AddMarkupContent(186, "\r\n\r\n        ");
            AddCheckboxFilter(builder, 190, "Atom", FilterIsAtom, OnFilterIsAtomChanged);
            builder.AddMarkupContent(196, "\r\n\r\n        ");
            AddCheckboxFilter(builder, 200, "Images folder", FilterIsImage, OnFilterIsImageChanged);

            builder.CloseElement();
        }

        /// <summary>
        /// The root div wraps a one-row table holding the three columns, then the options bar. The
        /// root uses 0 to 7 and each helper keeps to its own sequence range, so no two call sites
        /// share a number.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", CssClass);

            builder.OpenElement(2, "table");
            builder.AddAttribute(3, "style", "width:100%");
            builder.OpenElement(4, "tr");

            BuildSortColumn(builder);
            builder.AddMarkupContent(5, "\r\n            ");
            BuildCreatorColumn(builder);
            builder.AddMarkupContent(6, "            \r\n            ");
            BuildTagColumn(builder);

            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(7, "\r\n\r\n    \r\n    ");
            BuildFilterOptionsBar(builder);

            builder.CloseElement();
        }
    }
}
