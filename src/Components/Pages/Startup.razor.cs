/*
 * On initialization, builds the path of vardb.db in the app data directory and a SQLite connection
 * string for it. It renders no markup.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using System.Data.Common;
using System.Threading.Tasks;


using Microsoft.Data.Sqlite;
using Microsoft.Maui.Storage;




namespace VarManager.Components.Pages
{
    public class Startup : ComponentBase
    {
        [Inject]
        protected SqliteDbService db { get; set; } = default!;
        public string dbPath = string.Empty;
        public string connectionString = string.Empty;

        protected override Task OnInitializedAsync()
        {
            // FileSystem.AppDataDirectory is the per-app writable data folder.
            dbPath = Path.Combine(FileSystem.AppDataDirectory, "vardb.db");
            // Create connection string
            connectionString = $"Data Source={dbPath}";
            return base.OnInitializedAsync();

        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
        }


    }
}
