namespace VarManager.Shared.dto
{
    public class ImageRowDto
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// The thumbnail file on disk.
        /// </summary>
        public string Path { get; set; } = string.Empty;
        /// <summary>
        /// The entry inside the .var, '/' separators.
        /// </summary>
        public string? VarInternalPath { get; set; }
        public int ParentId { get; set; }
        public bool IsPerson { get; set; }
        public bool IsHair { get; set; }
        public bool IsTexture { get; set; }
        public bool IsClothing { get; set; }
        public bool IsScene { get; set; }
        public bool IsAtom { get; set; }
        public bool IsImage { get; set; }
    }
}
