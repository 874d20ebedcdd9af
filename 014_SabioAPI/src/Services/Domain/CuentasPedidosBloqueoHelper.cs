/*
 * Decides whether an account counts as delinquent for orders, using the TIPCTABLOQ parameter:
 * Numer1 names the blocked account type and Texto1 an optional message. Verification reads the
 * account's Tipo and reports it as blocked only when it equals a positive configured type,
 * returning the message alongside. The overload taking an alias first loads that parameter set and
 * then runs the same check.
 */
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using SabioDbContext;

namespace SabioAPI.Services.Domain;

/// <summary>
/// Verifica si una cuenta corriente se considera morosa para pedidos
/// (parámetro Cuentas Corrientes: TIPCTABLOQ).
/// </summary>
public static class CuentasPedidosBloqueoHelper
{
    public const string MensajeDefault =
        "Su cuenta está restringida y no puede agregar productos ni enviar pedidos. Solo puede consultar hasta regularizar su situación.";

    public static short ObtenerTipoBloqueado(IReadOnlyDictionary<string, ParametrosModel> parametros)
    {
        // A missing parameter or null Numer1 returns 0, which disables blocking.
        if (!parametros.TryGetValue("TIPCTABLOQ", out var p) || p?.Numer1 == null)
            return 0;
        return (short)p.Numer1.Value;
    }

    public static string ObtenerMensajeBloqueo(IReadOnlyDictionary<string, ParametrosModel> parametros)
    {
        // A blank or missing Texto1 falls back to MensajeDefault; otherwise the text is trimmed.
        if (parametros.TryGetValue("TIPCTABLOQ", out var p) && !string.IsNullOrWhiteSpace(p?.Texto1))
            return p.Texto1.Trim();
        return MensajeDefault;
    }

    /// <summary>
    /// A zero or negative blocked type never matches, so no account type is blocked.
    /// </summary>
    public static bool EsTipoBloqueado(short tipoCuenta, short tipoBloqueado) =>
        tipoBloqueado > 0 && tipoCuenta == tipoBloqueado;

    public static async Task<(bool morosa, string mensaje)> VerificarCuentaAsync(
        SabioDbContext.SabioDbContext db,
        IReadOnlyDictionary<string, ParametrosModel> parametros,
        int nroCuenta,
        CancellationToken cancellationToken = default)
    {
        var tipoBloqueado = ObtenerTipoBloqueado(parametros);
        // Returning here skips the account query when blocking is off.
        if (tipoBloqueado <= 0)
            return (false, string.Empty);

        // An account that isn't found yields Tipo's default value, which can't equal a positive
        // blocked type, so it is reported as not delinquent.
        var tipoCuenta = await db.Cuentas
            .AsNoTracking()
            .Where(c => c.Numint == nroCuenta)
            .Select(c => c.Tipo)
            .FirstOrDefaultAsync(cancellationToken);

        if (!EsTipoBloqueado(tipoCuenta, tipoBloqueado))
            return (false, string.Empty);

        return (true, ObtenerMensajeBloqueo(parametros));
    }

    public static async Task<(bool morosa, string mensaje)> VerificarCuentaAsync(
        SabioDbContext.SabioDbContext db,
        ISistemaConfigService sistemaConfigService,
        string alias,
        int nroCuenta,
        CancellationToken cancellationToken = default)
    {
        var parametros = await sistemaConfigService.GetParametrosAsync(alias);
        return await VerificarCuentaAsync(db, parametros, nroCuenta, cancellationToken);
    }
}
