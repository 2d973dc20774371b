/*
 * Drives the items page through its rendered markup. Each test seeds the database through Db,
 * renders ItemsPage into the page field, fires clicks, changes, input and key events, and checks
 * both the rendered rows and the stored data. The locator helpers all read the page field, so a
 * test must render before it calls any of them. List index 0 holds all packages and index 1 the
 * selected collection, as the assertions show. Row checks go through WaitForAssertion, so rows
 * that render after an async handler returns are still seen.
 */
using AngleSharp.Dom;
using Microsoft.AspNetCore.Components.Web;
using VarManager.Components.Pages;
using VarManager.Shared.dto;

namespace VarManager.Tests
{
    public class CollectionsTests : TestBase
    {
        /// <summary>
        /// Stays null until a test renders the page. Every locator below dereferences it, so
        /// calling one earlier throws.
        /// </summary>
        private IRenderedComponent<ItemsPage> page = null!;

        /// <summary>
        /// Picks wrappers in document order: 0 is the full list and 1 the collection list once one
        /// is selected. Asking for index 1 with no collection selected throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private IElement ListEl(int list) => page.FindAll(".itemlist-keyboard-wrapper")[list];
        /// <summary>
        /// Rows with no child elements are skipped, so only rows that carry content take part in
        /// name and class checks.
        /// </summary>
        private IEnumerable<IElement> Els(int list) => ListEl(list).QuerySelectorAll(".item-row").Where(r => r.ChildElementCount > 0);
        /// <summary>
        /// Takes the first .list-item-text in the row as its name. The null-forgiving operator
        /// means a content row without that element throws instead of being skipped.
        /// </summary>
        private static string Name(IElement row) => row.QuerySelector(".list-item-text")!.TextContent;
        /// <summary>
        /// With the default class every content row is returned; with "item-row-disabled" or
        /// "item-row-selected" only the marked rows are. Either way the rendered order is kept, so
        /// expected arrays must be in display order.
        /// </summary>
        private List<string> Names(int list, string cls = "item-row") => Els(list).Where(r => r.ClassList.Contains(cls)).Select(Name).ToList();
        private void Rows(int list, params string[] names) => Marked(list, "item-row", names);
        /// <summary>
        /// Retries until the names match or WaitForAssertion times out. Passing no names asserts
        /// that no row carries the class.
        /// </summary>
        private void Marked(int list, string cls, params string[] names) => page.WaitForAssertion(() => Assert.Equal(names, Names(list, cls)));
        /// <summary>
        /// First throws if no content row has exactly that name, so the lookup is case-sensitive
        /// and must match the whole text.
        /// </summary>
        private IElement Row(int list, string name) => WaitFor(page, () => Els(list).First(r => Name(r) == name));
        /// <summary>
        /// Matches the trimmed text exactly. When several buttons share a label, the earliest in
        /// document order wins.
        /// </summary>
        private IElement Button(string text) => page.FindAll("button").First(b => b.TextContent.Trim() == text);
        /// <summary>
        /// The append button holds a select inside it, so its text only starts with the label and
        /// can't be matched exactly.
        /// </summary>
        private IElement Append => page.FindAll("button").First(b => b.TextContent.Trim().StartsWith("Append:"));
        /// <summary>
        /// Finds the arrow icon by its class and returns the icon's parent, the element that is
        /// clicked and that carries the disabled attribute.
        /// </summary>
        private IElement Arrow(string dir) => page.Find($"i.bi-arrow-{dir}-square").ParentElement!;
        /// <summary>
        /// Scoping to the toolbar keeps generic selectors such as "select" or "input" from hitting
        /// the collection picker above it.
        /// </summary>
        private IElement Bar(string css) => page.Find(".all-items-toolbar " + css);
        private IReadOnlyList<IElement> Bars(string css) => page.FindAll(".all-items-toolbar " + css);
        private IElement TagInput => Bar(".tag-filter-editor input");
        /// <summary>
        /// Suggestion texts are not trimmed, so expected values must match the list items exactly.
        /// </summary>
        private List<string> Suggestions => Bars(".tag-suggestions li").Select(l => l.TextContent).ToList();

        /// <summary>
        /// The shift flag lets the range-selection tests extend a selection from the last clicked
        /// row.
        /// </summary>
        private static Task Click(IElement e, bool shift = false) => e.ClickAsync(new() { ShiftKey = shift });
        /// <summary>
        /// Sends a change event carrying the value. It serves text inputs, selects (string values)
        /// and checkboxes (bool values) alike.
        /// </summary>
        private static Task Set(IElement e, object? value) => e.ChangeAsync(new() { Value = value });
        /// <summary>
        /// Sends an input event rather than a change event, which is what drives the live
        /// suggestion and filter lists.
        /// </summary>
        private static Task Type(IElement e, string text) => e.InputAsync(new() { Value = text });
        private static Task Key(IElement e, string key) => e.KeyDownAsync(new KeyboardEventArgs { Key = key });
        private IReadOnlyList<IElement> Boxes() => page.FindAll(".collection-select-list input");
        /// <summary>
        /// A null id is sent as an empty value, which clears the selection as
        /// PickingACollectionShowsItsPackages checks.
        /// </summary>
        private Task SelectCollection(int? id) => Set(page.Find("select.form-select"), id?.ToString() ?? "");
        /// <summary>
        /// Last picks the latest matching div in document order, which lies deeper than any
        /// ancestor div whose text also starts with the label.
        /// </summary>
        private Task Check(string label, bool on) => Set(page.Find(".all-items-toolbar").QuerySelectorAll("div")
            .Last(d => d.TextContent.Trim().StartsWith(label + ":")).QuerySelector("input")!, on);

        /// <summary>
        /// Items are added one at a time with the same creator, and ids come back in argument
        /// order, so ids[i] belongs to names[i].
        /// </summary>
        private async Task<int[]> Items(params string[] names)
        {
            var ids = new List<int>();
            foreach (var name in names)
                ids.Add(await AddItemAsync("Bob", name));
            return ids.ToArray();
        }

        /// <summary>
        /// Writes straight through Db with IsExisting true, so a test can choose the creator,
        /// package name and favourite flag.
        /// </summary>
        private Task<int> ItemAsync(string name, string creator = "Bob", string package = "P", bool fav = false)
            => Db.CreateItemAsync(new ItemDto { DisplayName = name, CreatorName = creator, PackageName = package, IsExisting = true, IsFavorite = fav });

        /// <summary>
        /// Looks the tag up or creates it, then attaches it to every given item in one call.
        /// </summary>
        private async Task TagAsync(string tag, params int[] itemIds) => await Db.AddTagToItemsAsync((await Db.GetOrCreateTagAsync(tag)).Id, itemIds);

        /// <summary>
        /// Creates the collection and then fills it. With no ids it stays empty, as the move tests
        /// need.
        /// </summary>
        private async Task<int> CollectionAsync(string name, params int[] itemIds)
        {
            var id = await Db.CreateCollectionAsync(name);
            await Db.AddItemsToCollectionAsync(id, itemIds);
            return id;
        }

        [Fact]
        public async Task PickingACollectionShowsItsPackages()
        {
            // Only the first and third items go into the set, so Beta must show in neither the
            // collection list nor the disabled marks.
            var ids = await Items("Alpha", "Beta", "Gamma");
            var set = await CollectionAsync("Set", ids[0], ids[2]);
            page = await RenderItemsPageAsync();

            await SelectCollection(set);
            Assert.Equal("Set", page.Find(".expander-header h4").TextContent);
            Rows(1, "Alpha", "Gamma");
            // Packages already in the selected collection stay in the full list but are marked
            // disabled.
            Marked(0, "item-row-disabled", "Alpha", "Gamma");

            await SelectCollection(null);
            Assert.Empty(page.FindAll(".expander-header h4"));
            Rows(1);
            Marked(0, "item-row-disabled");
        }

        [Fact]
        public async Task CreateNewStoresAndSelectsIt()
        {
            page = await RenderItemsPageAsync();
            await Click(Button("Create new"));
            // A name made only of spaces must leave Create disabled, so blank names can't be
            // stored.
            await Set(page.Find(".scan-overlay input"), "   ");
            Assert.True(Button("Create").HasAttribute("disabled"));
            await Set(page.Find(".scan-overlay input"), "Mine");
            await Click(Button("Create"));

            // Creating both stores the collection and selects it, which is why its name appears in
            // the expander header.
            Assert.Equal("Mine", Assert.Single(await Db.GetAllCollectionsAsync()).Name);
            Assert.Empty(page.FindAll(".scan-overlay"));
            Assert.Equal("Mine", page.Find(".expander-header h4").TextContent);

            await Click(Button("Create new"));
            await Set(page.Find(".scan-overlay input"), "Other");
            // Cancel closes the overlay without storing, so the count stays at one.
            await Click(Button("Cancel"));
            Assert.Empty(page.FindAll(".scan-overlay"));
            Assert.Single(await Db.GetAllCollectionsAsync());
        }

        [Fact]
        public async Task RemoveAsksThenDeletesOnlyTheCollection()
        {
            var a = (await Items("Alpha"))[0];
            var set = await CollectionAsync("Set", a);
            page = await RenderItemsPageAsync();
            await SelectCollection(set);

            await Click(Button("Remove"));
            // The confirmation modal names the collection in bold before anything is deleted.
            Assert.Equal("Set", page.Find(".dep-tree-modal strong").TextContent);
            await Click(page.Find(".dep-tree-modal .btn-secondary"));
            Assert.Empty(page.FindAll(".dep-tree-modal"));
            await Click(Button("Remove"));
            // A backdrop click dismisses the modal just as the secondary button does, and neither
            // deletes.
            await Click(page.Find(".dep-tree-backdrop"));
            Assert.Empty(page.FindAll(".dep-tree-modal"));
            Assert.Single(await Db.GetAllCollectionsAsync());

            await Click(Button("Remove"));
            await Click(Button("Remove collection"));
            Assert.Empty(await Db.GetAllCollectionsAsync());
            Assert.Empty(await Db.GetCollectionItemIdsAsync(set));
            // Removing a collection drops its membership rows, but the package file on disk must
            // still exist.
            Assert.True(File.Exists((await Db.GetItemByIdAsync(a))!.VarPath));
            Rows(1);
        }

        [Fact]
        public async Task AlwaysActiveIsStoredAndReadBack()
        {
            await CollectionAsync("One");
            await CollectionAsync("Two");
            page = await RenderItemsPageAsync();

            // Checking the second box stores IsAlwaysActive for the second collection only.
            await Set(Boxes()[1], true);
            Assert.Equal(new[] { false, true }, (await Db.GetAllCollectionsAsync()).Select(c => c.IsAlwaysActive));

            // A fresh render reads the flag back from storage, which shows up as the checked
            // attribute.
            page = Render<ItemsPage>();
            Assert.Equal(new[] { false, true }, Boxes().Select(i => i.HasAttribute("checked")));
        }

        [Fact]
        public async Task ListsShowPackagesTagsAndCreators()
        {
            var a = await AddItemAsync("Bob", "Alpha");
            await AddItemAsync("Ann", "Beta");
            // An item added with isExisting false is kept out of the package list.
            await AddItemAsync("Ghost", "Missing", isExisting: false);
            await TagAsync("Red", a);
            page = await RenderItemsPageAsync();

            Rows(0, "Alpha", "Beta");
            Assert.Equal("Red", Row(0, "Alpha").QuerySelector(".chip-text")!.TextContent);
            await Click(Bar(".creator-filter-arrow"));
            // The creator dropdown lists each creator once in ascending order.
            Assert.Equal(new[] { "Ann", "Bob" }, Bars(".creator-filter-dropdown-item").Select(b => b.TextContent));
        }

        [Fact]
        public async Task SortHeaderFlipsOrSortsAscending()
        {
            await ItemAsync("beta", "Cy", "b");
            await ItemAsync("Alpha", "bo", "c");
            await ItemAsync("Gamma", "Al", "a");
            await ItemAsync("ALPHA", "Dee", "d");
            page = await RenderItemsPageAsync();
            IElement Header(string column) => page.FindAll(".list-item-text").First(h => h.TextContent == column);

            // The default sort is DisplayName ascending, ignoring case. Alpha and ALPHA tie and
            // keep their insertion order.
            Rows(0, "Alpha", "ALPHA", "beta", "Gamma");
            // DisplayName is already the active column, so this click flips it to descending, and
            // the tie still keeps its order.
            await Click(Header("DisplayName"));
            Rows(0, "Gamma", "beta", "Alpha", "ALPHA");
            await Click(Header("DisplayName"));
            Rows(0, "Alpha", "ALPHA", "beta", "Gamma");
            // A new column starts ascending: creators Al, bo, Cy, Dee give Gamma, Alpha, beta,
            // ALPHA, ignoring case.
            await Click(Header("CreatorName"));
            Rows(0, "Gamma", "Alpha", "beta", "ALPHA");
            await Click(Header("CreatorName"));
            Rows(0, "ALPHA", "beta", "Alpha", "Gamma");
            // Switching back to DisplayName sorts ascending again rather than restoring the
            // earlier direction.
            await Click(Header("DisplayName"));
            Rows(0, "Alpha", "ALPHA", "beta", "Gamma");

            // Package names a, b, c, d give Gamma, beta, Alpha, ALPHA.
            await Set(Bar("select"), "PackageName");
            Rows(0, "Gamma", "beta", "Alpha", "ALPHA");
        }

        [Fact]
        public async Task TagFilterSuggestsAddsAndRemoves()
        {
            var ids = await Items("Alpha", "Beta", "Gamma");
            await TagAsync("Red", ids[0]);
            await TagAsync("dark red", ids[1]);
            // Twelve tags named x00 to x11 exceed the suggestion cap checked next.
            for (int i = 0; i < 12; i++)
                await Db.GetOrCreateTagAsync($"x{i:00}");
            page = await RenderItemsPageAsync();

            await Type(TagInput, "X");
            // "X" matches all twelve tags ignoring case, yet only ten are offered.
            Assert.Equal(10, Suggestions.Count);
            await Type(TagInput, "  ");
            Assert.Empty(Suggestions);

            await Type(TagInput, "RED");
            // Both tags contain "red" ignoring case, and "dark red" sorts first.
            Assert.Equal(new[] { "dark red", "Red" }, Suggestions);
            // Index 1 is "Red". Picking it adds a filter pill, clears the input and hides the
            // list.
            await Click(Bars(".tag-suggestions li")[1]);
            Assert.Equal("", TagInput.GetAttribute("value"));
            Assert.Empty(Suggestions);
            Rows(0, "Alpha");

            await Type(TagInput, "red");
            // A tag already in the filter is no longer suggested, so only "dark red" remains.
            Assert.Equal(new[] { "dark red" }, Suggestions);
            // Enter adds the only suggestion. With the default any-match mode both tagged items
            // show.
            await Key(TagInput, "Enter");
            Assert.Equal(2, Bars(".tag-pill").Count);
            Rows(0, "Alpha", "Beta");

            // The first remove button belongs to the first pill, "Red", so only the "dark red"
            // item stays.
            await Click(Bar(".tag-remove"));
            Rows(0, "Beta");
        }

        [Fact]
        public async Task ClickSelectsAndPreviews()
        {
            var ids = await Items("Alpha", "Beta");
            var set = await CollectionAsync("Set", ids[1]);
            page = await RenderItemsPageAsync();
            List<string> Titles() => page.FindAll(".preview-title").Select(t => t.TextContent).ToList();

            // A plain click marks the row selected and opens one preview card for it.
            await Click(Row(0, "Alpha"));
            Marked(0, "item-row-selected", "Alpha");
            page.WaitForAssertion(() => Assert.Equal(new[] { "Alpha" }, Titles()));

            await SelectCollection(set);
            await Click(Row(1, "Beta"));
            page.WaitForAssertion(() => Assert.Equal(new[] { "Beta" }, Titles()));
            // The card for a package picked from the collection list offers removal from that
            // collection.
            page.WaitForAssertion(() => Assert.Contains(page.FindAll(".preview-card button"), b => b.TextContent.Trim() == "Remove from collection"));
        }

        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        public async Task ShiftClickRangeInListOrderBothWays(int list)
        {
            // Bb is created with isExisting false and sorts between Ann and Bea, yet neither
            // expected range includes it in either list.
            var ids = (await Items("Cee", "Ann", "Bea", "Dee")).Append(await AddItemAsync("Bob", "Bb", isExisting: false));
            var set = await CollectionAsync("Set", ids.ToArray());
            page = await RenderItemsPageAsync();
            if (list == 1)
                await SelectCollection(set);

            await Click(Row(list, "Bea"));
            // The range follows display order (Ann, Bea, Cee, Dee), not insertion order, so Bea to
            // Dee takes in Cee.
            await Click(Row(list, "Dee"), shift: true);
            Marked(list, "item-row-selected", "Bea", "Cee", "Dee");

            await Click(Row(list, "Cee"));
            // Shift-clicking above the anchor selects the range backwards, from Ann up to Cee.
            await Click(Row(list, "Ann"), shift: true);
            Marked(list, "item-row-selected", "Ann", "Bea", "Cee");
        }

        [Fact]
        public async Task ArrowsEnterAndDoubleClickMovePackages()
        {
            var ids = await Items("Alpha", "Beta", "Gamma");
            var set = await CollectionAsync("Set");
            page = await RenderItemsPageAsync();
            await SelectCollection(set);

            await Click(Row(0, "Alpha"));
            await Click(Arrow("right"));
            // After the move the selection no longer holds anything to add, so the right arrow
            // turns disabled.
            Assert.True(Arrow("right").HasAttribute("disabled"));
            await Click(Row(0, "Beta"));
            await Key(ListEl(0), "Enter");
            await Row(0, "Gamma").DoubleClickAsync(new());
            // The right arrow, Enter in list 0 and a double-click each add one package, in the
            // order they were acted on.
            Assert.Equal(ids, await Db.GetCollectionItemIdsAsync(set));
            Rows(1, "Alpha", "Beta", "Gamma");
            Marked(0, "item-row-disabled", "Alpha", "Beta", "Gamma");

            await Click(Row(1, "Alpha"));
            await Click(Arrow("left"));
            await Click(Row(1, "Beta"));
            // The ArrowLeft key on the collection list removes the selected package, matching the
            // left arrow button.
            await Key(ListEl(1), "ArrowLeft");
            await Row(1, "Gamma").DoubleClickAsync(new());
            Assert.Empty(await Db.GetCollectionItemIdsAsync(set));
            Rows(1);
            Marked(0, "item-row-disabled");
        }

        [Fact]
        public async Task ArrowKeysMoveOneStepPastTheFetchedPage()
        {
            await Items(Enumerable.Range(100, 120).Select(n => "P" + n).ToArray());
            page = await RenderItemsPageAsync();

            // The list holds about 110 rows, so the last steps leave the page that it fetched.
            await Click(Row(0, "P100"));
            // Starting at P100, 112 steps down must end on P212, one row per key press.
            for (int n = 0; n < 112; n++)
                await Key(ListEl(0), "ArrowDown");
            page.WaitForAssertion(() => Assert.Equal("P212", page.Find(".preview-title").TextContent));
        }

        [Fact]
        public async Task AppendAddsThePickedCollection()
        {
            var ids = await Items("Alpha", "Beta", "Gamma");
            var main = await CollectionAsync("Main", ids[0]);
            var other = await CollectionAsync("Other", ids[1], ids[2]);
            page = await RenderItemsPageAsync();
            await SelectCollection(main);
            await Click(Row(1, "Alpha"));

            // The first click, before another collection is picked, leaves Main unchanged.
            await Click(Append);
            Assert.Equal(new[] { ids[0] }, await Db.GetCollectionItemIdsAsync(main));

            await Set(Append.QuerySelector("select")!, other.ToString());
            await Click(Append);
            // Once Other is picked, its two packages are appended after Main's existing one.
            Assert.Equal(ids, await Db.GetCollectionItemIdsAsync(main));
            Rows(1, "Alpha", "Beta", "Gamma");
        }

        [Fact]
        public async Task FavouriteCreatorAndNameFilters()
        {
            await ItemAsync("Red Dress", "BobMaker", fav: true);
            await ItemAsync("blue dress", "Ann");
            await ItemAsync("Hat", "bobby");
            page = await RenderItemsPageAsync();

            // The creator filter is a substring match that ignores case, so "BOB" matches both
            // creators that contain it.
            await Type(Bar(".creator-filter-input"), "BOB");
            Rows(0, "Hat", "Red Dress");
            await Type(Bar("input[placeholder='Filter by display name']"), "DRESS");
            Rows(0, "Red Dress");
            // A creator filter of only spaces counts as empty, while the name filter "DRESS" stays
            // in force.
            await Type(Bar(".creator-filter-input"), "  ");
            Rows(0, "blue dress", "Red Dress");
            await Check("Favorites only", true);
            Rows(0, "Red Dress");
        }

        [Fact]
        public async Task ImageFiltersNeedEachCheckedFlag()
        {
            var labels = new[] { "Person", "Hair", "Texture", "Clothing", "Scene", "Atom", "Images folder" };
            // Each item gets one image row with a single flag set, taken from its label's position
            // in the array.
            for (int f = 0; f < labels.Length; f++)
                await Db.CreateImageAsync(new ImageRowDto { ParentId = await ItemAsync(labels[f]), IsPerson = f == 0, IsHair = f == 1,
                    IsTexture = f == 2, IsClothing = f == 3, IsScene = f == 4, IsAtom = f == 5, IsImage = f == 6 });
            // Both has a person image and a hair image, so it shows under each of those filters
            // and under the pair.
            var both = await ItemAsync("Both");
            await Db.CreateImageAsync(new ImageRowDto { ParentId = both, IsPerson = true });
            await Db.CreateImageAsync(new ImageRowDto { ParentId = both, IsHair = true });
            await ItemAsync("None");
            page = await RenderItemsPageAsync();

            foreach (var label in labels)
            {
                await Check(label, true);
                // Each filter alone shows the items with that flag, plus Both for Person and Hair.
                Rows(0, label is "Person" or "Hair" ? new[] { "Both", label } : new[] { label });
                await Check(label, false);
            }
            await Check("Person", true);
            await Check("Hair", true);
            // With two flags checked, an item must have every checked flag, even when the flags
            // come from different image rows.
            Rows(0, "Both");
            await Check("Person", false);
            await Check("Hair", false);
            await Check("Have Image", true);
            // Have Image shows every item with any image row, so only None is left out.
            Rows(0, "Atom", "Both", "Clothing", "Hair", "Images folder", "Person", "Scene", "Texture");
        }

        [Fact]
        public async Task TagFilterMatchesAnyOrAll()
        {
            var a = await ItemAsync("A");
            var b = await ItemAsync("B");
            var c = await ItemAsync("C");
            await ItemAsync("D");
            await TagAsync("red", a, c);
            await TagAsync("blue", b, c);
            page = await RenderItemsPageAsync();

            foreach (var tag in new[] { "red", "blue" })
            {
                // Each tag is typed and its only suggestion clicked, which adds both as filter
                // pills.
                await Type(TagInput, tag);
                await Click(Bar(".tag-suggestions li"));
            }
            Rows(0, "A", "B", "C");
            // The checkbox switches from matching any tag to requiring all tags, leaving only C,
            // which has both.
            await Set(Bar(".tag-filter input[type=checkbox]"), true);
            Rows(0, "C");
        }
    }
}
