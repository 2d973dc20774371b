using System.IO.Compression;
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using VarManager.Components.Pages;
using VarManager.Data_Access;
using VarManager.Services;
using VarManager.Shared.dto;

// The pages finish their work on the renderer's thread; tests one at a time keep the waits short.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VarManager.Tests
{
    /// <summary>
    /// A bunit context with its own temp folder, a real SqliteDbService on a temp db file and the services
    /// registered as Program.cs registers them.
    /// </summary>
    public abstract class TestBase : BunitContext
    {
        protected readonly string Root = Directory.CreateTempSubdirectory("vm-test-").FullName;
        protected readonly SqliteDbService Db;

        protected TestBase()
        {
            Db = new SqliteDbService(Path.Combine(Root, "vardb.db"));
            Services.AddSingleton(Db);
            Services.AddScoped<GetData>();
            Services.AddScoped<SetData>();
            Services.AddScoped<ImageResolver>();
            Services.AddScoped<ItemPipeline>();
            Services.AddScoped<CollectionTools>();
            JSInterop.Mode = JSRuntimeMode.Loose;
            DefaultWaitTimeout = TimeSpan.FromSeconds(10);
        }

        protected static T WaitFor<T>(IRenderedComponent<IComponent> page, Func<T> find)
        {
            T found = default!;
            page.WaitForAssertion(() => found = find());
            return found;
        }

        protected string GameDir => Path.Combine(Root, "game");
        protected string AddonDir => Path.Combine(GameDir, "AddonPackages");
        protected string StorageDir => Path.Combine(Root, "storage");

        protected async Task<int> CreateProfileAsync()
        {
            Directory.CreateDirectory(AddonDir);
            return await Db.CreateVamInstanceAsync(new VamInstanceDto { InstanceName = "Test", VamPath = GameDir, StoragePath = StorageDir });
        }

        /// <summary>
        /// Opens the items page for a new profile as StartPage does, through /items?instanceId=N.
        /// </summary>
        protected async Task<IRenderedComponent<ItemsPage>> RenderItemsPageAsync()
        {
            var id = await CreateProfileAsync();
            Services.GetRequiredService<NavigationManager>().NavigateTo($"/items?instanceId={id}");
            return Render<ItemsPage>();
        }

        /// <summary>
        /// Stores an existing package (with a .var file in storage) and returns its id.
        /// </summary>
        protected async Task<int> AddItemAsync(string creator, string package, string version = "1", bool isExisting = true)
        {
            string? varPath = null;
            if (isExisting)
            {
                varPath = Path.Combine(StorageDir, "Database", creator, $"{creator}.{package}.{version}.var");
                Directory.CreateDirectory(Path.GetDirectoryName(varPath)!);
                WriteVar(varPath, new { creatorName = creator, packageName = package });
            }
            return await Db.CreateItemAsync(new ItemDto
            {
                DisplayName = package, CreatorName = creator, PackageName = package, Version = version,
                VarPath = varPath, IsExisting = isExisting
            });
        }

        /// <summary>
        /// Writes a .var (a zip) holding meta.json (unless meta is null) and the given entries.
        /// </summary>
        protected static void WriteVar(string path, object? meta, params (string name, byte[] data)[] entries)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
            if (meta != null)
            {
                using var writer = new StreamWriter(zip.CreateEntry("meta.json").Open());
                writer.Write(JsonSerializer.Serialize(meta));
            }
            foreach (var (name, data) in entries)
            {
                using var stream = zip.CreateEntry(name).Open();
                stream.Write(data);
            }
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
