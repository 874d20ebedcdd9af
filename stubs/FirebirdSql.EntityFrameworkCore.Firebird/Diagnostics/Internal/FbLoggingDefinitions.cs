// Stand-in for FirebirdSql.EntityFrameworkCore.Firebird (not served): the provider's log definitions (relational defaults only).
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace FirebirdSql.EntityFrameworkCore.Firebird.Diagnostics.Internal
{
    public class FbLoggingDefinitions : RelationalLoggingDefinitions
    {
    }
}
