using Microsoft.AspNetCore.Http;
using SabioDbContext;
using Microsoft.EntityFrameworkCore;

namespace SabioAPI.Services.Comprobantes;

/// <summary>
/// Implementación de <see cref="IComprobantesPantallaGuard"/>: resuelve el comprobante elegido
/// contra la base de la empresa, se fija que la pantalla corresponda a su tabla (y, según la
/// pantalla, a su tipo) y que el usuario tenga habilitado algún caso de uso que la abre.
/// </summary>
public sealed class ComprobantesPantallaGuard : IComprobantesPantallaGuard
{
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly ISabioDbContextFactory _sabioDbContextFactory;
    private readonly ISistemaConfigService _sistemaConfigService;
    private readonly SabioAPI.Services.Afip.IAfipConstanciaService _afipConstanciaService;

    public ComprobantesPantallaGuard(IHttpContextAccessor httpContextAccessor, ISabioDbContextFactory sabioDbContextFactory, ISistemaConfigService sistemaConfigService, Afip.IAfipConstanciaService afipConstanciaService)
    {
        _httpContextAccessor = httpContextAccessor;
        _sabioDbContextFactory = sabioDbContextFactory;
        _sistemaConfigService = sistemaConfigService;
        _afipConstanciaService = afipConstanciaService;
    }

    private const string TablaNoContables = "MOVNOCONTABLES";
    private const string TablaContables = "MOVCONTABLES";

    /// <inheritdoc />
    public async Task<string?> ValidarGrabacionAsync(PantallaComprobante pantalla, string codigoComprobante, CancellationToken ct = default)
    {
        string? alias = ApiUseCaseAuthorization.GetAliasFromClaims(_httpContextAccessor.HttpContext);
        if (string.IsNullOrEmpty(alias)) return "No se identificó la empresa del usuario. Volvé a iniciar sesión.";

        // Normalized to trimmed upper case because the lookup below compares with == against the
        // stored code, and later suffix checks compare against this same value.
        string codigo = (codigoComprobante ?? string.Empty).Trim().ToUpperInvariant();
        if (codigo.Length == 0) return "Falta el código del comprobante. Abrí la pantalla desde el menú.";

        using SabioDbContext.SabioDbContext db = _sabioDbContextFactory.CreateDbContext(alias);

        // Only the first row with this code is used; if several exist, which one wins is not fixed
        // by any ordering.
        var comprobante = await db.Comprobantes.AsNoTracking()
            .Where(c => c.Codigo == codigo).Select(c => new { c.Codigo, c.Descri, c.Tipo, c.Tabla }).FirstOrDefaultAsync(ct);
        if (comprobante is null) return $"El comprobante {codigo} no existe en la configuración de la empresa.";

        // Display name used in every message, e.g. "Factura A (VFA)"; falls back to the code when
        // the description is null.
        string nombre = $"{(comprobante.Descri ?? codigo).Trim()} ({codigo})";

        // 1) ¿La pantalla corresponde a la tabla (y al tipo) del comprobante?
        string? errorTabla = ValidarTablaYTipo(pantalla, comprobante.Tabla, comprobante.Tipo, nombre);
        // The table/type check runs before any permission lookup, so a voucher on the wrong screen
        // is rejected even for users with every use case enabled.
        if (errorTabla is not null) return errorTabla;

        // 2) ¿Algún caso de uso que abra esta pantalla para este comprobante está habilitado
        //    para el usuario? El código del caso de uso termina con el código del comprobante.
        var formularios = FormulariosDe(pantalla);
        // All use cases with a form are loaded and filtered in memory, because the form match
        // needs trimming and case-insensitive comparison.
        var casosDeUso = await db.Usecase.AsNoTracking()
            .Where(u => u.Formul != null)
            .Select(u => new { Codigo = u.Codigo, Formul = u.Formul }).ToListAsync(ct);

        List<string> candidatos = casosDeUso
            .Where(u => formularios.Contains((u.Formul ?? string.Empty).Trim(), StringComparer.OrdinalIgnoreCase))
            .Select(u => (u.Codigo ?? string.Empty).Trim())
            .Where(c => c.Length >= 3 && c[^3..].Equals(codigo, StringComparison.OrdinalIgnoreCase))
            .ToList();

        Dictionary<string, bool> permisos = await _sistemaConfigService.GetPermisosUsuarioAsync(alias);
        // A use case missing from the permissions dictionary counts as not granted; one granted
        // candidate is enough to allow the save.
        if (candidatos.Any(u => permisos.GetValueOrDefault(u, false))) return null;

        // 3) En la pantalla de cobros y pagos alcanza con que un comprobante origen lo
        //    indique con PREGUCOBRO=<CODIGO> y el usuario tenga habilitado alguno de los
        //    casos de uso de ese origen.
        bool esCobroOPago = pantalla == PantallaComprobante.CobPag
            && await PuedeCobrarDesdeComprobanteAsync(db, codigo, permisos, ct);
        if (esCobroOPago) return null;

        // 4) En la pantalla de no contables alcanza con el permiso específico
        //    `CNOCON-<codigo>` del comprobante.
        bool cuentasCorrientes = pantalla == PantallaComprobante.NoCon
            && await _sistemaConfigService.TienePermisoAsync(alias, $"CNOCON-{codigo}");
        if (cuentasCorrientes) return null;

        // With no candidate use case the message asks for one to be created; otherwise it lists
        // every candidate the user could be granted.
        return candidatos.Count == 0
            ? $"No hay un caso de uso del menú que abra {nombre} en esta pantalla. Pedile al administrador que lo dé de alta, o cargalo desde el escritorio."
            : $"No tenés permiso para grabar {nombre}. Pedile al administrador que te habilite el caso de uso {string.Join(" o ", candidatos)}.";
    }

    /// <inheritdoc />
    public async Task<string?> ValidarCuentaHabilitadaAsync(int cuenta, CancellationToken ct = default)
    {
        // A zero or negative account means none was chosen, so there is nothing to check here.
        if (cuenta <= 0) return null;

        string? alias = ApiUseCaseAuthorization.GetAliasFromClaims(_httpContextAccessor.HttpContext);
        if (string.IsNullOrEmpty(alias)) return "No se identificó la empresa del usuario. Volvé a iniciar sesión.";

        using SabioDbContext.SabioDbContext db = _sabioDbContextFactory.CreateDbContext(alias);
        var cta = await db.Cuentas.AsNoTracking()
            .Where(c => c.Numint == cuenta).Select(c => new { c.Habili, c.Causa }).FirstOrDefaultAsync(ct);

        if (cta is null) return $"La cuenta {cuenta} no existe. Elegí una cuenta válida.";

        // HABILI verdadero marca la cuenta como deshabilitada.
        return cta.Habili == true ? $"¡Cuenta deshabilitada! {cta.Causa?.Trim()}".Trim() : null;
    }

    /// <inheritdoc />
    public async Task<string?> ValidarPadronArcaAsync(string codigoComprobante, int cuenta, CancellationToken ct = default)
    {
        string? alias = ApiUseCaseAuthorization.GetAliasFromClaims(_httpContextAccessor.HttpContext);
        // Missing company, voucher or account skips this check instead of failing; the other
        // validations report those cases.
        if (string.IsNullOrEmpty(alias) || string.IsNullOrWhiteSpace(codigoComprobante) || cuenta <= 0) return null;

        // Sólo los comprobantes configurados para validar la cuenta en ARCA.
        var comprobante = await _sistemaConfigService.GetConfigComprobanteContableAsync(alias, codigoComprobante!);
        // Only vouchers configured with ValidaCtaAFIP query the registry, so other vouchers never
        // depend on its availability.
        if (!comprobante.ValidaCtaAFIP) return null;

        using SabioDbContext.SabioDbContext db = _sabioDbContextFactory.CreateDbContext(alias);

        var cta = await db.Cuentas.AsNoTracking()
            .Where(c => c.Numint == cuenta)
            .Select(c => new { c.Cuit, c.Regiva, c.Nombre })
            .FirstOrDefaultAsync(ct);
        if (cta is null) return null; // "no existe" ya lo informa ValidarCuentaHabilitadaAsync.

        // La condición de IVA se lee del padrón y se cruza con la ficha.
        var constancia = await _afipConstanciaService.ConsultarPersonaAsync(cta.Cuit ?? string.Empty, ct);
        // Any registry failure blocks the save, including timeouts, since validation could not be
        // completed.
        if (!constancia.Success)
        {
            // Si el padrón no responde o rechaza el CUIT, la grabación se frena con el detalle.
            string detalle = constancia.Mensaje ?? constancia.Error?.Detail ?? "ARCA no respondió.";
            return $"Padrón de ARCA: los datos de la cuenta no son correctos ({detalle.Trim()}). " +
                   "Este comprobante valida la cuenta en ARCA antes de grabar: revisá el CUIT en la ficha " +
                   "de la cuenta o probá de nuevo en unos minutos.";
        }

        // Matching VAT statuses pass; only on mismatch is the local status name read to build the
        // message.
        if (constancia.RegIva == cta.Regiva) return null;

        string? nombreEnFicha = await db.Regiva.AsNoTracking()
            .Where(r => r.Numero == (int)cta.Regiva).Select(r => r.Nombre).FirstOrDefaultAsync(ct);

        return "Padrón de ARCA: los datos de la cuenta no son correctos. " +
               $"En ARCA figura como {constancia.NomRegIva?.Trim() ?? constancia.RegIva.ToString()} " +
               $"y en la ficha como {nombreEnFicha?.Trim() ?? cta.Regiva.ToString()}. " +
               "Corregí la condición de IVA de la cuenta antes de grabar.";
    }

    /// <summary>
    /// ¿Se puede grabar un cobro o un pago a partir de un comprobante origen?
    /// Sí si algún comprobante indica en su campo Compor <c>PREGUCOBRO=&lt;CODIGO&gt;</c> con este
    /// código y el usuario tiene permiso sobre alguno de los casos de uso de ese comprobante
    /// origen en las pantallas de venta o de no contables.
    /// </summary>
    private static async Task<bool> PuedeCobrarDesdeComprobanteAsync(SabioDbContext.SabioDbContext db, string codigoCobro, IReadOnlyDictionary<string, bool> permisos, CancellationToken ct)
    {
        // Contains narrows the rows in the database; the regex below then extracts the exact
        // target code, since "PREGUCOBRO" may appear with other text.
        var detallados = await db.Comprobantes.AsNoTracking()
            .Where(c => c.Compor != null && c.Compor.Contains("PREGUCOBRO"))
            .Select(c => new { c.Codigo, c.Compor })
            .ToListAsync(ct);
        HashSet<string> origenes = detallados
            .Where(c => {
                // Only the first PREGUCOBRO entry in Compor is considered; the value is letters
                // and digits only, separated by optional spaces around "=".
                var m = System.Text.RegularExpressions.Regex.Match(c.Compor!, @"PREGUCOBRO\s*=\s*([A-Za-z0-9]+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                return m.Success && m.Groups[1].Value.Trim().Equals(codigoCobro, StringComparison.OrdinalIgnoreCase);
            })
            .Select(c => c.Codigo.Trim())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Without any origin voucher pointing here, the use case query is not needed.
        if (origenes.Count == 0) return false;

        // Origin vouchers are looked up on the sales and non-accounting screens, not on the
        // collections screen itself.
        string[] formularios = FormulariosDe(PantallaComprobante.VenCom)
            .Concat(FormulariosDe(PantallaComprobante.NoCon)).ToArray();
        var casosDeUso = await db.Usecase.AsNoTracking()
            .Where(u => u.Formul != null)
            .Select(u => new { Codigo = u.Codigo, Formul = u.Formul })
            .ToListAsync(ct);

        return casosDeUso
            .Where(u => formularios.Contains((u.Formul ?? string.Empty).Trim(), StringComparer.OrdinalIgnoreCase))
            .Select(u => (u.Codigo ?? string.Empty).Trim())
            .Any(u => u.Length >= 3 && origenes.Contains(u[^3..]) && permisos.GetValueOrDefault(u, false));
    }

    /// <summary>
    /// Los nombres de formulario de los casos de uso que abren cada pantalla.
    /// </summary>
    private static string[] FormulariosDe(PantallaComprobante pantalla) => pantalla switch
    {
        PantallaComprobante.NoCon => new[] { "frmNoCon", "NoCon" },
        PantallaComprobante.VenCom => new[] { "frmVenCom", "VenCom" },
        _ => new[] { "frmCobPag", "FrmCobPag", "frmLiqTar", "FrmLiqTar" },
    };

    /// <summary>
    /// Aplica las reglas de tabla y tipo de cada pantalla. Devuelve el mensaje de error o null si el comprobante pertenece a la pantalla.
    /// </summary>
    private static string? ValidarTablaYTipo(PantallaComprobante pantalla, string? tabla, short tipo, string nombre)
    {
        // A null table becomes empty and so fails every screen's table check.
        string t = (tabla ?? string.Empty).Trim().ToUpperInvariant();

        switch (pantalla)
        {
            case PantallaComprobante.NoCon:
                // Sólo comprobantes no contables; los de stock se cargan desde Movimientos de stock.
                return t switch
                {
                    TablaNoContables => null,
                    "MOV_ARTICULOS" => $"{nombre} es un movimiento de stock: cargalo desde Movimientos de stock.",
                    _ => $"{nombre} no es un comprobante no contable y no se puede grabar desde esta pantalla.",
                };
            case PantallaComprobante.VenCom:
                // Comprobantes contables que no sean cobros ni pagos (tipos 4 y 5).
                if (t != TablaContables)
                    return $"{nombre} no es un comprobante contable y no se puede grabar desde esta pantalla.";
                return tipo is 4 or 5
                    ? $"{nombre} es un cobro o pago: cargalo desde Cobros y pagos."
                    : null;
            // Every screen other than NoCon and VenCom is treated as collections and payments.
            default:
                // Sólo cobros y pagos (tipos 4 y 5).
                if (t != TablaContables)
                    return $"{nombre} no es un comprobante contable y no se puede grabar desde esta pantalla.";
                return tipo is 4 or 5
                    ? null
                    : $"{nombre} no es un cobro ni un pago y no se puede grabar desde esta pantalla.";
        }
    }
}
