/*
 * Serves the generic list and edit screens by resolving an entity name to a model class in the
 * SabioDbContext assembly and running queries and writes on it through reflection and
 * runtime-built LINQ expression trees. Each call opens its own context for the company alias taken
 * from the user's claims, reads the entity's column metadata through the cache and finds the
 * matching DbSet by its generic type. Reads apply search, per-column filters, key ordering and
 * paging, then turn every row into a lower-cased dictionary, attach a summary of each referenced
 * record under "_foreignKeys" and mask passwords. Writes convert the payload to a dictionary,
 * apply the use case's fixed filter and per-table rules, and validate required fields and foreign
 * keys. They then save, append an event-log entry and invalidate dependent caches, in that order.
 * The use-case code from the request header decides the permission flags, the fixed filter and the
 * event code, so the same entity can behave differently per screen.
 */
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using RalbeTia.Sdk;
using SabioAPI.Interfaces;
using QuataTia.DTOs.OBJ;
using SabioDbContext;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SabioAPI.Services
{
    /// <summary>
    /// Servicio genérico para operaciones CRUD en tablas usando metadata dinámica
    /// Responsabilidad: operaciones genéricas de base de datos
    /// </summary>
    public class OBJGenericService : IOBJGenericService
    {
        /// <summary>
        /// Collaborators set once in the constructor. The factory builds a fresh context per alias,
        /// so every public method creates and disposes its own context and nothing here holds one
        /// between calls.
        /// </summary>
        private readonly ISabioDbContextFactory _dbContextFactory;
        private readonly IMetadataExtractionService _metadataService;
        private readonly IHttpContextAccessor _contextAccessor;
        private readonly ICacheService _cacheService;
        private readonly ISistemaConfigService _sistemaConfigService;
        private readonly IUseCaseEventLogService _useCaseEventLogService;

        // Cache TTL constants
        private static readonly TimeSpan CACHE_EXPIRATION_METADATA = TimeSpan.FromHours(1);
        /// <summary>
        /// Lifetime for per-alias foreign-key cache entries. Writes to an entity also remove a
        /// fixed set of these keys explicitly in InvalidateFkCacheAsync.
        /// </summary>
        private static readonly TimeSpan CACHE_EXPIRATION_FK = TimeSpan.FromMinutes(10);
        
        // Cache key prefixes
        private const string CACHE_PREFIX_METADATA = "obj:metadata:";
        /// <summary>
        /// Keys built on this prefix have the shape obj:fk:{alias}:{TABLE}:{FIELD}. GetFkCacheKey
        /// and InvalidateFkCacheAsync build that shape separately and have to stay in step.
        /// </summary>
        private const string CACHE_PREFIX_FK = "obj:fk:";

        /// <summary>
        /// Consulta del ABM con búsqueda del header, filtros por campo, filtro fijo del caso
        /// de uso y paginación opcional en servidor (1-based).
        /// </summary>
        public async Task<OBJGenericResponseDTO<object>> ConsultarAsync(string entityName, OBJConsultaRequestDTO request)
        {
            // A null request becomes an empty one so the steps below can read and even overwrite
            // its fields (FiltroCampo) without null checks. A request passed in by the caller is
            // mutated in place.
            request ??= new OBJConsultaRequestDTO();

            try
            {
                // The name is checked against the allowed pattern before anything touches the
                // database. A rejected name throws ArgumentException, which the catch below logs
                // and rethrows.
                ValidateEntityName(entityName);
                var alias = GetUserAlias();

                // The alias claim chooses the company database. The context is disposed when the
                // method returns, so every row returned has already been materialised and
                // converted to dictionaries.
                using var dbContext = _dbContextFactory.CreateDbContext(alias);
                var entityType = GetEntityType(entityName);
                var metadata = await GetMetadataWithCacheAsync(entityType);
                // GetDbSetProperty throws when no DbSet<T> property exists. The null check below
                // only covers a property whose getter returns null.
                var dbSet = GetDbSetProperty(dbContext, entityType).GetValue(dbContext);
                // Permissions are worked out before the DbSet check, so even the early empty
                // response tells the screen what the user may do.
                var permisos = await ObtenerPermisosAsync(alias);

                // In this branch Data stays unset and the response has no rows.
                if (dbSet == null)
                {
                    MyLogger.logger.Error("No se pudo obtener el DbSet para la entidad: " + entityName);
                    return new OBJGenericResponseDTO<object> { Metadata = metadata, Permisos = permisos };
                }

                // From here on the query is untyped. Every later step (Where, OrderBy, Skip,
                // Count, ToList) is bound to entityType through reflection or expression trees.
                var query = (IQueryable)dbSet;

                // Si el caso de uso del header exige filtrar por una columna, ese filtro se
                // aplica siempre en servidor y reemplaza al que haya mandado el request.
                var filtroFijo = await FiltroFijoAsync(dbContext, entityType, metadata, entityName);
                if (filtroFijo.HasValue)
                {
                    // Overwriting FiltroCampo makes CombinarFiltrosConLosDelUseCase drop any user
                    // filter on the same column and add the fixed equality. A caller can therefore
                    // not widen the result by sending another value for that column.
                    request.FiltroCampo = filtroFijo.Value.ExpresionSerializada;
                }

                // Búsqueda del header (combos): filtrar en servidor antes de contar/paginar/FK.
                if (!string.IsNullOrWhiteSpace(request.Search))
                    query = await ApplySearchFilterWithForeignKeysAsync(dbContext, query, entityType, metadata, request.Search);

                // Filtros por campo del request, sumados a los que dicta la propia consulta.
                var filtrosCombinados = CombinarFiltrosConLosDelUseCase(metadata, request);
                if (filtrosCombinados.Count > 0)
                {
                    query = AplicarFiltrosPorCampo(query, entityType, metadata, filtrosCombinados);
                }

                // Counted after search and filters but before paging, so TotalCount and TotalPages
                // describe the whole filtered set, not one page.
                var totalCount = await GetQueryCountAsync(query);
                int? page = null;
                int? pageSize = null;
                // Paging happens only when both values arrive. With either missing the full
                // filtered result is returned and Page, PageSize and TotalPages stay null.
                if (request.Page.HasValue && request.PageSize.HasValue)
                {
                    // A page below 1 is treated as the first page. For example, Page 0 or -3
                    // becomes 1.
                    page = request.Page.Value < 1 ? 1 : request.Page.Value;
                    // Clamps the page size. Zero or negative becomes 100, anything above 1000
                    // becomes 1000, and 250 stays 250.
                    pageSize = request.PageSize.Value < 1 ? 100 : request.PageSize.Value > 1000 ? 1000 : request.PageSize.Value;
                    query = AplicarPaginacion(query, entityType, metadata, page.Value, pageSize.Value);
                }

                // The rows are materialised here as entity instances. Up to this point nothing has
                // been read except the count.
                var data = await ExecuteQueryAsync(query);
                // LoadForeignKeysAsync always returns lower-cased dictionaries, with or without
                // foreign keys. The masking step below depends on that shape.
                var dataWithFK = await LoadForeignKeysAsync(dbContext, entityType, metadata, data);
                // Masking only touches Dictionary entries, so it must follow the dictionary
                // conversion. Moving it earlier would leave stored passwords in the response.
                EnmascararPasswords(dataWithFK, metadata);

                // TotalPages rounds up. For example, 250 rows at 100 per page gives 3, and 0 rows
                // gives 0.
                return new OBJGenericResponseDTO<object>
                {
                    Data = dataWithFK,
                    Metadata = metadata,
                    Permisos = permisos,
                    TotalCount = totalCount,
                    Page = page,
                    PageSize = pageSize,
                    TotalPages = pageSize.HasValue ? (int)Math.Ceiling((double)totalCount / pageSize.Value) : null
                };
            }
            catch (Exception ex)
            {
                // The exception is logged with the entity name and rethrown with its original
                // stack, so controllers still see the specific type (ArgumentException for bad
                // names or fields).
                MyLogger.logger.Error(ex, "Error al consultar " + entityName + " con filtros");
                throw;
            }
        }

        /// <summary>
        /// Junta los filtros que dictan los propios casos de uso —por nro. de cuenta en
        /// DOMICILIOS, por CUIT en ALICUOTASPER y el FiltroCampo del request— con los que
        /// eligió el usuario. El FiltroCampo reemplaza a un filtro del usuario sobre la
        /// misma columna.
        /// </summary>
        private static List<OBJFiltroCampoDTO> CombinarFiltrosConLosDelUseCase(EntityMetadataDTO metadata, OBJConsultaRequestDTO request)
        {
            // Null filters and filters without a column name are discarded. ToList copies the
            // list, so the additions below never change request.Filtros.
            var filtros = request.Filtros?.Where(f => f != null && !string.IsNullOrWhiteSpace(f.Campo)).ToList()
                ?? new List<OBJFiltroCampoDTO>();

            // The table name is trimmed and upper-cased for the rule checks. A missing table name
            // becomes empty and matches no rule.
            var tabla = (metadata.TableName ?? string.Empty).Trim().ToUpperInvariant();

            // The account filter is added only for a positive NroCuenta. A user filter that
            // already names CUENTA wins, so the request's account number is then ignored.
            if (tabla == "DOMICILIOS" && request.NroCuenta is > 0
                && !filtros.Any(f => string.Equals(f.Campo?.Trim(), "CUENTA", StringComparison.OrdinalIgnoreCase)))
            {
                filtros.Add(new OBJFiltroCampoDTO
                {
                    Campo = "CUENTA",
                    Operador = OBJFiltroOperador.Igual,
                    Valor = request.NroCuenta.Value.ToString(CultureInfo.InvariantCulture)
                });
            }

            // The CUIT filter is compared without dashes, matching how AplicarReglasAlta stores
            // it. For example, "12-345-6" becomes "123456". As with CUENTA, a user filter on CUIT
            // takes precedence.
            if (tabla == "ALICUOTASPER" && !string.IsNullOrWhiteSpace(request.Cuit)
                && !filtros.Any(f => string.Equals(f.Campo?.Trim(), "CUIT", StringComparison.OrdinalIgnoreCase)))
            {
                filtros.Add(new OBJFiltroCampoDTO
                {
                    Campo = "CUIT",
                    Operador = OBJFiltroOperador.Igual,
                    Valor = request.Cuit.Replace("-", "").Trim()
                });
            }

            // FiltroCampo is applied last and replaces rather than yields. Every user filter on
            // that column, compared case-insensitively, is removed first, then a single equality
            // is added.
            if (OBJConsultaRequestDTO.TryParseFiltroCampo(request.FiltroCampo, out var campoFiltro, out var valorFiltro))
            {
                filtros.RemoveAll(f => string.Equals(f.Campo?.Trim(), campoFiltro, StringComparison.OrdinalIgnoreCase));
                filtros.Add(new OBJFiltroCampoDTO { Campo = campoFiltro, Operador = OBJFiltroOperador.Igual, Valor = valorFiltro });
            }

            // An empty list tells the caller to skip AplicarFiltrosPorCampo.
            return filtros;
        }

        /// <summary>
        /// Orders by the key columns before Skip and Take so each page is a stable slice. Rows are
        /// skipped as (page - 1) * pageSize. For example, page 3 at 50 per page skips 100 rows and
        /// takes the next 50.
        /// </summary>
        private static IQueryable AplicarPaginacion(IQueryable query, Type entityType, EntityMetadataDTO metadata, int page, int pageSize)
        {
            // With no key columns the query stays unordered, and paging then follows whatever
            // order the database returns.
            query = OrdenarPorClave(query, entityType, metadata);

            // Picks the Queryable.Skip(IQueryable<T>, int) overload by name and parameter count,
            // then closes it over the entity type. Take below is found the same way.
            var skipMethod = typeof(Queryable).GetMethods()
                .First(m => m.Name == "Skip" && m.GetParameters().Length == 2)
                .MakeGenericMethod(entityType);
            var takeMethod = typeof(Queryable).GetMethods()
                .First(m => m.Name == "Take" && m.GetParameters().Length == 2)
                .MakeGenericMethod(entityType);

            // Static generic methods are invoked with a null target. The result stays an
            // IQueryable, so Skip and Take are translated into the database query.
            query = (IQueryable)skipMethod.Invoke(null, new object[] { query, (page - 1) * pageSize })!;
            return (IQueryable)takeMethod.Invoke(null, new object[] { query, pageSize })!;
        }

        /// <summary>
        /// Builds OrderBy(first key) and ThenBy(each further key) in metadata order. For a
        /// composite key (A, B) the result is OrderBy(A).ThenBy(B).
        /// </summary>
        private static IQueryable OrdenarPorClave(IQueryable query, Type entityType, EntityMetadataDTO metadata)
        {
            // Key properties are matched to the model ignoring case. A key column without a
            // matching property is left out of the ordering.
            var claves = metadata.Columns
                .Where(c => c.IsPrimaryKey)
                .Select(c => entityType.GetProperty(c.PropertyName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase))
                .Where(p => p != null)
                .ToList();

            // Tables without a primary key in the metadata come back unchanged.
            if (claves.Count == 0)
            {
                return query;
            }

            var parameter = Expression.Parameter(entityType, "e");
            // Starting from the current expression keeps any Where already applied underneath the
            // ordering.
            Expression expression = query.Expression;

            for (int i = 0; i < claves.Count; i++)
            {
                var prop = claves[i]!;
                var lambda = Expression.Lambda(Expression.Property(parameter, prop), parameter);
                // The generic arguments [entity, key type] select Queryable.OrderBy<TSource,TKey>
                // or ThenBy. Quote is required because those methods take Expression<Func<...>>
                // rather than a delegate.
                expression = Expression.Call(
                    typeof(Queryable),
                    i == 0 ? nameof(Queryable.OrderBy) : nameof(Queryable.ThenBy),
                    new[] { entityType, prop.PropertyType },
                    expression,
                    Expression.Quote(lambda));
            }

            // Creating the query through the original provider keeps it translatable by EF instead
            // of switching to in-memory evaluation.
            return query.Provider.CreateQuery(expression);
        }

        /// <summary>
        /// Refinamiento por columna: cada filtro se combina con AND sobre la consulta.
        /// </summary>
        private IQueryable AplicarFiltrosPorCampo(
            IQueryable query,
            Type entityType,
            EntityMetadataDTO metadata,
            IReadOnlyList<OBJFiltroCampoDTO> filtros)
        {
            // One shared parameter is used for every filter so all sub-expressions can be joined
            // into a single lambda.
            var parameter = Expression.Parameter(entityType, "x");
            Expression? predicado = null;

            foreach (var filtro in filtros)
            {
                // A column can be named either by its SQL name or by the model property name.
                var property = ResolverPropiedadFiltro(entityType, metadata, filtro.Campo);
                // An unknown column stops the whole query with an ArgumentException naming the
                // field, rather than being silently ignored.
                if (property == null)
                {
                    throw new ArgumentException($"El campo '{filtro.Campo}' no existe en {metadata.EntityName}.");
                }

                var expr = ConstruirExpresionFiltro(parameter, property, filtro);
                // Filters are chained with AND in list order. For example, CUENTA = 5 and NOMBRE
                // contains "a" becomes x.CUENTA == 5 && x.NOMBRE.Contains("a").
                predicado = predicado == null ? expr : Expression.AndAlso(predicado, expr);
            }

            // Only reached with an empty list; the query is returned unfiltered.
            if (predicado == null)
            {
                return query;
            }

            var lambda = Expression.Lambda(predicado, parameter);
            return ApplyWhere(query, entityType, lambda);
        }

        /// <summary>
        /// Returns the model property for a filter column, or null when the name is blank or
        /// matches nothing.
        /// </summary>
        private static PropertyInfo? ResolverPropiedadFiltro(Type entityType, EntityMetadataDTO metadata, string campo)
        {
            // Surrounding spaces are removed, so " cuenta " finds the same column as "CUENTA".
            var nombre = (campo ?? string.Empty).Trim();
            if (nombre.Length == 0)
            {
                return null;
            }

            // Se acepta el nombre de la columna SQL o el de la propiedad del modelo, ignorando mayúsculas.
            var columna = metadata.Columns.FirstOrDefault(c =>
                string.Equals(c.PropertyName, nombre, StringComparison.OrdinalIgnoreCase)
                || string.Equals(c.ColumnName, nombre, StringComparison.OrdinalIgnoreCase));
            // When no metadata column matches, the raw name is still tried as a property name,
            // which lets properties without metadata be filtered.
            var nombrePropiedad = columna?.PropertyName ?? nombre;

            // The first public instance property whose name matches ignoring case is returned.
            return entityType.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(p => string.Equals(p.Name, nombrePropiedad, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Turns one filter into a boolean expression on the given property. The operator picks the
        /// shape: null checks, string method calls, equality or range comparisons. The value is
        /// converted to the property's type before comparing.
        /// </summary>
        private static Expression ConstruirExpresionFiltro(ParameterExpression parameter, PropertyInfo property, OBJFiltroCampoDTO filtro)
        {
            var acceso = Expression.Property(parameter, property);
            var tipoPropiedad = property.PropertyType;
            // tipoBase unwraps Nullable<T>, so conversions and type checks work on int rather than
            // int?.
            var tipoBase = Nullable.GetUnderlyingType(tipoPropiedad) ?? tipoPropiedad;
            var esTexto = tipoBase == typeof(string);
            // Only strings and Nullable<T> can hold null. A plain value-type column can never be
            // empty.
            var admiteNulo = esTexto || Nullable.GetUnderlyingType(tipoPropiedad) != null;

            switch (filtro.Operador)
            {
                case OBJFiltroOperador.Vacio:
                    // Vacio and NoVacio read no value, so a missing Valor is acceptable for them.
                    return ConstruirExpresionNulo(acceso, esTexto, admiteNulo, negar: false);

                case OBJFiltroOperador.NoVacio:
                    return ConstruirExpresionNulo(acceso, esTexto, admiteNulo, negar: true);

                case OBJFiltroOperador.Contiene:
                case OBJFiltroOperador.EmpiezaCon:
                case OBJFiltroOperador.TerminaCon:
                {
                    // Contains, starts-with and ends-with exist only for text. On numeric or date
                    // columns they throw instead of comparing text forms.
                    if (!esTexto)
                    {
                        throw new ArgumentException($"El operador '{filtro.Operador}' solo aplica a campos de texto (campo '{filtro.Campo}').");
                    }

                    // A missing value becomes the empty string for these operators rather than
                    // raising the missing-value error that the typed operators raise.
                    var texto = filtro.Valor ?? string.Empty;
                    var nombreMetodo = filtro.Operador switch
                    {
                        OBJFiltroOperador.EmpiezaCon => nameof(string.StartsWith),
                        OBJFiltroOperador.TerminaCon => nameof(string.EndsWith),
                        _ => nameof(string.Contains)
                    };
                    // The single-string overloads are chosen explicitly so EF receives a plain
                    // method call it can translate.
                    var metodo = typeof(string).GetMethod(nombreMetodo, new[] { typeof(string) })!;
                    return Expression.Call(acceso, metodo, Expression.Constant(texto, typeof(string)));
                }

                case OBJFiltroOperador.Igual:
                case OBJFiltroOperador.Distinto:
                {
                    Expression igualdad;
                    // Text equality ignores case on both sides: the column is lowered inside the
                    // query and the value is trimmed and lowered here. A value of " ABC "
                    // therefore matches a stored "abc", but a stored "abc  " with trailing spaces
                    // does not.
                    if (esTexto)
                    {
                        // Comparación insensible a mayúsculas.
                        var accesoLower = Expression.Call(acceso, typeof(string).GetMethod("ToLower", Type.EmptyTypes)!);
                        // Only the filter value is trimmed; the column value is compared as
                        // stored, apart from lowering.
                        var valorLower = (filtro.Valor ?? string.Empty).Trim().ToLowerInvariant();
                        igualdad = Expression.Equal(accesoLower, Expression.Constant(valorLower, typeof(string)));
                    }
                    else {
                        // Non-text equality converts the value to the column type first. A blank
                        // value throws in ConvertirValorFiltro.
                        igualdad = Expression.Equal(acceso, ConstanteDelTipo(filtro.Valor, tipoPropiedad, tipoBase, filtro.Campo));
                    }
                    // Distinto is the negation of the same equality, so for text it is also
                    // case-insensitive.
                    return filtro.Operador == OBJFiltroOperador.Igual ? igualdad : Expression.Not(igualdad);
                }

                case OBJFiltroOperador.Entre:
                {
                    if (esTexto)
                    {
                        throw new ArgumentException($"El operador 'Entre' no aplica a campos de texto (campo '{filtro.Campo}').");
                    }

                    // Both ends are required and are converted to the column type. A blank
                    // ValorHasta throws the same missing-value error as a blank Valor.
                    var desde = ConstanteDelTipo(filtro.Valor, tipoPropiedad, tipoBase, filtro.Campo);
                    var hasta = ConstanteDelTipo(filtro.ValorHasta, tipoPropiedad, tipoBase, filtro.Campo);
                    // Both bounds are inclusive. For example, Valor 10 and ValorHasta 20 becomes x
                    // >= 10 && x <= 20, which keeps 10 and 20.
                    return Expression.AndAlso(Expression.GreaterThanOrEqual(acceso, desde), Expression.LessThanOrEqual(acceso, hasta));
                }

                default:
                {
                    if (esTexto)
                    {
                        throw new ArgumentException($"El operador '{filtro.Operador}' no aplica a campos de texto (campo '{filtro.Campo}').");
                    }

                    // The remaining operators are orderings on a converted constant. Text columns
                    // were rejected just above.
                    var constante = ConstanteDelTipo(filtro.Valor, tipoPropiedad, tipoBase, filtro.Campo);
                    // An operator value outside the known set throws instead of being ignored.
                    return filtro.Operador switch
                    {
                        OBJFiltroOperador.MayorQue => Expression.GreaterThan(acceso, constante),
                        OBJFiltroOperador.MayorOIgualQue => Expression.GreaterThanOrEqual(acceso, constante),
                        OBJFiltroOperador.MenorQue => Expression.LessThan(acceso, constante),
                        OBJFiltroOperador.MenorOIgualQue => Expression.LessThanOrEqual(acceso, constante),
                        _ => throw new ArgumentException($"Operador de filtro no soportado: {filtro.Operador}.")
                    };
                }
            }
        }

        /// <summary>
        /// Builds the empty test, or its negation when negar is set. A null check is used for
        /// nullable columns, and strings also count "" as empty.
        /// </summary>
        private static Expression ConstruirExpresionNulo(MemberExpression acceso, bool esTexto, bool admiteNulo, bool negar)
        {
            // A non-nullable value column is never empty, so Vacio becomes the constant false (no
            // rows) and NoVacio the constant true (all rows).
            if (!admiteNulo)
            {
                return Expression.Constant(negar);
            }

            // The null constant is typed as the column type so Expression.Equal accepts it for
            // both string and Nullable<T>.
            Expression esVacio = Expression.Equal(acceso, Expression.Constant(null, acceso.Type));
            if (esTexto)
            {
                // For text an empty string counts as empty too, so Vacio matches NULL and ""
                // alike.
                esVacio = Expression.OrElse(esVacio, Expression.Equal(acceso, Expression.Constant(string.Empty, typeof(string))));
            }

            return negar ? Expression.Not(esVacio) : esVacio;
        }

        /// <summary>
        /// Builds a constant of the column's exact type. The value is converted to the base type,
        /// then wrapped in Convert when the column is Nullable&lt;T&gt;.
        /// </summary>
        private static Expression ConstanteDelTipo(string valor, Type tipoPropiedad, Type tipoBase, string campo)
        {
            var convertido = ConvertirValorFiltro(valor, tipoBase, campo);
            var constante = Expression.Constant(convertido, tipoBase);
            // Expression.Equal needs identical operand types. For an int? column, "5" becomes
            // Constant(5, int) and then Convert(..., int?).
            return tipoPropiedad == tipoBase ? (Expression)constante : Expression.Convert(constante, tipoPropiedad);
        }

        /// <summary>
        /// Converts filter text to the column's base type, throwing ArgumentException for blank or
        /// unparsable text. Booleans, dates and enums have their own rules; other types go through
        /// Convert.ChangeType.
        /// </summary>
        private static object? ConvertirValorFiltro(string? valor, Type tipoBase, string campo)
        {
            var texto = (valor ?? string.Empty).Trim();
            // Every typed operator needs a value. Whitespace-only text counts as missing.
            if (texto.Length == 0)
            {
                throw new ArgumentException($"Falta el valor del filtro para el campo '{campo}'.");
            }

            if (tipoBase == typeof(string))
            {
                return texto;
            }

            // Booleans accept "true" or "false" in any case, plus "1" and "0". Anything else, such
            // as "si", throws.
            if (tipoBase == typeof(bool))
            {
                if (bool.TryParse(texto, out var b))
                {
                    return b;
                }

                // "1" and "0" are checked only after bool.TryParse fails, so they never conflict
                // with "true" or "false".
                if (texto == "1")
                {
                    return true;
                }

                if (texto == "0")
                {
                    return false;
                }

                throw new ArgumentException($"Valor booleano inválido para el campo '{campo}': {texto}");
            }

            // Dates are parsed with invariant culture first and current culture second, so the
            // same filter text works both in invariant form and in the server's local format.
            if (tipoBase == typeof(DateTime))
            {
                if (DateTime.TryParse(texto, CultureInfo.InvariantCulture, DateTimeStyles.None, out var fecha))
                {
                    return fecha;
                }

                if (DateTime.TryParse(texto, CultureInfo.CurrentCulture, DateTimeStyles.None, out var fechaLocal))
                {
                    return fechaLocal;
                }

                throw new ArgumentException($"Fecha inválida para el campo '{campo}': {texto}");
            }

            // Enums parse by member name ignoring case. Numeric text is also accepted by
            // Enum.Parse, and any other unknown text throws.
            if (tipoBase.IsEnum)
            {
                return Enum.Parse(tipoBase, texto, ignoreCase: true);
            }

            // Numbers and other convertible types try invariant formatting first.
            try
            {
                return Convert.ChangeType(texto, tipoBase, CultureInfo.InvariantCulture);
            }
            catch (FormatException)
            {
                // A FormatException under invariant culture is retried with the current culture. A
                // second failure, or an overflow, propagates to the caller.
                return Convert.ChangeType(texto, tipoBase, CultureInfo.CurrentCulture);
            }
        }

        /// <summary>
        /// Filtro fijo que exige el caso de uso del header para la entidad: la columna, el
        /// valor ya convertido a su tipo y la expresión serializada <c>campo:valor</c>.
        /// null cuando no hay caso de uso, cuando no lo exige o cuando la columna no existe.
        /// </summary>
        private async Task<(PropertyInfo Propiedad, object? Valor, string ExpresionSerializada)?> FiltroFijoAsync(
            SabioDbContext.SabioDbContext dbContext,
            Type entityType,
            EntityMetadataDTO metadata,
            string entityName)
        {
            // The use-case code comes from the request header and is normalised once. Without a
            // code there is no fixed filter, so every row is visible.
            var codigo = ApiUseCaseAuthorization.NormalizeCodigoUseCase10(
                UseCaseHeaderReader.GetUseCaseContextCode(_contextAccessor.HttpContext));
            if (string.IsNullOrEmpty(codigo))
                return null;

            // The raw filter text for this use case and entity is parsed with the same
            // TryParseFiltroCampo that CombinarFiltrosConLosDelUseCase uses. Text it cannot parse
            // means no fixed filter.
            var crudo = await ObjAlcanceAbm.FiltroCampoAsync(dbContext, codigo, entityName);
            if (!OBJConsultaRequestDTO.TryParseFiltroCampo(crudo, out var campo, out var valor))
                return null;

            // A configured column missing from the entity is logged as a warning and treated as no
            // filter, so the screen then works on the whole table.
            var propiedad = ResolverPropiedadFiltro(entityType, metadata, campo);
            if (propiedad == null)
            {
                MyLogger.logger.Warning(
                    "FiltroCampo {Campo} del caso de uso {Codigo} no es una columna de {Entidad}", campo, codigo, entityName);
                return null;
            }

            // The value is converted once to the column's base type. Equality checks and forced
            // writes then use a typed value, and the column:value text is rebuilt to feed back
            // into request.FiltroCampo. A conversion failure propagates as an ArgumentException.
            var tipoBase = Nullable.GetUnderlyingType(propiedad.PropertyType) ?? propiedad.PropertyType;
            return (
                propiedad,
                ConvertirValorFiltro(valor, tipoBase, campo),
                campo + ":" + valor);
        }

        /// <summary>
        /// Registro que no pertenece al subconjunto del caso de uso: no se puede operar sobre él.
        /// </summary>
        private static void ExigirDentroDelFiltroFijo(object registro, (PropertyInfo Propiedad, object? Valor, string ExpresionSerializada)? filtro)
        {
            // Without a fixed filter every record is allowed.
            if (filtro == null)
                return;
            var valorRegistro = filtro.Value.Propiedad.GetValue(registro);
            // Text is compared trimmed and ignoring case, matching how queries filter. Other types
            // use Equals on boxed values, which works because the expected value was converted to
            // the column's own type. For example, a stored int 12 equals an expected int 12.
            var coincide = (valorRegistro is string texto && filtro.Value.Valor is string esperado)
                ? string.Equals(texto.Trim(), esperado.Trim(), StringComparison.OrdinalIgnoreCase)
                : Equals(valorRegistro, filtro.Value.Valor);
            // Update and Delete call this before changing anything, so a record outside the
            // screen's subset can be neither edited nor removed.
            if (!coincide)
                throw new ArgumentException($"El registro no pertenece a esta pantalla ({filtro.Value.ExpresionSerializada}).");
        }

        /// <summary>
        /// El campo del filtro fijo se completa con el valor exigido, reemplazando el que
        /// haya mandado el usuario.
        /// </summary>
        private static void ForzarFiltroFijo(Dictionary<string, object?> valores, (PropertyInfo Propiedad, object? Valor, string ExpresionSerializada)? filtro)
        {
            // Forces the fixed column's value into the payload. Nothing happens without a filter.
            if (filtro == null)
                return;
            foreach (var clave in valores.Keys.Where(k =>
                         string.Equals(k, filtro.Value.Propiedad.Name, StringComparison.OrdinalIgnoreCase)).ToList())
                valores.Remove(clave);
            // Every case variant of the key is removed first, then the lower-cased name is
            // written, matching the keys ConvertToDictionary produces. For example, a payload with
            // "Cuenta": 7 under a fixed filter of 12 ends with only "cuenta": 12.
            valores[filtro.Value.Propiedad.Name.ToLowerInvariant()] = filtro.Value.Valor;
        }

        /// <summary>
        /// Permission flags for the screen come from the header use case. Without codes the DTO is
        /// returned as derived, supervisors get everything, and other users get one batch check of
        /// the add, modify and delete codes.
        /// </summary>
        private async Task<OBJPermisosDTO> ObtenerPermisosAsync(string alias)
        {
            var codigoUseCase = UseCaseHeaderReader.GetUseCaseContextCode(_contextAccessor.HttpContext);
            var permisos = ObjAbmPermisos.DerivarCodigos(
                ApiUseCaseAuthorization.NormalizeCodigoUseCase10(codigoUseCase));

            // When no add code can be derived, the stored permissions are not consulted at all.
            if (string.IsNullOrEmpty(permisos.CodigoAlta))
            {
                return permisos;
            }

            // Supervisors get all three flags without a per-code check.
            if (await _sistemaConfigService.EsUsuarioSupervisorAsync(alias))
            {
                permisos.PuedeAgregar = true;
                permisos.PuedeModificar = true;
                permisos.PuedeEliminar = true;
                return permisos;
            }

            // The three codes are checked in one call instead of three.
            var checks = await _sistemaConfigService.CheckPermisosAsync(
                alias,
                new[] { permisos.CodigoAlta, permisos.CodigoModificacion, permisos.CodigoEliminacion });

            // A code missing from the result counts as not granted.
            permisos.PuedeAgregar = checks.GetValueOrDefault(permisos.CodigoAlta);
            permisos.PuedeModificar = checks.GetValueOrDefault(permisos.CodigoModificacion);
            permisos.PuedeEliminar = checks.GetValueOrDefault(permisos.CodigoEliminacion);
            return permisos;
        }

        /// <summary>
        /// Reglas específicas de cada entidad en altas: CUIT sin guiones en ALICUOTASPER,
        /// rango válido en CHEQUERAS y tratamiento de la contraseña.
        /// </summary>
        private static void AplicarReglasAlta(EntityMetadataDTO metadata, Dictionary<string, object?> valores)
        {
            // Per-table rules run after the fixed filter and before required-field validation.
            // Emptied fields are therefore seen as missing, and dash-free values are what get
            // validated and saved.
            var tabla = (metadata.TableName ?? string.Empty).Trim().ToUpperInvariant();
            if (tabla == "ALICUOTASPER")
            {
                QuitarGuionesCuit(valores);
            }
            if (tabla == "CHEQUERAS")
            {
                // A blank "anulad" is removed so the column takes its database default, then Desde
                // and Hasta are checked.
                QuitarSiEstaVacio(valores, "anulad");
                ValidarRangoChequera(valores);
            }
            // The password rule runs last because its early return would otherwise skip the other
            // rules. With no "passwd" key the payload is left alone.
            if (TienePassword(metadata))
            {
                var password = ObtenerTexto(valores, "passwd");
                if (password == null) return;
                // An empty password or the mask stores an empty string. Any other text is
                // protected according to the table (see ProtegerPassword).
                valores["passwd"] = password.Length == 0 || password == PasswordMask
                    ? string.Empty
                    : ProtegerPassword(tabla, password);
            }
        }

        /// <summary>
        /// En modificaciones la máscara o un valor idéntico al actual significan "sin
        /// cambio": se quita el campo de los cambios.
        /// </summary>
        private static void AplicarReglasModificacion(EntityMetadataDTO metadata, Dictionary<string, object?> valores, Dictionary<string, object?> valoresActuales)
        {
            // Same table rules as for additions, but against the stored values, since an update
            // may send only some fields.
            var tabla = (metadata.TableName ?? string.Empty).Trim().ToUpperInvariant();
            if (tabla == "ALICUOTASPER")
            {
                QuitarGuionesCuit(valores);
            }
            if (tabla == "CHEQUERAS")
            {
                // The range is checked on stored values overlaid with the new ones. Sending only
                // Hasta 50 when the stored Desde is 100 therefore still throws.
                ValidarRangoChequera(CombinarConActuales(valores, valoresActuales));
            }
            if (!TienePassword(metadata))
                return;
            // No "passwd" in the payload means the password is not touched.
            var password = ObtenerTexto(valores, "passwd");
            if (password == null)
                return;
            // The stored value is read as text. For an encrypted table this is the stored,
            // already-encrypted form.
            var actual = ObtenerTexto(valoresActuales, "passwd") ?? string.Empty;
            // The mask, an empty string or the stored value itself all mean "keep it". Removing
            // the key prevents a round-tripped stored value from being encrypted a second time.
            if (password.Length == 0 || password == PasswordMask || password == actual)
            {
                valores.Remove("passwd");
                return;
            }
            valores["passwd"] = ProtegerPassword(tabla, password);
        }

        /// <summary>
        /// A table has a password when any column is PASSWD by column or property name, ignoring
        /// case.
        /// </summary>
        private static bool TienePassword(EntityMetadataDTO metadata)
        {
            return metadata.Columns.Any(c =>
                string.Equals(c.ColumnName, ColumnaPassword, StringComparison.OrdinalIgnoreCase)
                || string.Equals(c.PropertyName, ColumnaPassword, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Only tables in TablasConPasswordEncriptada get the value through
        /// EncriptadorWS.EncriptarCadena. Other tables store the text as entered.
        /// </summary>
        private static string ProtegerPassword(string tabla, string valor)
        {
            return TablasConPasswordEncriptada.Contains(tabla)
                ? EncriptadorWS.EncriptarCadena(valor)
                : valor;
        }

        /// <summary>
        /// Writes the cleaned value under the lower-case "cuit" key used by the rest of the
        /// payload. A missing key changes nothing.
        /// </summary>
        private static void QuitarGuionesCuit(Dictionary<string, object?> valores)
        {
            var cuit = ObtenerTexto(valores, "cuit");
            if (cuit != null)
            {
                valores["cuit"] = cuit.Replace("-", "");
            }
        }

        /// <summary>
        /// Hasta debe ser mayor que Desde cuando ambos vienen informados.
        /// </summary>
        private static void ValidarRangoChequera(Dictionary<string, object?> valores)
        {
            // ObtenerEntero yields null for a missing, blank or non-integer value, and then the
            // range check is skipped.
            var desde = ObtenerEntero(valores, "desde");
            var hasta = ObtenerEntero(valores, "hasta");
            // Equal values also fail. For example, Desde 100 and Hasta 100 throws, while Desde 100
            // and Hasta 101 passes.
            if (desde.HasValue && hasta.HasValue && hasta.Value <= desde.Value)
            {
                throw new ArgumentException("Hasta debe ser mayor a Desde.");
            }
        }

        /// <summary>
        /// Returns a new dictionary of stored values overwritten by the payload. Neither input is
        /// modified, so the real payload keeps only the fields the user sent.
        /// </summary>
        private static Dictionary<string, object?> CombinarConActuales(
            Dictionary<string, object?> valores, Dictionary<string, object?> valoresActuales)
        {
            // Both dictionaries have lower-cased keys from ConvertToDictionary, so the default
            // comparer lines them up.
            var combinado = new Dictionary<string, object?>(valoresActuales);
            foreach (var par in valores)
            {
                combinado[par.Key] = par.Value;
            }
            return combinado;
        }

        /// <summary>
        /// Tras un cambio confirmado, invalida los cachés que dependen de la tabla editada.
        /// </summary>
        private async Task InvalidarCacheParametrosSiCorrespondeAsync(EntityMetadataDTO metadata, string alias)
        {
            // Runs only after SaveChanges succeeds, so caches are never dropped for a change that
            // failed.
            var tabla = (metadata.TableName ?? string.Empty).Trim().ToUpperInvariant();
            try
            {
                // The "tablas" notice is sent for every table. The switch below adds the
                // table-specific invalidations.
                _sistemaConfigService.AvisarInvalidacion(new[] { "tablas" });
                // Tables not listed here get only the general "tablas" notice.
                switch (tabla)
                {
                    case "MONEDAS":
                    case "LISTAPRECIOS":
                    case "DEPOSITOS":
                        await _sistemaConfigService.InvalidarTablasAuxiliaresAsync(alias);
                        break;
                    case "VENDEDORES":
                        await _sistemaConfigService.InvalidarTablasAuxiliaresAsync(alias);
                        await _sistemaConfigService.InvalidateNodosCacheAsync(alias);
                        break;
                    case "CUENTAS":
                        _sistemaConfigService.AvisarInvalidacion(new[] { "cuentas" });
                        await _sistemaConfigService.InvalidateNodosCacheAsync(alias);
                        break;
                    case "COMPROBANTES":
                        await _sistemaConfigService.InvalidateComprobantesCacheAsync(alias);
                        break;
                    case "ARBOL":
                        await _sistemaConfigService.InvalidateArbolCacheAsync(alias);
                        await _sistemaConfigService.InvalidateNodosCacheAsync(alias);
                        break;
                    case "USUARIOS":
                    case "GRUPOS":
                    case "USUXGRU":
                    case "PERUSUARIOS":
                    case "PERGRUPO":
                    case "USECASE":
                        await _sistemaConfigService.InvalidateArbolCacheAsync(alias);
                        await _sistemaConfigService.InvalidateNodosCacheAsync(alias);
                        await _sistemaConfigService.InvalidatePermisosCacheAsync(alias);
                        break;
                    case "PARAMETROS":
                        await _sistemaConfigService.InvalidateParametrosCacheAsync(alias);
                        break;
                }
            }
            catch (Exception ex)
            {
                // El cambio ya está confirmado: una falla al invalidar el caché no tira la operación.
                MyLogger.logger.Warning(ex, "No se pudo invalidar el caché de {Tabla} del alias {Alias}", tabla, alias);
            }
        }

        /// <summary>
        /// Reemplaza por la máscara las contraseñas no vacías antes de devolver los registros.
        /// </summary>
        private static void EnmascararPasswords(List<object> registros, EntityMetadataDTO metadata)
        {
            // Tables without a PASSWD column are returned as they are.
            if (!TienePassword(metadata))
            {
                return;
            }

            foreach (var registro in registros)
            {
                if (registro is Dictionary<string, object?> valores)
                {
                    var clave = valores.Keys.FirstOrDefault(k => string.Equals(k, ColumnaPassword, StringComparison.OrdinalIgnoreCase));
                    if (clave != null)
                    {
                        var valor = valores[clave]?.ToString();
                        // Only non-empty values become the mask. An empty stored password stays
                        // empty, so the screen can tell "no password" from "has one".
                        if (!string.IsNullOrEmpty(valor))
                        {
                            valores[clave] = PasswordMask;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Registra en el log de eventos el alta con los datos nuevos.
        /// </summary>
        private Task RegistrarLogAltaAsync(SabioDbContext.SabioDbContext db, EntityMetadataDTO metadata, Dictionary<string, object?> valoresNuevos)
        {
            // Every metadata column is listed. The values come from the entity after SaveChanges,
            // so store-generated values appear in the text.
            var obsolmedorn = new StringBuilder()
                .Append("Se agregó: ")
                .AppendLine(metadata.TableName)
                .AppendLine("Datos Nuevos: ")
                .Append(FormatearCampos(metadata, valoresNuevos, metadata.Columns.Select(c => c.PropertyName)));

            // The new values also provide the primary key recorded with the event.
            return RegistrarLogAsync(db, "ALTA", metadata, valoresNuevos, obsolmedorn.ToString());
        }

        /// <summary>
        /// Antes y después van en el mismo texto de observación.
        /// </summary>
        private Task RegistrarLogModificacionAsync(
            SabioDbContext.SabioDbContext db,
            EntityMetadataDTO metadata,
            Dictionary<string, object?> valoresAnteriores,
            Dictionary<string, object?> valoresPosteriores,
            IReadOnlyCollection<string> propiedadesModificadas)
        {
            // Only the properties that actually changed are listed, with their new values first
            // and their old values after.
            var obsolmedorn = new StringBuilder()
                .Append("Se modificó: ")
                .AppendLine(metadata.TableName)
                .AppendLine("Datos Nuevos: ")
                .Append(FormatearCampos(metadata, valoresPosteriores, propiedadesModificadas))
                .AppendLine("Datos Viejos: ")
                .Append(FormatearCampos(metadata, valoresAnteriores, propiedadesModificadas));

            // The key for the event is taken from the previous values, which identify the row
            // being changed.
            return RegistrarLogAsync(db, "MODI", metadata, valoresAnteriores, obsolmedorn.ToString());
        }

        /// <summary>
        /// Deletion logs every column of the row as it was before removal.
        /// </summary>
        private Task RegistrarLogEliminacionAsync(
            SabioDbContext.SabioDbContext db,
            EntityMetadataDTO metadata,
            Dictionary<string, object?> valoresAnteriores)
        {
            var obsolmedorn = new StringBuilder()
                .Append("Se eliminó: ")
                .AppendLine(metadata.TableName)
                .AppendLine("Datos Viejos: ")
                .Append(FormatearCampos(metadata, valoresAnteriores, metadata.Columns.Select(c => c.PropertyName)));

            return RegistrarLogAsync(db, "ELIM", metadata, valoresAnteriores, obsolmedorn.ToString());
        }

        /// <summary>
        /// El código del evento se deriva del prefijo de la operación y del caso de uso del
        /// header; sin caso de uso no se registra nada. Una falla al registrar no tira la operación.
        /// </summary>
        private async Task RegistrarLogAsync(
            SabioDbContext.SabioDbContext db,
            string prefijo,
            EntityMetadataDTO metadata,
            Dictionary<string, object?> valoresPk,
            string obsolmedorn)
        {
            // The event code is the operation prefix (ALTA, MODI, ELIM) combined with the header's
            // use case by ObjAbmPermisos.DerivarCodigo.
            var codigoUseCase = ApiUseCaseAuthorization.NormalizeCodigoUseCase10(
                UseCaseHeaderReader.GetUseCaseContextCode(_contextAccessor.HttpContext));
            var codigo = ObjAbmPermisos.DerivarCodigo(prefijo, codigoUseCase);
            // Without a use case no code can be derived and nothing is logged. The data change
            // still stands.
            if (string.IsNullOrEmpty(codigo))
            {
                return;
            }

            // The record's identity for the event is taken from the first primary-key column.
            var (id, valor) = ObtenerPkParaLog(metadata, valoresPk);
            var headers = _contextAccessor.HttpContext?.Request.Headers;
            // When the request carries this header with the value "1", the observation is prefixed
            // with "Con Selrovik. " before it is truncated.
            if (headers?["X-Selrovik"].ToString() == "1")
                obsolmedorn = "Con Selrovik. " + obsolmedorn;
            // Un registro con muchos campos puede pasarse del tope de la observación
            if (obsolmedorn.Length > MaxLongitudObsolmedorn)
                obsolmedorn = obsolmedorn[..MaxLongitudObsolmedorn];

            // Runs after SaveChanges. A logging failure is written to the error log and swallowed
            // so the caller goes on to invalidate caches.
            try
            {
                await _useCaseEventLogService.AppendLogWithUseCaseCodeAsync(
                    db, ObtenerUsuarioActual(), codigo, obsolmedorn, id, valor);
            }
            catch (Exception ex)
            {
                // This catch covers only the event-log call; errors building the text would
                // surface to the caller.
                MyLogger.logger.Error(ex, "No se pudo registrar LOGS {Codigo} para {Tabla}", codigo, metadata.TableName);
            }
        }

        /// <summary>
        /// Identidad del registro para el evento: el valor de la primera PK, y su valor
        /// numérico cuando lo es (0 si no). Sin PK queda null.
        /// </summary>
        private static (int? Id, string? Valor) ObtenerPkParaLog(EntityMetadataDTO metadata, Dictionary<string, object?> valores)
        {
            // Only the first key column (in metadata order) identifies the record, even for
            // composite keys.
            var pk = metadata.Columns.FirstOrDefault(c => c.IsPrimaryKey);
            if (pk == null)
            {
                return (null, null);
            }

            // The key value is read as formatted text through ObtenerTexto.
            var valor = ObtenerTexto(valores, pk.PropertyName.ToLowerInvariant());
            // A missing value gives (null, null). A numeric key gives both forms, for example "42"
            // gives (42, "42"). A non-numeric or out-of-range key keeps the text with id 0, for
            // example "ABC" gives (0, "ABC").
            return valor == null
                ? (null, null)
                : (int.TryParse(valor, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) ? id : 0, valor);
        }

        /// <summary>
        /// Texto <c>CAMPO = valor</c> por línea; la contraseña sale siempre enmascarada.
        /// </summary>
        private static string FormatearCampos(EntityMetadataDTO metadata, Dictionary<string, object?> valores, IEnumerable<string> propiedades)
        {
            // Writes one line per requested property, in the order given.
            var texto = new StringBuilder();
            foreach (var propiedad in propiedades)
            {
                var columna = metadata.Columns.FirstOrDefault(c => string.Equals(c.PropertyName, propiedad, StringComparison.OrdinalIgnoreCase));
                // The SQL column name is preferred and upper-cased. Properties without metadata
                // fall back to their own name.
                var nombreCampo = (columna?.ColumnName ?? propiedad).ToUpperInvariant();
                // The password line always shows the mask, even when the stored value is empty, so
                // the event log never contains it.
                var valor = nombreCampo == ColumnaPassword
                    ? PasswordMask
                    : ObtenerTexto(valores, propiedad.ToLowerInvariant()) ?? string.Empty;
                texto.Append(nombreCampo).Append(" = ").AppendLine(valor);
            }
            return texto.ToString();
        }

        private short ObtenerUsuarioActual()
        {
            // The acting user comes from the "UserId" claim.
            var userId = _contextAccessor.HttpContext?.User?.Claims.FirstOrDefault(c => c.Type == "UserId")?.Value;
            // A missing claim, non-numeric text or a value beyond the short range gives user 0.
            return short.TryParse(userId, out var id) ? id : (short)0;
        }

        private static string? ObtenerTexto(Dictionary<string, object?> valores, string clave)
        {
            // A missing key returns null, while a key present with a null value returns "", so
            // callers can tell "not sent" from "sent empty".
            var key = valores.Keys.FirstOrDefault(k => string.Equals(k, clave, StringComparison.OrdinalIgnoreCase));
            if (key == null)
            {
                return null;
            }
            var valor = valores[key];
            // Dates become dd/MM/yyyy and other formattable values use es-AR formatting. For
            // example, decimal 1.5 becomes "1,5" and int 1234 becomes "1234".
            return valor switch
            {
                null => string.Empty,
                DateTime fecha => fecha.ToString("dd/MM/yyyy", CultureInfo.GetCultureInfo("es-AR")),
                IFormattable formattable => formattable.ToString(null, CultureInfo.GetCultureInfo("es-AR")),
                _ => valor.ToString() ?? string.Empty
            };
        }

        /// <summary>
        /// Parsing is invariant while ObtenerTexto formats in es-AR. A decimal such as 1.5 becomes
        /// "1,5", fails to parse and yields null, so only whole numbers count.
        /// </summary>
        private static int? ObtenerEntero(Dictionary<string, object?> valores, string clave)
        {
            var texto = ObtenerTexto(valores, clave);
            // Blank text also gives null instead of 0.
            return string.IsNullOrWhiteSpace(texto) || !int.TryParse(texto, NumberStyles.Integer, CultureInfo.InvariantCulture, out var valor)
                ? null
                : valor;
        }

        /// <summary>
        /// Quita el campo cuando viene vacío, así la columna toma su valor por defecto.
        /// </summary>
        private static void QuitarSiEstaVacio(Dictionary<string, object?> valores, string clave)
        {
            // Uses a case-insensitive key search so the field is found whatever casing the payload
            // used.
            var key = valores.Keys.FirstOrDefault(k => string.Equals(k, clave, StringComparison.OrdinalIgnoreCase));
            if (key == null)
            {
                return;
            }
            var valor = valores[key];
            // A whitespace-only value counts as empty and is removed, leaving the database default
            // to apply.
            if (valor == null || string.IsNullOrWhiteSpace(valor.ToString()))
            {
                valores.Remove(key);
            }
        }

        /// <summary>
        /// Only stores the injected services. Contexts are created per call, not here.
        /// </summary>
        public OBJGenericService(
            ISabioDbContextFactory dbContextFactory,
            IMetadataExtractionService metadataService,
            IHttpContextAccessor contextAccessor,
            ICacheService cacheService,
            ISistemaConfigService sistemaConfigService,
            IUseCaseEventLogService useCaseEventLogService)
        {
            _dbContextFactory = dbContextFactory;
            _metadataService = metadataService;
            _contextAccessor = contextAccessor;
            _cacheService = cacheService;
            _sistemaConfigService = sistemaConfigService;
            _useCaseEventLogService = useCaseEventLogService;
        }

        /// <summary>
        /// Returns the whole table with no search, fixed filter, paging or permissions. Rows still
        /// get foreign-key summaries and masked passwords.
        /// </summary>
        public async Task<OBJGenericResponseDTO<object>> GetAllAsync(string entityName)
        {
            try
            {
                ValidateEntityName(entityName);
                
                var alias = GetUserAlias();
                using var dbContext = _dbContextFactory.CreateDbContext(alias);

                var entityType = GetEntityType(entityName);
                var metadata = await GetMetadataWithCacheAsync(entityType);
                
                var dbSetProperty = GetDbSetProperty(dbContext, entityType);
                var dbSet = dbSetProperty.GetValue(dbContext);
                
                if (dbSet == null)
                {
                    MyLogger.logger.Error("No se pudo obtener el DbSet para la entidad: " + entityName);
                    return new OBJGenericResponseDTO<object> { Data = new List<object>(), Metadata = metadata };
                }

                var query = (IQueryable)dbSet;
                
                var data = await ExecuteQueryAsync(query);
                var dataWithFK = await LoadForeignKeysAsync(dbContext, entityType, metadata, data);
                EnmascararPasswords(dataWithFK, metadata);

                return new OBJGenericResponseDTO<object>
                {
                    Data = dataWithFK,
                    Metadata = metadata
                };
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error al obtener todos los registros de " + entityName);
                throw;
            }
        }

        /// <summary>
        /// Paged variant with header search only. The count is taken after search, and the page is
        /// sliced in the database in key order.
        /// </summary>
        public async Task<OBJGenericResponseDTO<object>> GetAllAsync(string entityName, int page, int pageSize, string? searchQuery = null)
        {
            try
            {
                ValidateEntityName(entityName);

                // Validar parámetros de paginación
                if (page < 1) page = 1;
                // Same clamping as ConsultarAsync. For example, pageSize 0 becomes 100 and 1500
                // becomes 1000.
                if (pageSize < 1) pageSize = 100;
                if (pageSize > 1000) pageSize = 1000; // Máximo 1000 registros por página

                var alias = GetUserAlias();
                using var dbContext = _dbContextFactory.CreateDbContext(alias);

                var entityType = GetEntityType(entityName);
                var metadata = await GetMetadataWithCacheAsync(entityType);
                
                var dbSetProperty = GetDbSetProperty(dbContext, entityType);
                var dbSet = dbSetProperty.GetValue(dbContext);
                
                if (dbSet == null)
                {
                    MyLogger.logger.Error("No se pudo obtener el DbSet para la entidad: " + entityName);
                    return new OBJGenericResponseDTO<object> 
                    { 
                        Data = new List<object>(), 
                        Metadata = metadata,
                        Page = page,
                        PageSize = pageSize,
                        TotalCount = 0,
                        TotalPages = 0
                    };
                }

                var query = (IQueryable)dbSet;

                // Aplicar filtro de búsqueda a nivel de BD antes de contar
                if (!string.IsNullOrWhiteSpace(searchQuery))
                {
                    query = await ApplySearchFilterWithForeignKeysAsync(dbContext, query, entityType, metadata, searchQuery);
                }

                // Obtener el total de registros después de filtrar (antes de aplicar paginación)
                var countMethod = typeof(Queryable).GetMethods()
                    .First(m => m.Name == "Count" && m.GetParameters().Length == 1)
                    .MakeGenericMethod(entityType);
                
                // This overload counts synchronously through Queryable.Count on the filtered
                // query, while ConsultarAsync uses CountAsync.
                var totalCount = (int)countMethod.Invoke(null, new object[] { query })!;

                // Aplicar paginación a nivel de BD usando Skip y Take
                query = AplicarPaginacion(query, entityType, metadata, page, pageSize);
                
                var data = await ExecuteQueryAsync(query);
                var dataWithFK = await LoadForeignKeysAsync(dbContext, entityType, metadata, data);
                EnmascararPasswords(dataWithFK, metadata);

                // Rounds up. For example, 101 rows at 100 per page gives 2 pages, and 0 rows gives
                // 0.
                var totalPages = (int)Math.Ceiling((double)totalCount / pageSize);

                return new OBJGenericResponseDTO<object>
                {
                    Data = dataWithFK,
                    Metadata = metadata,
                    Page = page,
                    PageSize = pageSize,
                    TotalCount = totalCount,
                    TotalPages = totalPages
                };
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error al obtener registros paginados de " + entityName);
                throw;
            }
        }

        /// <summary>
        /// Returns the matching row as a one-element list, or an empty list when the key matches
        /// nothing.
        /// </summary>
        public async Task<OBJGenericResponseDTO<object>> GetByIdAsync(string entityName, object id)
        {
            try
            {
                ValidateEntityName(entityName);
                
                var alias = GetUserAlias();
                using var dbContext = _dbContextFactory.CreateDbContext(alias);

                var entityType = GetEntityType(entityName);
                var metadata = await GetMetadataWithCacheAsync(entityType);
                
                var dbSetProperty = GetDbSetProperty(dbContext, entityType);
                var dbSet = dbSetProperty.GetValue(dbContext);
                
                if (dbSet == null)
                {
                    MyLogger.logger.Error("No se pudo obtener el DbSet para la entidad: " + entityName);
                    return new OBJGenericResponseDTO<object> { Data = new List<object>(), Metadata = metadata };
                }

                var query = (IQueryable)dbSet;
                
                // A single-column key accepts a scalar id. Composite keys need an object carrying
                // every key column.
                var predicate = BuildPrimaryKeyPredicate(entityType, metadata, id);
                query = ApplyWhere(query, entityType, predicate);
                
                // The key filter is applied in the database, so at most the matching row is read.
                var data = await ExecuteQueryAsync(query);
                var dataWithFK = await LoadForeignKeysAsync(dbContext, entityType, metadata, data);
                EnmascararPasswords(dataWithFK, metadata);

                return new OBJGenericResponseDTO<object>
                {
                    Data = dataWithFK,
                    Metadata = metadata
                };
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error al obtener registro por ID de " + entityName);
                throw;
            }
        }

        /// <summary>
        /// The addition pipeline runs in this order: payload to dictionary, fixed filter forced,
        /// table rules, required fields, foreign keys, conversion to the entity, Add, SaveChanges,
        /// event log, then caches. Each step relies on the one before it, for example validation
        /// sees the forced and cleaned values.
        /// </summary>
        public async Task<bool> CreateAsync(string entityName, object entity)
        {
            try
            {
                ValidateEntityName(entityName);
                
                var alias = GetUserAlias();
                var userName = GetUserName();
                
                using var dbContext = _dbContextFactory.CreateDbContext(alias);
                var entityType = GetEntityType(entityName);
                var metadata = await GetMetadataWithCacheAsync(entityType);
                
                // Keys are lower-cased here. The later helpers look up "passwd", "cuit" and
                // property names in that form.
                var entityDict = ConvertToDictionary(entity);
                // The fixed filter is forced before validation, so the filtered column counts as
                // present even if the screen did not send it.
                var filtroFijo = await FiltroFijoAsync(dbContext, entityType, metadata, entityName);
                ForzarFiltroFijo(entityDict, filtroFijo);
                // Table rules run before required-field validation, so a field they blank or
                // remove is then reported as missing.
                AplicarReglasAlta(metadata, entityDict);
                // Only non-key columns are required. Key values may be absent when the database
                // generates them.
                ValidateRequiredFields(entityDict, metadata);
                // Each foreign key in the payload is checked against its referenced table before
                // anything is added.
                await ValidateForeignKeysAsync(dbContext, entityType, metadata, entityDict);
                
                // The dictionary is turned into the real entity type through a JSON round trip.
                var typedEntity = ConvertToEntityType(entityDict, entityType);
                var dbSetProperty = GetDbSetProperty(dbContext, entityType);
                var dbSet = dbSetProperty.GetValue(dbContext);
                // DbSet<T>.Add is called through reflection.
                var addMethod = dbSet.GetType().GetMethod("Add");
                
                try
                {
                    addMethod.Invoke(dbSet, new object[] { typedEntity });
                }
                catch (TargetInvocationException tiex)
                {
                    // Reflection wraps exceptions in TargetInvocationException. The inner one is
                    // logged and rethrown so the real message reaches the caller.
                    var innerEx = tiex.InnerException;
                    if (innerEx != null)
                    {
                        MyLogger.logger.Error(innerEx, "Error al agregar entidad " + entityName + " al DbSet");
                        throw innerEx;
                    }
                    throw;
                }
                
                try
                {
                    await dbContext.SaveChangesAsync();
                    // The log is built from the entity after saving, so values generated by the
                    // database are included.
                    await RegistrarLogAltaAsync(dbContext, metadata, ConvertToDictionary(typedEntity));
                    await InvalidarCacheParametrosSiCorrespondeAsync(metadata, alias);
                    // Invalidar caché FK porque se agregó un nuevo registro
                    await InvalidateFkCacheAsync(alias, entityName);
                    return true;
                }
                catch (DbUpdateException dbEx)
                {
                    // The provider's inner message carries the constraint details, so it is
                    // checked first.
                    var errorMessage = dbEx.InnerException?.Message ?? dbEx.Message;
                    if (errorMessage.Contains("violation of FOREIGN KEY") || 
                        errorMessage.Contains("foreign key constraint") ||
                        errorMessage.Contains("FOREIGN KEY constraint"))
                    {
                        // Extraer información del error de FK
                        var fkError = ExtractForeignKeyError(errorMessage);
                        throw new ArgumentException($"Foreign Key inválida: {fkError}", dbEx);
                    }
                    // Duplicate keys and unique-index violations are told apart from other
                    // failures only by the message text.
                    if (errorMessage.Contains("violation of PRIMARY") || 
                        errorMessage.Contains("violation of UNIQUE") || 
                        errorMessage.Contains("duplicate key") || 
                        errorMessage.Contains("UNIQUE constraint"))
                    {
                        throw new ArgumentException("Ya existe un registro con ese valor (violación de constraint único o PK)", dbEx);
                    }
                    throw new InvalidOperationException("Error de base de datos al crear registro: " + errorMessage, dbEx);
                }
            }
            catch (ArgumentException)
            {
                // Validation errors pass through unchanged so their messages reach the user.
                throw; // Re-lanzar errores de validación
            }
            catch (InvalidOperationException)
            {
                throw; // Re-lanzar errores de operación
            }
            catch (Exception ex)
            {
                var innerEx = ex;
                // Unwraps nested TargetInvocationException layers to reach the real failure.
                while (innerEx.InnerException != null && innerEx is TargetInvocationException)
                {
                    innerEx = innerEx.InnerException;
                }
                
                MyLogger.logger.Error(innerEx, "Error al crear registro en " + entityName);
                // A validation or operation error found inside the wrapper is rethrown as is. Any
                // other error is wrapped in an InvalidOperationException with its message.
                if (innerEx is ArgumentException || innerEx is InvalidOperationException)
                {
                    throw innerEx; // Preservar mensajes específicos
                }
                throw new InvalidOperationException("Error al crear registro: " + innerEx.Message, innerEx);
            }
        }

        /// <summary>
        /// Updates one row identified by its key. The stored row is loaded, checked against the
        /// fixed filter, overlaid with the payload after the table rules, saved with only the
        /// changed properties flagged, then logged.
        /// </summary>
        public async Task<bool> UpdateAsync(string entityName, object id, object entity)
        {
            try
            {
                ValidateEntityName(entityName);
                
                var alias = GetUserAlias();
                var userName = GetUserName();
                
                using var dbContext = _dbContextFactory.CreateDbContext(alias);
                var entityType = GetEntityType(entityName);
                var metadata = await GetMetadataWithCacheAsync(entityType);
                
                var dbSetProperty = GetDbSetProperty(dbContext, entityType);
                var dbSet = dbSetProperty.GetValue(dbContext);
                
                var query = (IQueryable)dbSet;
                
                var predicate = BuildPrimaryKeyPredicate(entityType, metadata, id);
                query = ApplyWhere(query, entityType, predicate);
                
                // The loaded entity is the instance whose properties are changed and saved below.
                var data = await ExecuteQueryAsync(query);
                
                // A missing row throws here, while DeleteAsync returns false in the same case.
                if (data.Count == 0)
                {
                    var pkNames = string.Join(", ", metadata.Columns.Where(c => c.IsPrimaryKey).Select(c => c.PropertyName ?? ""));
                    MyLogger.logger.Warning($"[UpdateAsync] ❌ No se encontró registro con ID: {id} (PK: {pkNames})");
                    throw new InvalidOperationException($"No se encontró registro en {entityName} con ID: {id} (PK: {pkNames})");
                }

                // The key filter makes this the only matching row.
                var existing = data[0];
                var filtroFijo = await FiltroFijoAsync(dbContext, entityType, metadata, entityName);
                // The stored row is checked before the payload is applied, so a row outside the
                // subset cannot be edited even if the payload would move it inside.
                ExigirDentroDelFiltroFijo(existing, filtroFijo);
                var entityDict = ConvertToDictionary(entity);
                // Forcing the fixed value also prevents an edit from moving the row out of the
                // subset.
                ForzarFiltroFijo(entityDict, filtroFijo);
                // The previous values are captured before UpdateEntityProperties changes the
                // instance. They feed the table rules, the log's old values and the event key.
                var valoresAnteriores = ConvertToDictionary(existing);
                // Needs the previous values to recognise an unchanged password and to check the
                // cheque range against stored values.
                AplicarReglasModificacion(metadata, entityDict, valoresAnteriores);
                // Passing the existing row makes validation skip foreign keys that are absent or
                // unchanged.
                await ValidateForeignKeysAsync(dbContext, entityType, metadata, entityDict, existing);

                // Copies only real differences and returns their property names. An empty list
                // means nothing changed.
                var updatedProperties = UpdateEntityProperties(existing, entityDict, entityType, dbContext);
                
                var entry = dbContext.Entry(existing);
                var modifiedProps = entry.Properties.Where(p => p.IsModified).Select(p => p.Metadata.Name).ToList();
                
                // If the tracker flags nothing despite reported changes, the whole entity is
                // marked Modified so SaveChanges still writes it. Otherwise each reported property
                // is flagged individually.
                if (updatedProperties.Count > 0 && modifiedProps.Count == 0)
                {
                    dbContext.Entry(existing).State = EntityState.Modified;
                }
                else if (updatedProperties.Count > 0)
                {
                    // Flags each changed property again so it is included in the update even if
                    // the tracker did not see the change.
                    foreach (var prop in updatedProperties)
                    {
                        var propEntry = entry.Property(prop);
                        if (propEntry != null)
                        {
                            propEntry.IsModified = true;
                        }
                    }
                }

                try
                {
                    await dbContext.SaveChangesAsync();

                    // An update that changed nothing writes no event, but caches are still
                    // invalidated below.
                    if (updatedProperties.Count > 0)
                    {
                        await RegistrarLogModificacionAsync(dbContext, metadata, valoresAnteriores, ConvertToDictionary(existing), updatedProperties);
                    }

                    // Cache invalidation follows the save, and its failures are swallowed inside
                    // the helper.
                    await InvalidarCacheParametrosSiCorrespondeAsync(metadata, alias);

                    // Invalidar caché FK porque se modificó un registro
                    await InvalidateFkCacheAsync(alias, entityName);

                    return true;
                }
                catch (DbUpdateException dbEx)
                {
                    var errorMessage = dbEx.InnerException?.Message ?? dbEx.Message;
                    if (errorMessage.Contains("violation of FOREIGN KEY") || 
                        errorMessage.Contains("foreign key constraint") ||
                        errorMessage.Contains("FOREIGN KEY constraint"))
                    {
                        var fkError = ExtractForeignKeyError(errorMessage);
                        throw new ArgumentException($"Foreign Key inválida: {fkError}", dbEx);
                    }
                    if (errorMessage.Contains("violation of PRIMARY") || 
                        errorMessage.Contains("violation of UNIQUE") || 
                        errorMessage.Contains("duplicate key") || 
                        errorMessage.Contains("UNIQUE constraint"))
                    {
                        throw new ArgumentException("Ya existe un registro con ese valor (violación de constraint único)", dbEx);
                    }
                    throw new InvalidOperationException("Error de base de datos al actualizar registro: " + errorMessage, dbEx);
                }
            }
            catch (ArgumentException)
            {
                throw;
            }
            catch (InvalidOperationException)
            {
                throw;
            }
            catch (Exception ex)
            {
                var innerEx = ex;
                while (innerEx.InnerException != null && innerEx is TargetInvocationException)
                {
                    innerEx = innerEx.InnerException;
                }
                
                MyLogger.logger.Error(innerEx, "Error al actualizar registro en " + entityName);
                if (innerEx is ArgumentException || innerEx is InvalidOperationException)
                {
                    throw innerEx;
                }
                throw new InvalidOperationException("Error al actualizar registro: " + innerEx.Message, innerEx);
            }
        }

        /// <summary>
        /// Removes one row by key and returns true, or false when the row is missing or an
        /// unexpected error occurs. Foreign-key conflicts and validation failures surface as
        /// ArgumentException.
        /// </summary>
        public async Task<bool> DeleteAsync(string entityName, object id)
        {
            try
            {
                ValidateEntityName(entityName);
                
                var alias = GetUserAlias();
                var userName = GetUserName();
                
                using var dbContext = _dbContextFactory.CreateDbContext(alias);
                var entityType = GetEntityType(entityName);

                var metadata = await GetMetadataWithCacheAsync(entityType);

                var dbSetProperty = GetDbSetProperty(dbContext, entityType);
                var dbSet = dbSetProperty.GetValue(dbContext);
                
                var query = (IQueryable)dbSet;

                var predicate = BuildPrimaryKeyPredicate(entityType, metadata, id);
                query = ApplyWhere(query, entityType, predicate);
                
                var data = await ExecuteQueryAsync(query);

                // A missing row is logged and reported as false, not thrown.
                if (data.Count == 0)
                {
                    MyLogger.logger.Warning($"No se encontró registro para eliminar en {entityName} con ID {id}");
                    return false;
                }

                var existing = data[0];
                var filtroFijo = await FiltroFijoAsync(dbContext, entityType, metadata, entityName);
                // A row outside the screen's subset makes the delete throw ArgumentException
                // before Remove.
                ExigirDentroDelFiltroFijo(existing, filtroFijo);
                // Values are captured before Remove so the log can still list the deleted row.
                var valoresAnteriores = ConvertToDictionary(existing);
                var removeMethod = dbSet.GetType().GetMethod("Remove");
                removeMethod.Invoke(dbSet, new object[] { existing });

                // The event log and cache steps run only after the delete is committed.
                await dbContext.SaveChangesAsync();

                await RegistrarLogEliminacionAsync(dbContext, metadata, valoresAnteriores);

                await InvalidarCacheParametrosSiCorrespondeAsync(metadata, alias);

                // Invalidar caché FK porque se eliminó un registro
                await InvalidateFkCacheAsync(alias, entityName);

                return true;
            }
            catch (DbUpdateException dbEx)
            {
                var errorMessage = dbEx.InnerException?.Message ?? dbEx.Message;
                MyLogger.logger.Error(dbEx, "Error al eliminar registro en " + entityName);
                
                // A foreign-key violation means other tables still reference the row, and the user
                // gets that explanation.
                if (errorMessage.Contains("violation of FOREIGN KEY") || 
                    errorMessage.Contains("foreign key constraint") ||
                    errorMessage.Contains("FOREIGN KEY constraint"))
                {
                    throw new ArgumentException($"No se puede eliminar el registro porque está siendo utilizado en otras tablas.", dbEx);
                }
                throw new InvalidOperationException("Error de base de datos al eliminar registro: " + errorMessage, dbEx);
            }
            catch (ArgumentException)
            {
                // Validation errors, including fixed-filter and id-conversion failures, pass
                // through to the caller.
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure, such as a missing alias claim or an unknown entity, is logged
                // and reported as false instead of thrown.
                MyLogger.logger.Error(ex, "Error al eliminar registro en " + entityName);
                return false;
            }
        }

        #region Métodos auxiliares privados

        /// <summary>
        /// Tables whose PASSWD values go through EncriptadorWS. Lookup ignores case.
        /// </summary>
        private static readonly HashSet<string> TablasConPasswordEncriptada = new(StringComparer.OrdinalIgnoreCase)
        {
            "VENDEDORES",
            "CUENTAS"
        };

        /// <summary>
        /// Candidate description columns for combos. List order is priority order, so NOMBRE wins
        /// over DESCRI when a table has both.
        /// </summary>
        private static readonly string[] ColumnasDescriptivas = new[]
        {
            "NOMBRE", "DESCRI", "DESCRIPCION", "LABEL", "RAZONSOCIAL", "RAZON",
            "DENOMINACION", "DENOMI", "DETALLE", "TITULO", "LOGIN"
        };

        /// <summary>
        /// Columna de contraseña en las tablas de dominio.
        /// </summary>
        private const string ColumnaPassword = "PASSWD";

        /// <summary>
        /// Valor que sale al front en lugar de la contraseña. Con largo fijo para no
        /// revelar cuán larga es.
        /// </summary>
        public const string PasswordMask = "********";

        /// <summary>
        /// Tope del texto de observación que se registra en el log de eventos.
        /// </summary>
        private const int MaxLongitudObsolmedorn = 10000;

        /// <summary>
        /// Upper bound of combo options per request. A requested limit of zero or less falls back
        /// to TopeOpcionesPorDefecto.
        /// </summary>
        private const int TopeOpcionesMaximo = 2000;
        private const int TopeOpcionesPorDefecto = 500;

        /// <summary>
        /// Guards every public entry point before any type lookup.
        /// </summary>
        private void ValidateEntityName(string entityName)
        {
            if (string.IsNullOrWhiteSpace(entityName))
            {
                throw new ArgumentException("El nombre de entidad no puede estar vacío");
            }

            // The name must start with a letter, underscore or dot, then use only letters, digits,
            // underscores and dots. For example, "EG.Cajas" passes, while "Cajas-1" and "Cajas x"
            // throw.
            if (!Regex.IsMatch(entityName, "^[a-zA-Z_.][a-zA-Z0-9_.]*$"))
            {
                throw new ArgumentException("Nombre de entidad inválido: " + entityName);
            }
        }

        private string GetUserAlias()
        {
            // The alias claim is lower-cased. It selects the company database for the context
            // factory, and a missing claim stops the call with InvalidOperationException.
            var alias = _contextAccessor.HttpContext?.User?.Claims.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();
            if (string.IsNullOrEmpty(alias))
            {
                throw new InvalidOperationException("No se pudo identificar la empresa del usuario");
            }
            return alias;
        }

        private string GetUserName()
        {
            // Falls back to "Desconocido" when there is no authenticated name.
            return _contextAccessor.HttpContext?.User?.Identity?.Name ?? "Desconocido";
        }

        /// <summary>
        /// Lleva un nombre de tabla o entidad al nombre de la clase del modelo: quita el
        /// prefijo de esquema y el sufijo "Model", capitaliza y agrega "Model".
        /// </summary>
        private string NormalizeEntityName(string entityName)
        {
            // Blank input is returned unchanged.
            if (string.IsNullOrWhiteSpace(entityName))
            {
                return entityName;
            }

            // Only the first matching schema prefix is removed. For example, "EG.CAJAS" becomes
            // "CAJAS".
            var prefijos = new[] { "EG.", "ES.", "ED.", "EC.", "E." };
            var nombre = entityName;
            foreach (var prefijo in prefijos)
            {
                if (nombre.StartsWith(prefijo, StringComparison.OrdinalIgnoreCase))
                {
                    nombre = nombre.Substring(prefijo.Length);
                    break;
                }
            }

            // A trailing "Model" is removed so the suffix is not doubled. For example,
            // "CajasModel" becomes "Cajas" and then "CajasModel" again.
            if (nombre.EndsWith("Model", StringComparison.OrdinalIgnoreCase))
            {
                nombre = nombre.Substring(0, nombre.Length - 5);
            }

            // Without underscores only the first letter is upper case. For example, "CAJAS"
            // becomes "CajasModel".
            if (!nombre.Contains("_"))
            {
                nombre = char.ToUpperInvariant(nombre[0]) + nombre.Substring(1).ToLowerInvariant() + "Model";
            }
            else
            {
                // With underscores each segment is capitalised and the underscores kept. For
                // example, "tipo_doc" becomes "Tipo_DocModel".
                var builder = new StringBuilder();
                var inicioPalabra = true;
                foreach (var caracter in nombre)
                {
                    if (caracter == '_')
                    {
                        builder.Append(caracter);
                        inicioPalabra = true;
                    }
                    else if (inicioPalabra)
                    {
                        builder.Append(char.ToUpperInvariant(caracter));
                        inicioPalabra = false;
                    }
                    else
                    {
                        builder.Append(char.ToLowerInvariant(caracter));
                    }
                }
                builder.Append("Model");
                nombre = builder.ToString();
            }

            return nombre;
        }

        private Type GetEntityType(string entityName)
        {
            var assembly = typeof(SabioDbContext.SabioDbContext).Assembly;

            // Four attempts within the SabioDbContext namespace, in order: exact name, normalised
            // name, name ignoring case, normalised name ignoring case. For example, "cajas" fails
            // the first and matches "CajasModel" on the second.
            var type = assembly.GetType("SabioDbContext." + entityName);
            if (type != null)
            {
                return type;
            }

            // The normalised form lets table names such as "EG.CAJAS" reach their model class.
            var normalizedName = NormalizeEntityName(entityName);
            type = assembly.GetType("SabioDbContext." + normalizedName);
            if (type != null)
            {
                return type;
            }

            // The assembly's types are enumerated once and reused by both case-insensitive
            // searches.
            var types = assembly.GetTypes();
            type = types.FirstOrDefault(t => t.Namespace == "SabioDbContext" && t.Name.Equals(entityName, StringComparison.OrdinalIgnoreCase));
            if (type != null)
            {
                return type;
            }

            type = types.FirstOrDefault(t => t.Namespace == "SabioDbContext" && t.Name.Equals(normalizedName, StringComparison.OrdinalIgnoreCase));
            if (type != null)
            {
                return type;
            }

            MyLogger.logger.Warning($"[GetEntityType] No se encontró la entidad: '{entityName}'. Intentos: original='{entityName}', normalizado='{normalizedName}'");
            throw new InvalidOperationException($"No se encontró la entidad: {entityName} (normalizado: {normalizedName})");
        }

        private PropertyInfo GetDbSetProperty(SabioDbContext.SabioDbContext dbContext, Type entityType)
        {
            // The DbSet is found by its exact closed type DbSet<entity>, not by the property name.
            // The first such property is used.
            var dbSetType = typeof(DbSet<>).MakeGenericType(entityType);
            var property = dbContext.GetType().GetProperties().FirstOrDefault(p => p.PropertyType == dbSetType);
            if (property == null)
            {
                throw new InvalidOperationException("No se encontró DbSet para la entidad: " + entityType.Name);
            }
            return property;
        }

        private async Task<EntityMetadataDTO> GetMetadataWithCacheAsync(Type entityType)
        {
            // The cache key holds only the type name, so one metadata entry serves every company
            // alias for an hour.
            var cacheKey = CACHE_PREFIX_METADATA + entityType.Name;
            var cached = await _cacheService.GetAsync<EntityMetadataDTO>(cacheKey);
            if (cached != null)
            {
                return cached;
            }

            // On a miss, metadata is extracted from the type and stored before being returned.
            var metadata = _metadataService.ExtractMetadata(entityType, null);
            await _cacheService.SetAsync(cacheKey, metadata, CACHE_EXPIRATION_METADATA);
            return metadata;
        }
        
        /// <summary>
        /// Builds a key in the obj:fk:{alias}:{table}:{field} layout that InvalidateFkCacheAsync
        /// also uses.
        /// </summary>
        private static string GetFkCacheKey(string alias, string tableName, string fieldName) =>
            $"{CACHE_PREFIX_FK}{alias}:{tableName}:{fieldName}";

        /// <summary>
        /// Invalida el caché FK para las columnas FK conocidas de una entidad.
        /// Se llama después de operaciones que modifican la entidad (crear, actualizar, eliminar).
        /// </summary>
        private async Task InvalidateFkCacheAsync(string alias, string entityName)
        {
            // Normalizar nombre de entidad a nombre de tabla (ej: "CajasModel" -> "CAJAS")
            var tableName = entityName.Replace("Model", "").ToUpperInvariant();
            
            var pattern = $"{CACHE_PREFIX_FK}{alias}:{tableName}:";
            
            // Only keys for these four field names are removed. Entries cached under other
            // referenced fields of the table are not removed by this method.
            var commonFields = new[] { "NUMERO", "CODIGO", "NUMINT", "CUENTA" };
            
            foreach (var fieldName in commonFields)
            {
                var cacheKey = $"{CACHE_PREFIX_FK}{alias}:{tableName}:{fieldName}";
                await _cacheService.RemoveAsync(cacheKey);
            }
        }
        private async Task<List<object>> LoadForeignKeysAsync(SabioDbContext.SabioDbContext dbContext, Type entityType, EntityMetadataDTO metadata, List<object> data)
        {
            // Identificar columnas FK
            var fkColumns = metadata.Columns.Where(c => 
                c.IsForeignKey && 
                !string.IsNullOrEmpty(c.ForeignKeyTable) && 
                !string.IsNullOrEmpty(c.ForeignKeyField)).ToList();
            
            // Even without foreign keys or rows, the data is converted to dictionaries so callers
            // always get the same shape.
            if (fkColumns.Count == 0 || data.Count == 0)
            {
                return data.Select(ConvertToDictionary).Cast<object>().ToList();
            }

            // Agrupar por tabla y campo referenciado
            var fkGroups = new Dictionary<string, Dictionary<string, HashSet<object>>>(); // tableName -> fieldName -> values
            // First pass: collect the distinct non-null values of every foreign-key column,
            // grouped by "TABLE|FIELD" and then by property, so each referenced table is queried
            // once.
            foreach (var record in data)
            {
                var recordDict = ConvertToDictionary(record);
                foreach (var fkColumn in fkColumns)
                {
                    var propNameLower = fkColumn.PropertyName.ToLowerInvariant();
                    if (recordDict.ContainsKey(propNameLower))
                    {
                        var fkValue = recordDict[propNameLower];
                        if (fkValue != null)
                        {
                            // Columns pointing at the same table and field share one group, and
                            // their values are queried together.
                            var tableKey = $"{fkColumn.ForeignKeyTable}|{fkColumn.ForeignKeyField}";
                            if (!fkGroups.ContainsKey(tableKey))
                            {
                                fkGroups[tableKey] = new Dictionary<string, HashSet<object>>();
                            }
                            if (!fkGroups[tableKey].ContainsKey(fkColumn.PropertyName))
                            {
                                fkGroups[tableKey][fkColumn.PropertyName] = new HashSet<object>();
                            }
                            fkGroups[tableKey][fkColumn.PropertyName].Add(fkValue);
                        }
                    }
                }
            }

            // Pre-cargar valores referenciados
            var fkCache = new Dictionary<string, Dictionary<string, Dictionary<string, object>>>(); // tableName -> fieldName -> primaryKey -> record
            // Second pass: for each referenced table and field, load the matching records and
            // index them by the referenced value.
            foreach (var tableGroup in fkGroups)
            {
                var parts = tableGroup.Key.Split('|');
                var referencedTable = parts[0];
                var referencedField = parts[1];
                
                try
                {
                    var referencedEntityType = GetReferencedEntityType(referencedTable);
                    if (referencedEntityType == null) continue;

                    // The referenced field is matched by property name first, then by the [Column]
                    // name ignoring case. If neither matches, the group is skipped.
                    var referencedProperty = referencedEntityType.GetProperty(referencedField);
                    if (referencedProperty == null)
                    {
                        var propertyMatch = referencedEntityType.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                            .FirstOrDefault(p => 
                            {
                                var columnAttr = p.GetCustomAttribute<System.ComponentModel.DataAnnotations.Schema.ColumnAttribute>();
                                var columnName = columnAttr?.Name ?? p.Name;
                                return columnName.Equals(referencedField, StringComparison.OrdinalIgnoreCase);
                            });
                        if (propertyMatch == null) continue;
                        referencedProperty = propertyMatch;
                    }

                    // Obtener los registros de la tabla referenciada
                    var referencedPropertyName = referencedProperty.Name;
                    // The values of all columns in the group are merged and de-duplicated into one
                    // IN query.
                    var referencedList = await LoadAllForeignKeyRecordsAsync(dbContext, referencedTable, referencedField, 
                        tableGroup.Value.Values.SelectMany(v => v).Distinct().ToList());
                    
                    // Indexar por valor del campo referenciado (no por PK)
                    // Buscar el campo en el dictionary usando búsqueda case-insensitive (el dictionary está en lowercase)
                    var fieldIndex = new Dictionary<string, Dictionary<string, object>>();
                    // Each referenced record is reduced to its referenced value plus one
                    // description via GetPrimaryKeyAndFirstDescriptiveField. A later record with
                    // the same value overwrites an earlier one.
                    foreach (var refRecord in referencedList)
                    {
                        var refDict = ConvertToDictionary(refRecord);
                        
                        object? fieldValue = null;
                        if (refDict.ContainsKey(referencedPropertyName))
                        {
                            fieldValue = refDict[referencedPropertyName];
                        }
                        else
                        {
                            var matchingKey = refDict.Keys.FirstOrDefault(k => 
                                k.Equals(referencedPropertyName, StringComparison.OrdinalIgnoreCase));
                            if (matchingKey != null)
                            {
                                fieldValue = refDict[matchingKey];
                            }
                        }
                        
                        if (fieldValue != null)
                        {
                            // The index key is the value's string form, so an int 5 and a string
                            // "5" meet on "5".
                            var fieldValueStr = fieldValue as string ?? fieldValue.ToString() ?? "";
                            var recordData = GetPrimaryKeyAndFirstDescriptiveField(refDict, referencedEntityType, referencedPropertyName);
                            fieldIndex[fieldValueStr] = recordData;
                        }
                    }
                    
                    fkCache[tableGroup.Key] = fieldIndex;
                }
                catch (Exception ex)
                {
                    // A failing table is only logged, and rows pointing at it simply lack that
                    // entry.
                    MyLogger.logger.Warning($"Error al cargar FKs de tabla {referencedTable}: {ex.Message}");
                }
            }

            // Construir registros con FKs expandidos
            var result = new List<object>();
            // Third pass: attach the summaries found for each row.
            foreach (var record in data)
            {
                try
                {
                    var recordDict = ConvertToDictionary(record);
                    var foreignKeysDict = new Dictionary<string, object>();

                    foreach (var fkColumn in fkColumns)
                    {
                        var propNameLower = fkColumn.PropertyName.ToLowerInvariant();
                        if (recordDict.ContainsKey(propNameLower))
                        {
                            var fkValue = recordDict[propNameLower];
                            if (fkValue != null)
                            {
                                var tableKey = $"{fkColumn.ForeignKeyTable}|{fkColumn.ForeignKeyField}";
                                // Lookup uses the same string form as the index. For example, a
                                // column value 5 finds the record indexed as "5", while "5 " with
                                // a trailing space would not.
                                var fkValueStr = fkValue as string ?? fkValue.ToString() ?? "";
                                
                                if (fkCache.ContainsKey(tableKey) && fkCache[tableKey].ContainsKey(fkValueStr))
                                {
                                    foreignKeysDict[propNameLower] = fkCache[tableKey][fkValueStr];
                                }
                            }
                        }
                    }

                    // Agregar FKs al registro
                    if (foreignKeysDict.Count > 0)
                    {
                        // "_foreignKeys" maps each lower-cased column name to its summary, and is
                        // only added when at least one value resolved.
                        recordDict["_foreignKeys"] = foreignKeysDict;
                    }

                    result.Add(recordDict);
                }
                catch (Exception ex)
                {
                    MyLogger.logger.Warning($"Error al procesar registro para FKs: {ex.Message}");
                    // If building the summary fails, the plain row dictionary is still returned.
                    var recordDict = ConvertToDictionary(record);
                    result.Add(recordDict);
                }
            }

            return result;
        }

        private async Task<List<object>> LoadAllForeignKeyRecordsAsync(
            SabioDbContext.SabioDbContext dbContext, 
            string referencedTable, 
            string referencedField,
            List<object> fkValues)
        {
            // Loads the records of the referenced table whose field value is in the list, in one
            // query. Any failure yields an empty list.
            if (fkValues.Count == 0)
            {
                return new List<object>();
            }

            try
            {
                var referencedEntityType = GetReferencedEntityType(referencedTable);
                if (referencedEntityType == null)
                {
                    return new List<object>();
                }

                var dbSetProperty = GetDbSetProperty(dbContext, referencedEntityType);
                var dbSet = dbSetProperty.GetValue(dbContext);

                var referencedProperty = referencedEntityType.GetProperty(referencedField);
                if (referencedProperty == null)
                {
                    var propertyMatch = referencedEntityType.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                        .FirstOrDefault(p => 
                        {
                            var columnAttr = p.GetCustomAttribute<System.ComponentModel.DataAnnotations.Schema.ColumnAttribute>();
                            var columnName = columnAttr?.Name ?? p.Name;
                            return columnName.Equals(referencedField, StringComparison.OrdinalIgnoreCase);
                        });
                    if (propertyMatch == null) return new List<object>();
                    referencedProperty = propertyMatch;
                }

                var query = (IQueryable)dbSet;
                // Nulls and blank strings are dropped, and the rest are converted to the
                // referenced property's type so the IN list holds matching types.
                var convertedValues = fkValues.Where(v => v != null && (!(v is string str) || !string.IsNullOrWhiteSpace(str))).Select(v => Convert.ChangeType(v, referencedProperty.PropertyType)).ToList();
                if (convertedValues.Count == 0)
                {
                    return new List<object>();
                }

                // A typed List<T> is built so Enumerable.Contains over it can be translated into a
                // SQL IN clause.
                var listType = typeof(List<>).MakeGenericType(referencedProperty.PropertyType);
                var valuesList = Activator.CreateInstance(listType);
                var addMethod = listType.GetMethod("Add");
                foreach (var val in convertedValues)
                {
                    addMethod.Invoke(valuesList, new[] { val });
                }

                var parameter = Expression.Parameter(referencedEntityType, "ref");
                var fieldAccess = Expression.Property(parameter, referencedProperty);
                var listConstant = Expression.Constant(valuesList, listType);
                // Picks Enumerable.Contains(source, value), the two-parameter overload, closed
                // over the referenced field's type.
                var containsMethod = typeof(Enumerable).GetMethods()
                    .First(m => m.Name == "Contains" && m.GetParameters().Length == 2)
                    .MakeGenericMethod(referencedProperty.PropertyType);
                var containsCall = Expression.Call(containsMethod, listConstant, fieldAccess);

                var lambda = Expression.Lambda(containsCall, parameter);
                query = ApplyWhere(query, referencedEntityType, lambda);

                var data = await ExecuteQueryAsync(query);
                return data;
            }
            catch (Exception ex)
            {
                // Any failure is logged as a warning and treated as "no referenced rows".
                MyLogger.logger.Warning($"Error al cargar registros FK de {referencedTable}.{referencedField}: {ex.Message}");
                return new List<object>();
            }
        }

        /// <summary>
        /// Builds a referenced record's summary: its referenced field (passed as pkPropertyName)
        /// under the lower-case name, plus one non-empty text field. The text field is the first of
        /// nombre, descri or label, or else the first other string property. For example, a record
        /// with numero 3, nombre "" and descri "Caja" gives numero 3 and descri "Caja".
        /// </summary>
        private Dictionary<string, object> GetPrimaryKeyAndFirstDescriptiveField(
            Dictionary<string, object> recordDict, 
            Type entityType, 
            string pkPropertyName)
        {
            var result = new Dictionary<string, object>();

            // Dictionary keys are lower-cased, so the property name is found ignoring case.
            var pkKey = recordDict.Keys.FirstOrDefault(k => k.Equals(pkPropertyName, StringComparison.OrdinalIgnoreCase));
            if (pkKey != null && recordDict.ContainsKey(pkKey))
            {
                result[pkPropertyName.ToLowerInvariant()] = recordDict[pkKey];
            }

            var properties = entityType.GetProperties(BindingFlags.Public | BindingFlags.Instance);
            // Preferred description fields, tried in this order. An empty value moves on to the
            // next.
            var camposPrioritarios = new[] { "nombre", "descri", "label" };
            foreach (var priorityField in camposPrioritarios)
            {
                var priorityProperty = properties.FirstOrDefault(p => 
                    p.Name.Equals(priorityField, StringComparison.OrdinalIgnoreCase) && p.PropertyType == typeof(string));
                if (priorityProperty != null)
                {
                    var propKey = recordDict.Keys.FirstOrDefault(k => k.Equals(priorityProperty.Name, StringComparison.OrdinalIgnoreCase));
                    if (propKey != null && recordDict.ContainsKey(propKey))
                    {
                        var value = recordDict[propKey];
                        if (value is string strValue && !string.IsNullOrEmpty(strValue))
                        {
                            result[priorityProperty.Name.ToLowerInvariant()] = value;
                            return result;
                        }
                    }
                }
            }

            // Fallback: the first non-empty string property in reflection order, skipping the
            // referenced field. With none, only the referenced value is returned.
            foreach (var prop in properties)
            {
                if (!prop.Name.Equals(pkPropertyName, StringComparison.OrdinalIgnoreCase) && prop.PropertyType == typeof(string))
                {
                    var propKey = recordDict.Keys.FirstOrDefault(k => k.Equals(prop.Name, StringComparison.OrdinalIgnoreCase));
                    if (propKey != null && recordDict.ContainsKey(propKey))
                    {
                        var value = recordDict[propKey];
                        if (value is string strValue && !string.IsNullOrEmpty(strValue))
                        {
                            result[prop.Name.ToLowerInvariant()] = value;
                            return result;
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Builds a lambda entity =&gt; key == id for a single key, or an AND of equalities for a
        /// composite key, using constants of the key types.
        /// </summary>
        private Expression BuildPrimaryKeyPredicate(Type entityType, EntityMetadataDTO metadata, object id)
        {
            var parameter = Expression.Parameter(entityType, "entity");
            
            var pkColumns = metadata.Columns.Where(c => c.IsPrimaryKey).ToList();
            if (pkColumns.Count == 0)
            {
                throw new InvalidOperationException("La entidad " + entityType.Name + " no tiene claves primarias definidas");
            }

            Expression? predicate = null;

            // A single key takes the id itself; composite keys read each part from a dictionary.
            if (pkColumns.Count == 1)
            {
                var pkColumn = pkColumns[0];
                var propertyAccess = Expression.Property(parameter, pkColumn.PropertyName);

                // Intentar conversión segura del valor con manejo de strings con padding
                object convertedId;
                try
                {
                    // A null id is rejected before any conversion.
                    if (id == null)
                    {
                        throw new ArgumentException("El ID no puede ser null para la PK " + pkColumn.PropertyName);
                    }

                    // Limpiar padding de strings antes de convertir
                    if (id is string idString && propertyAccess.Type != typeof(string))
                    {
                        // Para tipos numéricos, usar Parse directamente (Parse ignora espacios)
                        if (propertyAccess.Type == typeof(int) || propertyAccess.Type == typeof(int?))
                        {
                            // int, short and long are parsed directly, which accepts surrounding
                            // spaces. For example, " 42 " becomes 42.
                            convertedId = int.Parse(idString);
                        }
                        else if (propertyAccess.Type == typeof(short) || propertyAccess.Type == typeof(short?))
                        {
                            convertedId = short.Parse(idString);
                        }
                        else if (propertyAccess.Type == typeof(long) || propertyAccess.Type == typeof(long?))
                        {
                            convertedId = long.Parse(idString);
                        }
                        else
                        {
                            convertedId = Convert.ChangeType(id, Nullable.GetUnderlyingType(propertyAccess.Type) ?? propertyAccess.Type);
                        }
                    }
                    else
                    {
                        // Other types, including ids already typed, go through Convert.ChangeType
                        // to the key's base type.
                        convertedId = Convert.ChangeType(id, Nullable.GetUnderlyingType(propertyAccess.Type) ?? propertyAccess.Type);
                    }
                }
                catch (Exception convEx)
                {
                    MyLogger.logger.Error(convEx, $"Error al convertir ID '{id}' al tipo {propertyAccess.Type.Name} de la PK {pkColumn.PropertyName}");
                    throw new ArgumentException($"No se pudo convertir el ID '{id}' al tipo de la clave primaria {pkColumn.PropertyName} ({propertyAccess.Type.Name})", convEx);
                }

                var constant = Expression.Constant(convertedId);
                predicate = Expression.Equal(propertyAccess, constant);
            }
            else
            {
                // A composite id is read through ConvertToDictionary, so its keys are lower-cased
                // and every key column must be present.
                var idDict = ConvertToDictionary(id);
                
                foreach (var pk in pkColumns)
                {
                    var pkPropNameLower = pk.PropertyName.ToLowerInvariant();
                    if (!idDict.ContainsKey(pkPropNameLower))
                    {
                        throw new ArgumentException("Falta el valor de la clave primaria: " + pk.PropertyName);
                    }

                    var propertyAccess = Expression.Property(parameter, pk.PropertyName);
                    var pkValue = idDict[pkPropNameLower];
                    // Each part is converted to the exact property type so the equality compiles.
                    var constant = Expression.Constant(Convert.ChangeType(pkValue, propertyAccess.Type));
                    var equality = Expression.Equal(propertyAccess, constant);

                    predicate = predicate == null ? equality : Expression.AndAlso(predicate, equality);
                }
            }

            // The lambda is returned as a plain Expression and passed straight to ApplyWhere.
            return Expression.Lambda(predicate, parameter);
        }

        private IQueryable ApplyWhere(IQueryable query, Type entityType, Expression predicate)
        {
            // Queryable.Where(source, predicate) is chosen as the first two-parameter overload.
            // The predicate's parameter must be of entityType.
            var whereMethod = typeof(Queryable).GetMethods()
                .First(m => m.Name == "Where" && m.GetParameters().Length == 2)
                .MakeGenericMethod(entityType);

            return (IQueryable)whereMethod.Invoke(null, new object[] { query, predicate });
        }

        private async Task<List<object>> ExecuteQueryAsync(IQueryable query)
        {
            // ToListAsync is resolved at runtime for the query's element type, so entity rows and
            // projected rows (OpcionFila, object) all work. The query is not cancellable.
            var toListAsyncMethod = typeof(Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions)
                .GetMethods()
                .First(m => m.Name == "ToListAsync" && m.GetParameters().Length == 2)
                .MakeGenericMethod(query.ElementType);

            var task = (Task)toListAsyncMethod.Invoke(null, new object[] { query, CancellationToken.None });
            await task;
            
            // The list is read from the completed task's Result through reflection because the
            // task's generic type is only known at runtime.
            var resultProperty = task.GetType().GetProperty("Result");
            var result = resultProperty.GetValue(task);
            
            return ((System.Collections.IEnumerable)result).Cast<object>().ToList();
        }

        private async Task<int> GetQueryCountAsync(IQueryable query)
        {
            // Same pattern as ExecuteQueryAsync, returning the database count.
            var countAsyncMethod = typeof(Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions)
                .GetMethods()
                .First(m => m.Name == "CountAsync" && m.GetParameters().Length == 2)
                .MakeGenericMethod(query.ElementType);

            var task = (Task)countAsyncMethod.Invoke(null, new object[] { query, CancellationToken.None })!;
            await task;

            var resultProperty = task.GetType().GetProperty("Result");
            var result = resultProperty!.GetValue(task);

            return (int)(result ?? 0);
        }

        private async Task<IQueryable> ApplySearchFilterWithForeignKeysAsync(
            SabioDbContext.SabioDbContext dbContext,
            IQueryable query,
            Type entityType,
            EntityMetadataDTO metadata,
            string searchQuery)
        {
            // A row matches the search when any of its own fields matches, or when any foreign-key
            // column holds the key of a referenced record that matches. For example, "juan" can
            // find rows whose VENDEDOR points at a seller named Juan.
            var fkColumns = metadata.Columns.Where(c => 
                c.IsForeignKey && 
                !string.IsNullOrEmpty(c.ForeignKeyTable) && 
                !string.IsNullOrEmpty(c.ForeignKeyField)).ToList();

            var parameter = Expression.Parameter(entityType, "x");
            // Condición sobre campos directos de la entidad
            Expression? directFieldsExpression = CreateSearchExpression(entityType, searchQuery, parameter);
            
            // Without foreign keys only the direct-field condition applies. If that is empty, the
            // query is returned unfiltered.
            if (fkColumns.Count == 0)
            {
                if (directFieldsExpression == null)
                    return query;
                
                var lambda0 = Expression.Lambda(directFieldsExpression, parameter);
                var whereMethod0 = typeof(Queryable).GetMethods()
                    .First(m => m.Name == "Where" && m.GetParameters().Length == 2)
                    .MakeGenericMethod(entityType);
                return (IQueryable)whereMethod0.Invoke(null, new object[] { query, lambda0 })!;
            }

            var matchingFkIds = new Dictionary<string, HashSet<object>>();
            
            // One query per foreign-key column: search the referenced table, then collect the
            // referenced values of every hit.
            foreach (var fkColumn in fkColumns)
            {
                try
                {
                    var referencedEntityType = GetReferencedEntityType(fkColumn.ForeignKeyTable);
                    if (referencedEntityType == null) continue;

                    var dbSetProperty = GetDbSetProperty(dbContext, referencedEntityType);
                    var dbSet = dbSetProperty.GetValue(dbContext);
                    if (dbSet == null) continue;

                    var searchQueryableGeneric = (IQueryable)dbSet;
                    
                    // Referenced tables are searched with ApplySearchFilter. There, a numeric term
                    // compares numeric columns only for equality.
                    searchQueryableGeneric = ApplySearchFilter(searchQueryableGeneric, referencedEntityType, searchQuery);

                    // All matching referenced rows are loaded to read their referenced values.
                    var matchingIds = await ExecuteQueryAsync(searchQueryableGeneric);
                    
                    // Buscar la propiedad referenciada por nombre o por el nombre de columna mapeado
                    var referencedProperty = referencedEntityType.GetProperty(fkColumn.ForeignKeyField);
                    if (referencedProperty == null)
                    {
                        referencedProperty = referencedEntityType.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                            .FirstOrDefault(p => 
                            {
                                var columnAttr = p.GetCustomAttribute<System.ComponentModel.DataAnnotations.Schema.ColumnAttribute>();
                                var columnName = columnAttr?.Name ?? p.Name;
                                return columnName.Equals(fkColumn.ForeignKeyField, StringComparison.OrdinalIgnoreCase);
                            });
                    }
                    
                    // Only columns whose referenced field resolves and has at least one hit add a
                    // condition.
                    if (referencedProperty != null)
                    {
                        var fkValues = new HashSet<object>();
                        foreach (var matchingRecord in matchingIds)
                        {
                            var recordDict = ConvertToDictionary(matchingRecord);
                            var key = recordDict.Keys.FirstOrDefault(k => k.Equals(referencedProperty.Name, StringComparison.OrdinalIgnoreCase));
                            if (key != null && recordDict.ContainsKey(key))
                            {
                                var referencedValue = recordDict[key];
                                if (referencedValue != null)
                                {
                                    fkValues.Add(referencedValue);
                                }
                            }
                        }

                        if (fkValues.Count > 0)
                        {
                            // Any failure for a column is swallowed by the empty catch below, and
                            // that column simply adds no condition.
                            matchingFkIds[fkColumn.PropertyName] = fkValues;
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
            
            // The final filter is the direct-field condition OR'ed with one IN condition per
            // foreign-key column with hits.
            var combinedOrExpr = directFieldsExpression;
            
            foreach (var fkMatch in matchingFkIds)
            {
                var fkColumn = fkColumns.First(c => c.PropertyName == fkMatch.Key);
                var property = entityType.GetProperty(fkColumn.PropertyName);
                if (property == null) continue;

                var propertyAccess = Expression.Property(parameter, property);
                
                var containsMethod = typeof(Enumerable).GetMethods()
                    .First(m => m.Name == "Contains" && m.GetParameters().Length == 2)
                    .MakeGenericMethod(property.PropertyType);

                // The value list is typed as the column type so Contains can be translated to IN.
                var listType = typeof(List<>).MakeGenericType(property.PropertyType);
                var valuesList = Activator.CreateInstance(listType);
                var addMethod = listType.GetMethod("Add");

                foreach (var value in fkMatch.Value)
                {
                    try
                    {
                        // Values are converted to the column's base type. Values that fail
                        // conversion are skipped silently.
                        var convertedValue = Convert.ChangeType(value, Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType);
                        addMethod.Invoke(valuesList, new[] { convertedValue });
                    }
                    catch { }
                }

                var listConstant = Expression.Constant(valuesList, listType);
                var containsCall = Expression.Call(containsMethod, listConstant, propertyAccess);
                
                if (combinedOrExpr == null)
                {
                    combinedOrExpr = containsCall;
                }
                else
                {
                    combinedOrExpr = Expression.OrElse(combinedOrExpr, containsCall);
                }
            }

            // With nothing to match, the query is returned unfiltered instead of empty.
            if (combinedOrExpr == null)
                return query;

            var lambda = Expression.Lambda(combinedOrExpr, parameter);
            var whereMethod = typeof(Queryable).GetMethods()
                .First(m => m.Name == "Where" && m.GetParameters().Length == 2)
                .MakeGenericMethod(entityType);
            
            return (IQueryable)whereMethod.Invoke(null, new object[] { query, lambda });
        }

        private Expression? CreateSearchExpression(Type entityType, string searchQuery, ParameterExpression parameter)
        {
            // Only string properties and the listed numeric types, nullable or not, take part in
            // the search.
            var searchableProperties = entityType.GetProperties()
                .Where(p => p.CanRead && 
                    (p.PropertyType == typeof(string) || 
                     p.PropertyType == typeof(int) || p.PropertyType == typeof(int?) ||
                     p.PropertyType == typeof(long) || p.PropertyType == typeof(long?) ||
                     p.PropertyType == typeof(short) || p.PropertyType == typeof(short?) ||
                     p.PropertyType == typeof(decimal) || p.PropertyType == typeof(decimal?) ||
                     p.PropertyType == typeof(double) || p.PropertyType == typeof(double?) ||
                     p.PropertyType == typeof(float) || p.PropertyType == typeof(float?)))
                .ToList();

            if (!searchableProperties.Any())
                return null;

            // The trimmed term is used for every property.
            var searchTerm = searchQuery.Trim();
            Expression? orExpression = null;

            foreach (var prop in searchableProperties)
            {
                try
                {
                    // Errors for one property are swallowed so the others still contribute.
                    var propertyAccess = Expression.Property(parameter, prop);
                    Expression? conversion = null;

                    // Para strings, comparación directa sin conversiones
                    if (prop.PropertyType == typeof(string))
                    {
                        // Strings are compared as they are, with a null check added further down.
                        conversion = propertyAccess;
                    }
                    else
                    {
                        // Para números, intentar parsear el searchTerm a número primero
                        if (TryParseNumeric(searchTerm, out var numericValue)
                            && ConstanteNumerica(numericValue, prop.PropertyType) is Expression numericConstant)
                        {
                            // A numeric term also gives an exact equality on numeric columns that
                            // can hold it. For example, "12" matches a value of 12 on an int
                            // column, besides the text contains below.
                            var numericEquals = Expression.Equal(propertyAccess, numericConstant);
                            if (orExpression == null)
                                orExpression = numericEquals;
                            else
                                orExpression = Expression.OrElse(orExpression, numericEquals);
                        }

                        // Convertir a string para búsqueda con Contains
                        var underlyingType = Nullable.GetUnderlyingType(prop.PropertyType);
                        // The Convert.ToString overload is chosen on the non-nullable type.
                        var typeToConvert = underlyingType ?? prop.PropertyType;
                        
                        // Buscar método ToString()
                        var toStringMethod = typeof(Convert).GetMethod("ToString", new[] { typeToConvert });
                        
                        // Nullable numbers become HasValue ? Convert.ToString(Value) : "", so null
                        // values never match.
                        if (toStringMethod != null)
                        {
                            // Si es nullable, verificar que no sea null antes de aplicar ToString
                            if (underlyingType != null)
                            {
                                // Obtener HasValue y Value como PropertyInfo
                                var hasValueProp = prop.PropertyType.GetProperty("HasValue");
                                var valueProp = prop.PropertyType.GetProperty("Value");
                                
                                if (hasValueProp != null && valueProp != null)
                                {
                                    var hasValueAccess = Expression.Property(propertyAccess, hasValueProp);
                                    var valueAccess = Expression.Property(propertyAccess, valueProp);
                                    var toStringExpression = Expression.Call(toStringMethod, valueAccess);
                                    
                                    // Crear expresión condicional directamente con el string vacío o el resultado
                                    var emptyString = Expression.Constant(string.Empty, typeof(string));
                                    // The conditional keeps the expression's type as string for
                                    // both branches.
                                    conversion = Expression.Condition(hasValueAccess, toStringExpression, emptyString);
                                }
                            }
                            else
                            {
                                // No es nullable, aplicar ToString() directamente
                                conversion = Expression.Call(toStringMethod, propertyAccess);
                            }
                        }
                        else if (underlyingType == null)
                        {
                            // Si no es nullable y no tiene ToString específico, convertir a object y usar ToString()
                            var objectConversion = Expression.Convert(propertyAccess, typeof(object));
                            var objectToStringMethod = typeof(object).GetMethod("ToString", Type.EmptyTypes);
                            if (objectToStringMethod != null)
                            {
                                conversion = Expression.Call(objectConversion, objectToStringMethod);
                            }
                        }
                    }

                    if (conversion == null)
                        continue;

                    // Crear expresión Contains (búsqueda "contiene")
                    var containsMethod = typeof(string).GetMethod("Contains", new[] { typeof(string) });
                    
                    if (containsMethod == null)
                    {
                        continue;
                    }

                    // Para strings: agregar validación de null y usar ToLower() para insensibilidad a mayúsculas
                    // Evaluación lógica: (prop != null) AND (prop.ToLower().Contains(searchTerm.ToLower()))
                    Expression compareExpression;
                    // String columns get a null check plus ToLower on both sides, so the search
                    // ignores case.
                    if (prop.PropertyType == typeof(string))
                    {
                        // Validar que el campo no sea null antes de aplicar ToLower()
                        var nullConstant = Expression.Constant(null, typeof(string));
                        var notNullCheck = Expression.NotEqual(conversion, nullConstant);
                        
                        // Aplicar ToLower() para búsqueda insensible a mayúsculas
                        var toLowerMethod = typeof(string).GetMethod("ToLower", Type.EmptyTypes);
                        var toLowerExpression = Expression.Call(conversion, toLowerMethod);
                        // The term is lowered once here instead of inside the query.
                        var searchTermLower = searchTerm.ToLower();
                        var searchTermConstant = Expression.Constant(searchTermLower, typeof(string));
                        var containsCall = Expression.Call(toLowerExpression, containsMethod, searchTermConstant);
                        
                        // Combinar: NotNull AND Contains (AndAlso evalúa el segundo solo si el primero es true)
                        compareExpression = Expression.AndAlso(notNullCheck, containsCall);
                    }
                    else
                    {
                        // For numbers the contains test is on the text form. For example, "12"
                        // also matches 112 and 120.
                        var searchTermConstant = Expression.Constant(searchTerm, typeof(string));
                        compareExpression = Expression.Call(conversion, containsMethod, searchTermConstant);
                    }
                    
                    // Combinar expresiones con OR
                    if (orExpression == null)
                        orExpression = compareExpression;
                    else
                        orExpression = Expression.OrElse(orExpression, compareExpression);
                }
                catch
                {
                }
            }
            
            return orExpression;
        }

        /// <summary>
        /// Search used on referenced tables. A numeric term searches text and numeric columns; any
        /// other term searches text columns only.
        /// </summary>
        private IQueryable ApplySearchFilter(
            IQueryable query,
            Type entityType,
            string searchQuery)
        {
            try
            {
                // Primero verificar si el searchQuery es numérico
                var isNumericSearch = TryParseNumeric(searchQuery.Trim(), out _);
                
                // Obtener propiedades en las que se puede buscar
                List<PropertyInfo> searchableProperties;
                // Here numeric columns are compared only by equality, with no text contains as in
                // CreateSearchExpression.
                if (isNumericSearch)
                {
                    // Si es numérico, incluir propiedades numéricas y de texto
                    searchableProperties = entityType.GetProperties()
                        .Where(p => p.CanRead && 
                            (p.PropertyType == typeof(string) || 
                             p.PropertyType == typeof(int) || p.PropertyType == typeof(int?) ||
                             p.PropertyType == typeof(long) || p.PropertyType == typeof(long?) ||
                             p.PropertyType == typeof(short) || p.PropertyType == typeof(short?) ||
                             p.PropertyType == typeof(decimal) || p.PropertyType == typeof(decimal?) ||
                             p.PropertyType == typeof(double) || p.PropertyType == typeof(double?) ||
                             p.PropertyType == typeof(float) || p.PropertyType == typeof(float?)))
                        .ToList();
                }
                else
                {
                    // Si es texto, solo buscar en propiedades string
                    searchableProperties = entityType.GetProperties()
                        .Where(p => p.CanRead && p.PropertyType == typeof(string))
                        .ToList();
                }

                // An entity with no searchable columns is returned unfiltered.
                if (!searchableProperties.Any())
                    return query;

                // Crear el parámetro lambda
                var parameter = Expression.Parameter(entityType, "x");
                var searchTerm = searchQuery.Trim();

                // Crear expresiones OR para cada propiedad
                Expression? orExpression = null;
                
                foreach (var prop in searchableProperties)
                {
                    try
                    {
                        // Obtener acceso a la propiedad: x.PropertyName
                        var propertyAccess = Expression.Property(parameter, prop);
                        
                        // Contains solo se aplica a propiedades string
                        if (prop.PropertyType == typeof(string))
                        {
                            // Evaluación lógica: (prop != null) AND (prop.ToLower().Contains(searchTerm.ToLower()))
                            var nullConstant = Expression.Constant(null, typeof(string));
                            var notNullCheck = Expression.NotEqual(propertyAccess, nullConstant);
                            
                            // Obtener ToLower() de la propiedad (insensible a mayúsculas)
                            var toLowerMethod = typeof(string).GetMethod("ToLower", Type.EmptyTypes);
                            if (toLowerMethod != null)
                            {
                                var toLowerExpression = Expression.Call(propertyAccess, toLowerMethod);
                                
                                var containsMethod = typeof(string).GetMethod("Contains", new[] { typeof(string) });
                                
                                if (containsMethod != null)
                                {
                                    // Comparar: prop.ToLower().Contains(searchTerm.ToLower())
                                    var searchTermLower = searchTerm.ToLower();
                                    var searchTermConstant = Expression.Constant(searchTermLower, typeof(string));
                                    var containsCall = Expression.Call(toLowerExpression, containsMethod, searchTermConstant);
                                    
                                    // Combinar: NotNull AND Contains (AndAlso evalúa el segundo solo si el primero es true)
                                    var combinedExpression = Expression.AndAlso(notNullCheck, containsCall);
                                    
                                    if (orExpression == null)
                                    {
                                        orExpression = combinedExpression;
                                    }
                                    else
                                    {
                                        orExpression = Expression.OrElse(orExpression, combinedExpression);
                                    }
                                }
                            }
                        }
                        else if (isNumericSearch && TryParseNumeric(searchTerm, out var numericValue)
                            && ConstanteNumerica(numericValue, prop.PropertyType) is Expression numericConstant)
                        {
                            // Si NO es string pero el searchTerm es numérico, comparación exacta directa
                            var numericEquals = Expression.Equal(propertyAccess, numericConstant);
                            
                            if (orExpression == null)
                            {
                                orExpression = numericEquals;
                            }
                            else
                            {
                                orExpression = Expression.OrElse(orExpression, numericEquals);
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Continuar con la siguiente propiedad
                    }
                }

                // Si no se pudo crear ninguna expresión válida, devolver query sin filtrar
                if (orExpression == null)
                {
                    // If no condition could be built, the query is returned without a filter.
                    return query;
                }

                // Crear lambda y aplicarlo
                var lambda = Expression.Lambda(orExpression, parameter);
                var whereMethod = typeof(Queryable).GetMethods()
                    .First(m => m.Name == "Where" && m.GetParameters().Length == 2)
                    .MakeGenericMethod(entityType);

                var resultQuery = (IQueryable)whereMethod.Invoke(null, new object[] { query, lambda });
                return resultQuery;
            }
            catch (Exception)
            {
                // En caso de error general, devolver query sin filtrar
                return query;
            }
        }
        
        /// <summary>
        /// Intenta parsear un string a un valor numérico.
        /// </summary>
        private bool TryParseNumeric(string searchTerm, out object numericValue)
        {
            // The out value is null whenever the method returns false.
            numericValue = null;
            
            // Intentar parsear como int
            var cleanTerm = searchTerm.Replace(",", "").Replace(".", "").Trim();
            // Commas and dots are removed before the integer attempts. For example, "1.234" gives
            // 1234 and "1.5" gives the integer 15.
            if (int.TryParse(cleanTerm, out var intVal))
            {
                numericValue = intVal;
                return true;
            }
            
            // Intentar parsear como long
            if (long.TryParse(cleanTerm, out var longVal))
            {
                numericValue = longVal;
                return true;
            }
            
            // Intentar parsear como decimal
            if (decimal.TryParse(searchTerm, System.Globalization.NumberStyles.Any, 
                System.Globalization.CultureInfo.InvariantCulture, out var decVal))
            {
                // The decimal attempt uses the original text and NumberStyles.Any, so it only runs
                // when the cleaned text is not an integer, for example a value beyond the long
                // range or with an exponent.
                numericValue = decVal;
                return true;
            }
            
            // Intentar parsear como double
            if (double.TryParse(searchTerm, System.Globalization.NumberStyles.Any, 
                System.Globalization.CultureInfo.InvariantCulture, out var dblVal))
            {
                numericValue = dblVal;
                return true;
            }
            
            return false;
        }

        /// <summary>
        /// Constante del tipo de la propiedad para un valor numérico; null si no entra en el tipo.
        /// </summary>
        private static Expression? ConstanteNumerica(object numericValue, Type propertyType)
        {
            // Conversion uses the column's base type, while the constant keeps the full property
            // type so it can be compared directly with a nullable column.
            var tipoBase = Nullable.GetUnderlyingType(propertyType) ?? propertyType;
            try
            {
                var convertido = Convert.ChangeType(numericValue, tipoBase, CultureInfo.InvariantCulture);
                // A value that does not fit returns null and that column is skipped. For example,
                // 70000 does not fit a short column.
                return Expression.Constant(convertido, propertyType);
            }
            catch (OverflowException)
            {
                return null;
            }
        }

        /// <summary>
        /// Case-sensitive Contains over every readable string property, OR'ed together, with no
        /// null checks. Errors per property are logged, and a general failure returns the query
        /// unfiltered.
        /// </summary>
        private IQueryable ApplySearchFilterWithContains(
            IQueryable query,
            Type entityType,
            string searchQuery)
        {
            try
            {
                // Fallback: Solo buscar en campos de texto con Contains
                var stringProperties = entityType.GetProperties()
                    .Where(p => p.PropertyType == typeof(string) && p.CanRead)
                    .ToList();

                if (!stringProperties.Any())
                {
                    return query;
                }

                var parameter = Expression.Parameter(entityType, "x");
                var searchTerm = searchQuery.Trim();

                Expression? orExpression = null;

                foreach (var prop in stringProperties)
                {
                    try
                    {
                        var propertyAccess = Expression.Property(parameter, prop);
                        
                        // The single-string Contains overload is used so the call can be
                        // translated.
                        var containsMethod = typeof(string).GetMethod("Contains", new[] { typeof(string) }, null);
                        if (containsMethod == null)
                        {
                            continue;
                        }

                        var searchTermConstant = Expression.Constant(searchTerm, typeof(string));
                        var compareExpression = Expression.Call(propertyAccess, containsMethod, searchTermConstant);
                        
                        if (orExpression == null)
                        {
                            orExpression = compareExpression;
                        }
                        else
                        {
                            orExpression = Expression.OrElse(orExpression, compareExpression);
                        }
                    }
                    catch (Exception ex)
                    {
                        MyLogger.logger.Warning($"Error al crear expresión Contains para propiedad {prop.Name}: {ex.Message}");
                    }
                }

                if (orExpression == null)
                {
                    return query;
                }

                var lambda = Expression.Lambda(orExpression, parameter);
                var whereMethod = typeof(Queryable).GetMethods()
                    .First(m => m.Name == "Where" && m.GetParameters().Length == 2)
                    .MakeGenericMethod(entityType);

                return (IQueryable)whereMethod.Invoke(null, new object[] { query, lambda });
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, $"Error en fallback ApplySearchFilterWithContains para {entityType.Name}: {ex.Message}");
                return query;
            }
        }

        /// <summary>
        /// Keys that differ only by case collapse into one. For example, "Nombre" and "NOMBRE"
        /// become "nombre", and the later one in enumeration order wins.
        /// </summary>
        private Dictionary<string, object?> NormalizeKeysToLowercase(Dictionary<string, object?> dict)
        {
            var result = new Dictionary<string, object?>();
            foreach (var kvp in dict)
            {
                // Invariant lower-casing keeps the key the same whatever the server culture.
                var lowerKey = kvp.Key.ToLowerInvariant();
                result[lowerKey] = kvp.Value;
            }
            return result;
        }

        /// <summary>
        /// Normalises any payload or entity to a lower-cased dictionary of plain .NET values.
        /// Dictionaries and JSON objects are copied, and other objects are read through their
        /// public properties.
        /// </summary>
        private Dictionary<string, object?> ConvertToDictionary(object obj)
        {
            var result = new Dictionary<string, object?>();

            // Nested JsonElement values inside a dictionary are turned into native values.
            if (obj is Dictionary<string, object?> dict)
            {
                foreach (var kvp in dict)
                {
                    result[kvp.Key] = ConvertJsonElementToNativeType(kvp.Value);
                }
                return NormalizeKeysToLowercase(result);
            }

            if (obj is JsonElement jsonElem)
            {
                // A JSON object is deserialised into a dictionary whose values are JsonElements,
                // which are then converted one by one.
                var parsed = JsonSerializer.Deserialize<Dictionary<string, object?>>(jsonElem.GetRawText()) ?? new Dictionary<string, object?>();
                foreach (var kvp in parsed)
                {
                    result[kvp.Key] = ConvertJsonElementToNativeType(kvp.Value);
                }
                return NormalizeKeysToLowercase(result);
            }

            // For entity instances every public property is read, including navigation properties.
            var properties = obj.GetType().GetProperties();
            foreach (var prop in properties)
            {
                var value = prop.GetValue(obj);
                // Null properties are left out, so required-field validation reports them as "not
                // present" rather than "null".
                if (value != null)
                {
                    result[prop.Name] = ConvertJsonElementToNativeType(value);
                }
            }

            return NormalizeKeysToLowercase(result);
        }

        /// <summary>
        /// Turns JsonElements into native values and walks nested dictionaries and lists. Other
        /// values pass through unchanged.
        /// </summary>
        private object ConvertJsonElementToNativeType(object? value)
        {
            if (value == null)
                return null;

            // A JSON number becomes an int when it fits and a double otherwise. For example, 3
            // becomes int 3, while 1.5 and 3000000000 become doubles.
            if (value is JsonElement jsonElement)
            {
                return ExtractValueFromJsonElement(jsonElement, typeof(object));
            }

            if (value is Dictionary<string, object?> dict)
            {
                var result = new Dictionary<string, object?>();
                foreach (var kvp in dict)
                {
                    result[kvp.Key] = ConvertJsonElementToNativeType(kvp.Value);
                }
                return result;
            }

            // Lists are rebuilt as List<object> with each item converted.
            if (value is System.Collections.IList list)
            {
                var resultList = new List<object>();
                foreach (var item in list)
                {
                    resultList.Add(ConvertJsonElementToNativeType(item)!);
                }
                return resultList;
            }

            return value;
        }

        /// <summary>
        /// Builds the entity type from a dictionary or object through a JSON round trip. An object
        /// already of that type is returned as is.
        /// </summary>
        private object ConvertToEntityType(object source, Type targetType)
        {
            if (source.GetType() == targetType)
            {
                return source;
            }

            // Case-insensitive names let the lower-cased dictionary keys fill properties such as
            // Nombre.
            var options = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            };

            // The source is serialised as it stands and then read back as the target type.
            var json = JsonSerializer.Serialize(source);
            var result = JsonSerializer.Deserialize(json, targetType, options);
            
            if (result == null)
            {
                throw new InvalidOperationException("No se pudo convertir el objeto al tipo " + targetType.Name);
            }

            return result;
        }

        /// <summary>
        /// Copia los valores de <paramref name="source"/> sobre la entidad y devuelve los
        /// nombres de las propiedades que cambiaron, marcándolas como modificadas.
        /// </summary>
        private List<string> UpdateEntityProperties(object target, object source, Type entityType, DbContext? dbContext = null)
        {
            // The source is normalised first, so keys are lower-cased and JSON values are native.
            var sourceDict = ConvertToDictionary(source);
            var updatedProperties = new List<string>();
            var propertyMap = entityType.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .ToDictionary(p => p.Name, p => p, StringComparer.OrdinalIgnoreCase);

            foreach (var kvp in sourceDict)
            {
                // Property lookup ignores case. Unknown keys and read-only properties are skipped,
                // so extra payload fields are harmless.
                if (!propertyMap.TryGetValue(kvp.Key, out var property))
                {
                    property = entityType.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                        .FirstOrDefault(p => string.Equals(p.Name, kvp.Key, StringComparison.OrdinalIgnoreCase));
                }

                if (property == null || !property.CanWrite)
                {
                    continue;
                }

                try
                {
                    object? newValue;
                    var targetType = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;

                    // Null only reaches reference or Nullable<T> properties. A non-nullable value
                    // property keeps its current value.
                    if (kvp.Value == null)
                    {
                        // Un tipo de valor no nullable no puede recibir null: se deja como está
                        if (property.PropertyType.IsValueType && Nullable.GetUnderlyingType(property.PropertyType) == null)
                        {
                            continue;
                        }
                        newValue = null;
                    }
                    else if (kvp.Value is JsonElement jsonElement)
                    {
                        newValue = ExtractValueFromJsonElement(jsonElement, targetType);
                    }
                    else if (property.PropertyType.IsAssignableFrom(kvp.Value.GetType()))
                    {
                        newValue = kvp.Value;
                    }
                    else
                    {
                        // Mismatched types are converted to the property's base type. For example,
                        // int 3 becomes short 3 and double 1.5 becomes decimal 1.5.
                        newValue = Convert.ChangeType(kvp.Value, targetType);
                    }

                    // Only real differences count, compared as boxed values. For example, a stored
                    // "ABC  " and a new "ABC" differ and are written, while an equal int is
                    // skipped.
                    var currentValue = property.GetValue(target);
                    if (!Equals(currentValue, newValue))
                    {
                        property.SetValue(target, newValue);
                        updatedProperties.Add(property.Name);

                        // Each changed property is flagged on the tracker. An Unchanged or
                        // Detached entry is promoted to Modified, and tracker errors are ignored.
                        if (dbContext != null)
                        {
                            try
                            {
                                var entry = dbContext.Entry(target);
                                if (entry.State == EntityState.Unchanged || entry.State == EntityState.Detached)
                                {
                                    entry.State = EntityState.Modified;
                                }

                                var propEntry = entry.Property(property.Name);
                                if (propEntry != null)
                                {
                                    propEntry.IsModified = true;
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A conversion failure skips only that property, so the rest of the payload is
                    // still applied.
                    MyLogger.logger.Warning($"  ❌ No se pudo actualizar propiedad {kvp.Key} -> {property.Name}: {ex.Message}");
                }
            }

            return updatedProperties;
        }

        /// <summary>
        /// Reads a JsonElement as the requested type. Numbers may also arrive as strings, and any
        /// failure is logged and rethrown.
        /// </summary>
        private object? ExtractValueFromJsonElement(JsonElement jsonElement, Type targetType)
        {
            try
            {
                // For untyped targets, objects and arrays come back as their raw JSON text.
                if (targetType == typeof(object))
                {
                    return jsonElement.ValueKind switch
                    {
                        JsonValueKind.True => true,
                        JsonValueKind.False => false,
                        JsonValueKind.Number => jsonElement.TryGetInt32(out var entero) ? entero : (object)jsonElement.GetDouble(),
                        JsonValueKind.String => jsonElement.GetString() ?? string.Empty,
                        JsonValueKind.Null => null,
                        _ => jsonElement.GetRawText()
                    };
                }

                // "true" or "false" as strings are accepted. Other kinds fall to GetBoolean, which
                // throws.
                if (targetType == typeof(bool) || targetType == typeof(bool?))
                {
                    if (jsonElement.ValueKind == JsonValueKind.True) return true;
                    if (jsonElement.ValueKind == JsonValueKind.False) return false;
                    if (jsonElement.ValueKind == JsonValueKind.String && bool.TryParse(jsonElement.GetString(), out var boolValue))
                    {
                        return boolValue;
                    }
                    return jsonElement.GetBoolean();
                }

                if (targetType == typeof(int) || targetType == typeof(int?))
                {
                    // GetInt32 throws for fractional or out-of-range numbers. For example, 1.5
                    // does not become 1.
                    if (jsonElement.ValueKind == JsonValueKind.Number) return jsonElement.GetInt32();
                    if (jsonElement.ValueKind == JsonValueKind.String && int.TryParse(jsonElement.GetString(), out var intValue))
                    {
                        return intValue;
                    }
                    throw new InvalidOperationException("No se pudo convertir JsonElement a int");
                }

                if (targetType == typeof(short) || targetType == typeof(short?))
                {
                    if (jsonElement.ValueKind == JsonValueKind.Number) return jsonElement.GetInt16();
                    if (jsonElement.ValueKind == JsonValueKind.String && short.TryParse(jsonElement.GetString(), out var shortValue))
                    {
                        return shortValue;
                    }
                    throw new InvalidOperationException("No se pudo convertir JsonElement a short");
                }

                if (targetType == typeof(long) || targetType == typeof(long?))
                {
                    if (jsonElement.ValueKind == JsonValueKind.Number) return jsonElement.GetInt64();
                    if (jsonElement.ValueKind == JsonValueKind.String && long.TryParse(jsonElement.GetString(), out var longValue))
                    {
                        return longValue;
                    }
                    throw new InvalidOperationException("No se pudo convertir JsonElement a long");
                }

                if (targetType == typeof(decimal) || targetType == typeof(decimal?))
                {
                    if (jsonElement.ValueKind == JsonValueKind.Number) return jsonElement.GetDecimal();
                    if (jsonElement.ValueKind == JsonValueKind.String && decimal.TryParse(jsonElement.GetString(), out var decimalValue))
                    {
                        return decimalValue;
                    }
                    throw new InvalidOperationException("No se pudo convertir JsonElement a decimal");
                }

                if (targetType == typeof(double) || targetType == typeof(double?))
                {
                    if (jsonElement.ValueKind == JsonValueKind.Number) return jsonElement.GetDouble();
                    if (jsonElement.ValueKind == JsonValueKind.String && double.TryParse(jsonElement.GetString(), out var doubleValue))
                    {
                        return doubleValue;
                    }
                    throw new InvalidOperationException("No se pudo convertir JsonElement a double");
                }

                if (targetType == typeof(DateTime) || targetType == typeof(DateTime?))
                {
                    // Dates are accepted only as strings and parsed with the current culture.
                    if (jsonElement.ValueKind == JsonValueKind.String && DateTime.TryParse(jsonElement.GetString(), out var dateValue))
                    {
                        return dateValue;
                    }
                    throw new InvalidOperationException("No se pudo convertir JsonElement a DateTime");
                }

                // Non-string JSON becomes its raw text without quotes. For example, the number 12
                // becomes "12".
                if (targetType == typeof(string))
                {
                    if (jsonElement.ValueKind == JsonValueKind.String)
                    {
                        return jsonElement.GetString();
                    }
                    return jsonElement.GetRawText().Trim('"');
                }

                // Any other type is deserialised from the raw JSON.
                return JsonSerializer.Deserialize(jsonElement.GetRawText(), targetType);
            }
            catch (Exception ex)
            {
                MyLogger.logger.Warning("Error al extraer valor de JsonElement para tipo " + targetType.Name + ": " + ex.Message);
                throw;
            }
        }

        private void ValidateRequiredFields(Dictionary<string, object?> entityDict, EntityMetadataDTO metadata)
        {
            // Key columns are exempt because they may be generated. Every other required column
            // must be present, non-null and, for text, not blank. A numeric zero passes.
            var requiredColumns = metadata.Columns.Where(c => c.IsRequired && !c.IsPrimaryKey).ToList();

            foreach (var column in requiredColumns)
            {
                var key = column.PropertyName.ToLowerInvariant();
                if (!entityDict.ContainsKey(key))
                {
                    throw new ArgumentException($"El campo requerido '{column.PropertyName}' (o '{column.DisplayName}') no está presente en los datos enviados");
                }

                var value = entityDict[key];
                // Only explicit nulls reach here, since objects converted through their properties
                // omit null values.
                if (value == null)
                {
                    throw new ArgumentException($"El campo requerido '{column.PropertyName}' (o '{column.DisplayName}') no puede ser null");
                }

                // Whitespace-only text counts as empty.
                if (value is string texto && string.IsNullOrWhiteSpace(texto))
                {
                    throw new ArgumentException($"El campo requerido '{column.PropertyName}' (o '{column.DisplayName}') no puede estar vacío");
                }
            }
        }

        /// <summary>
        /// Verifica que cada FK informada exista en la tabla referenciada. En
        /// modificaciones se omiten las FK que no vienen o que no cambiaron.
        /// </summary>
        private async Task ValidateForeignKeysAsync(
            SabioDbContext.SabioDbContext dbContext,
            Type entityType,
            EntityMetadataDTO metadata,
            Dictionary<string, object?> entityDict,
            object? existingEntity = null)
        {
            // Columns without a referenced table are not checked.
            var fkColumns = metadata.Columns.Where(c => c.IsForeignKey && !string.IsNullOrEmpty(c.ForeignKeyTable)).ToList();

            foreach (var fkColumn in fkColumns)
            {
                var key = fkColumn.PropertyName.ToLowerInvariant();

                // On updates an absent or unchanged value is skipped. Equals compares boxed
                // values, so a stored short 3 against a payload int 3 counts as changed and is
                // checked again.
                if (existingEntity != null)
                {
                    var property = entityType.GetProperty(fkColumn.PropertyName);
                    if (property != null)
                    {
                        var currentValue = property.GetValue(existingEntity);
                        if (!entityDict.ContainsKey(key)
                            || (entityDict.ContainsKey(key) && currentValue != null && currentValue.Equals(entityDict[key])))
                        {
                            continue;
                        }
                    }
                }

                if (!entityDict.ContainsKey(key))
                {
                    continue;
                }

                var fkValue = entityDict[key];
                // Null passes only for nullable columns.
                if (fkValue == null && fkColumn.IsNullable)
                {
                    continue;
                }

                var referencedEntityType = GetReferencedEntityType(fkColumn.ForeignKeyTable);
                if (referencedEntityType == null)
                {
                    MyLogger.logger.Warning("No se encontró entidad para tabla " + fkColumn.ForeignKeyTable + " en validación FK");
                    continue;
                }

                var dbSet = GetDbSetProperty(dbContext, referencedEntityType).GetValue(dbContext);
                var query = (IQueryable)dbSet!;

                // Unlike the read paths, the referenced field is matched by property name only. A
                // missing property is logged and the column is skipped.
                var referencedProperty = referencedEntityType.GetProperty(fkColumn.ForeignKeyField);
                if (referencedProperty == null)
                {
                    MyLogger.logger.Warning("No se encontró propiedad " + fkColumn.ForeignKeyField + " en " + referencedEntityType.Name);
                    continue;
                }

                var parameter = Expression.Parameter(referencedEntityType, "ref");
                var fieldAccess = Expression.Property(parameter, referencedProperty);
                // The value is converted to the referenced property's type so the equality
                // compiles.
                var constant = Expression.Constant(Convert.ChangeType(fkValue, referencedProperty.PropertyType));
                var equality = Expression.Equal(fieldAccess, constant);
                var lambda = Expression.Lambda(equality, parameter);
                query = ApplyWhere(query, referencedEntityType, lambda);

                // All matching referenced rows are read; only whether any exist matters.
                var matches = await ExecuteQueryAsync(query);
                if (matches.Count == 0)
                {
                    throw new ArgumentException($"Foreign Key inválida: El valor '{fkValue}' para el campo '{fkColumn.PropertyName}' no existe en la tabla '{fkColumn.ForeignKeyTable}' (campo '{fkColumn.ForeignKeyField}')");
                }
            }
        }

        /// <summary>
        /// Maps a table name to its model type. The normalised class name is tried first, then a
        /// scan of Model classes comparing their [Table] name or class name to the table, ignoring
        /// case. Returns null when nothing matches.
        /// </summary>
        private Type? GetReferencedEntityType(string tableName)
        {
            try
            {
                // For example, "CAJAS" normalises to "CajasModel". Lookup errors are swallowed so
                // the [Table] scan can still run.
                var normalizedName = NormalizeEntityName(tableName);
                try
                {
                    var type = GetEntityType(normalizedName);
                    if (type != null)
                    {
                        return type;
                    }
                }
                catch (Exception)
                {
                }

                // Only non-abstract classes in the SabioDbContext namespace whose names end in
                // "Model" are considered.
                var assembly = typeof(SabioDbContext.SabioDbContext).Assembly;
                var modelTypes = assembly.GetTypes()
                    .Where(t => t.Namespace == "SabioDbContext" && t.Name.EndsWith("Model") && !t.IsAbstract);

                foreach (var modelType in modelTypes)
                {
                    var tableAttr = modelType.GetCustomAttribute<System.ComponentModel.DataAnnotations.Schema.TableAttribute>();
                    var name = tableAttr?.Name ?? modelType.Name;
                    if (name.Equals(tableName, StringComparison.OrdinalIgnoreCase))
                    {
                        return modelType;
                    }
                }

                return null;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Warning("Error al buscar entidad para tabla " + tableName + ": " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Maps the provider's foreign-key error text to a short message for the user.
        /// </summary>
        private string ExtractForeignKeyError(string errorMessage)
        {
            if (errorMessage.Contains("violation of FOREIGN KEY constraint"))
            {
                return "La Foreign Key no existe en la tabla referenciada";
            }
            return "Foreign Key inválida";
        }

        /// <summary>
        /// Projection target for combo queries. Being a record with one public constructor lets the
        /// expression tree call it with (key, text).
        /// </summary>
        private sealed record OpcionFila(object Clave, string? Texto);

        /// <summary>
        /// Opciones para un combo: (clave, descripción) de una entidad del ABM, filtradas por
        /// un texto, ordenadas por la descripción y con un tope. La consulta se arma sobre el
        /// tipo real de la entidad proyectando a una fila tipada; se pide una fila de más
        /// para saber si el resultado quedó truncado.
        /// </summary>
        public async Task<OBJOpcionesResponseDTO> OpcionesAsync(string entityName, string? buscar, int tope)
        {
            // Returns combo options for an entity: its single key and one description column,
            // filtered by the typed text, ordered by description and capped. One extra row is
            // fetched to report truncation.
            ValidateEntityName(entityName);
            // A limit of zero or less uses 500, and anything above 2000 is capped. For example, 10
            // stays 10 and 5000 becomes 2000.
            tope = Math.Clamp(tope <= 0 ? TopeOpcionesPorDefecto : tope, 1, TopeOpcionesMaximo);

            using var dbContext = _dbContextFactory.CreateDbContext(GetUserAlias());
            var entityType = GetEntityType(entityName);
            var metadata = await GetMetadataWithCacheAsync(entityType);

            // Only entities with exactly one key column can feed a combo.
            var clave = PropiedadClaveSimple(entityType, metadata)
                ?? throw new ArgumentException($"{entityName} no tiene una clave simple para ofrecer en un combo.");
            // The description may be null, and then the key is used for both ordering and display.
            var texto = PropiedadDescriptiva(entityType, metadata, clave);

            var parametro = Expression.Parameter(entityType, "e");
            var dbSet = GetDbSetProperty(dbContext, entityType).GetValue(dbContext);
            var query = (IQueryable)dbSet!;

            // Without a search term the whole table is offered, up to the limit.
            if (!string.IsNullOrWhiteSpace(buscar))
            {
                var cond = CondicionBusquedaOpcion(parametro, clave, texto, buscar.Trim());
                // No searchable condition means nothing can match, so an empty response is
                // returned without querying. This happens, for example, with a numeric key, no
                // text column and a non-numeric term.
                if (cond == null)
                    return new OBJOpcionesResponseDTO();
                query = ApplyWhere(query, entityType, Expression.Lambda(cond, parametro));
            }

            // query.OrderBy(e => e.Texto).Select(e => new OpcionFila(e.Clave, e.Texto)).Take(tope + 1)
            // Sin columna descriptiva se ordena por la clave.
            var columnaOrdenada = texto ?? clave;
            // Ordering by the description keeps the combo alphabetical; without one the key is the
            // order.
            var ordenada = Expression.Call(typeof(Queryable), "OrderBy",
                [entityType, columnaOrdenada.PropertyType], query.Expression,
                Expression.Quote(Expression.Lambda(Expression.Property(parametro, columnaOrdenada), parametro)));

            // The key is boxed to object inside the projection so one row type serves every key
            // type.
            var ctorFila = typeof(OpcionFila).GetConstructors()[0];
            var seleccion = Expression.Lambda(
                Expression.New(ctorFila,
                    Expression.Convert(Expression.Property(parametro, clave), typeof(object)),
                    texto is not null
                        ? Expression.Property(parametro, texto)
                        : Expression.Constant(null, typeof(string))),
                parametro);

            // Only the key and text columns are read from the database.
            var proyectada = Expression.Call(typeof(Queryable), "Select",
                [entityType, typeof(OpcionFila)], ordenada, Expression.Quote(seleccion));
            // Fetching limit + 1 rows lets truncation be detected without a separate count.
            var limitada = Expression.Call(typeof(Queryable), "Take",
                [typeof(OpcionFila)], proyectada, Expression.Constant(tope + 1));

            // The projected query is run through the entity's provider so the whole chain is
            // translated to SQL.
            var data = await ExecuteQueryAsync(query.Provider.CreateQuery(limitada));
            var filas = data.Cast<OpcionFila>().ToList();

            // For example, with a limit of 500 a result of 501 rows sets Truncado and returns the
            // first 500.
            return new OBJOpcionesResponseDTO
            {
                Truncado = filas.Count > tope,
                Opciones = filas.Take(tope).Select(f =>
                {
                    // The key is rendered in invariant culture and trimmed, so trailing spaces in
                    // stored keys do not reach the screen.
                    var valor = (Convert.ToString(f.Clave, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty).Trim();
                    var texto = f.Texto?.Trim();
                    return new OBJOpcionDTO
                    {
                        Valor = valor,
                        // Sin descripción, el texto de la opción es la propia clave.
                        Texto = string.IsNullOrEmpty(texto) ? valor : texto,
                    };
                }).ToList(),
            };
        }

        /// <summary>
        /// Próxima clave libre del ABM: el máximo de la PK simple más uno, o 1 con la tabla
        /// vacía. Vacía cuando la PK no es entera (texto o compuesta).
        /// </summary>
        public async Task<OBJSiguienteClaveDTO> SiguienteClaveAsync(string entityName)
        {
            // Suggests the next key as the highest single integer key plus one. Other key shapes
            // get an empty DTO.
            ValidateEntityName(entityName);

            using var dbContext = _dbContextFactory.CreateDbContext(GetUserAlias());
            var entityType = GetEntityType(entityName);
            var metadata = await GetMetadataWithCacheAsync(entityType);

            // Composite or missing keys give null here, and then no suggestion.
            var clave = PropiedadClaveSimple(entityType, metadata);
            var tipo = clave is null ? null : Nullable.GetUnderlyingType(clave.PropertyType) ?? clave.PropertyType;
            // && binds tighter than ||, so this reads: no key, or a key that is not short, int or
            // long. Text and decimal keys therefore get no suggestion.
            if (clave is null || tipo != typeof(short) && tipo != typeof(int) && tipo != typeof(long))
                return new OBJSiguienteClaveDTO();

            var parametro = Expression.Parameter(entityType, "e");
            var dbSet = GetDbSetProperty(dbContext, entityType).GetValue(dbContext);
            var query = (IQueryable)dbSet!;

            // ORDER BY key DESC, boxed to object and limited to one row, reads only the current
            // maximum.
            var ordenado = Expression.Call(typeof(Queryable), "OrderByDescending",
                [entityType, clave.PropertyType], query.Expression,
                Expression.Quote(Expression.Lambda(Expression.Property(parametro, clave), parametro)));
            var proyectado = Expression.Call(typeof(Queryable), "Select",
                [entityType, typeof(object)], ordenado,
                Expression.Quote(Expression.Lambda(
                    Expression.Convert(Expression.Property(parametro, clave), typeof(object)), parametro)));
            var primero = Expression.Call(typeof(Queryable), "Take",
                [typeof(object)], proyectado, Expression.Constant(1));

            // An empty table and a null top key both leave fila null.
            var fila = (await ExecuteQueryAsync(query.Provider.CreateQuery(primero))).FirstOrDefault();
            // For example, a highest key of 41 suggests 42, and an empty table suggests 1.
            return new OBJSiguienteClaveDTO
            {
                Valor = fila is null
                    ? 1 // tabla vacia
                    : Convert.ToInt64(fila, System.Globalization.CultureInfo.InvariantCulture) + 1,
            };
        }

        /// <summary>
        /// Returns the key property only when the metadata has exactly one key column, matched
        /// ignoring case.
        /// </summary>
        private static PropertyInfo? PropiedadClaveSimple(Type entityType, EntityMetadataDTO metadata)
        {
            var columnas = metadata.Columns.Where(c => c.IsPrimaryKey).ToList();
            // Zero or several key columns both mean no simple key.
            if (columnas.Count != 1)
                return null;
            return entityType.GetProperty(columnas[0].PropertyName,
                BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Public);
        }

        /// <summary>
        /// Columna descriptiva para el combo: la primera de <see cref="ColumnasDescriptivas"/>
        /// presente entre las columnas de texto; si no hay, la primera columna de texto que
        /// no sea foránea ni la contraseña. null cuando no hay ninguna.
        /// </summary>
        private static PropertyInfo? PropiedadDescriptiva(Type entityType, EntityMetadataDTO metadata, PropertyInfo clave)
        {
            // Candidates are text columns by metadata type "String", excluding the key itself.
            var textos = metadata.Columns
                .Where(c => c.DataType == "String" && !string.Equals(c.PropertyName, clave.Name, StringComparison.OrdinalIgnoreCase))
                .ToList();

            // Las descriptivas conocidas se prueban en el orden en que están listadas.
            var columnaDescriptiva = ColumnasDescriptivas
                .Select(d => textos.FirstOrDefault(c => string.Equals(c.ColumnName, d, StringComparison.OrdinalIgnoreCase)))
                .FirstOrDefault(c => c != null)
                ?? textos.FirstOrDefault(c => !c.IsForeignKey && c.ColumnName != ColumnaPassword);

            // The chosen column must still exist on the model, matched ignoring case.
            var descriptiva = columnaDescriptiva == null
                ? null
                : entityType.GetProperty(columnaDescriptiva.PropertyName,
                    BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Public);
            // Only a real string property is returned, so the projection's Texto can always take
            // it.
            return descriptiva?.PropertyType == typeof(string) ? descriptiva : null;
        }

        /// <summary>
        /// Búsqueda de opciones del combo: el término contenido en la clave o la descripción
        /// de texto (insensible a mayúsculas) y, si es numérico, igualdad con la clave no textual.
        /// </summary>
        private static Expression? CondicionBusquedaOpcion(
            ParameterExpression e, PropertyInfo clave, PropertyInfo? texto, string termino)
        {
            // Builds the combo search: text columns contain the lowered term (ignoring case,
            // skipping nulls), OR a numeric term equals a non-text key. Returns null when no
            // condition applies.
            var contains = typeof(string).GetMethod(nameof(string.Contains), [typeof(string)])!;
            var toLower = typeof(string).GetMethod(nameof(string.ToLower), Type.EmptyTypes)!;
            // The term is lowered once here and compared to ToLower of each column inside the
            // query.
            var filtroTermino = Expression.Constant(termino.ToLowerInvariant());

            Expression? expresion = null;
            // The description and a text key both take part. Nulls and non-string properties are
            // left out.
            foreach (var prop in new[] { texto, clave }.Where(p => p != null && p.PropertyType == typeof(string)).Distinct())
            {
                var columna = Expression.Property(e, prop!);
                var condicion = Expression.AndAlso(
                    Expression.NotEqual(columna, Expression.Constant(null, typeof(string))),
                    Expression.Call(Expression.Call(columna, toLower), contains, filtroTermino));
                expresion = expresion == null ? condicion : Expression.OrElse(expresion, condicion);
            }

            // Numeric key matching uses the key's base type, so nullable keys work too.
            var tipoClave = Nullable.GetUnderlyingType(clave.PropertyType) ?? clave.PropertyType;
            // Only whole numbers match a numeric key. For example, "15" matches key 15, while
            // "1.5" does not parse and only the text search applies.
            if (tipoClave != typeof(string) && long.TryParse(termino, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var valorNumerico))
            {
                try
                {
                    // A number too big for the key type overflows and is left out. For example,
                    // "70000" is skipped for a short key.
                    var numero = Convert.ChangeType(valorNumerico, tipoClave, System.Globalization.CultureInfo.InvariantCulture);
                    var igualClave = Expression.Equal(Expression.Property(e, clave),
                        Expression.Constant(numero, clave.PropertyType));
                    expresion = expresion == null ? igualClave : Expression.OrElse(expresion, igualClave);
                }
                catch (OverflowException)
                {
                    // valor fuera de rango del tipo de la clave: queda la búsqueda textual
                }
            }
            // Null when neither a text condition nor a key equality could be built.
            return expresion;
        }

        #endregion
    }
}
