using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using VarManager.Components.Pages;

namespace VarManager.Tests
{
    public class StartPageTests : TestBase
    {
        private static void Fill(IRenderedComponent<StartPage> page, string name, string vamPath, string storagePath)
        {
            var inputs = page.FindAll("input.form-control");
            inputs[0].Change(name);
            page.FindAll("input.form-control")[1].Change(vamPath);
            page.FindAll("input.form-control")[2].Change(storagePath);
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
            page.Find("button.btn-secondary").Click();
            Fill(page, "Mine", "/game", "/store");
            page.Find("button.btn-primary").Click();

            var stored = Assert.Single(await Db.GetAllVamInstancesAsync());
            Assert.Equal(("Mine", "/game", "/store"), (stored.InstanceName, stored.VamPath, stored.StoragePath));
            Assert.EndsWith($"/items?instanceId={stored.Id}", Services.GetRequiredService<NavigationManager>().Uri);
        }

        [Fact]
        public void UseSelectedStaysDisabledWhileAFieldIsBlank()
        {
            var page = Render<StartPage>();
            page.Find("button.btn-secondary").Click();
            Fill(page, "Mine", "   ", "/store");

            Assert.True(page.Find("button.btn-primary").HasAttribute("disabled"));
            page.FindAll("input.form-control")[1].Change("/game");
            Assert.False(page.Find("button.btn-primary").HasAttribute("disabled"));
        }

        [Fact]
        public async Task PickingAProfileFillsTheFormAndSavingUpdatesIt()
        {
            var id = await CreateProfileAsync();
            var page = Render<StartPage>();
            page.Find("select").Change(id.ToString());

            Assert.Equal("Test", page.FindAll("input.form-control")[0].GetAttribute("value"));
            page.FindAll("input.form-control")[0].Change("Renamed");
            page.Find("button.btn-primary").Click();

            var stored = Assert.Single(await Db.GetAllVamInstancesAsync());
            Assert.Equal("Renamed", stored.InstanceName);
            Assert.EndsWith($"/items?instanceId={id}", Services.GetRequiredService<NavigationManager>().Uri);

            page.Find("select").Change("");
            Assert.Empty(page.FindAll("input.form-control"));
        }

        [Fact]
        public async Task ItemsPageOpensForTheProfile()
        {
            var page = await RenderItemsPageAsync();
            Assert.Contains("Collections", page.Markup);
            Assert.False(page.FindAll("button").First(b => b.TextContent.Contains("Scan files")).HasAttribute("disabled"));
        }
    }
}
