/*
 * Serves the customer current-account browser: ConsultarAsync replaces null filters with defaults,
 * validates them and narrows them to the caller's profile, then opens a database context keyed by
 * the company alias claim. From there it runs either the balances query or the pending-documents
 * query, chosen by VerSaldos. Validation failures and exceptions both come back through Fallo as a
 * response rather than a thrown error. Claims are read from the current HTTP context on every
 * call, so an active request must be in scope.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using SabioAPI.Services.Domain;
using QuataTia.DTOs.Cuentas;
using SabioDbContext;

namespace SabioAPI.Services;

/// <summary>
/// Navegador de cuentas corrientes de clientes, con permisos y alcance aplicados en el backend.
/// </summary>
public partial class ConsultaCtaCteService : ServiceErrorBase, IConsultaCtaCteService
{
    private readonly Microsoft.AspNetCore.Http.IHttpContextAccessor _httpContextAccessor;
    private readonly ISabioDbContextFactory _sabioDbContextFactory;
    private readonly ISistemaConfigService _sistemaConfigService;
    private readonly ICuentasService _cuentasService;
    private readonly IReportesSistemaService _reportes;
    private readonly IAlcanceCuentaService _alcanceCuenta;

    private const short TodosDeudores = -2;
    private const short TodosAcreedores = -3;
    private const int MaxSucursalesExcluidas = 10;
    private const int TamanoTanda = 500;

    public ConsultaCtaCteService(
        IHttpContextAccessor httpContextAccessor,
        ISabioDbContextFactory sabioDbContextFactory,
        ISistemaConfigService sistemaConfigService,
        ICuentasService cuentasService,
        IReportesSistemaService reportes,
        IAlcanceCuentaService alcanceCuenta)
    {
        _httpContextAccessor = httpContextAccessor;
        _sabioDbContextFactory = sabioDbContextFactory;
        _sistemaConfigService = sistemaConfigService;
        _cuentasService = cuentasService;
        _reportes = reportes;
        _alcanceCuenta = alcanceCuenta;
    }

    /// <summary>
    /// Lowercased with the invariant culture; null when there is no HTTP context, user or Alias
    /// claim, which Preparar rejects.
    /// </summary>
    private string GetAlias() =>
        _httpContextAccessor.HttpContext?.User?.Claims
            .FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLowerInvariant();

    private string Claim(string tipo) =>
        _httpContextAccessor.HttpContext?.User?.Claims
            .FirstOrDefault(c => c.Type == tipo)?.Value;

    /// <summary>
    /// Comparing to true turns a missing context or user into false.
    /// </summary>
    private bool EsRoot() => _httpContextAccessor.HttpContext?.User?.IsInRole("InternoRoot") == true;

    /// <summary>
    /// Sorts by name ignoring case, then maps null names to an empty string in the DTO.
    /// </summary>
    private static List<MovimientosCtaCteLookupDTO> Lookup(IEnumerable<(int Numero, string Nombre)> items) =>
        items.OrderBy(i => i.Nombre, StringComparer.OrdinalIgnoreCase)
             .Select(i => new MovimientosCtaCteLookupDTO { Numero = i.Numero, Nombre = i.Nombre ?? "" })
             .ToList();

    /// <summary>
    /// Returns 0 when the country claim is blank or CODSUC is not a valid short. Otherwise the
    /// branch comes back only if a user row with that country and branch exists; no match or a null
    /// Codsuc also yields 0.
    /// </summary>
    private async Task<short> SucursalDelUsuarioAsync(SabioDbContext.SabioDbContext db)
    {
        string codpais = Claim(ClaimTypes.Country);
        string codsuc = Claim("CODSUC");
        if (string.IsNullOrWhiteSpace(codpais) || !short.TryParse(codsuc, out short suc)) return 0;
        return await db.Usuarios.AsNoTracking()
            .Where(u => u.Codpai == codpais && u.Codsuc == suc)
            .Select(u => u.Codsuc ?? (short)0).FirstOrDefaultAsync();
    }

    public async Task<ConsultaCtaCteResponseDTO> ConsultarAsync(ConsultaCtaCteFiltrosDTO filtros)
    {
        // Keeps the VerSaldos reads below from failing on a null request.
        filtros ??= new ConsultaCtaCteFiltrosDTO();
        var preparado = Preparar(filtros);
        // Preparar returns null on success, or the message to send back.
        if (preparado != null) return Fallo(preparado, filtros.VerSaldos);

        try
        {
            // The context is disposed when the try block ends, after the awaited query completes.
            using var db = _sabioDbContextFactory.CreateDbContext(GetAlias());
            return filtros.VerSaldos
                ? await ConsultarSaldosAsync(db, filtros)
                : await ConsultarPendientesAsync(db, filtros);
        }
        catch (Exception ex)
        {
            // The exception is logged and replaced by a generic message, so details stay out of
            // the response.
            MyLogger.logger.Error(ex, "ConsultaCtaCteService.ConsultarAsync");
            return Fallo("No se pudo consultar las cuentas corrientes.", filtros.VerSaldos);
        }
    }

    // ---- Validaciones y alcance ----

    private string Preparar(ConsultaCtaCteFiltrosDTO filtros)
    {
        if (string.IsNullOrEmpty(GetAlias()))
            return "No se pudo identificar la empresa.";
        // Zero means an open bound, so the range is only checked when both ends are set: Desde 500
        // with Hasta 0 passes, Desde 500 with Hasta 100 fails.
        if (filtros.SaldoDesde != 0 && filtros.SaldoHasta != 0 && filtros.SaldoDesde > filtros.SaldoHasta)
            return "¡El saldo Desde no puede ser mayor al saldo Hasta!";

        // Changes filtros in place, so the query below sees the profile's values rather than the
        // requested ones.
        if (!RestringirAlPerfil(filtros)) return "No tiene acceso a las cuentas corrientes.";
        return null;
    }

    /// <summary>Pisa los filtros del perfil. false = sin acceso.</summary>
    private bool RestringirAlPerfil(ConsultaCtaCteFiltrosDTO filtros)
    {
        // An account-scoped profile wins over vendor scope and overwrites any requested account; a
        // value of zero or less means no access.
        int? propia = _alcanceCuenta.CuentaPropia();
        if (propia.HasValue)
        {
            filtros.Cuenta = propia.Value;
            return propia.Value > 0;
        }
        // Vendor scope forces the vendor and turns off PorAtencion, so the request cannot widen
        // the result.
        short? vendedor = _alcanceCuenta.VendedorLogueado();
        if (vendedor.HasValue)
        {
            filtros.Vendedor = vendedor.Value;
            filtros.PorAtencion = false;
            return vendedor.Value > 0;
        }
        // With neither scope the filters are used exactly as sent.
        return true;
    }

    // ---- Pendientes ----

    private async Task<ConsultaCtaCteResponseDTO> ConsultarPendientesAsync(
        SabioDbContext.SabioDbContext db,
        ConsultaCtaCteFiltrosDTO filtros)
    {
        var response = new ConsultaCtaCteResponseDTO { VerSaldos = false };
        List<FilaPendiente> filas = await CalcularPendientesAsync(db, filtros);

        foreach (var fila in filas)
        {
            response.Pendientes.Add(new ConsultaCtaCtePendienteDTO
            {
                CtaCte = fila.Ctacte,
                Nombre = fila.Nombre,
                Telefono = fila.Telefono,
                Asient = fila.Asient,
                Fecha = fila.Fecha,
                FecVen = fila.Fecven,
                Dias = fila.Dias,
                Concepto = fila.Concep,
                Compro = fila.Compro,
                Tipcom = fila.Tipcom,
                Total = fila.Total,
                SaldoComprobante = fila.Saltot,
                SaldoAcumulado = fila.Saldo
            });
        }

        // Counts distinct accounts, not rows: three documents over two accounts gives 2.
        response.Cantidad = response.Pendientes.Select(p => p.CtaCte).Distinct().Count();
        // Adds the per-document balances, not the accumulated column.
        response.SaldoTotal = response.Pendientes.Sum(p => p.SaldoComprobante);
        return response;
    }

    private Task<List<FilaPendiente>> CalcularPendientesAsync(SabioDbContext.SabioDbContext db, ConsultaCtaCteFiltrosDTO filtros)
    {
        // Pending documents are computed in local currency, or in the optional one when
        // EnMonedaOpcional is set.
        return CargarPendientesAsync(db, filtros);
    }

    // ---- Nombre y concepto con la convención del nombrado automático de movctacte ----

    private static string NombreComoMovCtaCte(string nombre, string telefono, string movil)
    {
        // Null parts interpolate as empty, so nombre "ANA" with no phones gives "ANA TE: ". The
        // result is cut to 125 characters.
        string completo = $"{nombre} TE:{telefono} {movil}";
        return completo.Length > 125 ? completo.Substring(0, 125) : completo;
    }

    /// <summary>
    /// Trims each part and joins them with three spaces, then drops trailing spaces, so " FC " with
    /// no number gives "FC".
    /// </summary>
    private static string ConceptoComoMovCtaCte(string compro, string nrocom) =>
        ((compro ?? "").Trim() + "   " + (nrocom ?? "").Trim()).TrimEnd();
}
