namespace VarManager.Shared.dto
{
    public class ItemDto
    {
        public int Id { get; set; }
        public string DisplayName { get; set; } = string.Empty;
        public string CreatorName { get; set; } = string.Empty;
        public string PackageName { get; set; } = string.Empty;
        public string Version { get; set; } = string.Empty;
        public string? VarPath { get; set; }
        public string? Description { get; set; }
        public string? Instructions { get; set; }
        public string? PromotionalLink { get; set; }
        /// <summary>
        /// False for a placeholder that stands for a missing dependency.
        /// </summary>
        public bool IsExisting { get; set; }
        /// <summary>
        /// True while the package is deployed into the game's package folder.
        /// </summary>
        public bool IsActivated { get; set; }
        public bool IsFavorite { get; set; }
        public bool IsHiden { get; set; }
        /// <summary>
        /// Ids of the items this package depends on.
        /// </summary>
        public List<int> Dependencies { get; set; } = new();
        public List<tagDto> Tags { get; set; } = new();
    }
}
