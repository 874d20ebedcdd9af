// Stand-in for FirebirdSql.EntityFrameworkCore.Firebird (not served): the provider's options; this stand-in keeps none.
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace FirebirdSql.EntityFrameworkCore.Firebird.Infrastructure.Internal
{
    public class FbOptions : IFbOptions
    {
        public void Initialize(IDbContextOptions options)
        {
        }

        public void Validate(IDbContextOptions options)
        {
        }
    }
}
