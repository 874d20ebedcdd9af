// Stand-in for FirebirdSql.EntityFrameworkCore.Firebird (not served): registers the provider's services in EF Core's internal container.
using FirebirdSql.EntityFrameworkCore.Firebird.Diagnostics.Internal;
using FirebirdSql.EntityFrameworkCore.Firebird.Infrastructure.Internal;
using FirebirdSql.EntityFrameworkCore.Firebird.Metadata.Conventions;
using FirebirdSql.EntityFrameworkCore.Firebird.Query.Internal;
using FirebirdSql.EntityFrameworkCore.Firebird.Storage.Internal;
using FirebirdSql.EntityFrameworkCore.Firebird.Update.Internal;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata.Conventions.Infrastructure;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.EntityFrameworkCore.Update;
using Microsoft.Extensions.DependencyInjection;

namespace FirebirdSql.EntityFrameworkCore.Firebird
{
    public static class FbServiceCollectionExtensions
    {
        public static IServiceCollection AddEntityFrameworkFirebird(this IServiceCollection serviceCollection)
        {
            // Only these services are registered: there is no Firebird migrations SQL generator or
            // history repository, which the real provider registers, and identifiers go through
            // the relational default helper instead of the provider's own.
            new EntityFrameworkRelationalServicesBuilder(serviceCollection)
                .TryAdd<LoggingDefinitions, FbLoggingDefinitions>()
                .TryAdd<IDatabaseProvider, DatabaseProvider<FbOptionsExtension>>()
                .TryAdd<IRelationalTypeMappingSource, FbTypeMappingSource>()
                .TryAdd<ISqlGenerationHelper, RelationalSqlGenerationHelper>()
                .TryAdd<IProviderConventionSetBuilder, FbConventionSetBuilder>()
                .TryAdd<IRelationalConnection, FbRelationalConnection>()
                .TryAdd<IRelationalDatabaseCreator, FbDatabaseCreator>()
                .TryAdd<IUpdateSqlGenerator, FbUpdateSqlGenerator>()
                .TryAdd<IModificationCommandBatchFactory, FbModificationCommandBatchFactory>()
                .TryAdd<IQuerySqlGeneratorFactory, FbQuerySqlGeneratorFactory>()
                .TryAdd<IMethodCallTranslatorProvider, FbMethodCallTranslatorProvider>()
                .TryAdd<IMemberTranslatorProvider, FbMemberTranslatorProvider>()
                .TryAdd<ISingletonOptions, IFbOptions>(p => p.GetRequiredService<IFbOptions>())
                .TryAddProviderSpecificServices(b => b.TryAddSingleton<IFbOptions, FbOptions>())
                .TryAddCoreServices();
            return serviceCollection;
        }
    }
}
