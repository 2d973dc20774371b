/*
 * Empty class with no members; Program registers it as scoped.
 */
namespace VarManager.Services
{
    public class CollectionTools
    {
    }
}
