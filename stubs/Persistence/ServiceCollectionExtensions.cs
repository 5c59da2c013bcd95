// Registers the stand-ins for the application's SQL Server data layer.
using JalreZa.Data;
using Microsoft.Extensions.DependencyInjection;

namespace JalreZa.Stubs.Persistence
{
    /// <summary>
    /// Registers one PostgreSQL persister, scope factory and formatter as singletons; the persister
    /// and factory share the connection string.
    /// </summary>
    public static class ServiceCollectionExtensions
    {
        public static IServiceCollection AddPostgresPersistence(this IServiceCollection services, string connectionString)
        {
            return services
                .AddSingleton<IPersister>(new PostgresPersister(connectionString))
                .AddSingleton<ITransactionScopeFactory>(new PostgresTransactionScopeFactory(connectionString))
                .AddSingleton<IPersisterStatementFormatter>(new PostgresStatementFormatter());
        }
    }
}
