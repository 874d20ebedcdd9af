/*
 * Turns request and database data into values for export screens. It resolves the company alias
 * from the caller's claims, formats voucher numbers, and looks up value/label options in any EF
 * Core table chosen by table name. BuscarEnTablaAsync resolves the entity, picks a display column
 * and an optional parent filter, then reflectively runs BuscarEnEntidadAsync, which builds
 * expression-tree filters for the query. The other helpers read preload parameters, build
 * alias-scoped cache keys and coerce row values to text or decimals.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using SabioAPI.Interfaces;
using SabioAPI.Services.Domain;
using QuataTia.DTOs.Exportaciones;
using SabioDbContext;
using RalbeTia.Sdk;

namespace SabioAPI.Services
{
    public partial class ExportacionesAdminService : IExportacionesAdminService
    {
        /// <summary>
        /// Stores the injected services in fields that the other members of the partial class read;
        /// no argument is null-checked here.
        /// </summary>
        public ExportacionesAdminService(IHttpContextAccessor httpContextAccessor, ISabioDbContextFactory sabioDbContextFactory, IReportesConDbContextService reportes, IReportesSistemaService reportesSistema, IArchivoTemporalService archivosTemporales, IUseCaseEventLogService logs, ISistemaConfigService sistemaConfig, ICacheService cache, IHttpClientFactory httpClientFactory, IVersionesService versiones, IOBJGenericService objGenerico)
        {
            _ctx = httpContextAccessor;
            _dbFactory = sabioDbContextFactory;
            _reportes = reportes;
            _reportesSistema = reportesSistema;
            _archivosTemporales = archivosTemporales;
            _logs = logs;
            _sistemaConfig = sistemaConfig;
            _cache = cache;
            _httpClientFactory = httpClientFactory;
            _versiones = versiones;
            _objGenerico = objGenerico;
        }

        private string GetAlias()
        {
            // A set _aliasExplicito wins over the claim, and only the claim value is lowercased.
            if (_aliasExplicito is not null) return _aliasExplicito;
            var alias = _ctx.HttpContext?.User?.Claims
                .FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();
            // Throws when there is no HttpContext, no user, or an absent or empty "Alias" claim.
            if (string.IsNullOrEmpty(alias))
                throw new InvalidOperationException("No se pudo identificar el alias de la empresa (claim 'Alias' ausente).");
            return alias;
        }

        // ------------------------------------------------------------------
        // ESQUEMAS
        // ------------------------------------------------------------------

        private static string NroComprobante(string nrocom)
        {
            var n = nrocom ?? string.Empty;

            // Parte takes a 1-based start and clips the length to what remains, returning empty
            // once the start is past the end.
            string Parte(int desde, int largo)
            {
                if (n.Length < desde)
                    return string.Empty;
                return n.Substring(desde - 1, Math.Min(largo, n.Length - desde + 1));
            }

            // Reorders the segments, e.g. "0001000000001234" gives "1234-0001-000000001234", and a
            // 4-char "0001" gives "-0001-".
            var numero = $"{Parte(13, 13)}-{Parte(1, 4)}-{Parte(5, 12)}";
            // The 22-char example above is cut to "1234-0001-00000"; Trim runs after the cut.
            return (numero.Length > 15 ? numero.Substring(0, 15) : numero).Trim();
        }

        private static async Task<List<SelectOption>> BuscarEnTablaAsync(SabioDbContext.SabioDbContext db, string tabla, string campfo, string texto, string clave, string padreCampo, IReadOnlyList<string> padreValores, int tope)
        {
            // Table names match case-insensitively, and the first matching entity type is used.
            var entidad = db.Model.GetEntityTypes()
                .FirstOrDefault(e => string.Equals(e.GetTableName(), tabla, StringComparison.OrdinalIgnoreCase));
            var pk = entidad?.FindPrimaryKey()?.Properties.FirstOrDefault();
            // An unknown table or an entity without a primary key yields an empty list.
            if (entidad == null || pk == null)
                return new List<SelectOption>();

            // Display candidates are non-key string columns that do not match ColumnaSecreta, and
            // URL is excluded on USUARIOS, where the table name comparison is case-sensitive.
            var textos = entidad.GetProperties()
                .Where(p => p.ClrType == typeof(string)
                    && p.Name != pk.Name
                    && !ColumnaSecreta.IsMatch(p.GetColumnName() ?? p.Name)
                    && !(tabla == "USUARIOS" && string.Equals(p.GetColumnName(), "URL", StringComparison.OrdinalIgnoreCase)))
                .ToList();

            // The parent filter needs both a field name and at least one value. A column name that
            // matches nothing leaves padre null, so no parent filter applies.
            var padre = string.IsNullOrWhiteSpace(padreCampo) || padreValores == null || padreValores.Count <= 0
                ? null
                : entidad.GetProperties().FirstOrDefault(p => string.Equals(p.GetColumnName(), padreCampo.Trim(), StringComparison.OrdinalIgnoreCase));

            // Uses campfo only if it is among the candidates; otherwise it takes the first
            // candidate, or null if there is none.
            var mostrar = (string.IsNullOrWhiteSpace(campfo)
                    ? null
                    : textos.FirstOrDefault(p => string.Equals(p.GetColumnName(), campfo.Trim(), StringComparison.OrdinalIgnoreCase)))
                ?? textos.FirstOrDefault();

            // DbContext.Set<T> needs a type argument, so the generic method is closed over the
            // runtime CLR type. Property names, not column names, are passed on.
            var metodo = typeof(ExportacionesAdminService)
                .GetMethod(nameof(BuscarEnEntidadAsync), BindingFlags.Static | BindingFlags.NonPublic)
                .MakeGenericMethod(entidad.ClrType);

            // The argument order must match BuscarEnEntidadAsync's parameter list exactly.
            return await (Task<List<SelectOption>>)metodo.Invoke(null, new object[]
            {
                db, pk.Name, pk.ClrType, mostrar?.Name, texto, clave, padre?.Name, padre?.ClrType, padreValores, tope
            });
        }

        private static async Task<List<SelectOption>> BuscarEnEntidadAsync<T>(SabioDbContext.SabioDbContext db, string pk, Type tipoPk, string mostrar, string texto, string clave, string padre, Type tipoPadre, IReadOnlyList<string> padreValores, int tope) where T : class
        {
            IQueryable<T> query = db.Set<T>().AsNoTracking();
            var parametro = Expression.Parameter(typeof(T), "e");

            // The parent filter applies only without a key lookup. Values are ORed, e.g. an int
            // parent with ["3","x","5"] gives e.P == 3 || e.P == 5, since "x" fails conversion and
            // is skipped.
            if (padre != null && tipoPadre != null && clave == null)
            {
                var tipoBase = Nullable.GetUnderlyingType(tipoPadre) ?? tipoPadre;
                Expression condicion = null;
                foreach (var valor in padreValores)
                {
                    object convertido;
                    try
                    {
                        convertido = Convert.ChangeType(valor, tipoBase, CultureInfo.InvariantCulture);
                    }
                    catch (FormatException)
                    {
                        continue;
                    }
                    // The constant is typed as the property's own (possibly nullable) type so
                    // Expression.Equal sees matching operands.
                    var igual = Expression.Equal(Expression.Property(parametro, padre), Expression.Constant(convertido, tipoPadre));
                    condicion = condicion == null ? igual : Expression.OrElse(condicion, igual);
                }
                // If no value converted, no parent filter is added and every row stays eligible.
                if (condicion != null)
                    query = query.Where(Expression.Lambda<Func<T, bool>>(condicion, parametro));
            }

            // A key lookup replaces the text search, and an unparsable key returns an empty list.
            if (clave != null)
            {
                object valorClave;
                try
                {
                    valorClave = Convert.ChangeType(clave, Nullable.GetUnderlyingType(tipoPk) ?? tipoPk, CultureInfo.InvariantCulture);
                }
                catch (FormatException)
                {
                    return new List<SelectOption>();
                }
                var igual = Expression.Equal(Expression.Property(parametro, pk), Expression.Constant(valorClave, tipoPk));
                query = query.Where(Expression.Lambda<Func<T, bool>>(igual, parametro));
            }
            else if (texto.Length > 0 && mostrar != null)
            {
                var campo = Expression.Property(parametro, mostrar);
                // Matches rows whose display column is non-null and whose upper-cased value
                // contains texto. texto is compared as given, so only its upper-case form can
                // match.
                var filtro = Expression.AndAlso(
                    Expression.NotEqual(campo, Expression.Constant(null, typeof(string))),
                    Expression.Call(Expression.Call(campo, "ToUpper", Type.EmptyTypes), "Contains", Type.EmptyTypes, Expression.Constant(texto)));
                query = query.Where(Expression.Lambda<Func<T, bool>>(filtro, parametro));
            }

            // Without a display column no ordering is applied.
            if (mostrar != null)
                query = query.OrderBy(Expression.Lambda<Func<T, string>>(Expression.Property(parametro, mostrar), parametro));

            // tope caps the number of rows read.
            var filas = await query.Take(tope).ToListAsync();
            var propPk = typeof(T).GetProperty(pk);
            var propTexto = mostrar == null ? null : typeof(T).GetProperty(mostrar);

            return filas.Select(f =>
            {
                // Value is the key as an invariant, trimmed string. The label falls back to it, so
                // key 42 with a null display gives ("42","42").
                var valor = Convert.ToString(propPk.GetValue(f), CultureInfo.InvariantCulture)?.Trim() ?? string.Empty;
                var etiqueta = propTexto != null ? (propTexto.GetValue(f) as string)?.Trim() ?? valor : valor;
                return new SelectOption(valor, etiqueta);
            }).ToList();
        }

        /// <summary>
        /// "COMPRO=FAC|REM" gives "FAC|REM" when choosing is allowed and "Hacer FAC|REM" when it is
        /// not. A missing COMPRO gives "Hacer NNN".
        /// </summary>
        private static string TextoBotonComprobante(string parametros, bool permiteElegir)
        {
            if (!HayTexto(parametros))
                return string.Empty;
            var compro = ParametroPrecarga(parametros, "COMPRO", "NNN");
            if (!permiteElegir || !compro.Contains('|'))
                return "Hacer " + compro;
            return compro;
        }

        private static string ParametroPrecarga(string parametros, string clave, string porDefecto)
        {
            // The whole string is upper-cased, so keys and returned values are upper case. The
            // local copy is what is passed by ref.
            var texto = (parametros ?? string.Empty).ToUpper();
            return FuncionesComunes.ExtractTexto(ref texto, clave, porDefecto, ";", "=");
        }

        public async Task<PrecargaComprobanteDTO> ObtenerPrecargaAsync(string id)
        {
            // A blank id returns null without reading the cache. The id is trimmed and scoped to
            // the caller's alias.
            if (string.IsNullOrWhiteSpace(id))
                return null;
            return await _cache.GetAsync<PrecargaComprobanteDTO>(ClavePrecarga(GetAlias(), id.Trim()));
        }

        private static string ClavePrecarga(string alias, string id)
        {
            // Including the alias keeps equal ids from different companies apart.
            return "exportaciones:precarga:" + alias + ":" + id;
        }

        private static PrecargaComprobanteDTO FallaPrecarga(PrecargaComprobanteDTO resp, string mensaje)
        {
            // Mutates and returns the same instance, emptying Renglones so no partial lines go
            // back. Renglones must be non-null.
            resp.Success = false;
            resp.ErrorMessage = mensaje;
            resp.Renglones.Clear();
            return resp;
        }

        private static string Texto(Dictionary<string, object> fila, string campo)
        {
            // A missing key or a null value gives null, and other values are converted to text and
            // trimmed.
            if (!fila.TryGetValue(campo, out var valor) || valor == null)
                return null;
            return Convert.ToString(valor)?.Trim();
        }

        private static decimal Numero(Dictionary<string, object> fila, string campo, HashSet<string> columnas)
        {
            // A field not in the column set or not in the row counts as 0.
            if (!columnas.Contains(campo) || !fila.TryGetValue(campo, out var valor))
                return 0m;
            return AFiltroNumero(valor);
        }

        private static decimal AFiltroNumero(object valor)
        {
            // Strings parse with invariant culture and NumberStyles.Any, so "1,234.50" gives
            // 1234.50 and "abc" gives 0. Other IConvertible values convert directly, e.g. int 7
            // gives 7m and true gives 1m.
            switch (valor)
            {
                case null:
                case DBNull _:
                    return 0m;
                case decimal d:
                    return d;
                case string s:
                    return decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var n) ? n : 0m;
                case IConvertible c:
                    return c.ToDecimal(CultureInfo.InvariantCulture);
                default:
                    return 0m;
            }
        }
    }
}
