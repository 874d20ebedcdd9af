// Stand-in for FirebirdSql.EntityFrameworkCore.Firebird (not served): model conventions (relational defaults only).
using Microsoft.EntityFrameworkCore.Metadata.Conventions;
using Microsoft.EntityFrameworkCore.Metadata.Conventions.Infrastructure;

namespace FirebirdSql.EntityFrameworkCore.Firebird.Metadata.Conventions
{
    public class FbConventionSetBuilder : RelationalConventionSetBuilder
    {
        public FbConventionSetBuilder(ProviderConventionSetBuilderDependencies dependencies, RelationalConventionSetBuilderDependencies relationalDependencies)
            : base(dependencies, relationalDependencies)
        {
        }
    }
}
