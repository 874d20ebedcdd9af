/*
 * Serves the account form's reference data: one account's image as Base64, a bundle of lookup
 * lists, and the IIBB register rows for a CUIT. Each method reads the database alias from the JWT,
 * gives back an empty or failed result when it is missing, and opens its own context from the
 * factory for that alias. The lookup bundle and the register rows go through the shared cache
 * service, which is read before querying and written only after a load succeeds, for 5 and 2
 * minutes. Errors are logged and turned into empty results instead of being thrown.
 */
using Comunes;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Cuentas.ABM;
using SabioAPI.Interfaces;
using SabioDbContext;

namespace SabioAPI.Services
{
    public partial class CuentasService : ServiceErrorBase, ICuentasService
    {
        /// <summary>
        /// Returns one account's image; Success is set false only when the alias is missing or the
        /// query throws.
        /// </summary>
        public async Task<CuentaABMImagenResponseDTO> ObtenerImagenCuentaABMAsync(int numInt)
        {
            var dto = new CuentaABMImagenResponseDTO();
            string? BdKey = TryGetAliasFromJwt();
            if (string.IsNullOrEmpty(BdKey)) { dto.Success = false; dto.Mensaje = "No se pudo identificar la empresa."; return dto; }

            try
            {
                await using SabioDbContext.SabioDbContext ctx = _sabioDbContextFactory.CreateDbContext(BdKey);

                // Links the account to its images and keeps the one with the lowest image number,
                // so an account with several images always shows the same one; no linked row
                // yields null.
                byte[]? bytes = await ctx.Img_Cuentas.AsNoTracking()
                    .Join(ctx.Imagenes.AsNoTracking(), ic => ic.Imagen, i => i.Numero, (ic, i) => new { ic, i })
                    .Where(x => x.ic.Cuenta == numInt)
                    .OrderBy(x => x.i.Numero)
                    .Select(x => x.i.Imagen)
                    .FirstOrDefaultAsync();

                // A missing row and a stored empty array are treated alike as "no image" with
                // Success true and no Base64, so the caller can tell it apart from a failure.
                if (bytes == null || bytes.Length == 0)
                {
                    dto.Success = true;
                    dto.Mensaje = "Sin imagen";
                    return dto;
                }

                // Base64 grows the payload by about a third, e.g. 3 bytes become 4 characters.
                dto.ImagenBase64 = Convert.ToBase64String(bytes);

                // MIME por defecto: jpeg
                dto.MimeType = "image/jpeg";
                return dto;
            }
            catch (Exception ex)
            {
                // The exception is only logged; the caller gets a fixed message, not the exception
                // text.
                MyLogger.logger.Error(ex, "Error en ObtenerImagenCuentaABMAsync");
                dto.Success = false;
                dto.Mensaje = "No se pudo cargar la imagen.";
                return dto;
            }
        }

        /// <summary>
        /// Builds every dropdown list of the account form in one DTO, served from the cache when
        /// present.
        /// </summary>
        public async Task<CuentaABMLookupsDTO> ObtenerLookupsABMAsync()
        {
            // Changing this key leaves earlier cached bundles unread, so the next call reloads
            // from the database.
            const string cacheKey = "lkp-v3";

            // A cache hit returns before the JWT alias is read.
            if (await _cacheService.GetAsync<CuentaABMLookupsDTO>(cacheKey) is CuentaABMLookupsDTO cached)
                return cached;

            // Without an alias an empty bundle is returned and nothing is cached.
            string? BdKey = TryGetAliasFromJwt();
            if (string.IsNullOrEmpty(BdKey))
                return new CuentaABMLookupsDTO();

            var result = new CuentaABMLookupsDTO();

            try
            {
                await using SabioDbContext.SabioDbContext ctx = _sabioDbContextFactory.CreateDbContext(BdKey);

                // Run all queries sequentially — EF Core DbContext is NOT thread-safe.
                // MA_IIBB and DomiciliosFO are loaded as anonymous types containing only
                // the columns the dictionary needs, not the full entity graph.

                var tiposIva = await ctx.MA_IVA
                    .AsNoTracking()
                    .OrderBy(x => x.IVADESCRI)
                    .Select(x => x.IVACODIGO)
                    .ToListAsync();

                // Rows with TIPDIRMAN true sort first (key 0 before 1), then alphabetically by
                // description within each group.
                var tiposDomiciliosCobranza = await ctx.MA_GE_TIP_DIR
                    .AsNoTracking()
                    .OrderBy(x => x.TIPDIRMAN ? 0 : 1).ThenBy(x => x.TIPDETALL)
                    .Select(x => new CuentaABMLookupItemDTO { Codigo = x.TIPDIRCOD, Descripcion = x.TIPDETALL })
                    .ToListAsync();

                var tipoRetenciones = await ctx.Mov_MA_GE_RET
                    .AsNoTracking()
                    .OrderBy(x => x.RETNOMBRE)
                    .Select(x => new CuentaABMLookupItemDTO { Codigo = x.RETCODIGO, Descripcion = x.RETNOMBRE })
                    .ToListAsync();

                // The plan query runs on the same context after the queries above have finished,
                // keeping one operation at a time on the context.
                var plan = await cargarPlanCuentasLookupAsync(ctx);

                // Rows with a null code are filtered out, which is what makes the null-forgiving
                // Codigo assignment hold.
                var rub = await ctx.Sistema_MA_GE_RUB
                    .AsNoTracking()
                    .Where(x => x.RUBCODIGO != null)
                    .OrderBy(x => x.RUBCODIGO)
                    .Select(x => new CuentaABMLookupItemDTO { Codigo = x.RUBCODIGO!, Descripcion = x.RUBDESCRI })
                    .ToListAsync();

                // MA_IIBB — load only the two columns the dictionary actually needs
                var tiposIibb = await ctx.MA_IIBB
                    .AsNoTracking()
                    .Select(x => new { x.IIBBCODIGO, x.IIBBDESCRI })
                    .ToListAsync();

                // DomiciliosFO — load only the columns the dictionary actually needs,
                // avoiding loading the full entity with all its navigation properties
                var domiciliosFacturacionOrigen = await ctx.DomiciliosFO
                    .AsNoTracking()
                    .Select(x => new CuentaABMDomiciliosFOItemDTO
                    {
                        DOMCODIGO     = x.DOMCODIGO,
                        DOMCALLE      = x.DOMCALLE,
                        DOMENUMERO    = x.DOMENUMERO,
                        DOMPROVINOMBRE = x.DOMPROVINOMBRE,
                        DOMLOCALIDAD  = x.DOMLOCALIDAD,
                        DOMCODPOSTAL  = x.DOMCODPOSTAL,
                        DOMPAISNOMBRE = x.DOMPAISNOMBRE
                    })
                    .ToListAsync();

                // The plan list is loaded once; four properties get their own ToList copies so
                // adding or removing in one list leaves the others unchanged, though the items
                // themselves are shared. ToDictionary throws on a repeated IIBBCODIGO, which lands
                // in the catch and returns the empty bundle.
                result = new CuentaABMLookupsDTO
                {
                    TiposIva                        = tiposIva,
                    TiposDomiciliosCobranza         = tiposDomiciliosCobranza,
                    TipoRetenciones                 = tipoRetenciones,
                    PlanCuentasIVAVentas            = plan,
                    PlanCuentasIVACompras           = plan.ToList(),
                    PlanCuentasRetencionIVA         = plan.ToList(),
                    PlanCuentasRetencionGanancias   = plan.ToList(),
                    PlanCuentasRetencionIngBrutos   = plan.ToList(),
                    Rubros                          = rub,
                    TiposIibb                       = tiposIibb.ToDictionary(x => x.IIBBCODIGO, x => x.IIBBDESCRI),
                    DomiciliosFacturacionOrigen     = domiciliosFacturacionOrigen
                };
            }
            catch (Exception ex)
            {
                // On failure, the empty DTO built earlier is returned without being cached, so the
                // next call tries the database again.
                MyLogger.logger.Error(ex, "Error en ObtenerLookupsABMAsync");
                return result;
            }

            // Cache 5 min: el CacheService usa ServerIP, FAKEALIAS y ConnectionStrings.
            await _cacheService.SetAsync(cacheKey, result, TimeSpan.FromSeconds(300)); // Cache for 5 minutes
            // Only a fully built bundle reaches this point and gets cached.
            return result;

            // ---------- Inline helpers ----------
            async Task<List<CuentaABMPlanCuentaLookupItemDTO>> cargarPlanCuentasLookupAsync(SabioDbContext.SabioDbContext ctx)
            {
                // One round-trip for plan + rubro + moneda, avoiding EF Core query split.
                // Explicit LEFT JOINs guarantee that MONDESCRI (from MA_GE_MON) and
                // RUBDESCRI (from Sistema_MA_GE_RUB) are always evaluated server-side,
                // regardless of how EF Core optimises navigation property subqueries.
                const string sql = """
                    SELECT
                        c."PLANCODIGO",
                        c."PLANCOD",
                        c."PLANNOMBRE",
                        c."PLANRUB",
                        c."PLANMONCED",
                        c."PLANRECPAG",
                        c."PLANMONEDA",
                        c."PLANAFEVTA",
                        c."PLANOTROS",
                        c."PLANCAJBAN",
                        c."PLANFONDO",
                        c."EquivalenteCPP",
                        c."NombreCuentaCPP",
                        m."MONDESCRI",
                        r."RUBDESCRI"
                    FROM public."MA_GE_PLA" c
                    LEFT JOIN "MA_GE_MON" m ON m."MONCODIGO" = c."PLANMONCED"
                    LEFT JOIN "Sistema_MA_GE_RUB" r ON r."RUBCODIGO" = c."PLANRUB"
                    ORDER BY c."PLANCODIGO"
                    """;

                // A raw ADO.NET command on the context's connection, so the query is not
                // translated by EF.
                await using var cmd = ctx.Database.GetDbConnection().CreateCommand();
                cmd.CommandText = sql;
                // The command needs an open connection; if EF already has it open it is reused as
                // is.
                if (ctx.Database.GetDbConnection().State != System.Data.ConnectionState.Open)
                    await ctx.Database.GetDbConnection().OpenAsync();

                var list = new List<CuentaABMPlanCuentaLookupItemDTO>();
                // Both reader and command are disposed when the helper returns.
                await using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    // Columns are read by position, so the indexes must match the SELECT order,
                    // e.g. 4 is PLANMONCED into MonedaCod and 6 is PLANMONEDA into Moneda. Any
                    // NULL becomes an empty string, including descriptions from a LEFT JOIN with
                    // no match.
                    list.Add(new CuentaABMPlanCuentaLookupItemDTO
                    {
                        Codigo          = reader.IsDBNull(0)  ? string.Empty : reader.GetString(0),
                        Cod             = reader.IsDBNull(1)  ? string.Empty : reader.GetString(1),
                        Nombre          = reader.IsDBNull(2)  ? string.Empty : reader.GetString(2),
                        Rubro           = reader.IsDBNull(3)  ? string.Empty : reader.GetString(3),
                        MonedaCod       = reader.IsDBNull(4)  ? string.Empty : reader.GetString(4),
                        RecPag          = reader.IsDBNull(5)  ? string.Empty : reader.GetString(5),
                        Moneda          = reader.IsDBNull(6)  ? string.Empty : reader.GetString(6),
                        AfecVta         = reader.IsDBNull(7)  ? string.Empty : reader.GetString(7),
                        Otros           = reader.IsDBNull(8)  ? string.Empty : reader.GetString(8),
                        CajBan          = reader.IsDBNull(9)  ? string.Empty : reader.GetString(9),
                        Fondo           = reader.IsDBNull(10) ? string.Empty : reader.GetString(10),
                        EquivalenteCPP  = reader.IsDBNull(11) ? string.Empty : reader.GetString(11),
                        NombreCuentaCPP = reader.IsDBNull(12) ? string.Empty : reader.GetString(12),
                        MonedaDescri    = reader.IsDBNull(13) ? string.Empty : reader.GetString(13),
                        RubDescri       = reader.IsDBNull(14) ? string.Empty : reader.GetString(14),
                    });
                }
                // Rows arrive ordered by PLANCODIGO from the query.
                return list;
            }
        }

        /// <summary>
        /// Lists the IIBB register rows for one CUIT, each with the description of its IIBB type.
        /// </summary>
        public async Task<List<CuentaABMPadronIibbItemDTO>> ObtenerPadronIibbPorCuitAsync(string? cuit)
        {
            // A null or empty CUIT returns an empty list without touching the JWT, the cache or
            // the database.
            if (string.IsNullOrEmpty(cuit))
                return new List<CuentaABMPadronIibbItemDTO>();

            string? BdKey = TryGetAliasFromJwt();
            if (string.IsNullOrEmpty(BdKey))
                return new List<CuentaABMPadronIibbItemDTO>();

            // Clave de cache por CUIT — TTL 2 min
            string cacheKey = $"padIIBB:{cuit}";
            // The key holds only the CUIT, so each CUIT has its own cache entry.
            if (await _cacheService.GetAsync<List<CuentaABMPadronIibbItemDTO>>(cacheKey) is List<CuentaABMPadronIibbItemDTO> cachedPad)
                return cachedPad;

            try
            {
                // Nothing is cached on the way to this point, so only a successful query fills the
                // cache.
                await using SabioDbContext.SabioDbContext ctx = _sabioDbContextFactory.CreateDbContext(BdKey);

                // AsNoTracking + Select de columnas planas reduce payload y evita tracking overhead.
                // IIBBCODIGO también se proyecta aquí para poder hidratar TipoIibbDescri sin segunda query.
                var itemsRaw = await ctx.MA_IIBB_CUENTAS
                    .AsNoTracking()
                    .Where(x => x.CUIT == cuit)
                    .OrderBy(x => x.CODIGO)
                    .Select(x => new { x.CODIGO, x.CUIT, x.NROCONVENIO, x.ALIC, x.FECCOVIG, x.NROLOTE, x.COEFDIST, x.IIBBCODIGO })
                    .ToListAsync();

                // Cargar descripciones de tipos IIBB en una sola query adicional
                var tiposIibb = await ctx.MA_IIBB
                    .AsNoTracking()
                    .Select(x => new { x.IIBBCODIGO, x.IIBBDESCRI })
                    .ToListAsync();

                // Each row searches the type list linearly and takes the first match; a row with
                // IIBBCODIGO 3 gets the description of type 3, and a row with no code or an
                // unknown code gets null.
                var result = itemsRaw.Select(x => new CuentaABMPadronIibbItemDTO
                {
                    Codigo     = x.CODIGO,
                    CUIT       = x.CUIT,
                    NroConvenio = x.NROCONVENIO,
                    Alic       = x.ALIC,
                    FecCoVig   = x.FECCOVIG,
                    NroLote    = x.NROLOTE,
                    CoefDist   = x.COEFDIST,
                    IIBBCodigo = x.IIBBCODIGO,
                    TipoIibbDescri = x.IIBBCODIGO.HasValue
                        ? tiposIibb.FirstOrDefault(t => t.IIBBCODIGO == x.IIBBCODIGO)?.IIBBDESCRI
                        : null
                }).ToList();

                // Cache de 2 min
                await _cacheService.SetAsync(cacheKey, result, TimeSpan.FromSeconds(120));

                // An empty list for a CUIT with no rows is cached too, so for 2 minutes newly
                // added rows are not seen.
                return result;
            }
            catch (Exception ex)
            {
                // Failures return an empty list and are not cached, so the next call queries
                // again.
                MyLogger.logger.Error(ex, "Error en ObtenerPadronIibbPorCuitAsync");
                return new List<CuentaABMPadronIibbItemDTO>();
            }
        }
    }
}
