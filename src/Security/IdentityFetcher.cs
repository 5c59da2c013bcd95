/*
 * Authenticates a user against the database in three stored-procedure calls through the registered
 * IPersister. First a type-specific lookup returns the user id. Next a session row is inserted and
 * its id returned. Last a login query supplies owner, branch and full name. Every call uses the
 * connection string code chosen at construction, and a user or login row that isn't found yields a
 * default IdentityData rather than an exception.
 */
using System;
using JalreZa.Data;
using JalreZa.Services;

namespace JalreZa.Security
{
    public sealed class IdentityFetcher : IIdentityFetcher
    {
        public string ConnectionStringCode { get; private set; }

        /// <summary>
        /// Without an argument the application's default connection string code is used.
        /// </summary>
        public IdentityFetcher() : this(ApplicationContext.DefaultConnectionStringCode) { }

        public IdentityFetcher(string connectionStringCode)
        {
            ConnectionStringCode = connectionStringCode;
        }

        public IdentityData Fetch(IdentityParams identityParams)
        {
            IPersister persister = ServiceProvider.GetService<IPersister>();

            string sql = string.Empty;
            // IDUser is declared with a type and no value and is read back after Execute; the
            // capacity of three covers it plus up to two inputs.
            DataMap dataMap = new DataMap(3) { { new DataMapping("IDUser", typeof(int)), null } };
            switch (identityParams.IdentityType)
            {
                case IdentityType.PIN:
                    sql = "pUserIdent_PIN";
                    dataMap.Add("PIN", identityParams.FirstParam);
                    break;
                case IdentityType.EAN:
                    sql = "pUserIdent_EAN";
                    dataMap.Add("EAN", identityParams.FirstParam);
                    break;
                case IdentityType.FACEBOOK:
                case IdentityType.GOOGLE:
                case IdentityType.MICROSOFT:
                case IdentityType.TWITTER:
                case IdentityType.APIKEY:
                    sql = "pUserIdent";
                    // The social and API key types share one procedure and are told apart by the
                    // enum name passed as text, for example "GOOGLE".
                    dataMap.Add("IdentType", identityParams.IdentityType.ToString());
                    dataMap.Add("Value", identityParams.FirstParam);
                    break;
                case IdentityType.LOGIN:
                    sql = "pUserIdent_LOGIN";
                    dataMap.Add("Login", identityParams.FirstParam);
                    dataMap.Add("Password", identityParams.SecondParam);
                    break;
                // TOKEN and any other type not listed above throw here.
                default:
                    throw new NotSupportedException(string.Format("IdentityType {0} is not supported.", identityParams.IdentityType));
            }

            persister.Execute(ConnectionStringCode, sql, -1, false, dataMap);
            // int.MinValue in IDUser means no user matched, which skips straight to the
            // unauthenticated result.
            if (int.MinValue.Equals(dataMap["IDUser"]) == false)
            {
                int idUser = (int)dataMap["IDUser"];

                // The session insert records the caller's IP, host name and system info, and
                // IDSession is read back the same way IDUser was.
                dataMap = new DataMap(5) {
                    { "IDUser", idUser },
                    { "IP", identityParams.IP },
                    { "HostName", identityParams.HostName },
                    { "SystemInfo", identityParams.SystemInfo },
                    { new DataMapping("IDSession", typeof(int)), null }
                };

                persister.Execute(ConnectionStringCode, "pSession_I", -1, false, dataMap);
                int idSession = (int)dataMap["IDSession"];

                // IDBranch here is the requested branch, int.MinValue by default in
                // IdentityParams; the IDBranch column of the result is the one the identity keeps.
                dataMap = new DataMap(2) {
                    { "IDUser", idUser },
                    { "IDBranch", identityParams.IDBranch }
                };

                DataMapping[] outputMappings = new DataMapping[] {
                    new DataMapping("IDOwner", typeof(int)),
                    new DataMapping("IDBranch", typeof(int)),
                    new DataMapping("UserFull", typeof(string))
                };

                DataMap[] dataMaps = persister.Fetch(ConnectionStringCode, "pUserLogin_S", -1, outputMappings, dataMap);
                // Only the first row is used; with no rows the default, unauthenticated
                // IdentityData is returned.
                if (dataMaps.Length > 0)
                {
                    DataMap result = dataMaps[0];

                    return new IdentityData() {
                        IsAuthenticated = true,
                        IDUser = idUser,
                        IDSession = idSession,
                        IDOwner = (int)result["IDOwner"],
                        IDBranch = (int)result["IDBranch"],
                        UserName = (string)result["UserFull"]
                    };
                }
            }

            return new IdentityData();
        }
    }
}
