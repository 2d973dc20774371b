namespace VarManager.Shared.dto
{
    public class VamInstanceDto
    {
        public int Id { get; set; }
        public string InstanceName { get; set; } = string.Empty;
        /// <summary>
        /// The game folder; its AddonPackages folder receives the deployed links.
        /// </summary>
        public string VamPath { get; set; } = string.Empty;
        /// <summary>
        /// The folder whose Database subfolder holds the stored packages and thumbnails.
        /// </summary>
        public string StoragePath { get; set; } = string.Empty;
    }
}
