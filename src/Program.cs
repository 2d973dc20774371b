using Microsoft.Maui.Storage;
using VarManager;
using VarManager.Components;
using VarManager.Data_Access;
using VarManager.Services;

var builder = WebApplication.CreateBuilder(args);
// Serves the framework's own scripts (blazor.web.js) from the build output in every environment.
builder.WebHost.UseStaticWebAssets();

// The same database file that Startup.razor.cs names.
builder.Services.AddSingleton(new SqliteDbService(Path.Combine(FileSystem.AppDataDirectory, "vardb.db")));
builder.Services.AddScoped<GetData>();
builder.Services.AddScoped<SetData>();
builder.Services.AddScoped<ImageResolver>();
builder.Services.AddScoped<ItemPipeline>();
builder.Services.AddScoped<CollectionTools>();

builder.Services.AddRazorComponents()
    .AddInteractiveServerComponents();

var app = builder.Build();

app.UseAntiforgery();

app.MapStaticAssets();
app.MapRazorComponents<App>()
    .AddInteractiveServerRenderMode();

app.Run();
