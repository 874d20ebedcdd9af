/*
 * Reads raw rows and a few fixed records for the desktop client, always against the database named
 * by the session's Alias claim. FilasAsync checks the table against an allow list and a
 * reflection-built map of table names to DbContext entity types. It then turns the request's text
 * filters into typed Filtro records and calls the generic LeerAsync through reflection, which
 * builds LINQ predicates and caps the row count. AFila flattens each entity into a dictionary
 * keyed by upper-case column name and drops hidden columns. The other methods read the session
 * user and company, parameters with stored keys masked, article discounts from the pricing service
 * and print datasets as XML, or append log entries. Each public method except Fecha first checks
 * the alias and reports failures through Success and Error on the response.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data;
using System.Linq.Expressions;
using System.Reflection;
using System.Security.Claims;
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using SabioAPI.Services.Comprobantes;
using SabioAPI.Services.Playground;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Escritorio;
using QuataTia.DTOs.Exportaciones;
using SabioDbContext;

namespace SabioAPI.Services.Domain
{
    /// <summary>
    /// Lecturas crudas para el módulo "escritorio".
    /// Cada lectura devuelve la tabla como viene y filtra solo por columnas reales del DbContext.
    /// </summary>
    public partial class EscritorioDatosService : ServiceErrorBase, IEscritorioDatosService
    {
        // El alias sale del claim de la sesión.
        private readonly IHttpContextAccessor _httpContextAccessor;
        /// <summary>
        /// Creates one context per call for the current alias; every method that opens one disposes
        /// it with a using declaration.
        /// </summary>
        private readonly ISabioDbContextFactory _sabioDbContextFactory;
        /// <summary>
        /// Maps a parameter code to the name of the ParametrosModel property that holds its key, or
        /// returns null when the code stores no key.
        /// </summary>
        private readonly IClavesAutorizacionService _clavesAutorizacionService;
        private readonly IReportesConDbContextService _reportesService;
        private readonly IUseCaseEventLogService _useCaseEventLogService;
        private readonly IPreciosService _preciosService;

        /// <summary>
        /// Stands in for any non-blank key value that ParametrosAsync sends, so the real value
        /// never leaves the service.
        /// </summary>
        public const string ClaveOculta = "********";
        /// <summary>
        /// Upper bound for the row count in FilasAsync: a request for 10000 rows is cut to 5000.
        /// </summary>
        private const int TopMaximo = 5000;

        public EscritorioDatosService(
            IHttpContextAccessor httpContextAccessor,
            ISabioDbContextFactory sabioDbContextFactory,
            IClavesAutorizacionService clavesAutorizacionService,
            IReportesConDbContextService reportesService,
            IUseCaseEventLogService useCaseEventLogService,
            IPreciosService preciosService)
        {
            _httpContextAccessor = httpContextAccessor;
            _sabioDbContextFactory = sabioDbContextFactory;
            _clavesAutorizacionService = clavesAutorizacionService;
            _reportesService = reportesService;
            _useCaseEventLogService = useCaseEventLogService;
            _preciosService = preciosService;
        }

        /// <summary>
        /// Recomputed on every access and lower-cased. It is empty when there is no HttpContext, no
        /// user or no Alias claim, and every caller treats empty as unauthorized.
        /// </summary>
        private string Alias => _httpContextAccessor.HttpContext?.User?.Claims
            .FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLowerInvariant() ?? string.Empty;

        /// <summary>
        /// Limit on values per list filter; it is checked before duplicates are removed, so
        /// repeated values count toward it.
        /// </summary>
        private const int EnMaximo = 1000;

        /// <summary>
        /// Entries are upper case, and the request's table name is upper-cased before the lookup. A
        /// table must also appear in Entidades to be read.
        /// </summary>
        private static readonly HashSet<string> TablasPermitidas = new(StringComparer.OrdinalIgnoreCase)
        {
            "ALICUOTASPER", "ARTICULOS", "ASIENTOS", "ASIXCAJA", "AUTOASIENTO", "BANCOS", "CAJAS",
            "CENTROS_COSTO", "CHOFERES", "COMPROBANTES", "COMPROXTAL", "CTACAJA", "CUEBANCOS", "CUENTAS",
            "CUPONES", "DEPOSITOS", "DESPACHOS", "DETASIENTOS", "DETEXPORTACIONES", "DETIMPUESTOS",
            "DETMOVCONTABLES", "DETMOVNOCONART", "ESTADOSNOCON", "ESTILOIMPRESION", "EXPORTACIONES", "FORPAGOS",
            "IDENTIFICADORES", "IMPUESTOS", "LETRAS", "LISTAPRECIOS", "LOCALIDADES", "MONEDAS", "MOVBANCOS",
            "MOVCAJAS", "MOVCONTABLES", "MOVCUPONES", "MOVNOCON_DOMICILIOS", "MOVNOCONTABLES", "MOVOBRAS",
            "MOVTRANSPORTE", "MOVVENTAS", "OBRAS", "PLANCUENTAS", "PRECIOS_X_LISTAPRE", "PROVINCIAS", "REGIBR",
            "REGIVA", "SUBRUBROS_ART", "SUCURSALES", "TALONARIOS", "TARJETAS", "TIPO_PAGO", "TIPO_PRODUCTO",
            "TIPOCUENTA", "TIPOMOV", "TRANSPORTES", "UBICACIONES_ART", "UNIDADES", "USECASE", "VEHICULOS",
            "VENDEDORES", "ZONAS"
        };

        // Tablas que no se leen enteras: piden al menos un filtro exacto o de lista.
        private static readonly HashSet<string> TablasConFiltro = new(StringComparer.OrdinalIgnoreCase)
        {
            "ALICUOTASPER", "ASIENTOS", "ASIXCAJA", "CUPONES", "DETASIENTOS", "DETIMPUESTOS", "DETMOVCONTABLES",
            "DETMOVNOCONART", "MOVBANCOS", "MOVCAJAS", "MOVCONTABLES", "MOVCUPONES", "MOVNOCON_DOMICILIOS",
            "MOVNOCONTABLES", "MOVOBRAS", "MOVTRANSPORTE", "MOVVENTAS", "PRECIOS_X_LISTAPRE"
        };

        /// <summary>
        /// Compared against the Column attribute name, not the property name. AFila never returns
        /// these columns and PropiedadDeColumna never resolves them, so they can be neither read
        /// nor filtered.
        /// </summary>
        private static readonly HashSet<string> ColumnasOcultas = new(StringComparer.OrdinalIgnoreCase)
        {
            "PASSWD", "CLAVE", "MFA_SECRET", "TOKEN"
        };

        /// <summary>
        /// Built once on first use from the DbSet properties of the context. The key is the Table
        /// attribute name, or else the type name with every "Model" removed, upper-cased:
        /// ParametrosModel without the attribute becomes PARAMETROS. When two sets map to the same
        /// key, GroupBy keeps the first type.
        /// </summary>
        private static readonly Lazy<Dictionary<string, Type>> Entidades = new(() =>
            typeof(SabioDbContext.SabioDbContext).GetProperties()
                .Where(p => p.PropertyType.IsGenericType
                    && p.PropertyType.GetGenericTypeDefinition() == typeof(DbSet<>))
                .Select(p => p.PropertyType.GetGenericArguments()[0])
                .GroupBy(t => (t.GetCustomAttribute<TableAttribute>()?.Name ?? t.Name.Replace("Model", ""))
                    .ToUpperInvariant())
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase));

        /// <summary>
        /// Open generic definition of LeerAsync, found by name among non-public static methods and
        /// closed with MakeGenericMethod on each FilasAsync call.
        /// </summary>
        private static readonly MethodInfo LeerGenerico = typeof(EscritorioDatosService)
            .GetMethod(nameof(LeerAsync), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!;

        /// <summary>
        /// The only table names DatosImpresionAsync passes on to the reports service.
        /// </summary>
        private static readonly HashSet<string> TablasImpresion = new(StringComparer.OrdinalIgnoreCase)
        {
            "MOVCONTABLES", "MOVNOCONTABLES"
        };

        /// <summary>
        /// Use-case codes that LogAsync accepts when Caso is given; an empty Caso skips this check.
        /// </summary>
        private static readonly HashSet<string> EventosDePantalla = new(StringComparer.OrdinalIgnoreCase)
        {
            "CANCELAFAC", "BORRALINFA", "CAMBIACANF"
        };

        #region Sesión

        /// <summary>
        /// Rejects the call unless both the alias and a positive UserId claim are present. The
        /// claim goes through NNInt32 and is then cast to short, so the check applies to the cast
        /// value.
        /// </summary>
        public async Task<EscritorioSesionResponse> SesionAsync()
        {
            var response = new EscritorioSesionResponse();
            if (string.IsNullOrEmpty(Alias))
                return Fallar(response, CreateUnauthorizedError());

            var claims = _httpContextAccessor.HttpContext?.User?.Claims;
            var userId = (short)FuncionesComunes.NNInt32(
                claims?.FirstOrDefault(c => c.Type == "UserId")?.Value);
            if (userId <= 0)
                return Fallar(response, CreateUnauthorizedError());

            try
            {
                using var db = _sabioDbContextFactory.CreateDbContext(Alias);
                var usuario = await db.Usuarios.AsNoTracking().FirstOrDefaultAsync(u => u.Numero == userId);
                if (usuario is null)
                    return Fallar(response, CreateNotFoundError("No se encontró el usuario de la sesión."));
                // AFila has already dropped ColumnasOcultas; the loop also strips the user-only
                // columns, and removing a key that is absent does nothing.
                response.Usuario = AFila(usuario);
                foreach (var columna in ColumnasOcultasUsuario)
                    response.Usuario.Remove(columna);
                // The company is always record number 1; when it is missing, Empresa keeps its
                // default and the call still succeeds.
                var empresa = await db.Empresas.AsNoTracking().FirstOrDefaultAsync(e => e.Numero == 1);
                if (empresa is not null)
                    response.Empresa = AFila(empresa);
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error en Escritorio.SesionAsync");
                // The return value is ignored because Fallar changes the same response object that
                // is returned below.
                Fallar(response, CreateGenericError("No se pudieron leer los datos de la sesión.", ex));
            }
            return response;
        }

        /// <summary>
        /// Columnas del usuario que no se mandan a la pantalla.
        /// </summary>
        private static readonly HashSet<string> ColumnasOcultasUsuario = new(StringComparer.OrdinalIgnoreCase)
        {
            "URL", "MFA_SECRET", "MFA_HABILITADO", "MFA_FECHA_ALTA", "MFA_ULTIMO_CONTADOR", "MFA_FORZAR_REENROL"
        };

        #endregion

        #region Parámetros

        /// <summary>
        /// PARAMETROS se lee entera; las columnas que guardan una clave con valor se mandan con asterisco.
        /// </summary>
        public async Task<EscritorioFilasResponse> ParametrosAsync()
        {
            var response = new EscritorioFilasResponse();
            if (string.IsNullOrEmpty(Alias))
                return Fallar(response, CreateUnauthorizedError());
            try
            {
                using var db = _sabioDbContextFactory.CreateDbContext(Alias);
                var parametros = await db.Parametros.AsNoTracking().ToListAsync();
                // On demo databases, parameters for which BasesDemo.EsParametroDeCae returns true
                // are left out of the response.
                if (BasesDemo.EsDemo(db))
                    parametros = parametros.Where(p => !BasesDemo.EsParametroDeCae(p.Codigo)).ToList();
                foreach (var parametro in parametros)
                {
                    var fila = AFila(parametro);
                    // The code is trimmed before the lookup. A null property name, or a property
                    // without a Column attribute, leaves columnaDeClave null and the row unmasked.
                    var propiedadDeClave = _clavesAutorizacionService.PropiedadDeClave(parametro.Codigo?.Trim() ?? "");
                    var columnaDeClave = propiedadDeClave != null
                        ? typeof(ParametrosModel).GetProperty(propiedadDeClave)?.GetCustomAttribute<ColumnAttribute>()?.Name
                        : null;
                    // Only a non-blank string is masked, so a blank key still shows as blank and
                    // the client can tell that no key is stored.
                    if (columnaDeClave is not null && fila.TryGetValue(columnaDeClave.ToUpperInvariant(), out var valorActual)
                        && !string.IsNullOrWhiteSpace(valorActual as string))
                        fila[columnaDeClave.ToUpperInvariant()] = ClaveOculta;
                    response.Filas.Add(fila);
                }
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error en Escritorio.ParametrosAsync");
                Fallar(response, CreateGenericError("No se pudieron leer los parámetros.", ex));
            }
            return response;
        }

        #endregion

        #region Descuentos de venta

        /// <summary>
        /// Descuentos que se le aplican al cliente en el artículo, con la cantidad pedida
        /// (-1: sin cantidad, no se miran volumen ni máximo).
        /// </summary>
        public async Task<EscritorioDescuentosVentaResponse> DescuentosVentaAsync(EscritorioDescuentosVentaRequest request)
        {
            var response = new EscritorioDescuentosVentaResponse();
            if (string.IsNullOrEmpty(Alias))
                return Fallar(response, CreateUnauthorizedError());
            // The article code is trimmed, and a null request yields an empty code, so both cases
            // fail the check below with a parameter error.
            var codart = request?.Articulo?.Trim() ?? "";
            if (request is null || request.Cliente <= 0 || codart.Length == 0)
                return Fallar(response, CreateParameterError("Faltan el cliente o el artículo."));

            try
            {
                using var db = _sabioDbContextFactory.CreateDbContext(Alias);
                // Looks up the article by its exact code and takes only the fields the pricing
                // service needs.
                var articulo = await db.V_Catalogo.AsNoTracking()
                    .Where(x => x.Codart == codart)
                    .Select(x => new { x.Codart, x.Rubro, x.Subrub, x.Marca, x.Sindto })
                    .FirstOrDefaultAsync();
                if (articulo is null)
                    return Fallar(response, CreateNotFoundError($"No existe el artículo {codart}."));

                // Sends a one-item list with the requested quantity; a null Sindto is sent as 0.
                var descuentos = await _preciosService.CalcularDescuentosArticulosAsync(
                    db,
                    new List<(string Codart, short Rubro, short Subrub, int Marca, short SinDto, decimal Cantidad)>
                    {
                        (articulo.Codart!, articulo.Rubro, articulo.Subrub, articulo.Marca, articulo.Sindto ?? 0, request.Cantidad)
                    },
                    request.Cliente);
                // When the result has no entry for the code, Strdes and Descuentos keep their
                // defaults and the call still reports success.
                if (descuentos.TryGetValue(articulo.Codart!, out var resultado))
                {
                    response.Strdes = resultado.Strdes;
                    response.Descuentos = resultado.Aplicados;
                }
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error en Escritorio.DescuentosVentaAsync");
                Fallar(response, CreateGenericError("No se pudieron leer los descuentos del artículo.", ex));
            }
            return response;
        }

        #endregion

        #region Filas

        /// <summary>
        /// Igual is an exact match, En is membership in a list and Contiene is a case-insensitive
        /// substring match on text.
        /// </summary>
        private enum TipoFiltro { Igual, En, Contiene }

        /// <summary>
        /// Valor is a constant of the property's type for Igual, a List of that type for En and an
        /// upper-cased string for Contiene.
        /// </summary>
        private sealed record Filtro(PropertyInfo Propiedad, TipoFiltro Tipo, object Valor);

        public async Task<EscritorioFilasResponse> FilasAsync(EscritorioFilasRequest request)
        {
            var response = new EscritorioFilasResponse();
            if (string.IsNullOrEmpty(Alias))
                return Fallar(response, CreateUnauthorizedError());

            // A null table becomes empty, which is not in the allow list.
            var tabla = (request.Tabla ?? "").Trim().ToUpperInvariant();
            if (!TablasPermitidas.Contains(tabla) || !Entidades.Value.TryGetValue(tabla, out var tipo))
                return Fallar(response, CreateParameterError($"La tabla {request.Tabla} no está disponible para el escritorio."));

            try
            {
                var filtros = new List<Filtro>();
                // Each exact filter resolves its column first; Convertir can throw
                // FormatException, and the catch below turns that into a parameter error.
                foreach (var (columna, texto) in request.Filtros ?? [])
                {
                    var propiedad = PropiedadDeColumna(tipo, columna);
                    if (propiedad is null)
                        return Fallar(response, CreateParameterError($"{tabla} no tiene la columna {columna}."));
                    filtros.Add(new Filtro(propiedad, TipoFiltro.Igual, Convertir(texto, propiedad.PropertyType)));
                }
                foreach (var (columna, valores) in request.En ?? [])
                {
                    var propiedad = PropiedadDeColumna(tipo, columna);
                    if (propiedad is null)
                        return Fallar(response, CreateParameterError($"{tabla} no tiene la columna {columna}."));
                    if (valores == null || valores.Count == 0 || valores.Count > EnMaximo)
                        return Fallar(response, CreateParameterError($"El filtro de {columna} lleva de 1 a {EnMaximo} valores."));
                    // La lista lleva el tipo de la propiedad.
                    var lista = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(propiedad.PropertyType))!;
                    foreach (var texto in valores.Distinct())
                        lista.Add(Convertir(texto, propiedad.PropertyType));
                    filtros.Add(new Filtro(propiedad, TipoFiltro.En, lista));
                }
                foreach (var (columna, texto) in request.Contiene ?? [])
                {
                    var propiedad = PropiedadDeColumna(tipo, columna);
                    if (propiedad is null || propiedad.PropertyType != typeof(string))
                        return Fallar(response, CreateParameterError($"{tabla} no tiene la columna de texto {columna}."));
                    // Upper-cased here because LeerAsync upper-cases the column, so "abc" and
                    // "ABC" find the same rows.
                    filtros.Add(new Filtro(propiedad, TipoFiltro.Contiene, (texto ?? "").ToUpperInvariant()));
                }

                // These tables need at least one Igual or En filter. All is true on an empty list,
                // so a request with no filters, or with only Contiene filters, is rejected.
                if (TablasConFiltro.Contains(tabla)
                    && filtros.All(f => f.Tipo == TipoFiltro.Contiene))
                    return Fallar(response, CreateParameterError($"La tabla {tabla} se lee de a un comprobante: falta el filtro."));

                // Top 0 or negative means 500; anything else is clamped to 1 through 5000, so 9000
                // becomes 5000.
                var top = Math.Clamp(request.Top <= 0 ? 500 : request.Top, 1, TopMaximo);
                using var db = _sabioDbContextFactory.CreateDbContext(Alias);
                // Closes LeerAsync over the entity type found for the table and invokes it
                // statically; the Task it returns is awaited below.
                var leer = (Task<List<object>>)LeerGenerico.MakeGenericMethod(tipo)
                    .Invoke(null, [db, filtros, top])!;
                // Every entity becomes a column-keyed dictionary, with hidden columns dropped.
                response.Filas = (await leer).Select(AFila).ToList();
            }
            catch (FormatException ex)
            {
                return Fallar(response, CreateParameterError($"Un filtro no tiene el formato de su columna: {ex.Message}"));
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error en Escritorio.FilasAsync {Tabla}", tabla);
                Fallar(response, CreateGenericError("No se pudieron leer los datos.", ex));
            }
            return response;
        }

        /// <summary>
        /// The server's local date with the time set to midnight.
        /// </summary>
        public EscritorioFechaResponse Fecha() => new() { Fecha = DateTime.Today };

        #endregion

        #region Impresión y log

        /// <summary>
        /// El dataset para imprimir el comprobante, serializado como XML con su schema.
        /// </summary>
        public async Task<DatosReporteResponseDTO> DatosImpresionAsync(string tabla, int id, short estilo, short tipo)
        {
            var response = new DatosReporteResponseDTO();
            if (string.IsNullOrEmpty(Alias))
                return Fallar(response, CreateUnauthorizedError());

            // Normalized the same way as in FilasAsync, then checked against TablasImpresion.
            var tablaUpper = (tabla ?? "").Trim().ToUpperInvariant();
            if (!TablasImpresion.Contains(tablaUpper))
                return Fallar(response, CreateParameterError($"El escritorio no imprime comprobantes de {tabla}."));

            try
            {
                // The DataSet is disposed when the method ends; a null set or one with no tables
                // is reported as not found.
                using var dataSet = await _reportesService.GetReportDataAsync(Alias, id, estilo, tablaUpper, tipo);
                if (dataSet == null || dataSet.Tables.Count == 0)
                    return Fallar(response, CreateNotFoundError($"No hay datos para imprimir el comprobante {id}."));

                using var writer = new StringWriter();
                // Los tipos propios del proveedor se pasan a tipos simples antes de serializar.
                DataSetParaEscritorio.AsegurarTiposLegibles(dataSet);
                // The schema goes with the data so the client can rebuild column types when it
                // reads the XML back.
                dataSet.WriteXml(writer, XmlWriteMode.WriteSchema);
                response.DatosXml = writer.ToString();
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error en Escritorio.DatosImpresionAsync {Tabla} {Id}", tablaUpper, id);
                Fallar(response, CreateGenericError("No se pudieron armar los datos para imprimir.", ex));
            }
            return response;
        }

        /// <summary>
        /// Appends a log entry for the session user; a Caso must be a listed screen event, and no
        /// Caso logs against the current request.
        /// </summary>
        public async Task<ResponseModelDTO> LogAsync(EscritorioLogRequest request)
        {
            var response = new ResponseModelDTO();
            if (string.IsNullOrEmpty(Alias))
            {
                response.Success = false;
                response.Error = CreateUnauthorizedError();
                return response;
            }
            try
            {
                var claims = _httpContextAccessor.HttpContext?.User?.Claims;
                var userId = (short)FuncionesComunes.NNInt32(
                    claims?.FirstOrDefault(c => c.Type == "UserId")?.Value);

                var caso = (request.Caso ?? "").Trim().ToUpperInvariant();
                // Upper-cased after trimming, so " cancelafac " matches CANCELAFAC.
                if (caso.Length > 0 && !EventosDePantalla.Contains(caso))
                    return Fallar(response, CreateParameterError($"{caso} no es un evento que el escritorio pueda registrar."));
                using var db = _sabioDbContextFactory.CreateDbContext(Alias);
                if (caso.Length > 0)
                    await _useCaseEventLogService.AppendLogWithUseCaseCodeAsync(db, userId, caso, request.Texto ?? "");
                else
                    await _useCaseEventLogService.AppendLogForCurrentRequestAsync(db, userId, request.Texto ?? "");
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error en Escritorio.LogAsync");
                response.Success = false;
                response.Error = CreateGenericError("No se pudo grabar el log.", ex);
            }
            return response;
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Each filter adds its own Where, so all filters apply together with AND; Take comes after
        /// every filter.
        /// </summary>
        private static async Task<List<object>> LeerAsync<T>(SabioDbContext.SabioDbContext db, List<Filtro> filtros, int top)
            where T : class
        {
            IQueryable<T> query = db.Set<T>().AsNoTracking();
            var pT = Expression.Parameter(typeof(T), "x");
            foreach (var filtro in filtros)
            {
                // The parameter x is shared by all the lambdas built in this loop.
                Expression condicion = filtro.Tipo switch
                {
                    // La constante lleva el tipo de la propiedad, también cuando es anulable.
                    TipoFiltro.Igual => Expression.Equal(
                        Expression.Property(pT, filtro.Propiedad),
                        Expression.Constant(filtro.Valor, filtro.Propiedad.PropertyType)),
                    // Filtro IN contra una lista del mismo tipo de la propiedad.
                    TipoFiltro.En => Expression.Call(
                        typeof(Enumerable),
                        nameof(Enumerable.Contains),
                        [filtro.Propiedad.PropertyType],
                        Expression.Constant(filtro.Valor),
                        Expression.Property(pT, filtro.Propiedad)),
                    // p.TEXTO.ToUpper().Contains(constante).
                    _ => Expression.Call(
                        Expression.Call(Expression.Property(pT, filtro.Propiedad), nameof(string.ToUpper), Type.EmptyTypes),
                        nameof(string.Contains), Type.EmptyTypes,
                        Expression.Constant(filtro.Valor, typeof(string)))
                };
                query = query.Where(Expression.Lambda<Func<T, bool>>(condicion, pT));
            }
            // Cast to object so the reflection caller can treat every entity type as one List of
            // object.
            var filas = await query.Take(top).ToListAsync();
            return filas.Cast<object>().ToList();
        }

        /// <summary>
        /// Los atributos [Column] llevan el nombre real de la base, que se usa en MAYÚSCULAS como clave de la fila.
        /// Las columnas de ColumnasOcultas no se devuelven.
        /// </summary>
        private static Dictionary<string, object?> AFila(object entidad)
        {
            // The dictionary ignores case on lookup. Properties without a Column attribute, such
            // as navigation properties, are skipped.
            var fila = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            foreach (var propiedad in entidad.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                var columna = propiedad.GetCustomAttribute<ColumnAttribute>()?.Name;
                if (string.IsNullOrEmpty(columna) || ColumnasOcultas.Contains(columna))
                    continue;
                fila[columna.ToUpperInvariant()] = propiedad.GetValue(entidad);
            }
            return fila;
        }

        /// <summary>
        /// La columna se resuelve contra las columnas reales del DbContext;
        /// las que no se pueden leer (claves, secretos) no se resuelven.
        /// </summary>
        private static PropertyInfo? PropiedadDeColumna(Type tipo, string columna)
        {
            // A hidden column resolves to null, so a filter on it fails with the same error as a
            // column that does not exist.
            if (ColumnasOcultas.Contains(columna))
                return null;
            return tipo.GetProperties().FirstOrDefault(p => string.Equals(
                p.GetCustomAttribute<ColumnAttribute>()?.Name, columna, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Los filtros llegan como texto: la constante se convierte al tipo de la propiedad.
        /// </summary>
        private static object Convertir(string? texto, Type destino)
        {
            // Nullable types convert to their underlying type, and null text returns null for any
            // target.
            var tipo = Nullable.GetUnderlyingType(destino) ?? destino;
            if (texto is null)
                return null!;
            if (tipo == typeof(string))
                return texto;
            // Only "1" or "true" in any case gives true; any other text, such as "yes", gives
            // false.
            if (tipo == typeof(bool))
                return texto.Trim() == "1" || texto.Trim().Equals("true", StringComparison.OrdinalIgnoreCase);
            if (tipo == typeof(DateTime))
                return DateTime.Parse(texto, System.Globalization.CultureInfo.InvariantCulture);
            if (tipo == typeof(TimeSpan))
                return TimeSpan.Parse(texto, System.Globalization.CultureInfo.InvariantCulture);
            // Numbers parse with the invariant culture: "12.5" becomes 12.5, while "12,5" to a
            // numeric type throws FormatException.
            return Convert.ChangeType(texto.Trim(), tipo, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Sets the failure fields on the response and returns that same object, so a caller can
        /// fail in one return statement.
        /// </summary>
        private static T Fallar<T>(T response, ErrorModelDTO error) where T : ResponseModelDTO
        {
            response.Success = false;
            response.Error = error;
            return response;
        }

        #endregion
    }
}
