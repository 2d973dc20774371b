// Stand-in for MAUI's Microsoft.Maui.Storage.FileSystem, which has no implementation on plain net10.0.
// Only the member the app calls is here.
namespace Microsoft.Maui.Storage
{
    public static class FileSystem
    {
        /// <summary>
        /// A VarManager folder under the user's local application data, created when missing.
        /// </summary>
        public static string AppDataDirectory
        {
            get
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VarManager");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }
    }
}
