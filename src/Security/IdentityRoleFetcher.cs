/*
 * Reads role codes for a user and a scope id through the registered IPersister and returns one
 * string for each row's Code column.
 */
using System.Linq;
using JalreZa.Data;
using JalreZa.Services;

namespace JalreZa.Security
{
    public sealed class IdentityRoleFetcher : IIdentityRoleFetcher
    {
        public string[] Fetch(int idContact, int idStock)
        {
            IPersister persister = ServiceProvider.GetService<IPersister>();

            DataMapping[] outputMappings = new DataMapping[] {
                new DataMapping("Code")
            };

            DataMap dataMap = new DataMap(2) {
                { "IDContact", idContact },
                { "IDStock", idStock }
            };

            // Uses the persister overload without a connection string code, unlike
            // IdentityFetcher.
            return persister.Fetch("pUserRole_S", outputMappings, dataMap).Select(i => (string)i["Code"]).ToArray();
        }
    }
}
