/*
 * Returns role names for a contact within a stock, both given by id.
 */
namespace JalreZa.Security
{
    public interface IIdentityRoleFetcher
    {
        string[] Fetch(int idContact, int idStock);
    }
}
