// Stand-in for FirebirdSql.EntityFrameworkCore.Firebird (not served): INSERT/UPDATE/DELETE text (relational defaults, RETURNING for generated values).
using Microsoft.EntityFrameworkCore.Update;

namespace FirebirdSql.EntityFrameworkCore.Firebird.Update.Internal
{
    public class FbUpdateSqlGenerator : UpdateSqlGenerator
    {
        public FbUpdateSqlGenerator(UpdateSqlGeneratorDependencies dependencies)
            : base(dependencies)
        {
        }
    }
}
