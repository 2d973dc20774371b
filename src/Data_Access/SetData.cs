/*
 * Empty class with no members; Program registers it as a scoped service.
 */
namespace VarManager.Data_Access
{
    public class SetData
    {
    }
}
