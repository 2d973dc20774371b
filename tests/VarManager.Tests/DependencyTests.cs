/*
 * Covers the dependency features of the items page. It adds a selected collection's dependencies
 * to it up to a chosen depth, shows the unresolved-dependencies dialog and the dependency tree in
 * a preview card, and deploys collections as links in the addon directory. Most tests start from
 * ChainAsync, where P0 depends on P1, P1 on P2 and so on. The helpers take the rendered page as an
 * argument instead of keeping a field. Results are checked in the markup, in the database through
 * Ids and GetAllItemsAsync, and on disk through Links.
 */
using AngleSharp.Dom;
using VarManager.Components.Pages;

namespace VarManager.Tests
{
    public class DependencyTests : TestBase
    {
        private static IElement Button(IRenderedComponent<ItemsPage> page, string text)
            => page.FindAll("button").First(b => b.TextContent.Trim().StartsWith(text));

        /// <summary>
        /// Waits until a button whose text starts with the label exists and is enabled, then clicks
        /// it. The prefix match lets labels followed by extra controls, such as the depth select,
        /// be found.
        /// </summary>
        private static Task Click(IRenderedComponent<ItemsPage> page, string text) => WaitFor(page, () =>
        {
            var button = Button(page, text);
            Assert.False(button.HasAttribute("disabled"));
            return button;
        }).ClickAsync(new());

        private static Task SelectCollection(IRenderedComponent<ItemsPage> page, int collectionId)
            => page.Find("select.form-select").ChangeAsync(collectionId.ToString());

        /// <summary>
        /// Matches by Contains, so "P1" would also match a row such as "P10". The first match in
        /// document order is clicked.
        /// </summary>
        private static Task ClickRow(IRenderedComponent<ItemsPage> page, int list, string displayName)
            => WaitFor(page, () => page.FindAll(".itemlist-keyboard-wrapper")[list].QuerySelectorAll(".item-row")
                .First(r => r.TextContent.Contains(displayName))).ClickAsync(new());

        private async Task<int> CollectionAsync(string name, params int[] itemIds)
        {
            var id = await Db.CreateCollectionAsync(name);
            await Db.AddItemsToCollectionAsync(id, itemIds);
            return id;
        }

        /// <summary>
        /// For length 3 this gives P0→P1 and P1→P2. The last item has no dependencies.
        /// </summary>
        private async Task<int[]> ChainAsync(int length)
        {
            var ids = new int[length];
            for (int n = 0; n < length; n++)
                ids[n] = await AddItemAsync("Bob", $"P{n}");
            for (int n = 0; n + 1 < length; n++)
                await Db.SetItemDependenciesAsync(ids[n], new[] { ids[n + 1] });
            return ids;
        }

        /// <summary>
        /// Blocks on Result so that it can be used inside synchronous WaitForAssertion lambdas.
        /// </summary>
        private int[] Ids(int collectionId) => Db.GetCollectionItemIdsAsync(collectionId).Result.ToArray();

        /// <summary>
        /// Reads the first text cell of each row, which holds the display name, in rendered order.
        /// </summary>
        private static string[] Rows(IRenderedComponent<ItemsPage> page, int list)
            => page.FindAll(".itemlist-keyboard-wrapper")[list].QuerySelectorAll(".item-row .list-item-text:first-child")
                .Select(t => t.TextContent).ToArray();

        /// <summary>
        /// Keeps only entries that are links, so plain package files placed in the directory are
        /// left out. Sorting makes the result independent of directory enumeration order.
        /// </summary>
        private string[] Links() => Directory.GetFiles(AddonDir)
            .Where(f => new FileInfo(f).LinkTarget != null).Select(Path.GetFileName).Order().ToArray()!;

        [Fact]
        public async Task AddDependenciesAddsOneLevelAndListsEachMissingOnce()
        {
            var chain = await ChainAsync(3);
            var other = await AddItemAsync("Eve", "Other");
            // The missing item is a dependency of both P0 and Other, which is what lets the dialog
            // prove it lists it only once.
            var missing = await AddItemAsync("Bob", "Missing", "2", isExisting: false);
            await Db.SetItemDependenciesAsync(chain[0], new[] { chain[1], missing });
            await Db.SetItemDependenciesAsync(other, new[] { missing });
            var col = await CollectionAsync("Mine", chain[0], other);
            var page = await RenderItemsPageAsync();
            await SelectCollection(page, col);

            await Click(page, "Add dependencies, depth:");

            page.WaitForAssertion(() => Assert.Contains("Unresolved dependencies", page.Markup));
            // At the default depth only P1, one level below P0, is added. P2 stays out, and the
            // missing item is not added.
            Assert.Equal(new[] { chain[0], other, chain[1] }, Ids(col));
            Assert.Single(page.FindAll(".scan-overlay-body b"), b => b.TextContent == "Bob.Missing.2");
            page.WaitForAssertion(() => Assert.Equal(new[] { "Other", "P0", "P1" }, Rows(page, 1)));
            // P1 is now in the collection, so the full list marks it disabled.
            page.WaitForAssertion(() => Assert.Contains(page.FindAll(".item-row-disabled"), r => r.TextContent.Contains("P1")));

            await Click(page, "OK");
            Assert.DoesNotContain("Unresolved dependencies", page.Markup);
        }

        [Fact]
        public async Task AddDependenciesForSelectedItemsStartsFromTheSelection()
        {
            var a = await ChainAsync(3);
            var x = await AddItemAsync("Eve", "X");
            var y = await AddItemAsync("Eve", "Y");
            await Db.SetItemDependenciesAsync(x, new[] { y });
            var col = await CollectionAsync("Mine", a[0], x);
            var page = await RenderItemsPageAsync();
            await SelectCollection(page, col);

            await ClickRow(page, 1, "P0");
            // The second select in the collection toolbar sets the depth used by the selection
            // button to 2.
            await page.FindAll(".toolbar-activecollection select")[1].ChangeAsync("2");
            await Click(page, "Add dependencies for selected");

            // Only the selected P0 is expanded, giving P1 and P2. X is in the collection but was
            // not selected, so Y is not added.
            page.WaitForAssertion(() => Assert.Equal(new[] { a[0], x, a[1], a[2] }, Ids(col)));
            Assert.DoesNotContain("Unresolved dependencies", page.Markup);
        }

        [Fact]
        public async Task UnresolvedDialogLinksSearchForTheEscapedName()
        {
            var a = await AddItemAsync("Bob", "A");
            var missing = await AddItemAsync("Ann & Co", "Big Pack", "none", isExisting: false);
            await Db.SetItemDependenciesAsync(a, new[] { missing });
            var col = await CollectionAsync("Mine", a);
            var page = await RenderItemsPageAsync();
            await SelectCollection(page, col);

            await Click(page, "Add dependencies, depth:");

            // A package with no numeric version is shown as Latest, and the ampersand is
            // HTML-encoded in the markup.
            page.WaitForAssertion(() => Assert.Contains("Ann &amp; Co.Big Pack.Latest", page.Markup));
            // Both search links query creator.package without the version, with spaces and the
            // ampersand percent-encoded.
            var hrefs = page.FindAll(".scan-overlay-body a").Select(l => (l.TextContent, l.GetAttribute("href")!));
            Assert.Equal(new[]
            {
                ("Search google", "https://www.google.com/search?q=Ann%20%26%20Co.Big%20Pack"),
                ("Search the Hub", "https://hub.virtamate.com/search/?q=Ann%20%26%20Co.Big%20Pack")
            }, hrefs);
        }

        [Fact]
        public async Task PreviewCardShowsTheDependencyTreeAndClosesIt()
        {
            var chain = await ChainAsync(3);
            var missing = await AddItemAsync("Bob", "Gone", "4", isExisting: false);
            await Db.SetItemDependenciesAsync(chain[0], new[] { chain[1], missing });
            var page = await RenderItemsPageAsync();

            await ClickRow(page, 0, "P0");
            await Click(page, "Show dependency tree");

            page.WaitForAssertion(() => Assert.Contains("Dependencies for P0", page.Markup));
            var root = page.Find(".dep-tree-body > ul > li");
            // The root reads name then version, and its child lists hold P1 and the missing
            // package marked as such.
            Assert.StartsWith("P0 1", root.TextContent);
            Assert.Equal(new[] { "P1 1", "Gone 4 (missing)" },
                root.Children.Select(u => u.QuerySelector("li")!.ChildNodes[0].TextContent));
            // P2 shows one level deeper, under P1, so the tree reaches past direct dependencies.
            Assert.Equal("P2 1", root.QuerySelector(":scope > ul > li > ul > li")!.TextContent);

            await Click(page, "Close");
            Assert.Empty(page.FindAll(".dep-tree-modal"));
            await Click(page, "Show dependency tree");
            // A backdrop click closes the tree just as the Close button does.
            await page.WaitForElement(".dep-tree-backdrop").ClickAsync(new());
            Assert.Empty(page.FindAll(".dep-tree-modal"));
        }

        [Fact]
        public async Task DeployLinksTheCollectionAndAlwaysActiveOnesAndShowsTheToast()
        {
            var a = await AddItemAsync("Bob", "A");
            var placeholder = await AddItemAsync("Bob", "Missing", "1", isExisting: false);
            var c = await AddItemAsync("Eve", "C");
            var col = await CollectionAsync("Mine", a, placeholder);
            await CollectionAsync("Always", c);
            var page = await RenderItemsPageAsync();
            // A plain file already in the addon directory must survive deployment untouched.
            File.WriteAllText(Path.Combine(AddonDir, "Real.Package.1.var"), "real");

            // Deploy stays disabled until a collection is selected.
            Assert.True(Button(page, "Deploy").HasAttribute("disabled"));
            // Box 0 belongs to the Always collection here, as the expected C link shows.
            await page.FindAll(".collection-select-list input")[0].ChangeAsync(true);
            await SelectCollection(page, col);
            await Click(page, "Deploy");

            // The placeholder does not exist, so only A and the always-active C are linked, two
            // packages in all.
            page.WaitForAssertion(() => Assert.Contains("Deployed 2 packages", page.Find(".deploy-toast").TextContent));
            Assert.Equal(new[] { "Bob.A.1.var", "Eve.C.1.var" }, Links());
            // The link points at the package's stored VarPath.
            Assert.Equal((await Db.GetItemByIdAsync(a))!.VarPath, new FileInfo(Path.Combine(AddonDir, "Bob.A.1.var")).LinkTarget);
            Assert.Equal("real", File.ReadAllText(Path.Combine(AddonDir, "Real.Package.1.var")));
            // Deployment also sets IsActivated on exactly the linked items.
            Assert.Equal(new[] { a, c }, (await Db.GetAllItemsAsync()).Where(i => i.IsActivated).Select(i => i.Id));
            // The toast closes by itself, so the wait is stretched to six seconds.
            page.WaitForAssertion(() => Assert.Empty(page.FindAll(".deploy-toast")), TimeSpan.FromSeconds(6));
        }

        [Fact]
        public async Task DepthFiveStopsAtTheFifthLevel()
        {
            var chain = await ChainAsync(7);
            var missing = await AddItemAsync("Bob", "Missing", "1", isExisting: false);
            // P6 and the missing package hang off P5, one level beyond what depth 5 reaches from
            // P0.
            await Db.SetItemDependenciesAsync(chain[5], new[] { chain[6], missing });
            var col = await CollectionAsync("Mine", chain[0]);
            var page = await RenderItemsPageAsync();
            await SelectCollection(page, col);

            await page.WaitForElement(".toolbar-activecollection select").ChangeAsync("5");
            await Click(page, "Add dependencies, depth:");

            // Depth 5 from P0 adds P1 to P5, so the collection holds chain[0] through chain[5] and
            // no unresolved dialog opens.
            page.WaitForAssertion(() => Assert.Equal(chain[..6], Ids(col)));
            Assert.DoesNotContain("Unresolved dependencies", page.Markup);
        }

        [Fact]
        public async Task CycleEndsInTheTreeAndInAddDependencies()
        {
            var chain = await ChainAsync(2);
            // P1 now depends back on P0, closing a cycle.
            await Db.SetItemDependenciesAsync(chain[1], new[] { chain[0] });
            var col = await CollectionAsync("Mine", chain[0]);
            var page = await RenderItemsPageAsync();
            await SelectCollection(page, col);

            await page.WaitForElement(".toolbar-activecollection select").ChangeAsync("5");
            await Click(page, "Add dependencies, depth:");
            // Even at depth 5 the cycle adds each package once, leaving just the two.
            page.WaitForAssertion(() => Assert.Equal(chain, Ids(col)));

            await ClickRow(page, 1, "P1");
            await Click(page, "Show dependency tree");
            // The tree from P1 shows P1, then P0, then P1 again, and stops there instead of
            // repeating.
            page.WaitForAssertion(() => Assert.Equal(new[] { "P1 1", "P0 1", "P1 1" },
                page.FindAll(".dep-tree-body li").Select(li => li.ChildNodes[0].TextContent)));
        }

        [Fact]
        public async Task SecondDeployReplacesTheLinks()
        {
            var a = await AddItemAsync("Bob", "A");
            var b = await AddItemAsync("Bob", "B");
            var c = await AddItemAsync("Eve", "C");
            var taken = await AddItemAsync("Eve", "Taken");
            var first = await CollectionAsync("First", a, b);
            var second = await CollectionAsync("Second", b, c, taken);
            var page = await RenderItemsPageAsync();
            // A plain file already holds Taken's link name, so Taken can't be linked and its file
            // must stay as it is.
            File.WriteAllText(Path.Combine(AddonDir, "Eve.Taken.1.var"), "real");

            await SelectCollection(page, first);
            await Click(page, "Deploy");
            page.WaitForAssertion(() => Assert.Equal(new[] { "Bob.A.1.var", "Bob.B.1.var" }, Links()));

            await SelectCollection(page, second);
            page.WaitForAssertion(() => Assert.Equal(new[] { "B", "C", "Taken" }, Rows(page, 1)));
            await Click(page, "Deploy");

            page.WaitForAssertion(() => Assert.Contains("Deployed 2 packages", page.Markup));
            // The second deploy removes A's link, keeps B's, adds C's and skips Taken, so it
            // reports two packages.
            Assert.Equal(new[] { "Bob.B.1.var", "Eve.C.1.var" }, Links());
            Assert.Equal("real", File.ReadAllText(Path.Combine(AddonDir, "Eve.Taken.1.var")));
            // Activation follows the new set: A is cleared, and B and C are set.
            Assert.Equal(new[] { b, c }, (await Db.GetAllItemsAsync()).Where(i => i.IsActivated).Select(i => i.Id));
        }
    }
}
