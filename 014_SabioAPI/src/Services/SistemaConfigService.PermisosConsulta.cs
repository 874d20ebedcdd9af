using Comunes;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Services.Domain;

namespace SabioAPI.Services;

public partial class SistemaConfigService : ISistemaConfigService
{
    /// <summary>Prefijo de los casos de uso de consulta de comprobantes.</summary>
    private const string PrefijoConsultaComprobante = "CNOCON-";

    //=========================================================
    //PERMISOS DE CONSULTA DE COMPROBANTES
    //=========================================================

    /// <summary>
    /// Indica si un caso de uso de consulta ("CNOCON-xxx") queda habilitado por los permisos
    /// del usuario sobre los casos de uso que tienen formulario y parámetro asignados.
    /// </summary>
    private async Task<bool> TienePermisoConsultaComprobanteAsync(Dictionary<string, bool> permisos, string codigoCasoUso, string? alias)
    {
        if (string.IsNullOrEmpty(codigoCasoUso) || !codigoCasoUso.StartsWith(PrefijoConsultaComprobante, StringComparison.OrdinalIgnoreCase))
            return false;

        // For example, "cnocon- FAC " yields "FAC". The prefix check is case-insensitive, so any
        // casing passes.
        string compro = codigoCasoUso[PrefijoConsultaComprobante.Length..].Trim();
        // A bare prefix carries no voucher type, so it is refused without querying.
        if (compro.Length == 0)
            return false;

        using var db = _sabioDbContextFactory.CreateDbContext(alias);

        // Every use case with a form and parameter is loaded, and the trimmed, case-insensitive
        // match runs in memory.
        var casosUso = await db.Usecase
            .AsNoTracking()
            .Where(u => u.Formul != null && u.Parame != null)
            .Select(u => new { u.Codigo, u.Formul, u.Parame })
            .ToListAsync();

        // Access is granted if any use case whose trimmed parameter matches the suffix
        // case-insensitively is marked true in permisos. Codes missing from permisos count as
        // denied.
        return casosUso.Any(c =>
            c.Codigo != null
            && string.Equals(c.Parame.Trim(), compro, StringComparison.OrdinalIgnoreCase)
            && permisos.TryGetValue(c.Codigo, out var permitido)
            && permitido);
    }

    //=========================================================
    //TALONARIO SUGERIDO
    //=========================================================

    /// <summary>
    /// Sugiere el talonario del comprobante según el punto de venta y el depósito del usuario
    /// actual. Si algo falla, devuelve el talonario por defecto.
    /// </summary>
    private async Task<short> ObtenerTalonarioSugeridoAsync(SabioDbContext.SabioDbContext db, string codigoComprobante, short talxdef, bool esContable)
    {
        // Any failure, including database or claim lookup, falls back to talxdef after logging a
        // warning.
        try
        {
            // A null voucher code is treated as empty.
            string codigo = (codigoComprobante ?? string.Empty).Trim();
            var candidatos = await ComprobanteLetraTalonarioHelper.ListarTalonariosAsync(db, codigo, null, false);

            // Outside a request both claims stay null and are passed on as null.
            string? tipoUsuario = _contextAccessor.HttpContext?.User?.Claims.FirstOrDefault(c => c.Type == "TipoUsuario")?.Value;
            string? userId = _contextAccessor.HttpContext?.User?.Claims.FirstOrDefault(c => c.Type == "UserId")?.Value;

            short numero = await ObtenerNumeroUsuarioAsync(db, tipoUsuario, userId);

            var usuario = await db.Usuarios
                .AsNoTracking()
                .Where(u => u.Numero == numero)
                .Select(u => new { u.Ptovta, u.Deposi })
                .FirstOrDefaultAsync();

            // When no user row matches, sales point and warehouse 0 are passed.
            return await ComprobanteLetraTalonarioHelper.SugerirTalonarioAsync(
                db, candidatos, usuario?.Ptovta ?? 0, usuario?.Deposi ?? 0, talxdef, esContable);
        }
        catch (Exception ex)
        {
            MyLogger.logger.Warning(ex, "No se pudo resolver el talonario sugerido de {Codigo}", codigoComprobante);
            return talxdef;
        }
    }

    // LICENCE KEY STORE STAND-IN: no file keeps the company's system key code, so there is none to
    // give; the licensed options that depend on it stay closed (WsalkodService).
    public Task<string?> GetSistemaKodigoAsync(string? alias, CancellationToken ct = default) =>
        Task.FromResult<string?>(null);
}
