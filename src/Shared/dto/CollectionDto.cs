/*
 * Carries one Collections row between SqliteDbService and its callers.
 */
namespace VarManager.Shared.dto
{
    public class CollectionDto
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public bool IsAlwaysActive { get; set; }
    }
}
