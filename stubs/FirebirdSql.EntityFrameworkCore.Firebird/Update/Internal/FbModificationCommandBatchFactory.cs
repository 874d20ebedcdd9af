// Stand-in for FirebirdSql.EntityFrameworkCore.Firebird (not served): sends SaveChanges commands one at a time.
using Microsoft.EntityFrameworkCore.Update;

namespace FirebirdSql.EntityFrameworkCore.Firebird.Update.Internal
{
    public class FbModificationCommandBatchFactory : IModificationCommandBatchFactory
    {
        readonly ModificationCommandBatchFactoryDependencies _dependencies;

        public FbModificationCommandBatchFactory(ModificationCommandBatchFactoryDependencies dependencies)
        {
            _dependencies = dependencies;
        }

        public virtual ModificationCommandBatch Create() => new SingularModificationCommandBatch(_dependencies);
    }
}
