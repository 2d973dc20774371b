/*
 * Exercises the items page's scan and image-rebuild dialogs end to end: each test builds .var zip
 * files in the profile's AddonPackages folder, drives the rendered ItemsPage with bunit clicks and
 * then checks what landed in the SQLite database and on disk. Meta and Image supply the meta.json
 * payload and blank bitmap entries, and Var writes them through the base class's WriteVar.
 * RunDialog is the common path for every dialog run: click the action, apply optional settings,
 * press OK, then wait for the status line. ItemAsync and ImagesAsync read the stored results back
 * in a form the asserts can compare whole.
 */
using System.Drawing;
using System.Drawing.Imaging;
using AngleSharp.Dom;
using VarManager.Components.Components;
using VarManager.Components.Pages;
using VarManager.Shared.dto;

namespace VarManager.Tests
{
    public class ScanTests : TestBase
    {
        /// <summary>
        /// Builds the anonymous object serialized as meta.json; each package lists one content
        /// entry, and every dependency becomes a key with an empty object value, so Meta("Ann",
        /// "Scene", "Cat.Lib.2") yields dependencies {"Cat.Lib.2": {}}.
        /// </summary>
        private static object Meta(string creator, string package, params string[] deps) => new
        {
            creatorName = creator, packageName = package, contentList = new[] { "Saves/scene/a.jpg" },
            dependencies = deps.ToDictionary(d => d, d => new object())
        };

        /// <summary>
        /// Produces a blank w by h bitmap, 40x20 by default, encoded as JPEG when the name ends in
        /// ".jpg" and as PNG otherwise, so each zip entry holds real image bytes.
        /// </summary>
        private static byte[] Image(string name, int w = 40, int h = 20)
        {
            using var bmp = new Bitmap(w, h);
            using var ms = new MemoryStream();
            bmp.Save(ms, name.EndsWith(".jpg") ? ImageFormat.Jpeg : ImageFormat.Png);
            return ms.ToArray();
        }

        /// <summary>
        /// Each image name serves as both the zip entry path and the input to Image; the full path
        /// is returned so a test can check whether the scan moved the file.
        /// </summary>
        private string Var(string file, object? meta, params string[] images)
        {
            var path = Path.Combine(AddonDir, file);
            WriteVar(path, meta, images.Select(i => (i, Image(i))).ToArray());
            return path;
        }

        /// <summary>
        /// Matches the trimmed text exactly and throws when no button matches, so a renamed or
        /// missing button fails the test here.
        /// </summary>
        private static IElement Button(IRenderedComponent<ItemsPage> page, string text)
            => page.FindAll("button").First(b => b.TextContent.Trim() == text);

        /// <summary>
        /// Settings run after the dialog opens and before OK, so they change the dialog's controls
        /// for this run only. The wait of up to 10 seconds on the em text is how a test knows the
        /// background work finished; Contains lets "Scan done: 1 added" match "Scan done: 1 added,
        /// 0 skipped".
        /// </summary>
        private static async Task RunDialog(IRenderedComponent<ItemsPage> page, string action, string done,
            Func<IRenderedComponent<ItemsPage>, Task>? settings = null)
        {
            await Button(page, action).ClickAsync(new());
            if (settings != null)
                await settings(page);
            await Button(page, "OK").ClickAsync(new());
            page.WaitForAssertion(() => Assert.Contains(done, page.Find("em").TextContent), TimeSpan.FromSeconds(10));
        }

        private static Task Scan(IRenderedComponent<ItemsPage> page, string done, Func<IRenderedComponent<ItemsPage>, Task>? settings = null)
            => RunDialog(page, "Scan files", done, settings);

        /// <summary>
        /// Fails unless exactly one stored item with this creator and package has the given
        /// version.
        /// </summary>
        private async Task<ItemDto> ItemAsync(string creator, string package, string version = "1")
            => Assert.Single(await Db.GetItemsByPackageAndCreatorAsync(package, creator), i => i.Version == version);

        /// <summary>
        /// Keys are the paths inside the .var; each value is the name of the folder holding the
        /// thumbnail plus flag letters in the fixed order S P H C T A I, so a person clothing image
        /// stored under Clothing reads "Clothing PC".
        /// </summary>
        private async Task<Dictionary<string, string>> ImagesAsync(int itemId)
            => (await Db.GetImagesForItemAsync(itemId)).ToDictionary(i => i.VarInternalPath!, i =>
                Path.GetFileName(Path.GetDirectoryName(i.Path)) + " " + (i.IsScene ? "S" : "") + (i.IsPerson ? "P" : "")
                + (i.IsHair ? "H" : "") + (i.IsClothing ? "C" : "") + (i.IsTexture ? "T" : "") + (i.IsAtom ? "A" : "") + (i.IsImage ? "I" : ""));

        /// <summary>
        /// The dialog opens with textures off, single-character suffix exclusion on and full
        /// dependency refresh off; Cancel must close it without moving the file or storing an item.
        /// </summary>
        [Fact]
        public async Task DialogTitleFollowsActionAndCancelRunsNothing()
        {
            var page = await RenderItemsPageAsync();
            var file = Var("Ann.Look.1.var", Meta("Ann", "Look"));

            await Button(page, "Scan files").ClickAsync(new());
            Assert.Equal("Scan .var files", page.Find(".scan-overlay-header h5").TextContent.Trim());
            Assert.False(page.Find("#scanTexturesCheck").HasAttribute("checked"));
            Assert.True(page.Find("#excludeSingleCharSuffixCheck").HasAttribute("checked"));
            Assert.False(page.Find("#FullDependencyRefresh").HasAttribute("checked"));
            await Button(page, "Cancel").ClickAsync(new());

            Assert.Empty(page.FindAll(".scan-overlay"));
            Assert.True(File.Exists(file));
            Assert.Empty(await Db.GetAllItemsAsync());
            await Button(page, "Rebuild images").ClickAsync(new());
            Assert.Equal("Rebuild images", page.Find(".scan-overlay-header h5").TextContent.Trim());
        }

        [Fact]
        public async Task ScanNeedsAProfileAndCollectionRebuildACollection()
        {
            // Rendered without navigating to /items?instanceId=N, so there is no profile and both
            // scan actions stay disabled.
            var bare = Render<ItemsPage>();
            Assert.True(Button(bare, "Scan files").HasAttribute("disabled"));
            Assert.True(Button(bare, "Rebuild images").HasAttribute("disabled"));

            var page = await RenderItemsPageAsync();
            Assert.False(Button(page, "Rebuild images").HasAttribute("disabled"));
            // A profile alone enables rebuilding, but the collection rebuild also needs an active
            // collection.
            Assert.True(Button(page, "Rebuild active collection images").HasAttribute("disabled"));
        }

        [Fact]
        public async Task ScanFilesStoresPackagesWithThumbnailsPlaceholdersAndLinks()
        {
            var page = await RenderItemsPageAsync();
            // Cat.Lib sits in a subfolder, Ann.Scene depends on it and on Bob.Base.1, which has no
            // file, and No.Meta has no meta.json; the expected status counts the two real packages
            // as added and No.Meta as skipped, not Bob's placeholder.
            Var("Sub/Cat.Lib.2.var", Meta("Cat", "Lib"));
            Var("Ann.Scene.1.var", Meta("Ann", "Scene", "Cat.Lib.2", "Bob.Base.1"), "Saves/scene/a.jpg", "Custom/Clothing/c.png");
            Var("No.Meta.1.var", null);

            await Scan(page, "Scan done: 2 added, 1 skipped");

            var ann = await ItemAsync("Ann", "Scene");
            var bob = await ItemAsync("Bob", "Base");
            Assert.Equal(Path.Combine(StorageDir, "Database", "Ann", "Ann.Scene.1.var"), ann.VarPath);
            Assert.True(File.Exists(ann.VarPath));
            Assert.False(File.Exists(Path.Combine(AddonDir, "Ann.Scene.1.var")));
            Assert.True(File.Exists(Path.Combine(AddonDir, "No.Meta.1.var")));
            Assert.False(bob.IsExisting);
            // Dependency ids follow the order the dependencies appear in meta.json.
            Assert.Equal(new[] { (await ItemAsync("Cat", "Lib", "2")).Id, bob.Id }, ann.Dependencies);
            var images = await Db.GetImagesForItemAsync(ann.Id);
            Assert.Equal(2, images.Count);
            Assert.All(images, i => Assert.True(File.Exists(i.Path)));
            // Each row shows package then creator; Bob's placeholder gets no row, and only Ann and
            // Cat appear as creator options.
            page.WaitForAssertion(() => Assert.Equal(new[] { "Lib", "Cat", "Scene", "Ann" },
                page.FindAll(".item-row .list-item-text").Select(d => d.TextContent)));
            page.WaitForAssertion(() => Assert.Equal(2, page.FindComponent<ItemsFilterToolbar>().Instance.CreatorOptions.Count()));
            await page.Find(".creator-filter-arrow").ClickAsync(new());
            Assert.Equal(new[] { "Ann", "Cat" }, page.FindAll(".creator-filter-dropdown-item").Select(b => b.TextContent.Trim()));
        }

        [Fact]
        public async Task RebuildImagesUsesTheDialogsCurrentSettings()
        {
            var page = await RenderItemsPageAsync();
            // The 400x200 clothing image gets a 256-wide thumbnail at the default size, while
            // c_D.png is left out by the default single-character suffix exclusion, leaving one
            // image.
            WriteVar(Path.Combine(AddonDir, "Ann.Look.1.var"), Meta("Ann", "Look", "Bob.Base.1"),
                ("Custom/Clothing/c.png", Image("c.png", 400, 200)), ("Custom/Clothing/c_D.png", Image("c_D.png")));
            await Scan(page, "Scan done: 1 added");
            var ann = await ItemAsync("Ann", "Look");
            var before = Assert.Single(await Db.GetImagesForItemAsync(ann.Id));
            using (var thumb = System.Drawing.Image.FromFile(before.Path))
                Assert.Equal(256, thumb.Width);

            // The size and suffix settings are changed inside the rebuild dialog just before OK,
            // so the rebuild must read the dialog's current state: both images come back and the
            // 400-wide source shrinks to 128.
            await RunDialog(page, "Rebuild images", "Images rebuilt for 1 packages", async p =>
            {
                await p.Find(".scan-overlay select").ChangeAsync("Small");
                await p.Find("#excludeSingleCharSuffixCheck").ChangeAsync(false);
            });

            var after = await Db.GetImagesForItemAsync(ann.Id);
            // Ordinal order puts "c.png" before "c_D.png" because '.' sorts below '_'.
            Assert.Equal(new[] { "c.png", "c_D.png" }, after.Select(i => i.Name).Order(StringComparer.Ordinal));
            using (var thumb = System.Drawing.Image.FromFile(after.First(i => i.Name == "c.png").Path))
                Assert.Equal(128, thumb.Width);
        }

        [Fact]
        public async Task RebuildActiveCollectionImagesTouchesOnlyThatCollection()
        {
            var page = await RenderItemsPageAsync();
            // Both packages hold only c_D.png, which the default exclusion drops, so both start
            // with no images.
            Var("Ann.Look.1.var", Meta("Ann", "Look"), "Custom/Clothing/c_D.png");
            Var("Bob.Look.1.var", Meta("Bob", "Look"), "Custom/Clothing/c_D.png");
            await Scan(page, "Scan done: 2 added");
            var ann = await ItemAsync("Ann", "Look");
            var collectionId = await Db.CreateCollectionAsync("Mine");
            await Db.AddItemsToCollectionAsync(collectionId, new[] { ann.Id });
            // Picking the collection's id in the page's first form-select makes it the active
            // collection the rebuild targets.
            await page.Find("select.form-select").ChangeAsync(collectionId.ToString());

            await RunDialog(page, "Rebuild active collection images", "Images rebuilt for 1 packages",
                p => p.Find("#excludeSingleCharSuffixCheck").ChangeAsync(false));

            Assert.Single(await Db.GetImagesForItemAsync(ann.Id));
            Assert.Empty(await Db.GetImagesForItemAsync((await ItemAsync("Bob", "Look")).Id));
        }

        [Fact]
        public async Task LaterScanFillsThePlaceholderInPlaceAndAddsNothingTwice()
        {
            var page = await RenderItemsPageAsync();
            Var("Ann.Look.1.var", Meta("Ann", "Look", "Bob.Base.1"));
            // The first scan stores Ann and creates a placeholder for Bob.Base.1.
            await Scan(page, "Scan done: 1 added, 0 skipped");
            var placeholder = await ItemAsync("Bob", "Base");

            Var("Bob.Base.1.var", Meta("Bob", "Base"));
            // The real Bob file fills the existing placeholder, keeping its id and Ann's link; the
            // third scan finds no new files because stored ones have left AddonPackages, so the
            // total stays at two items.
            await Scan(page, "Scan done: 1 added, 0 skipped");
            await Scan(page, "Scan done: 0 added, 0 skipped");

            var bob = await ItemAsync("Bob", "Base");
            Assert.Equal(placeholder.Id, bob.Id);
            Assert.True(bob.IsExisting);
            Assert.Equal(new[] { bob.Id }, (await ItemAsync("Ann", "Look")).Dependencies);
            Assert.Equal(2, (await Db.GetAllItemsAsync()).Count);
        }

        [Fact]
        public async Task UnreadableFilesAreSkippedAndLinksLeftAlone()
        {
            var page = await RenderItemsPageAsync();
            // A plain-text file, invalid JSON and a JSON array as meta.json give the three skips;
            // the symbolic link to a valid package counts neither as added nor skipped, and both
            // the link and its target are left in place.
            File.WriteAllText(Path.Combine(AddonDir, "Not.A.Zip.var"), "text");
            WriteVar(Path.Combine(AddonDir, "Bad.Json.1.var"), null, ("meta.json", "{oops"u8.ToArray()));
            WriteVar(Path.Combine(AddonDir, "Array.Json.1.var"), null, ("meta.json", "[]"u8.ToArray()));
            var target = Path.Combine(Root, "elsewhere", "Ann.Look.1.var");
            WriteVar(target, Meta("Ann", "Look"));
            var link = Path.Combine(AddonDir, "Ann.Look.1.var");
            File.CreateSymbolicLink(link, target);

            await Scan(page, "Scan done: 0 added, 3 skipped");

            Assert.Empty(await Db.GetAllItemsAsync());
            Assert.True(File.Exists(target));
            Assert.NotNull(new FileInfo(link).LinkTarget);
            Assert.Equal(4, Directory.GetFiles(AddonDir).Length);
        }

        [Fact]
        public async Task OneScanKnowsWhatItStoredIgnoringCase()
        {
            var page = await RenderItemsPageAsync();
            // Ann names Bob in lower case and Zed.Gone.1, and Cid names Zed in upper case; the
            // expected four items are Ann, Bob, Cid and a single Zed placeholder, so names are
            // matched ignoring case within one scan.
            Var("Ann.A.1.var", Meta("Ann", "A", "bob.base.1", "Zed.Gone.1"));
            Var("Bob.Base.1.var", Meta("Bob", "Base"));
            Var("Cid.C.1.var", Meta("Cid", "C", "ZED.GONE.1"));

            await Scan(page, "Scan done: 3 added");

            var items = await Db.GetAllItemsAsync();
            Assert.Equal(4, items.Count);
            Assert.Single(items, i => !i.IsExisting);
        }

        [Theory]
        [InlineData(false, false)]
        [InlineData(true, false)]
        [InlineData(true, true)]
        public async Task DependencyRefreshFollowsTheSettings(bool refresh, bool full)
        {
            var page = await RenderItemsPageAsync();
            Var("Old.Pack.1.var", Meta("Old", "Pack", "Ann.Look.1"));
            // With dependency refresh off, Old.Pack is stored without links, so no placeholder for
            // Ann.Look exists before the second scan.
            await Scan(page, "Scan done: 1 added", p => p.Find("#RefreshItemDependencies").ChangeAsync(false));
            Var("Ann.Look.1.var", Meta("Ann", "Look", "Bob.Base.1"));

            await Scan(page, "Scan done: 1 added", async p =>
            {
                await p.Find("#RefreshItemDependencies").ChangeAsync(refresh);
                if (refresh)
                    await p.Find("#FullDependencyRefresh").ChangeAsync(full);
            });

            // Ann's one link is Bob's placeholder, made only when refresh is on; Old.Pack gains
            // its link to Ann only with full refresh, which revisits packages stored earlier.
            Assert.Equal(refresh ? 1 : 0, (await ItemAsync("Ann", "Look")).Dependencies.Count);
            Assert.Equal(full ? new[] { (await ItemAsync("Ann", "Look")).Id } : new int[0], (await ItemAsync("Old", "Pack")).Dependencies);
        }

        [Fact]
        public async Task LatestDependencyLinksTheHighestWholeVersionPreferringExisting()
        {
            var page = await RenderItemsPageAsync();
            // For Bob, 10 beats 9 as a whole number, although "9" would sort higher as text, and
            // beats the placeholder 99 because an existing package is preferred. Cat has no
            // whole-number versions and the later-added "a" is linked; Dan has only placeholders,
            // so 3 wins.
            await AddItemAsync("Bob", "Base", "9");
            var bob10 = await AddItemAsync("Bob", "Base", "10");
            await AddItemAsync("Bob", "Base", "99", isExisting: false);
            await AddItemAsync("Cat", "Kit", "b");
            var catLast = await AddItemAsync("Cat", "Kit", "a");
            await AddItemAsync("Dan", "Set", "3", isExisting: false);
            await AddItemAsync("Dan", "Set", "1", isExisting: false);
            Var("Ann.Look.1.var", Meta("Ann", "Look", "Bob.Base.latest", "Cat.Kit.latest", "Dan.Set.latest"));

            await Scan(page, "Scan done: 1 added");

            var dan3 = await ItemAsync("Dan", "Set", "3");
            Assert.Equal(new[] { bob10, catLast, dan3.Id }, (await ItemAsync("Ann", "Look")).Dependencies);
        }

        [Fact]
        public async Task CreatorAndVersionFallBackToTheFileName()
        {
            var page = await RenderItemsPageAsync();
            // With only packageName in meta.json, creator and version come from the file name:
            // Ann.Big.Look.7 gives creator Ann and version 7, while Two.Parts gives an empty
            // creator and version and is filed under an Unknown folder.
            Var("Ann.Big.Look.7.var", new { packageName = "Look" });
            Var("Two.Parts.var", new { packageName = "Parts" });

            await Scan(page, "Scan done: 2 added");

            Assert.Equal("Ann", (await ItemAsync("Ann", "Look", "7")).CreatorName);
            var two = await ItemAsync("", "Parts", "");
            Assert.Equal(Path.Combine(StorageDir, "Database", "Unknown", "Two.Parts.var"), two.VarPath);
        }

        [Fact]
        public async Task ImagesGetFlagsAndFoldersByPathAndDefaultExclusionsApply()
        {
            var page = await RenderItemsPageAsync();
            // Texture folders, c_D.png, skin_NORMAL.png, the Morphs folder and the text file are
            // all dropped by the default settings; path matching ignores case, so
            // custom/images/i.PNG is kept.
            Var("Ann.Look.1.var", Meta("Ann", "Look"), "Saves/scene/a.jpg", "Custom/Clothing/c.png",
                "Custom/Atom/Person/Clothing/pc.png", "Custom/Atom/Person/Hair/ph.png", "Custom/Hair/h.png",
                "Custom/Atom/Person/p.png", "Custom/Atom/Thing/t.png", "custom/images/i.PNG",
                "Custom/Textures/x.png", "Custom/Atom/Person/Textures/x2.png", "Custom/Clothing/c_D.png",
                "Custom/Clothing/skin_NORMAL.png", "Custom/Clothing/Morphs/m.png", "Custom/Clothing/note.txt");

            await Scan(page, "Scan done: 1 added");

            var expected = new Dictionary<string, string>
            {
                ["Saves/scene/a.jpg"] = "Scenes S", ["Custom/Clothing/c.png"] = "Clothing C",
                ["Custom/Atom/Person/Clothing/pc.png"] = "Clothing PC", ["Custom/Atom/Person/Hair/ph.png"] = "Hair PH",
                ["Custom/Hair/h.png"] = "Hair H", ["Custom/Atom/Person/p.png"] = "Person P",
                ["Custom/Atom/Thing/t.png"] = "images A", ["custom/images/i.PNG"] = "images I"
            };
            Assert.Equal(expected, await ImagesAsync((await ItemAsync("Ann", "Look")).Id));
        }

        [Fact]
        public async Task DialogSettingsDecideWhichImagesAreKept()
        {
            var page = await RenderItemsPageAsync();
            Var("Ann.Look.1.var", Meta("Ann", "Look"), "Custom/Atom/Person/Textures/t.png", "Custom/Clothing/c_D.png",
                "Custom/Clothing/Morphs/m.png", "Custom/Clothing/x_SKIP.png", "Custom/Secret/s.png");

            // Turns textures on and single-character exclusion off, adds "_skip" as a suffix,
            // which still drops x_SKIP.png, adds SECRET as a folder, which drops Custom/Secret,
            // and removes the default morphs entry, so m.png is kept.
            await Scan(page, "Scan done: 1 added", async p =>
            {
                await p.Find("#scanTexturesCheck").ChangeAsync(true);
                await p.Find("#excludeSingleCharSuffixCheck").ChangeAsync(false);
                await p.Find("input[placeholder='e.g. _Diffuse']").ChangeAsync("_skip");
                // Two buttons read "Add": the first adds to the suffix list and the last to the
                // folder list.
                await p.FindAll("button").First(b => b.TextContent.Trim() == "Add").ClickAsync(new());
                await p.Find("input[placeholder='e.g. morphs']").ChangeAsync("SECRET");
                await p.FindAll("button").Last(b => b.TextContent.Trim() == "Add").ClickAsync(new());
                await p.FindAll(".badge").First(b => b.TextContent.Contains("morphs")).QuerySelector("button")!.ClickAsync(new());
            });

            // Ordinal order places "Custom/Clothing/Morphs" before "Custom/Clothing/c_D" because
            // 'M' sorts below 'c'.
            Assert.Equal(new[] { "Custom/Atom/Person/Textures/t.png", "Custom/Clothing/Morphs/m.png", "Custom/Clothing/c_D.png" },
                (await ImagesAsync((await ItemAsync("Ann", "Look")).Id)).Keys.Order(StringComparer.Ordinal));
        }
    }
}
