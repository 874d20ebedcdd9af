using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Comprobantes;
using SabioDbContext;

namespace SabioAPI.Services.Comprobantes;

/// <summary>
/// Resuelve las listas de precios (<c>LISTAS_PRECIOS</c>) que puede elegir un comprobante para una cuenta.
///
/// <para>
/// Solo se ofrecen las listas vigentes hoy (<c>VALDES/VALHAS</c>). Si el comprobante tiene
/// <c>LISTASOLOPRE</c>, se filtra además por <c>Solopre</c> según el comprobante sea presupuesto
/// (<c>PRESUP = 1</c>) o no. Con <c>BLOQSUBEPRE</c> se admiten, además de las de la categoría de la
/// cuenta, las listas con factor no menor al mínimo de esa categoría, ordenadas según <c>ORDERLISTA</c>.
/// </para>
///
/// <para>
/// <b>Lista por defecto</b>: según <c>LISXCLI</c> se toma el número de lista de la cuenta
/// (<c>NUMER1</c> o <c>NUMER2</c>); si no está entre las disponibles, se usa la primera de ellas.
/// </para>
/// </summary>
public sealed class ListasPreciosComprobanteService : ServiceErrorBase, IListasPreciosComprobanteService
{
    private Microsoft.AspNetCore.Http.IHttpContextAccessor _httpContextAccessor;
    private ISabioDbContextFactory _dbContextFactory;
    private ISistemaConfigService _sistemaConfigService;
    private const short Presupuesto = 1;

    public ListasPreciosComprobanteService(Microsoft.AspNetCore.Http.IHttpContextAccessor httpContextAccessor, ISabioDbContextFactory sabioDbContextFactory, ISistemaConfigService sistemaConfigService)
    {
        _httpContextAccessor = httpContextAccessor;
        _dbContextFactory = sabioDbContextFactory;
        _sistemaConfigService = sistemaConfigService;
    }

    /// <summary>
    /// Lee las listas de precios para una cuenta/comprobante. Devuelve ambas vistas:
    /// <see cref="ListasPreciosComprobanteDTO.Cabecera"/> (disponibles) y
    /// <see cref="ListasPreciosComprobanteDTO.Renglon"/> (las del renglón).
    /// </summary>
    /// <param name="codigoComprobante">Código del comprobante. Obligatorio.</param>
    /// <param name="cuenta">Cuenta numérica (<c>NUMINT</c>). 0 o menos se trata como "sin cuenta" (no se aplican criterios por cuenta).</param>
    /// <param name="esContable">true si el comprobante impacta en contabilidad. En ese caso, si se filtró por presupuesto, el renglón recibe las listas sin ese filtro.</param>
    public async Task<ListasPreciosComprobanteDTO> ObtenerAsync(string codigoComprobante, int cuenta, bool esContable)
    {
        string empresa = ApiUseCaseAuthorization.GetAliasFromClaims(_httpContextAccessor.HttpContext);
        // These checks run outside the try, so they return their own message instead of the
        // generic read failure.
        if (string.IsNullOrEmpty(empresa)) return Fallo("No se pudo identificar la empresa.");
        if (string.IsNullOrWhiteSpace(codigoComprobante)) return Fallo("Falta el comprobante.");

        try
        {
            // 1) Comprobante: COMPOR y PRESUP (si no llega el código → "no encontramos el comprobante").
            Dictionary<string, ComprobantesModel> comprobantes = await _sistemaConfigService.GetComprobantesAsync(empresa);
            // Keys are matched trimmed and case-insensitively. If several keys collide this way,
            // the first one in enumeration order wins.
            KeyValuePair<string, ComprobantesModel> encontrado = comprobantes.FirstOrDefault(c => string.Equals(c.Key.Trim(), codigoComprobante.Trim(), StringComparison.OrdinalIgnoreCase));
            ComprobantesModel comprobanteModel = encontrado.Value;
            if (comprobanteModel is null) return Fallo("No encontramos el comprobante.");

            string compor = comprobanteModel.Compor;
            bool permitirSubirPrecio = SistemaConfigService.GetComporBool(compor, "BLOQSUBEPRE");
            bool vine = SistemaConfigService.GetComporBool(compor, "LISTASOLOPRE");
            // null means "do not filter by Solopre". This is not the same as false, which would
            // keep only lists that are not budget-only.
            bool? esPresupuestoComprobante = vine ? comprobanteModel.Presup == Presupuesto : null;

            // 2) Parámetros (ORDERLISTA), una sola pasada.
            Dictionary<string, ParametrosModel> parametros = await _sistemaConfigService.GetParametrosAsync(empresa);
            string ordenLista = parametros.TryGetValue("ORDERLISTA", out ParametrosModel order) ? order.Texto1 : null;

            await using SabioDbContext.SabioDbContext db = _dbContextFactory.CreateDbContext(empresa);

            // 3) Categoría + número temporal de la cuenta (NUMINT → CATEGO, y la fuente del número).
            short catego = 0;
            short deLaCuenta = 0;
            if (cuenta > 0)
            {
                var cuentaInfo = await db.Cuentas.AsNoTracking().Where(c => c.Numint == cuenta).Select(c => new { c.Catego, c.Numer1, c.Numer2 }).FirstOrDefaultAsync();
                // An account number that does not exist behaves like "no account": category 0.
                catego = cuentaInfo?.Catego ?? 0;

                int lisxcli = SistemaConfigService.GetComporInt(compor, "LISXCLI");
                // LISXCLI 0 means the account suggests no list. A value of 1 takes NUMER1, and any
                // other value takes NUMER2. A missing account gives 0, so the default falls back
                // to the first available list.
                deLaCuenta = lisxcli switch { 0 => (short)0, 1 => cuentaInfo?.Numer1 ?? 0, _ => cuentaInfo?.Numer2 ?? 0 };
            }

            // 4) Cabecera: disponibles + las del renglón.
            List<ListapreciosModel> disponibles = await ListasPreciosComprobanteService.PermitidasAsync(db, catego, permitirSubirPrecio, esPresupuestoComprobante, ordenLista);

            List<ListapreciosModel> exclusivas;
            // The line lists drop the budget filter only when the document is contable and that
            // filter was actually applied. Otherwise both views share the same list instance.
            if (esContable && esPresupuestoComprobante is not null)
            {
                exclusivas = await ListasPreciosComprobanteService.PermitidasAsync(db, catego, permitirSubirPrecio, null, ordenLista);
            }
            else
            {
                exclusivas = disponibles;
            }

            return new ListasPreciosComprobanteDTO
            {
                Cabecera = disponibles.Select(ListasPreciosComprobanteService.Opcion).ToList(),
                Renglon = exclusivas.Select(ListasPreciosComprobanteService.Opcion).ToList(),
                // El número temporal manda si está disponible en el comprobante; si no (al día de hoy
                // vencida o no permitida), cae al primero de la lista.
                PorDefecto = deLaCuenta > 0 && disponibles.Any(l => l.Numero == deLaCuenta) ? deLaCuenta : disponibles.FirstOrDefault()?.Numero ?? (deLaCuenta > 0 ? deLaCuenta : Presupuesto)
            };
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "ListasPreciosComprobanteService.ObtenerAsync {Comprobante} {Cuenta}", codigoComprobante, cuenta);
            return Fallo("No se pudieron leer las listas de precios.");
        }
    }

    /// <summary>
    /// Listas vigentes hoy para la categoría. Con <paramref name="soloSubePrecio"/> se admiten también
    /// las listas con factor no menor al mínimo de la categoría y se ordenan según ORDERLISTA; si no,
    /// solo las de la categoría, por número. Con <paramref name="solopre"/> se filtra por <c>Solopre</c>.
    /// </summary>
    internal static async Task<List<ListapreciosModel>> PermitidasAsync(SabioDbContext.SabioDbContext db, short catego, bool soloSubePrecio, bool? solopre, string ordenLista)
    {
        // The instant is captured once, so the lower and upper validity bounds are compared
        // against the same moment. It is local server time.
        DateTime ahora = DateTime.Now;
        IQueryable<ListapreciosModel> query = db.Listaprecios.AsNoTracking().Where(l => (l.Valdes == null || l.Valdes <= ahora) && (l.Valhas == null || l.Valhas >= ahora));

        if (soloSubePrecio)
        {
            // Tope: menor factor de la categoría. Si la categoría no tiene listas o alguna no tiene
            // factor, solo se admiten las de la categoría.
            List<decimal?> factores = await db.Listaprecios.AsNoTracking().Where(l => (int)l.Catego == catego).Select(l => l.Factor).ToListAsync();
            // The floor is the lowest factor across every list of the category, expired or not.
            // Example: factors 1.10 and 1.25 give a floor of 1.10, so lists of other categories
            // with factor 1.10 or more are also admitted. If the category has no lists, or any of
            // them has a null factor, the floor stays null.
            decimal? m = factores.Count > 0 && !factores.Any(f => f is null) ? factores.Min() : null;
            // When there is no floor, only the category's own lists pass. When comparing against
            // the floor, a list with a null factor never satisfies >= and is admitted only through
            // its category.
            query = m is not null ? query.Where(l => (int)l.Catego == catego || l.Factor >= m) : query.Where(l => (int)l.Catego == catego);
        }
        else
        {
            query = query.Where(l => (int)l.Catego == catego);
        }

        // A null Solopre counts as false, so with solopre = true such lists are excluded.
        if (solopre is not null) query = query.Where(l => ((bool?)l.Solopre ?? false) == solopre);

        List<ListapreciosModel> lista = await query.ToListAsync();

        // Without BLOQSUBEPRE, ORDERLISTA is ignored and lists are sorted by number only.
        return soloSubePrecio ? ListasPreciosComprobanteService.OrdenarComoOrderLista(lista, ordenLista) : lista.OrderBy(l => l.Numero).ToList();
    }

    /// <summary>
    /// Ordena por Factor (descendente si el primer criterio de ORDERLISTA empieza con DESC) y luego por
    /// los demás criterios reconocidos (con o sin prefijo <c>PL.</c>), cada uno en su sentido.
    /// </summary>
    private static List<ListapreciosModel> OrdenarComoOrderLista(List<ListapreciosModel> listas, string ordenLista)
    {
        List<string> criterios = (ordenLista ?? "").Split(',').Select(p => p.Trim().ToUpperInvariant()).ToList();
        // The first ORDERLISTA entry only chooses the direction for Factor. Its field name is not
        // read. "DESC, NUMERO" sorts by Factor descending, then Numero ascending. "FACTOR DESC" as
        // the first entry sorts ascending, because it does not start with DESC.
        bool descendente = criterios.Count > 0 && criterios[0].StartsWith("DESC", StringComparison.Ordinal);
        IOrderedEnumerable<ListapreciosModel> ordenada =
            descendente ? listas.OrderByDescending(l => l.Factor) : listas.OrderBy(l => l.Factor);

        // Skip(1) is needed because the first entry is already used for Factor. Empty entries,
        // such as those from a trailing comma or a null ORDERLISTA, are dropped here.
        foreach (string criterio in criterios.Skip(1).Where(p => p.Length > 0))
        {
            string[] tokens = criterio.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            Func<ListapreciosModel, object> campo = tokens[0] switch
            {
                "NUMERO" or "PL.NUMERO" => l => l.Numero,
                "DESCRI" or "PL.DESCRI" => l => l.Descri,
                "CATEGO" or "PL.CATEGO" => l => l.Catego,
                "FACTOR" or "PL.FACTOR" => l => l.Factor,
                "VALDES" or "PL.VALDES" => l => l.Valdes,
                "VALHAS" or "PL.VALHAS" => l => l.Valhas,
                _ => null,
            };
            // Unknown field names are ignored rather than failing, so a bad entry leaves the order
            // of the previous criteria unchanged.
            if (campo is null) continue;
            // Only the second token is checked for direction. Anything else, or no token, sorts
            // ascending.
            bool desc = tokens.Length > 1 && tokens[1].StartsWith("DESC", StringComparison.Ordinal);
            ordenada = desc ? ordenada.ThenByDescending(campo) : ordenada.ThenBy(campo);
        }
        return ordenada.ToList();
    }

    private static ListaPrecioOpcionDTO Opcion(ListapreciosModel l) => new()
    {
        Numero = l.Numero,
        Descripcion = string.IsNullOrWhiteSpace(l.Descri) ? $"Lista {l.Numero}" : l.Descri.Trim(),
        Exclusiva = l.Exclus.GetValueOrDefault()
    };

    private ListasPreciosComprobanteDTO Fallo(string mensaje) => new() { Success = false, Error = CreateParameterError(mensaje) };
}
