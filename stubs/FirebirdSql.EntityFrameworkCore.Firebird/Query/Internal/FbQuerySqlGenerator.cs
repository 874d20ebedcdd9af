// Stand-in for FirebirdSql.EntityFrameworkCore.Firebird (not served): the SELECT generator; the relational one, whose OFFSET/FETCH Firebird 3 reads.
using FirebirdSql.EntityFrameworkCore.Firebird.Infrastructure.Internal;
using Microsoft.EntityFrameworkCore.Query;

namespace FirebirdSql.EntityFrameworkCore.Firebird.Query.Internal
{
    public class FbQuerySqlGenerator : QuerySqlGenerator
    {
        readonly IFbOptions _fbOptions;

        public FbQuerySqlGenerator(QuerySqlGeneratorDependencies dependencies, IFbOptions fbOptions)
            : base(dependencies)
        {
            _fbOptions = fbOptions;
        }
    }
}
