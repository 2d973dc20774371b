/*
 * Covers the preview cards shown for selected packages, and the tagging, favourite and collection
 * actions on them. AddImageAsync writes the Png bytes to a thumbnail file under Root and stores an
 * image row that points both to it and to an entry inside the package. A plain click selects one
 * row and a ctrl-click adds another, so SelectTwo yields two cards. Card, Button and TagInput find
 * elements by exact title or trimmed text, within the page or within one card. Results are checked
 * in the rendered rows and cards and in the database through TagsOfAsync and IsFavoriteAsync.
 */
using AngleSharp.Dom;
using Microsoft.AspNetCore.Components.Web;
using VarManager.Shared.dto;
using Page = Bunit.IRenderedComponent<VarManager.Components.Pages.ItemsPage>;

namespace VarManager.Tests
{
    public class PreviewTagTests : TestBase
    {
        /// <summary>
        /// Fixed bytes used as the content of every thumbnail file. They differ from the bytes
        /// placed inside the package, so a test can tell which source an image came from.
        /// </summary>
        private static readonly byte[] Png = { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 };

        /// <summary>
        /// The item id prefixes the thumbnail file name, so two items with the same entry file name
        /// don't overwrite each other's thumbnail.
        /// </summary>
        private async Task AddImageAsync(int itemId, string entry, bool scene = false, bool clothing = false)
        {
            var thumb = Path.Combine(Root, $"{itemId}-{Path.GetFileName(entry)}");
            await File.WriteAllBytesAsync(thumb, Png);
            await Db.CreateImageAsync(new ImageRowDto
            {
                Path = thumb, VarInternalPath = entry, ParentId = itemId, IsScene = scene, IsClothing = clothing
            });
        }

        /// <summary>
        /// The null-conditional skips rows without a text cell instead of throwing. The name must
        /// match exactly.
        /// </summary>
        private static IElement Row(Page page, string name, int list = 0)
            => page.FindAll(".itemlist-keyboard-wrapper")[list].QuerySelectorAll(".item-row")
                .First(r => r.QuerySelector(".list-item-text")?.TextContent == name);

        private static IElement Card(Page page, string name)
            => page.FindAll(".preview-card").First(c => c.QuerySelector(".preview-title")!.TextContent == name);

        /// <summary>
        /// Exact trimmed matching keeps "Add" from matching "Add tag" or "Add to collection".
        /// </summary>
        private static IElement Button(IElement scope, string text)
            => scope.QuerySelectorAll("button").First(b => b.TextContent.Trim() == text);

        private static IElement Button(Page page, string text)
            => page.FindAll("button").First(b => b.TextContent.Trim() == text);

        private static IElement TagInput(Page page, string name)
            => Card(page, name).QuerySelector(".tag-editor input")!;

        private static KeyboardEventArgs Key(string key) => new() { Key = key };

        private static string[] CardTitles(Page page)
            => page.FindAll(".preview-title").Select(t => t.TextContent).ToArray();

        private static string[] ChipTexts(IElement scope)
            => scope.QuerySelectorAll(".chip-text").Select(c => c.TextContent).ToArray();

        private static string[] Names(Page page, int list = 0)
            => page.FindAll(".itemlist-keyboard-wrapper")[list].QuerySelectorAll(".item-row .list-item-text:first-child")
                .Select(t => t.TextContent).ToArray();

        private async Task<bool> IsFavoriteAsync(int itemId) => (await Db.GetItemByIdAsync(itemId))!.IsFavorite;

        private async Task<string[]> TagsOfAsync(int itemId)
            => (await Db.GetItemByIdAsync(itemId))!.Tags.Select(t => t.Tag).ToArray();

        /// <summary>
        /// Waits for the element to appear before clicking, and can hold Ctrl to add to the current
        /// selection.
        /// </summary>
        private static Task Click(Page page, Func<IElement> find, bool ctrl = false)
            => WaitFor(page, find).ClickAsync(new() { CtrlKey = ctrl });

        private static async Task SelectTwo(Page page, string first, string second)
        {
            await Click(page, () => Row(page, first));
            await Click(page, () => Row(page, second), ctrl: true);
            // Waits for the second card, which only renders once both rows are selected.
            page.WaitForAssertion(() => Card(page, second));
        }

        [Fact]
        public async Task SelectingTwoPackagesShowsTwoCardsAndPopsOut()
        {
            var a = await AddItemAsync("Ann", "Alpha");
            var item = (await Db.GetItemByIdAsync(a))!;
            item.Description = "A fine scene";
            await Db.UpdateItemAsync(item);
            await AddImageAsync(a, "Saves/scene/a.png", scene: true);
            var b = await AddItemAsync("Bob", "Beta", "3");
            await AddImageAsync(b, "Custom/Clothing/b.png", clothing: true);
            var page = await RenderItemsPageAsync();

            await SelectTwo(page, "Alpha", "Beta");

            page.WaitForAssertion(() => Assert.Equal(new[] { "Alpha", "Beta" }, CardTitles(page)));
            // The card header joins creator, package name and version with middle dots.
            Assert.Contains("Ann · Alpha · 1", Card(page, "Alpha").TextContent);
            Assert.Contains("A fine scene", Card(page, "Alpha").TextContent);
            // A package without a description shows placeholder text instead.
            Assert.Contains("no Description", Card(page, "Beta").TextContent);
            page.WaitForAssertion(() => Assert.All(page.FindAll(".preview-card"), c => Assert.Single(c.QuerySelectorAll(".preview-thumbs img"))));

            // Pop out shows the same two cards again inside an overlay, and Close removes the
            // whole overlay.
            await Click(page, () => Button(page, "Pop out"));
            page.WaitForAssertion(() => Assert.Equal(2, page.FindAll(".preview-overlay .preview-card").Count));
            await Click(page, () => Button(page, "Close"));
            Assert.Empty(page.FindAll(".preview-overlay"));
        }

        [Fact]
        public async Task PreviewFiltersKeepCheckedTypesAndHaveImageDropsEmptyCards()
        {
            var a = await AddItemAsync("Ann", "Alpha");
            await AddImageAsync(a, "Saves/scene/a.png", scene: true);
            await AddImageAsync(a, "Custom/Clothing/a.png", clothing: true);
            var b = await AddItemAsync("Bob", "Beta");
            await AddImageAsync(b, "Custom/Clothing/b.png", clothing: true);
            await AddItemAsync("Cid", "Gamma");
            var page = await RenderItemsPageAsync();
            await SelectTwo(page, "Alpha", "Beta");
            await Click(page, () => Row(page, "Gamma"), ctrl: true);
            page.WaitForAssertion(() => Assert.Equal(3, page.FindAll(".preview-card").Count));

            int Thumbs(string name) => Card(page, name).QuerySelectorAll(".preview-thumbs img").Length;
            IElement Box(string label) => page.FindAll(".preview-filters label")
                .First(l => l.TextContent.Trim() == label).QuerySelector("input")!;

            // Before any filter, Alpha shows both of its thumbnails, Beta one and Gamma none.
            page.WaitForAssertion(() => Assert.Equal((2, 1, 0), (Thumbs("Alpha"), Thumbs("Beta"), Thumbs("Gamma"))));

            // Checking Scene keeps only scene thumbnails, leaving Beta with none and a "No images"
            // notice.
            await Box("Scene").ChangeAsync(true);
            page.WaitForAssertion(() => Assert.Equal((1, 0), (Thumbs("Alpha"), Thumbs("Beta"))));
            Assert.Contains("No images", Card(page, "Beta").TextContent);

            // Have Image then drops every card with no thumbnail left, so Beta and Gamma
            // disappear.
            await Box("Have Image").ChangeAsync(true);
            page.WaitForAssertion(() => Assert.Equal(new[] { "Alpha" }, CardTitles(page)));

            // Checked types add together, so Scene plus Clothing brings Beta back and shows both
            // of Alpha's thumbnails.
            await Box("Clothing").ChangeAsync(true);
            page.WaitForAssertion(() => Assert.Equal(new[] { "Alpha", "Beta" }, CardTitles(page)));
            page.WaitForAssertion(() => Assert.Equal(2, Thumbs("Alpha")));
        }

        [Fact]
        public async Task ClickingAThumbnailShowsTheFullImageFromTheVar()
        {
            var a = await AddItemAsync("Ann", "Alpha");
            var full = new byte[] { 0x89, 0x50, 0x4E, 0x47, 9, 9, 9, 9 };
            var varPath = (await Db.GetItemByIdAsync(a))!.VarPath!;
            // The package file is rewritten with the image entry inside it, holding bytes that
            // differ from the thumbnail's.
            File.Delete(varPath);
            WriteVar(varPath, new { creatorName = "Ann", packageName = "Alpha" }, ("Saves/scene/a.png", full));
            await AddImageAsync(a, "Saves/scene/a.png", scene: true);
            var page = await RenderItemsPageAsync();
            await Click(page, () => Row(page, "Alpha"));

            await Click(page, () => page.Find(".preview-thumbs img"));
            // The overlay image must hold the package entry's bytes as a base64 data URL, not the
            // thumbnail file's.
            page.WaitForAssertion(() => Assert.Equal("data:image/png;base64," + Convert.ToBase64String(full),
                page.Find(".image-overlay-content img").GetAttribute("src")));

            // Clicking the full image closes the overlay, and so does clicking the backdrop
            // further down.
            await Click(page, () => page.Find(".image-overlay-content img"));
            page.WaitForAssertion(() => Assert.Empty(page.FindAll(".image-overlay-backdrop")));

            await Click(page, () => page.Find(".preview-thumbs img"));
            await Click(page, () => page.Find(".image-overlay-backdrop"));
            page.WaitForAssertion(() => Assert.Empty(page.FindAll(".image-overlay-backdrop")));
        }

        [Fact]
        public async Task TaggingOnePackageFromItsCard()
        {
            var a = await AddItemAsync("Ann", "Alpha");
            await AddItemAsync("Bob", "Beta");
            await Db.GetOrCreateTagAsync("Blue");
            await Db.GetOrCreateTagAsync("Navy blue");
            var page = await RenderItemsPageAsync();
            await SelectTwo(page, "Alpha", "Beta");

            await Click(page, () => Button(Card(page, "Alpha"), "Add tag"));
            // Only the card whose button was clicked opens a tag editor.
            Assert.Single(page.FindAll(".tag-editor"));

            await TagInput(page, "Alpha").InputAsync("BLU");
            // "BLU" matches both tags ignoring case, listed in name order.
            page.WaitForAssertion(() => Assert.Equal(new[] { "Blue", "Navy blue" },
                page.FindAll(".tag-suggestions li").Select(l => l.TextContent.Trim())));
            // Picking a suggestion tags the package and closes the editor.
            await Click(page, () => page.FindAll(".tag-suggestions li")[1]);
            page.WaitForAssertion(() => Assert.Equal(new[] { "Navy blue" }, ChipTexts(Card(page, "Alpha"))));
            Assert.Empty(page.FindAll(".tag-editor"));

            await Click(page, () => Button(Card(page, "Alpha"), "Add tag"));
            await TagInput(page, "Alpha").InputAsync("green");
            // Enter with a name that has no tag yet creates the tag and adds it. Chips list tags
            // in name order.
            await TagInput(page, "Alpha").KeyDownAsync(Key("Enter"));
            page.WaitForAssertion(() => Assert.Equal(new[] { "green", "Navy blue" }, ChipTexts(Row(page, "Alpha"))));

            // The first chip button belongs to "green", the first tag in order, so removing it
            // leaves "Navy blue" on the row and in the database.
            await Click(page, () => Card(page, "Alpha").QuerySelector(".chip-btn")!);
            page.WaitForAssertion(() => Assert.Equal(new[] { "Navy blue" }, ChipTexts(Row(page, "Alpha"))));
            Assert.Equal(new[] { "Navy blue" }, await TagsOfAsync(a));

            await Click(page, () => Button(Card(page, "Alpha"), "Add tag"));
            await Click(page, () => Button(Card(page, "Alpha"), "Cancel"));
            Assert.Empty(page.FindAll(".tag-editor"));
        }

        [Fact]
        public async Task TagRulesSameNameIgnoringCaseNoDuplicateNoBlank()
        {
            var a = await AddItemAsync("Ann", "Alpha");
            var b = await AddItemAsync("Bob", "Beta");
            var blue = await Db.GetOrCreateTagAsync("Blue");
            await Db.AddTagToItemsAsync(blue.Id, new[] { a });
            var page = await RenderItemsPageAsync();
            await SelectTwo(page, "Alpha", "Beta");

            await Click(page, () => Button(Card(page, "Alpha"), "Add tag"));
            await TagInput(page, "Alpha").InputAsync("bLUE");
            // Adding a name that differs only in case reuses the existing tag and doesn't add a
            // second one.
            await Click(page, () => Button(Card(page, "Alpha"), "Add"));
            page.WaitForAssertion(() => Assert.Empty(page.FindAll(".tag-editor")));
            Assert.Equal(new[] { "Blue" }, await TagsOfAsync(a));

            await Click(page, () => Button(Card(page, "Beta"), "Add tag"));
            await TagInput(page, "Beta").InputAsync("  ");
            // Text made only of spaces disables Add, offers no suggestions and is ignored on
            // Enter.
            Assert.True(Button(Card(page, "Beta"), "Add").HasAttribute("disabled"));
            Assert.Empty(page.FindAll(".tag-suggestions li"));
            await TagInput(page, "Beta").KeyDownAsync(Key("Enter"));
            Assert.Empty(await TagsOfAsync(b));

            // The input is trimmed and matched ignoring case, so it reuses Blue and the store
            // still holds a single such tag.
            await TagInput(page, "Beta").InputAsync(" BLUE ");
            await TagInput(page, "Beta").KeyDownAsync(Key("Enter"));
            page.WaitForAssertion(() => Assert.Equal(new[] { "Blue" }, ChipTexts(Row(page, "Beta"))));
            Assert.Single(await Db.SearchTagsAsync("blue", 10));
        }

        [Fact]
        public async Task BulkTagDialogTagsEverySelectedPackage()
        {
            var a = await AddItemAsync("Ann", "Alpha");
            var b = await AddItemAsync("Bob", "Beta");
            await Db.GetOrCreateTagAsync("tag1");
            await Db.GetOrCreateTagAsync("tag2");
            var page = await RenderItemsPageAsync();
            await SelectTwo(page, "Alpha", "Beta");
            var list = () => page.FindAll(".itemlist-keyboard-wrapper")[0];
            var input = () => page.Find(".scan-overlay input");

            // The "t" key on the list opens a dialog that tags every selected package and moves
            // focus to its input through JS interop.
            await list().KeyDownAsync(Key("t"));
            page.WaitForAssertion(() => Assert.Contains("Add tag to 2 item(s)", page.Markup));
            page.WaitForAssertion(() => JSInterop.VerifyInvoke("Blazor._internal.domWrapper.focus"));

            await input().InputAsync("TAG");
            page.WaitForAssertion(() => Assert.Equal(2, page.FindAll(".tag-suggestions li").Count));
            await input().KeyDownAsync(Key("ArrowDown"));
            await input().KeyDownAsync(Key("ArrowDown"));
            // With two suggestions, down, down, up lands on tag1, the first one.
            await input().KeyDownAsync(Key("ArrowUp"));
            Assert.Equal("tag1", page.Find(".tag-suggestion-active").TextContent.Trim());
            // Enter applies the highlighted suggestion to both selected packages and closes the
            // dialog.
            await input().KeyDownAsync(Key("Enter"));

            page.WaitForAssertion(() => Assert.DoesNotContain("Add tag to", page.Markup));
            Assert.Equal(new[] { "tag1" }, await TagsOfAsync(a));
            page.WaitForAssertion(() => Assert.Equal(new[] { "tag1" }, ChipTexts(Row(page, "Beta"))));

            await list().KeyDownAsync(Key("t"));
            await input().InputAsync("fresh");
            // Escape closes without creating the typed tag and hands focus back through the
            // vmFocusElement call.
            await input().KeyDownAsync(Key("Escape"));
            page.WaitForAssertion(() => Assert.DoesNotContain("Add tag to", page.Markup));
            page.WaitForAssertion(() => JSInterop.VerifyInvoke("vmFocusElement"));
            Assert.Empty(await Db.SearchTagsAsync("fresh", 10));

            await list().KeyDownAsync(Key("t"));
            await input().InputAsync("fresh");
            // Enter with a new name creates the tag and adds it to both packages.
            await input().KeyDownAsync(Key("Enter"));
            page.WaitForAssertion(() => Assert.Equal(new[] { "fresh", "tag1" }, ChipTexts(Row(page, "Alpha"))));
            Assert.Equal(new[] { "fresh", "tag1" }, await TagsOfAsync(b));
        }

        [Fact]
        public async Task FKeyAndCardButtonFlipFavourites()
        {
            var a = await AddItemAsync("Ann", "Alpha");
            var b = await AddItemAsync("Bob", "Beta");
            var page = await RenderItemsPageAsync();
            await SelectTwo(page, "Alpha", "Beta");

            // The "f" key on the list marks every selected package as a favourite, and each card's
            // button then reads Unfavorite.
            await page.FindAll(".itemlist-keyboard-wrapper")[0].KeyDownAsync(Key("f"));
            page.WaitForAssertion(() => Button(Card(page, "Alpha"), "Unfavorite"));
            Assert.True(await IsFavoriteAsync(a) && await IsFavoriteAsync(b));

            // The card button changes only its own package, so Alpha stays a favourite.
            await Click(page, () => Button(Card(page, "Beta"), "Unfavorite"));
            page.WaitForAssertion(() => Button(Card(page, "Beta"), "Favorite"));
            Assert.False(await IsFavoriteAsync(b));

            // The first toolbar checkbox limits the list to favourites, leaving only Alpha.
            await page.Find(".all-items-toolbar input[type=checkbox]").ChangeAsync(true);
            page.WaitForAssertion(() => Assert.Equal(new[] { "Alpha" }, Names(page)));
        }

        [Fact]
        public async Task CardActionsAddToActiveOrChosenCollectionAndRemove()
        {
            var a = await AddItemAsync("Ann", "Alpha");
            await AddItemAsync("Bob", "Beta");
            var first = await Db.CreateCollectionAsync("First");
            var second = await Db.CreateCollectionAsync("Second");
            var page = await RenderItemsPageAsync();
            await page.Find("select.form-select").ChangeAsync(first.ToString());
            await Click(page, () => Row(page, "Alpha"));
            page.WaitForAssertion(() => Card(page, "Alpha"));

            // The main part of the split button adds the package to the active collection, First.
            await Click(page, () => Button(Card(page, "Alpha"), "Add to collection"));
            page.WaitForAssertion(() => Assert.Equal(new[] { "Alpha" }, Names(page, 1)));
            Assert.Equal(new[] { a }, await Db.GetCollectionItemIdsAsync(first));

            await Click(page, () => Card(page, "Alpha").QuerySelector(".split-button-arrow")!);
            // The dropdown lists every collection by name.
            Assert.Equal(new[] { "First", "Second" },
                page.FindAll(".split-button-dropdown-item").Select(x => x.TextContent.Trim()));
            // Picking Second adds the package there, shows a toast naming both and closes the
            // dropdown.
            await Click(page, () => Button(page.Find(".split-button-dropdown"), "Second"));
            page.WaitForAssertion(() => Assert.Contains("Added Alpha to Second", page.Find(".deploy-toast").TextContent));
            Assert.Empty(page.FindAll(".split-button-dropdown"));
            Assert.Equal(new[] { a }, await Db.GetCollectionItemIdsAsync(second));

            await Click(page, () => Row(page, "Alpha", 1));
            // Picking the row from the collection list gives the card a remove action for the
            // active collection.
            page.WaitForAssertion(() => Button(Card(page, "Alpha"), "Remove from collection"));
            await Click(page, () => Button(Card(page, "Alpha"), "Remove from collection"));
            page.WaitForAssertion(() => Assert.Empty(Names(page, 1)));
            // Removal empties First only. Second still holds the package from the earlier step.
            Assert.Empty(await Db.GetCollectionItemIdsAsync(first));
        }
    }
}
