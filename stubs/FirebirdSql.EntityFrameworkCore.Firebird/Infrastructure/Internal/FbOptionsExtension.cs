// Stand-in for FirebirdSql.EntityFrameworkCore.Firebird (not served): the options extension that marks Firebird as the context's provider.
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.DependencyInjection;

namespace FirebirdSql.EntityFrameworkCore.Firebird.Infrastructure.Internal
{
    /// <summary>
    /// This stub keeps only the relational settings, not the provider's own options such as
    /// explicit parameter and string-literal types.
    /// </summary>
    public class FbOptionsExtension : RelationalOptionsExtension
    {
        DbContextOptionsExtensionInfo _info;

        public FbOptionsExtension()
        {
        }

        protected FbOptionsExtension(FbOptionsExtension copyFrom)
            : base(copyFrom)
        {
        }

        public override DbContextOptionsExtensionInfo Info => _info ??= new ExtensionInfo(this);

        protected override RelationalOptionsExtension Clone() => new FbOptionsExtension(this);

        public override void ApplyServices(IServiceCollection services) => services.AddEntityFrameworkFirebird();

        sealed class ExtensionInfo : RelationalExtensionInfo
        {
            public ExtensionInfo(IDbContextOptionsExtension extension)
                : base(extension)
            {
            }

            public override bool ShouldUseSameServiceProvider(DbContextOptionsExtensionInfo other) => other is ExtensionInfo;

            public override void PopulateDebugInfo(IDictionary<string, string> debugInfo)
            {
            }
        }
    }
}
