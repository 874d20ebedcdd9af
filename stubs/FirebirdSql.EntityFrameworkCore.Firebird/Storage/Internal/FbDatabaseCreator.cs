// Stand-in for FirebirdSql.EntityFrameworkCore.Firebird (not served): creates, drops and probes the database file through FbConnection.
using FirebirdSql.Data.FirebirdClient;
using Microsoft.EntityFrameworkCore.Storage;

namespace FirebirdSql.EntityFrameworkCore.Firebird.Storage.Internal
{
    public class FbDatabaseCreator : RelationalDatabaseCreator
    {
        readonly IRelationalConnection _connection;

        public FbDatabaseCreator(RelationalDatabaseCreatorDependencies dependencies, IRelationalConnection connection)
            : base(dependencies)
        {
            _connection = connection;
        }

        public override bool Exists()
        {
            try
            {
                using (var cn = new FbConnection(_connection.ConnectionString))
                {
                    cn.Open();
                    return true;
                }
            }
            catch (FbException)
            {
                return false;
            }
        }

        public override bool HasTables()
        {
            using (var cn = new FbConnection(_connection.ConnectionString))
            using (var cmd = new FbCommand("SELECT COUNT(*) FROM RDB$RELATIONS WHERE COALESCE(RDB$SYSTEM_FLAG, 0) = 0", cn))
            {
                cn.Open();
                return System.Convert.ToInt32(cmd.ExecuteScalar()) > 0;
            }
        }

        public override void Create() => FbConnection.CreateDatabase(_connection.ConnectionString);

        public override void Delete()
        {
            FbConnection.ClearAllPools();
            FbConnection.DropDatabase(_connection.ConnectionString);
        }
    }
}
