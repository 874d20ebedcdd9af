// Stand-in for FirebirdSql.EntityFrameworkCore.Firebird (not served): maps CLR types and Firebird column types to each other.
using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.EntityFrameworkCore.Storage;

namespace FirebirdSql.EntityFrameworkCore.Firebird.Storage.Internal
{
    public class FbTypeMappingSource : RelationalTypeMappingSource
    {
        static readonly Dictionary<Type, RelationalTypeMapping> PorClr = new Dictionary<Type, RelationalTypeMapping>
        {
            { typeof(short), new ShortTypeMapping("SMALLINT", DbType.Int16) },
            { typeof(int), new IntTypeMapping("INTEGER", DbType.Int32) },
            { typeof(long), new LongTypeMapping("BIGINT", DbType.Int64) },
            { typeof(byte), new ByteTypeMapping("SMALLINT", DbType.Byte) },
            { typeof(bool), new FbBoolTypeMapping() },
            { typeof(decimal), new DecimalTypeMapping("DECIMAL(18,4)", DbType.Decimal) },
            { typeof(double), new DoubleTypeMapping("DOUBLE PRECISION", DbType.Double) },
            { typeof(float), new FloatTypeMapping("FLOAT", DbType.Single) },
            { typeof(string), new StringTypeMapping("VARCHAR(8191)", DbType.String, true, 8191) },
            { typeof(DateTime), new DateTimeTypeMapping("TIMESTAMP", DbType.DateTime) },
            { typeof(DateOnly), new DateOnlyTypeMapping("DATE", DbType.Date) },
            { typeof(TimeOnly), new TimeOnlyTypeMapping("TIME", DbType.Time) },
            { typeof(TimeSpan), new TimeSpanTypeMapping("TIME", DbType.Time) },
            { typeof(Guid), new GuidTypeMapping("CHAR(16) CHARACTER SET OCTETS", DbType.Guid) },
            { typeof(byte[]), new ByteArrayTypeMapping("BLOB SUB_TYPE BINARY", DbType.Binary) },
        };

        static readonly Dictionary<string, RelationalTypeMapping> PorNombre = new Dictionary<string, RelationalTypeMapping>(StringComparer.OrdinalIgnoreCase)
        {
            { "SMALLINT", PorClr[typeof(short)] },
            { "INTEGER", PorClr[typeof(int)] },
            { "BIGINT", PorClr[typeof(long)] },
            { "BOOLEAN", PorClr[typeof(bool)] },
            { "DECIMAL", PorClr[typeof(decimal)] },
            { "NUMERIC", PorClr[typeof(decimal)] },
            { "DOUBLE PRECISION", PorClr[typeof(double)] },
            { "FLOAT", PorClr[typeof(float)] },
            { "VARCHAR", PorClr[typeof(string)] },
            { "CHAR", PorClr[typeof(string)] },
            { "BLOB SUB_TYPE TEXT", PorClr[typeof(string)] },
            { "TIMESTAMP", PorClr[typeof(DateTime)] },
            { "DATE", PorClr[typeof(DateOnly)] },
            { "TIME", PorClr[typeof(TimeOnly)] },
            { "BLOB SUB_TYPE BINARY", PorClr[typeof(byte[])] },
            { "BLOB", PorClr[typeof(byte[])] },
        };

        public FbTypeMappingSource(TypeMappingSourceDependencies dependencies, RelationalTypeMappingSourceDependencies relationalDependencies)
            : base(dependencies, relationalDependencies)
        {
        }

        protected override RelationalTypeMapping FindMapping(in RelationalTypeMappingInfo mappingInfo)
        {
            var clr = mappingInfo.ClrType;
            if (clr != null)
            {
                clr = Nullable.GetUnderlyingType(clr) ?? clr;
                // Any CLR type listed above always gets its fixed entry here, so a configured
                // length, precision or column type never changes the mapping in this stub, unlike
                // the Firebird provider, which builds the mapping from those facets.
                if (PorClr.TryGetValue(clr, out var porTipo))
                {
                    return porTipo;
                }
            }
            var nombre = mappingInfo.StoreTypeNameBase;
            if (nombre != null && PorNombre.TryGetValue(nombre, out var porNombre)
                && (clr == null || porNombre.ClrType == clr))
            {
                return porNombre;
            }
            return base.FindMapping(mappingInfo);
        }

        // Firebird 3 writes a boolean constant as TRUE / FALSE: 1 / 0 is no condition (an empty list's Contains is WHERE FALSE).
        // The model's bool properties are stored as SMALLINT through their converters, so their constants stay 1 / 0.
        class FbBoolTypeMapping : BoolTypeMapping
        {
            public FbBoolTypeMapping() : base("BOOLEAN", System.Data.DbType.Boolean) { }

            FbBoolTypeMapping(RelationalTypeMappingParameters parametros) : base(parametros) { }

            protected override RelationalTypeMapping Clone(RelationalTypeMappingParameters parametros) => new FbBoolTypeMapping(parametros);

            protected override string GenerateNonNullSqlLiteral(object value) => (bool)value ? "TRUE" : "FALSE";
        }
    }
}
