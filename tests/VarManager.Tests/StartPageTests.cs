/*
 * Tests StartPage, where a user picks a stored profile or creates one, then saves it and is sent
 * to /items?instanceId=N. Fill sets the form's three text inputs by position (name, game path,
 * storage path), and each test checks the stored profile row and the navigation target.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using VarManager.Components.Pages;

namespace VarManager.Tests
{
    public class StartPageTests : TestBase
    {
        /// <summary>
        /// Only the first lookup waits, because the form appears after a click re-renders the page;
        /// the later inputs are then already present.
        /// </summary>
        private static async Task Fill(IRenderedComponent<StartPage> page, string name, string vamPath, string storagePath)
        {
            await page.WaitForElements("input.form-control")[0].ChangeAsync(name);
            await page.FindAll("input.form-control")[1].ChangeAsync(vamPath);
            await page.FindAll("input.form-control")[2].ChangeAsync(storagePath);
        }

        [Fact]
        public async Task ListsStoredProfilesAndCreateNew()
        {
            await CreateProfileAsync();
            var page = Render<StartPage>();

            Assert.Contains("Select existing instance", page.Markup);
            Assert.Contains("pessant.png", page.Markup);
            Assert.Contains(page.FindAll("option"), o => o.TextContent == "Test");
            Assert.Contains(page.FindAll("button"), b => b.TextContent == "Create new");
        }

        [Fact]
        public async Task CreateStoresProfileAndOpensItemsPage()
        {
            var page = Render<StartPage>();
            // The secondary button opens an empty form and the primary button saves it.
            await page.Find("button.btn-secondary").ClickAsync(new());
            await Fill(page, "Mine", "/game", "/store");
            await page.Find("button.btn-primary").ClickAsync(new());

            var stored = Assert.Single(await Db.GetAllVamInstancesAsync());
            Assert.Equal(("Mine", "/game", "/store"), (stored.InstanceName, stored.VamPath, stored.StoragePath));
            Assert.EndsWith($"/items?instanceId={stored.Id}", Services.GetRequiredService<NavigationManager>().Uri);
        }

        [Fact]
        public async Task UseSelectedStaysDisabledWhileAFieldIsBlank()
        {
            var page = Render<StartPage>();
            await page.Find("button.btn-secondary").ClickAsync(new());
            // A path of only spaces counts as blank and keeps the save button disabled until a
            // real path is entered.
            await Fill(page, "Mine", "   ", "/store");

            Assert.True(page.Find("button.btn-primary").HasAttribute("disabled"));
            await page.FindAll("input.form-control")[1].ChangeAsync("/game");
            Assert.False(page.Find("button.btn-primary").HasAttribute("disabled"));
        }

        [Fact]
        public async Task PickingAProfileFillsTheFormAndSavingUpdatesIt()
        {
            var id = await CreateProfileAsync();
            var page = Render<StartPage>();
            // Choosing the profile's id fills the form from the stored row; saving renames that
            // same row rather than adding another.
            await page.WaitForElement("select").ChangeAsync(id.ToString());

            Assert.Equal("Test", page.FindAll("input.form-control")[0].GetAttribute("value"));
            await page.FindAll("input.form-control")[0].ChangeAsync("Renamed");
            await page.Find("button.btn-primary").ClickAsync(new());

            var stored = Assert.Single(await Db.GetAllVamInstancesAsync());
            Assert.Equal("Renamed", stored.InstanceName);
            Assert.EndsWith($"/items?instanceId={id}", Services.GetRequiredService<NavigationManager>().Uri);

            // Clearing the selection hides the form entirely.
            await page.Find("select").ChangeAsync("");
            Assert.Empty(page.FindAll("input.form-control"));
        }

        [Fact]
        public async Task ItemsPageOpensForTheProfile()
        {
            // With a profile in the URL the items page renders its collections panel and enables
            // scanning.
            var page = await RenderItemsPageAsync();
            Assert.Contains("Collections", page.Markup);
            Assert.False(page.FindAll("button").First(b => b.TextContent.Contains("Scan files")).HasAttribute("disabled"));
        }
    }
}
