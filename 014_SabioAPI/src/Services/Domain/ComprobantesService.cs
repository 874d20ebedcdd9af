/*
 * Reads a tenant's voucher (comprobante) data through a per-alias database context and shapes it
 * for web listing, printing and navigation. The listing method reads the alias from the current
 * user's claims. The other public methods take the alias as an argument. The listing builds one
 * LINQ query over the non-accounting movements view by adding optional filters, then orders it,
 * pages it and maps each row to Pedido. The print lookup combines the configured comprobante
 * definition, the resolved talonario and its print style to produce the report XML and print
 * flags. Each public method catches exceptions, logs them and returns an empty list or null
 * instead of throwing.
 */
using Comunes;
using Comunes.Models.Cuentas;
using Comunes.Models.Stock;
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using QuataTia;
using SabioDbContext;
using System.Linq;
using System.Security.Claims;

namespace SabioAPI.Services.Domain;

public class ComprobantesService : IComprobantesService
{
    /// <summary>
    /// Used only by ConsultaComprobantesWebAsync, to read the "Alias" claim of the current
    /// request's user.
    /// </summary>
    private readonly IHttpContextAccessor _contextAccessor;
    /// <summary>
    /// Creates a context bound to one alias; every method disposes its context with a using
    /// declaration at method exit.
    /// </summary>
    private readonly ISabioDbContextFactory _sabioDbContextFactory;
    private readonly ISistemaConfigService _sistemaConfigService;

    /// <summary>
    /// Compared with Talonario.Tipimp so that only facturas on talonarios of this print type are
    /// reported as fiscal.
    /// </summary>
    private const short TipoImpresionFiscalHasar = 1;

    public ComprobantesService(IHttpContextAccessor httpContextAccessor, ISabioDbContextFactory sabioDbContextFactory,
        ISistemaConfigService sistemaConfigService)
    {
        _contextAccessor = httpContextAccessor;
        _sabioDbContextFactory = sabioDbContextFactory;
        _sistemaConfigService = sistemaConfigService;
    }

    /// <summary>
    /// nroPagina is 1-based, and 0 or a negative value gives the first page; nRegistros is the page
    /// size.
    /// </summary>
    public async Task<List<Pedido>> ConsultaComprobantesWebAsync(ComprobantesFilter filtros, string filtroCom, int nroPagina = 0,
        int nRegistros = 100)
    {
        try
        {
            // The alias is lowercased before it selects the database; a missing HttpContext, user
            // or claim leaves it null, so the method logs and returns an empty list without
            // querying.
            string alias = _contextAccessor.HttpContext?.User?.Claims
                .FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();
            if (string.IsNullOrEmpty(alias))
            {
                MyLogger.logger.Error("No se pudo obtener el alias del usuario.");
                return new List<Pedido>();
            }

            // The query must be materialized while this context is alive, which is why ToListAsync
            // runs inside the try block before the method returns.
            using var db = _sabioDbContextFactory.CreateDbContext(alias);

            // Crear query base
            var query = db.V_Movnocontables.AsNoTracking();

            // Aplicar filtros
            if (filtros.Cliente != 0)
            {
                // Filters are chained with Where, so they combine as AND; a zero numeric value or
                // an empty string means that filter is not applied.
                query = query.Where(x => x.Ctacte == filtros.Cliente);
            }

            if (filtros.Estado != 0)
            {
                query = query.Where(x => x.Nroestado == filtros.Estado);
            }

            if (!string.IsNullOrEmpty(filtros.Comprobante))
            {
                query = query.Where(x => x.Compro == filtros.Comprobante);
            }

            if (filtros.Vendedor != 0)
            {
                query = query.Where(x => x.Nroven == filtros.Vendedor);
            }

            if (filtros.VendedorPertenencia != 0)
            {
                query = query.Where(x => x.Nroven_Pertenencia == filtros.VendedorPertenencia);
            }

            // Filtrar fechas directamente en la base de datos
            DateTime fechaDesde = filtros.Desde.Date;
            // Desde is truncated to midnight, and Hasta becomes the last tick of its day, so rows
            // at any time on the final day are included.
            DateTime fechaHasta = filtros.Hasta.Date.AddDays(1).AddTicks(-1);
            query = query.Where(x => x.Fecha >= fechaDesde && x.Fecha <= fechaHasta);

            // Filtrado simple por COM (7C) si se proporcionó
            if (!string.IsNullOrEmpty(filtroCom))
            {
                // Splits on semicolons, trims, and drops blank entries, so "A; B;;C" yields A, B,
                // C; if every entry is blank, the list is empty and no filter is added.
                var comprobantesFiltro = filtroCom.Split(';', StringSplitOptions.RemoveEmptyEntries)
                    .Select(c => c.Trim())
                    .Where(c => !string.IsNullOrEmpty(c))
                    .ToList();

                if (comprobantesFiltro.Count > 0)
                {
                    // The list becomes an IN test on Compro and is ANDed with the single
                    // Comprobante filter, so when both are set a row must satisfy both.
                    query = query.Where(x => comprobantesFiltro.Contains(x.Compro));
                }
            }

            if (!string.IsNullOrEmpty(filtros.Numero))
            {
                // Substring match on the voucher number, so "12" matches any Nrocom containing
                // those digits; null numbers are excluded.
                query = query.Where(x => x.Nrocom != null && x.Nrocom.Contains(filtros.Numero));
            }

            if (filtros.Moneda != 0)
            {
                query = query.Where(x => x.Moneda == filtros.Moneda);
            }

            if (!string.IsNullOrEmpty(filtros.Obsolmedorn))
            {
                // Substring match of Obsolmedorn against the observation text, excluding rows with
                // null Observ.
                query = query.Where(x => x.Observ != null && x.Observ.Contains(filtros.Obsolmedorn));
            }

            // Example: nroPagina 3 with nRegistros 100 skips 200 rows; nroPagina 0 or 1 skips
            // none.
            int skip = nroPagina > 0 ? (nroPagina - 1) * nRegistros : 0;

            // Newest date first, then Compro and Nrocom, gives paging a repeatable order. After
            // materializing, nulls map to empty strings, 0 or DateTime.MinValue, and Saldo is
            // always 0.
            var queryPaginada = query
                .OrderByDescending(x => x.Fecha)
                .ThenBy(x => x.Compro)
                .ThenBy(x => x.Nrocom)
                .Skip(skip)
                .Take(nRegistros);

            // Ejecutar query
            List<V_MovnocontablesModel> comprobantes = await queryPaginada.ToListAsync();

            // Convertir a DTO manualmente
            return comprobantes.Select(x => new Pedido
            {
                FecVen = x.Fecven ?? DateTime.MinValue,
                Fecha = x.Fecha,
                Compro = x.Compro,
                NroCom = x.Nrocom ?? string.Empty,
                Asient = x.Numint.ToString(),
                Nombre = x.Nombre ?? string.Empty,
                Contra = x.Ctacte.ToString(),
                NomEst = x.Estado ?? string.Empty,
                Signo = x.Signo ?? string.Empty,
                NomDep = x.Deposito_Origen ?? string.Empty,
                Monto = x.Total ?? 0,
                Saldo = 0,
                Observ = x.Observ ?? string.Empty
            }).ToList();
        }
        catch (Exception e)
        {
            // Any failure, including a database error, yields an empty list, so callers see the
            // same result as a search with no matches.
            MyLogger.logger.Error("Error en ConsultaComprobantesWebAsync: " + e.Message, e);
            return new List<Pedido>();
        }
    }

    /// <summary>
    /// Obtiene datos del comprobante para impresión directa
    /// </summary>
    public async Task<ComprobantePrintInfo?> ObtenerDatosImpresionAsync(string alias, string codigoComprobante, string letra = "", short puntoVenta = 0, short idTalonario = 0, int numero = 0)
    {
        // Returns null for an unknown code, a talonario that cannot be resolved, a missing
        // talonario row, or any exception.
        try
        {
            // The configured comprobantes are keyed by code; an unknown code returns null before
            // any context is opened.
            var comprobantes = await _sistemaConfigService.GetComprobantesAsync(alias);
            if (!comprobantes.TryGetValue(codigoComprobante, out var comprobante))
            {
                return null;
            }

            using var db = _sabioDbContextFactory.CreateDbContext(alias);

            // Resolver talonario cuando el cliente manda 0 (view-model base / impresión desde pantalla)
            var talResuelto = await ComprobanteLetraTalonarioHelper.ResolverTalonarioAsync(
                db, codigoComprobante, letra, puntoVenta, idTalonario);
            // The helper supplies the talonario id, letter and point of sale when the caller
            // passes zeros; no result means null.
            if (!talResuelto.HasValue) return null;
            var (idTal, letraRes, ptoRes) = talResuelto.Value;

            var talonario = await db.Talonarios.AsNoTracking()
                .FirstOrDefaultAsync(t => t.Numero == idTal);
            if (talonario is null)
            {
                return null;
            }

            // May be null; the returned Letra is then empty.
            var comproxtal = await db.Comproxtal.AsNoTracking()
                .FirstOrDefaultAsync(cxt => cxt.Compro == codigoComprobante && cxt.Talona == idTal);

            // Calcular estilo leyendo de la tabla ESTILOIMPRESION
            // El estilo viene de COMPROBANTES.ESTILO, pero si es 0 o -1 (o es presupuesto) se usa el del talonario
            bool esPresupuesto = comprobante.Tipnum == 2;
            // A null comprobante style is treated as 0, which hands the choice to the talonario.
            short estiloComprobante = comprobante.Estilo ?? 0;
            short estilo;
            // Example: a comprobante with Estilo 5 that is not Tipnum 2 uses 5; Estilo 0 or -1, or
            // Tipnum 2, uses talonario.Estilo instead.
            if (esPresupuesto || estiloComprobante == -1 || estiloComprobante == 0)
            {
                estilo = talonario.Estilo;
            }
            else
            {
                estilo = estiloComprobante;
            }

            // Leer XML del reporte desde la tabla ESTILOIMPRESION
            string xmlReporte = string.Empty;
            // A style of 0 or below has no report row to read, so Reporte stays empty and a
            // warning is logged.
            if (estilo > 0)
            {
                var rptXml = await db.Estiloimpresion.AsNoTracking()
                    .Where(e => e.Numero == estilo)
                    .Select(e => e.Rptxml)
                    .FirstOrDefaultAsync();

                // A style number with no ESTILOIMPRESION row also leaves the report empty.
                xmlReporte = rptXml ?? string.Empty;
            }
            else
            {
                MyLogger.logger.Warning("ObtenerDatosImpresionAsync: Estilo es 0, no se puede obtener XML del reporte");
            }

            // Tipo 1 or 4 counts as a factura; it is fiscal only when its talonario's Tipimp
            // equals TipoImpresionFiscalHasar.
            bool esFactura = comprobante.Tipo == 1 || comprobante.Tipo == 4;
            bool esFiscal = esFactura && talonario.Tipimp == TipoImpresionFiscalHasar;

            // Printable when the talonario is flagged to print or a positive style exists, so a
            // style alone makes it printable even if Imprim is false or null.
            var seImprime = talonario.Imprim == true || estilo > 0;

            // The returned EsPresupuesto comes from this Tipo and Afesal test, not from the
            // Tipnum-based esPresupuesto used for choosing the style.
            bool esPresupuestoCustom = comprobante.Tipo == 1 && comprobante.Afesal == false;

            // Tabla defaults to "MOVCONTABLES", Label falls back to Descri, Numero echoes the
            // argument, and PtoVta comes from talonario.Boca.
            return new ComprobantePrintInfo
            {
                Codigo = comprobante.Codigo,
                Label = comprobante.Label ?? comprobante.Descri ?? string.Empty,
                Tipo = comprobante.Tipo,
                Tabla = comprobante.Tabla ?? "MOVCONTABLES",
                EsPresupuesto = esPresupuestoCustom,
                Letra = comproxtal?.Letra ?? string.Empty,
                PtoVta = talonario.Boca,
                Numero = numero,
                IdTalonario = idTal,
                Estilo = estilo,
                SeImprime = seImprime,
                EsFiscal = esFiscal,
                Reporte = xmlReporte,
                TipoImpresion = talonario.Tipimp,
                TalonarioImprime = talonario.Imprim ?? false
            };
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error("Error en ObtenerDatosImpresionAsync: " + ex.Message, ex);
            return null;
        }
    }

    /// <summary>
    /// Obtiene los datos necesarios de un comprobante contable por asiento para navegar
    /// </summary>
    public async Task<(string Compro, string CodigoCom, short Numcom, int Asi)?> ObtenerMovContableAsync(string alias, int asiento)
    {
        try
        {
            using var db = _sabioDbContextFactory.CreateDbContext(alias);

            // Takes the first accounting movement with this asiento, projecting only the three
            // columns needed.
            var comprobante = await db.Movcontables.AsNoTracking()
                .Where(m => m.Asient == asiento)
                .Select(m => new
                {
                    m.Compro,
                    m.Nrocom,
                    m.Asient
                })
                .FirstOrDefaultAsync();

            // Nrocom must be at least 13 characters, because positions 0–3 and 12 are read below.
            if (comprobante == null || string.IsNullOrEmpty(comprobante.Nrocom) || comprobante.Nrocom.Length < 13)
                return null;

            var nrocom = comprobante.Nrocom;
            // The first four characters give the talonario, so "0003…" yields 3; non-numeric text
            // yields 0. The letter is the character at index 12.
            var talona = short.TryParse(nrocom.Substring(0, 4), out var tal) ? tal : (short)0;
            var letra = nrocom.Length >= 13 ? nrocom.Substring(12, 1) : string.Empty;

            // In the tuple, the CodigoCom slot carries the letter and the Numcom slot carries the
            // talonario number.
            return (comprobante.Compro ?? string.Empty, letra, talona, comprobante.Asient);
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error("Error en ObtenerMovContableAsync: " + ex.Message, ex);
            return null;
        }
    }

    /// <summary>
    /// Obtiene los datos necesarios de un comprobante no contable por número interno para navegar
    /// </summary>
    public async Task<(string Compro, string CodigoCom, short Numcom, int Asi)?> ObtenerMovNoContableAsync(string alias, int numint)
    {
        try
        {
            using var db = _sabioDbContextFactory.CreateDbContext(alias);

            // Same lookup as for accounting movements, keyed by the internal number of the
            // non-accounting table.
            var comprobante = await db.Movnocontables.AsNoTracking()
                .Where(m => m.Numint == numint)
                .Select(m => new
                {
                    m.Compro,
                    m.Nrocom,
                    m.Numint
                })
                .FirstOrDefaultAsync();

            if (comprobante == null || string.IsNullOrEmpty(comprobante.Nrocom) || comprobante.Nrocom.Length < 13)
                return null;

            var nrocom = comprobante.Nrocom;
            // Parsed the same way: four leading characters as talonario, 0 if not numeric, and
            // index 12 as the letter.
            var talona = short.TryParse(nrocom.Substring(0, 4), out var tal) ? tal : (short)0;
            var letra = nrocom.Length >= 13 ? nrocom.Substring(12, 1) : string.Empty;

            return (comprobante.Compro ?? string.Empty, letra, talona, comprobante.Numint);
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error("Error en ObtenerMovNoContableAsync: " + ex.Message, ex);
            return null;
        }
    }

    /// <summary>
    /// Builds a keyed filter dictionary from the same ComprobantesFilter. Each key is added at most
    /// once, so Add never meets a duplicate, and zero or empty fields are left out.
    /// </summary>
    internal static Dictionary<string, object> SetearFiltros(ComprobantesFilter filtros)
    {
        var dict = new Dictionary<string, object>();

        if (filtros.Cliente != 0)
        {
            dict.Add("CUENTA", filtros.Cliente);
        }

        if (filtros.Estado != 0)
        {
            dict.Add("ESTADO", filtros.Estado);
        }

        if (filtros.TipoComprobante != 0)
        {
            dict.Add("TIPOCOM", filtros.TipoComprobante);
        }

        if (!string.IsNullOrEmpty(filtros.Comprobante))
        {
            dict.Add("COMPRO", filtros.Comprobante);
        }

        if (filtros.UnidadNegocio != 0)
        {
            dict.Add("UNINEG", filtros.UnidadNegocio);
        }

        if (!string.IsNullOrEmpty(filtros.Letra))
        {
            dict.Add("LETRA", filtros.Letra);
        }

        if (!string.IsNullOrEmpty(filtros.PuntoVenta))
        {
            dict.Add("BOCA", filtros.PuntoVenta);
        }

        if (!string.IsNullOrEmpty(filtros.Numero))
        {
            dict.Add("NUMERO", filtros.Numero);
        }

        if (filtros.NumeroAsiento != 0)
        {
            dict.Add("NUMASI", filtros.NumeroAsiento);
        }

        if (!string.IsNullOrEmpty(filtros.Articulo))
        {
            dict.Add("ARTICU", filtros.Articulo);
        }

        if (!string.IsNullOrEmpty(filtros.Obsolmedorn))
        {
            dict.Add("OBSERV", filtros.Obsolmedorn);
        }

        if (filtros.Vendedor != 0)
        {
            dict.Add("VENDED", filtros.Vendedor);
        }

        if (filtros.CentroCosto != 0)
        {
            dict.Add("CENCOS", filtros.CentroCosto);
        }

        if (filtros.FormaPago != 0)
        {
            dict.Add("FOPAGO", filtros.FormaPago);
        }

        if (filtros.Moneda != 0)
        {
            dict.Add("MONEDA", filtros.Moneda);
        }

        if (filtros.Sucursal != 0)
        {
            dict.Add("SUCURS", filtros.Sucursal);
        }

        if (filtros.Provincia != 0)
        {
            dict.Add("PROVIN", filtros.Provincia);
        }

        if (filtros.Actividad != 0)
        {
            dict.Add("ACTIVI", filtros.Actividad);
        }

        if (filtros.Categoria != 0)
        {
            dict.Add("CATEGO", filtros.Categoria);
        }

        if (filtros.Transporte != 0)
        {
            dict.Add("TRANSP", filtros.Transporte);
        }

        if (filtros.Chofer != 0)
        {
            dict.Add("CHOFER", filtros.Chofer);
        }

        if (filtros.Vehiculo != 0)
        {
            dict.Add("VEHICU", filtros.Vehiculo);
        }

        if (filtros.VendedorPertenencia != 0)
        {
            dict.Add("VENPER", filtros.VendedorPertenencia);
        }

        // The dates are always added and are passed as given, without the midnight and end-of-day
        // adjustment applied in the web listing.
        dict.Add("DESDE", filtros.Desde);
        dict.Add("HASTA", filtros.Hasta);

        return dict;
    }
}
