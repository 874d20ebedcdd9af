/*
 * Builds a withholding report, and the option lists for its filters, for the company named by the
 * current request's "Alias" claim. ConsultarAsync opens a context for that alias and reads up to
 * 1000 header rows from VstRetenciones, filtered by type and date. It then loads the detail step
 * values for all of those rows in one query and merges them into each row, using zero for steps
 * that are missing. Rows are sorted and totalled according to AgruparPorCtaCte. Failures are
 * logged and returned as error responses instead of being thrown.
 */
using System.Globalization;
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Contabilidad;
using QuataTia.DTOs.DTOModels;
using SabioDbContext;

namespace SabioAPI.Services.Domain;

public partial class RetencionesConsultaService : ServiceErrorBase, IRetencionesConsultaService
{
    /// <summary>
    /// Only header rows whose Coachi is 7 or 8 are read, so a Tipo filter outside this set matches
    /// nothing because both Where clauses must hold.
    /// </summary>
    private static readonly short[] TiposDeRetencion = { 7, 8 };
    /// <summary>
    /// Caps the header query after it is sorted, so rows past the first 1000 in that order never
    /// reach the report or its totals.
    /// </summary>
    private const int TopeCuentas = 1000;

    /// <summary>
    /// Step codes are compared with the trimmed Codigo of each detail row, ignoring case; each code
    /// fills one PasosRetencion field.
    /// </summary>
    private const string PasoSujeto = "SUJETO";
    private const string PasoTotalPagadoNeto = "TOTPAGNET";
    private const string PasoAlicuota = "ALICUOTA";
    private const string PasoTotalMensualNeto = "TOTMENNET";
    private const string PasoMinimoGanancias = "MINGAN";
    private const string PasoFijo = "FIJO";
    private const string PasoYaRetenido = "YARETE";
    private static readonly string[] PasosRequeridos =
        { PasoSujeto, PasoTotalPagadoNeto, PasoAlicuota, PasoTotalMensualNeto, PasoMinimoGanancias, PasoFijo, PasoYaRetenido };

    private ISabioDbContextFactory _contextFactory;
    private IHttpContextAccessor _httpContextAccessor;

    public RetencionesConsultaService(ISabioDbContextFactory sabioDbContextFactory, IHttpContextAccessor httpContextAccessor)
    {
        _contextFactory = sabioDbContextFactory;
        _httpContextAccessor = httpContextAccessor;
    }

    /// <summary>
    /// Returns the value of the first "Alias" claim, or null when there is no HttpContext, no user,
    /// or no such claim; callers treat null or empty as an unidentified company.
    /// </summary>
    private string? ObtenerAlias()
    {
        HttpContext? ctx = _httpContextAccessor.HttpContext;
        if (ctx == null)
        {
            return null;
        }
        System.Security.Claims.ClaimsPrincipal? user = ctx.User;
        if (user == null)
        {
            return null;
        }
        return user.Claims.FirstOrDefault(c => c.Type == "Alias")?.Value;
    }

    public async Task<RetencionesResponseDTO> ConsultarAsync(RetencionesFiltrosDTO? filtros)
    {
        // A null filter becomes a default DTO, so its default Tipo, dates and grouping apply.
        filtros ??= new RetencionesFiltrosDTO();
        RetencionesResponseDTO response = new RetencionesResponseDTO();
        string? alias = ObtenerAlias();
        // Without an alias no context is opened and the response carries an unauthorized error.
        if (string.IsNullOrEmpty(alias))
        {
            response.Success = false;
            response.Error = CreateUnauthorizedError("No se pudo identificar la empresa.");
            return response;
        }

        try
        {
            using SabioDbContext.SabioDbContext db = _contextFactory.CreateDbContext(alias);

            // With no header rows the step query is skipped and the response keeps its constructed
            // defaults.
            List<CabeceraRetencion> cabeceras = await LeerCabecerasAsync(db, filtros);
            if (cabeceras.Count == 0)
            {
                return response;
            }

            // All header numbers go into one Contains query, so the details arrive in one round
            // trip rather than one per row.
            Dictionary<int, PasosRetencion> pasos = await LeerPasosAsync(db, cabeceras.Select(c => c.Numint).ToList());

            List<RetencionFilaDTO> filas = cabeceras.Select(c =>
            {
                // A header with no detail rows gets a PasosRetencion whose values are all zero.
                PasosRetencion p = pasos.TryGetValue(c.Numint, out PasosRetencion? pasosDeOperacion) ? pasosDeOperacion : new PasosRetencion();

                // Si el paso de base no viene informado, se deduce de la retención y la alícuota.
                decimal baseCalculo = p.Base;
                // The guard on Alicuota avoids division by zero. For example, Total 30 with
                // Alicuota 3 gives 30 / 0.03 = 1000; unrounded values are used and the result is
                // rounded when the row is built.
                if (baseCalculo == 0 && p.Alicuota > 0)
                {
                    baseCalculo = c.Total / (p.Alicuota / 100);
                }

                return new RetencionFilaDTO
                {
                    Numint = c.Numint,
                    Asiento = c.Asient,
                    Compro = c.Compro?.Trim() ?? string.Empty,
                    Nrocom = FormatearNumero(c.Nrocom),
                    Fecha = c.Fecha,
                    Monto = ADosDecimales(c.Monto),
                    ComproRetencion = c.ComproRetencion?.Trim() ?? string.Empty,
                    NombreRetencion = c.NombreRetencion?.Trim(),
                    NumeroConstancia = c.NumeroConstancia?.Trim(),
                    Numtit = c.Numtit,
                    Titular = c.Titula?.Trim() ?? string.Empty,
                    Cuit = c.Cuit?.Trim(),
                    Base = ADosDecimales(baseCalculo),
                    Alicuota = ADosDecimales(p.Alicuota),
                    Total = ADosDecimales(c.Total),
                    Domicilio = c.Domici?.Trim(),
                    Localidad = c.Localidad?.Trim(),
                    RegimenGanancias = c.Reggan?.Trim(),
                    CondicionGanancias = c.Congan?.Trim(),
                    IngresosBrutos = c.Ingbru?.Trim(),
                    PagadoMes = ADosDecimales(p.PagadoMes),
                    PagadoActual = ADosDecimales(p.PagadoActual),
                    Minimo = ADosDecimales(p.Minimo),
                    Fijo = ADosDecimales(p.Fijo),
                    YaRetenido = ADosDecimales(p.YaRetenido),
                };
            }).ToList();

            // The rows are sorted again in memory: by holder name, holder number and date when
            // grouped, otherwise by date and then internal number.
            response.Filas = filtros.AgruparPorCtaCte
                ? filas.OrderBy(f => f.Titular).ThenBy(f => f.Numtit).ThenBy(f => f.Fecha).ToList()
                : filas.OrderBy(f => f.Fecha).ThenBy(f => f.Numint).ToList();

            // The totals add values that are already rounded to two decimals; the gross total uses
            // Monto when grouped and the computed Base otherwise.
            response.TotalRetenido = filas.Sum(f => f.Total);
            response.TotalBruto = filtros.AgruparPorCtaCte
                ? filas.Sum(f => f.Monto)
                : filas.Sum(f => f.Base);
            return response;
        }
        catch (Exception ex)
        {
            // Any exception from the queries or the mapping ends here and becomes a generic 500
            // error with Success false.
            MyLogger.logger.Error(ex, "RetencionesConsultaService.ConsultarAsync");
            response.Success = false;
            response.Error = CreateGenericError("No se pudo obtener la consulta de retenciones.", code: 500);
            return response;
        }
    }

    /// <summary>
    /// When the alias is missing or a query fails, the lists are left as constructed and no error
    /// is flagged, unlike ConsultarAsync.
    /// </summary>
    public async Task<RetencionesLookupsDTO> ObtenerLookupsAsync()
    {
        RetencionesLookupsDTO response = new RetencionesLookupsDTO();
        string? alias = ObtenerAlias();
        if (string.IsNullOrEmpty(alias))
        {
            return response;
        }

        try
        {
            using SabioDbContext.SabioDbContext db = _contextFactory.CreateDbContext(alias);
            response.Tipos = await LeerLookupAsync(db, "T");
            response.Organismos = await LeerLookupAsync(db, "O");
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "RetencionesConsultaService.ObtenerLookupsAsync");
        }
        return response;
    }

    /// <summary>
    /// "T": los tipos de código de retención (TIPOSCODRET: 1 Entrada, 2 Salida); "O": los organismos,
    /// los impuestos del maestro IMPUESTOS (nacional, provincial o municipal según su Tipo).
    /// </summary>
    private static async Task<List<PercepcionOpcionDTO>> LeerLookupAsync(SabioDbContext.SabioDbContext db, string lookup)
    {
        // Any lookup other than "T" reads Impuestos. Tipos are ordered by number and organismos by
        // name, and Texto falls back to the number when Nombre is null.
        return lookup == "T"
            ? await db.Tiposcodret.AsNoTracking().OrderBy(t => t.Numero)
                .Select(t => new PercepcionOpcionDTO { Valor = t.Numero.ToString(), Texto = t.Nombre ?? t.Numero.ToString() })
                .ToListAsync()
            : await db.Impuestos.AsNoTracking().OrderBy(i => i.Nombre)
                .Select(i => new PercepcionOpcionDTO { Valor = i.Numero.ToString(), Texto = i.Nombre ?? i.Numero.ToString() })
                .ToListAsync();
    }

    private static async Task<List<CabeceraRetencion>> LeerCabecerasAsync(SabioDbContext.SabioDbContext db, RetencionesFiltrosDTO filtros)
    {
        // Besides the type filter, rows must have Coanit, Coaidi and Coaidg at zero and a
        // non-blank Compro. A null FechaDesde or FechaHasta leaves that side open, and both bounds
        // are inclusive. The sort uses the holder name only when grouping, then Numint, so the
        // 1000-row cap keeps the earliest rows in that order.
        return await db.VstRetenciones
            .Where(V => TiposDeRetencion.Contains(V.Coachi))
            .Where(V => filtros.Tipo == null || V.Coachi == filtros.Tipo.Value)
            .Where(V => V.Coanit == 0 && V.Coaidi == 0 && V.Coaidg == 0)
            .Where(V => V.Compro != null && V.Compro.Trim() != string.Empty)
            .Where(V => filtros.FechaDesde == null || V.Fecha >= filtros.FechaDesde.Value)
            .Where(V => filtros.FechaHasta == null || V.Fecha <= filtros.FechaHasta.Value)
            .OrderBy(V => filtros.AgruparPorCtaCte ? V.Titula : string.Empty)
            .ThenBy(V => V.Numint)
            .Select(V => new CabeceraRetencion
            {
                Numint = V.Numint,
                Asient = V.Asient,
                Compro = V.Compro,
                Nrocom = V.Nrocom,
                Fecha = V.Fecha,
                Monto = V.Monto,
                ComproRetencion = V.Convin,
                NombreRetencion = V.Convri,
                NumeroConstancia = V.Convno,
                Numtit = V.Numtit,
                Titula = V.Titula,
                Cuit = V.Cuit,
                Total = V.Total,
                Domici = V.Domici,
                Localidad = V.Localida,
                Reggan = V.Reggan,
                Congan = V.Congan,
                Ingbru = V.Ingbru
            })
            .Take(TopeCuentas)
            .ToListAsync();
    }

    private static async Task<Dictionary<int, PasosRetencion>> LeerPasosAsync(SabioDbContext.SabioDbContext db, List<int> retenciones)
    {
        // Every detail row of the requested headers is loaded and then grouped in memory by
        // Numret.
        var detalles = await db.IMPRETOTDET9
            .Where(D => retenciones.Contains(D.Numret))
            .Select(D => new { D.Numret, D.Codigo, D.Orden, D.Valor })
            .ToListAsync();

        Dictionary<int, PasosRetencion> response = new Dictionary<int, PasosRetencion>();
        foreach (var grupo in detalles.GroupBy(d => d.Numret))
        {
            // Among this header's rows whose code matches, the one with the highest Orden wins and
            // its text is parsed. For example, ALICUOTA at Orden 2 with "3,5" and at Orden 5 with
            // "4" gives 4. No match gives 0.
            decimal Valor(params string[] codigos) =>
                grupo.Where(d => codigos.Contains(d.Codigo?.Trim(), StringComparer.OrdinalIgnoreCase))
                    .OrderByDescending(d => d.Orden)
                    .Select(d => ANumero(d.Valor))
                    .FirstOrDefault();

            // Fields pair with codes as written: PagadoMes takes TOTPAGNET and PagadoActual takes
            // TOTMENNET.
            response[grupo.Key] = new PasosRetencion
            {
                Base = Valor(PasoSujeto),
                Alicuota = Valor(PasoAlicuota),
                PagadoMes = Valor(PasoTotalPagadoNeto),
                PagadoActual = Valor(PasoTotalMensualNeto),
                Minimo = Valor(PasoMinimoGanancias),
                Fijo = Valor(PasoFijo),
                YaRetenido = Valor(PasoYaRetenido),
            };
        }
        return response;
    }

    /// <summary>
    /// Init-only projection of one VstRetenciones row, with its raw untrimmed strings.
    /// </summary>
    private sealed class CabeceraRetencion
    {
        public int Numint { get; init; }
        public int Asient { get; init; }
        public string? Compro { get; init; }
        public string? Nrocom { get; init; }
        public DateTime Fecha { get; init; }
        public decimal Monto { get; init; }
        public string? ComproRetencion { get; init; }
        public string? NombreRetencion { get; init; }
        public string? NumeroConstancia { get; init; }
        public int Numtit { get; init; }
        public string? Titula { get; init; }
        public string? Cuit { get; init; }
        public decimal Total { get; init; }
        public string? Domici { get; init; }
        public string? Localidad { get; init; }
        public string? Reggan { get; init; }
        public string? Congan { get; init; }
        public string? Ingbru { get; init; }
    }

    /// <summary>
    /// Step values for one header, all zero unless LeerPasosAsync finds a matching code.
    /// </summary>
    private sealed class PasosRetencion
    {
        public decimal Base { get; set; }
        public decimal Alicuota { get; set; }
        public decimal PagadoMes { get; set; }
        public decimal PagadoActual { get; set; }
        public decimal Minimo { get; set; }
        public decimal Fijo { get; set; }
        public decimal YaRetenido { get; set; }
    }

    private static decimal ADosDecimales(decimal valor)
    {
        // Midpoints round away from zero, so 2.345 gives 2.35 and -2.345 gives -2.35.
        return Math.Round(valor, 2, MidpointRounding.AwayFromZero);
    }

    private static decimal ANumero(string? valor)
    {
        // Commas become dots before an invariant parse, so "12,50" gives 12.50; null or unparsable
        // text gives 0.
        string? normalizado = valor?.Trim().Replace(",", ".");
        if (decimal.TryParse(normalizado, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal resultado))
        {
            return resultado;
        }
        return 0;
    }

    private static string FormatearNumero(string? nrocom)
    {
        string valor = nrocom ?? string.Empty;
        // Values shorter than 17 characters are shown trimmed as they are. Longer ones are split
        // by position into a trailing segment (16 onward), the first 4 characters, and characters
        // 4 to 15, then rejoined as trailing-first-middle.
        if (valor.Length < 17)
        {
            return valor.Trim();
        }
        // For "ABCD" + "000000001234" + "01" (18 characters) the result is "01-ABCD-000000001234",
        // with each segment trimmed of padding.
        string sucursal = valor[16..].Trim();
        string anio = valor[..4].Trim();
        string numero = valor[4..16].Trim();
        return $"{sucursal}-{anio}-{numero}";
    }
}
