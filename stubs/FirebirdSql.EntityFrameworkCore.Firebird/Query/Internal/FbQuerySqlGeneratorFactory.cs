// Stand-in for FirebirdSql.EntityFrameworkCore.Firebird (not served): makes an FbQuerySqlGenerator per query.
using FirebirdSql.EntityFrameworkCore.Firebird.Infrastructure.Internal;
using Microsoft.EntityFrameworkCore.Query;

namespace FirebirdSql.EntityFrameworkCore.Firebird.Query.Internal
{
    public class FbQuerySqlGeneratorFactory : IQuerySqlGeneratorFactory
    {
        readonly QuerySqlGeneratorDependencies _dependencies;
        readonly IFbOptions _fbOptions;

        public FbQuerySqlGeneratorFactory(QuerySqlGeneratorDependencies dependencies, IFbOptions fbOptions)
        {
            _dependencies = dependencies;
            _fbOptions = fbOptions;
        }

        public virtual QuerySqlGenerator Create() => new FbQuerySqlGenerator(_dependencies, _fbOptions);
    }
}
