// Stand-in for FirebirdSql.EntityFrameworkCore.Firebird (not served): the context's connection, an FbConnection.
using System.Data.Common;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.EntityFrameworkCore.Storage;

namespace FirebirdSql.EntityFrameworkCore.Firebird.Storage.Internal
{
    public class FbRelationalConnection : RelationalConnection
    {
        public FbRelationalConnection(RelationalConnectionDependencies dependencies)
            : base(dependencies)
        {
        }

        protected override DbConnection CreateDbConnection() => new FbConnection(GetValidatedConnectionString());
    }
}
