// Stand-in for FirebirdSql.EntityFrameworkCore.Firebird (not served): the provider's options, read by the SQL generator.
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace FirebirdSql.EntityFrameworkCore.Firebird.Infrastructure.Internal
{
    public interface IFbOptions : ISingletonOptions
    {
    }
}
