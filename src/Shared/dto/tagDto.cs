/*
 * Carries one Tags row, as read by SqliteDbService's tag queries.
 */
namespace VarManager.Shared.dto
{
    public class tagDto
    {
        public int Id { get; set; }
        public string Tag { get; set; } = string.Empty;
    }
}
