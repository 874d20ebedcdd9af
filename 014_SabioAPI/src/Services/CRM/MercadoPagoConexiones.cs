using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Services.Agenda;
using QuataTia.DTOs.CRM;
using SabioDbContext;

namespace SabioAPI.Services.CRM;

/// <summary>
/// La conexión de Mercado Pago de cada base: la cuenta que cobra.
/// </summary>
public sealed record MercadoPagoConexion(string AccessToken, string ClaveAvisos, long UsuarioId,
    string Usuario, DateTime ConectadaEl, string? RefreshToken = null, DateTime? Vence = null, bool PorLaApp = false);

/// <summary>
/// La conexión (<c>MPAGO01</c>, cifrada en la base) y las reglas de facturación (<c>MPAGO02</c>, en claro por el motivo de abajo).
/// </summary>
public sealed class MercadoPagoConexiones
{
    private readonly ISabioDbContextFactory _dbFactory;
    private readonly AgendaOAuth _oauth;
    private readonly MercadoPagoApp _app;
    private readonly MercadoPagoCuentas _cuentas;

    public const string Codigo = "MPAGO01";
    public const string CodigoReglas = "MPAGO02";
    private const string Uso = "mercadopago";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Per-alias cache, including null for "not connected" or "unreadable"; it is only refreshed
    /// through GuardarAsync and BorrarAsync in this instance.
    /// </summary>
    private readonly ConcurrentDictionary<string, MercadoPagoConexion?> _leidas = new(StringComparer.OrdinalIgnoreCase);

    public MercadoPagoConexiones(ISabioDbContextFactory dbFactory, AgendaOAuth oauth, MercadoPagoApp app, MercadoPagoCuentas cuentas)
    {
        _dbFactory = dbFactory;
        _oauth = oauth;
        _app = app;
        _cuentas = cuentas;
    }

    public async Task<MercadoPagoConexion?> LeerAsync(string alias, CancellationToken ct = default)
    {
        // A cached null is returned too, so an unreadable connection is not decrypted again until
        // it is saved or deleted.
        if (_leidas.TryGetValue(alias, out var actual))
        {
            return actual;
        }

        await using var db = _dbFactory.CreateDbContext(alias);
        var sellada = await db.Parametros.AsNoTracking()
            .Where(p => p.Codigo == Codigo)
            .Select(p => p.Memo1)
            .FirstOrDefaultAsync(ct);

        MercadoPagoConexion? conexion = null;
        if (!string.IsNullOrWhiteSpace(sellada))
        {
            try
            {
                // Decryption is bound to Atadura(alias), so a value copied from another database's
                // row fails here instead of being used.
                conexion = JsonSerializer.Deserialize<MercadoPagoConexion>(_oauth.Descifrar(sellada, Uso, Atadura(alias)), Json);
            }
            catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException
                                         or JsonException
                                         or FormatException)
            {
                // La llave `Settings:Llave` cambió o la base es la copia de otra. No se explota la página:
                // queda `null` y hay que volver a conectarla (el parámetro se reemplaza al conectar de nuevo).
                Comunes.MyLogger.logger.Warning($"Mercado Pago: la conexión de {alias} no se pudo leer (¿cambió Settings:Llave o es la copia de otra base?); hay que volver a conectarla.");
            }
        }

        // The value is cached even when null, after a failed decryption or when no row exists.
        _leidas[alias] = conexion;
        return conexion;
    }

    /// <summary>
    /// El token para cobrar con esa cuenta, refrescado si vence antes de
    /// <see cref="MercadoPagoApp.RenovarAntes"/> y la conexión se hizo por la OAuth nuestra.
    /// Una conexión sin refresco y una renovación que falla devuelven la conexión como estaba.
    /// </summary>
    public async Task<MercadoPagoConexion?> VigenteAsync(string alias, CancellationToken ct = default)
    {
        var conexion = await LeerAsync(alias, ct);
        if (conexion is null || !conexion.PorLaApp || conexion.RefreshToken is null ||
            conexion.Vence is not { } vence || vence - DateTime.Now > MercadoPagoApp.RenovarAntes)
        {
            return conexion;
        }

        var renovado = await _app.RenovarAsync(conexion.RefreshToken, ct);
        if (renovado.AccessToken is null)
        {
            Comunes.MyLogger.logger.Warning($"Mercado Pago: no se pudo renovar el token de {alias} (vence el {vence:dd/MM}): {renovado.Motivo}.");
            return conexion;
        }

        var renovada = conexion with
        {
            AccessToken = renovado.AccessToken,
            RefreshToken = renovado.RefreshToken ?? conexion.RefreshToken,
            Vence = renovado.Vence,
        };
        // Persists before returning, so the renewed tokens survive the cache being rebuilt; this
        // also updates the cache and the account registry.
        await GuardarAsync(alias, renovada, ct);
        return renovada;
    }

    public async Task GuardarAsync(string alias, MercadoPagoConexion conexion, CancellationToken ct = default)
    {
        await using var db = _dbFactory.CreateDbContext(alias);
        var fila = await db.Parametros.FirstOrDefaultAsync(p => p.Codigo == Codigo, ct);
        if (fila is null)
        {
            var empresa = await db.Empresas.AsNoTracking().Select(e => (short?)e.Numero).FirstOrDefaultAsync(ct);
            // Without a company row the parameter is attached to company 1.
            fila = new ParametrosModel { Empres = empresa ?? (short)1, Codigo = Codigo, Descri = "Mercado Pago: cuenta para cobrar" };
            db.Parametros.Add(fila);
        }
        fila.Memo1 = _oauth.Cifrar(JsonSerializer.Serialize(conexion, Json), Uso, Atadura(alias));
        // The readable copy of the user is cut to 500 characters; the full value stays inside the
        // encrypted Memo1.
        fila.Texto1 = conexion.Usuario.Length <= 500 ? conexion.Usuario : conexion.Usuario[..500];
        fila.Numer1 = conexion.UsuarioId;
        fila.Fecha1 = conexion.ConectadaEl;
        await db.SaveChangesAsync(ct);
        // The cache is updated only after SaveChangesAsync succeeds, so a failed save does not
        // leave an unsaved connection cached.
        _leidas[alias] = conexion;

        // Solo la conexión hecha por la OAuth de la app anota la cuenta; en cualquier otro caso
        // la base se quita por si antes había sido conectada por la app.
        if (conexion.PorLaApp)
        {
            _cuentas.Anotar(conexion.UsuarioId, alias);
        }
        else
        {
            _cuentas.Olvidar(alias);
        }
    }

    public async Task BorrarAsync(string alias, CancellationToken ct = default)
    {
        await using var db = _dbFactory.CreateDbContext(alias);
        var fila = await db.Parametros.FirstOrDefaultAsync(p => p.Codigo == Codigo, ct);
        if (fila is not null)
        {
            db.Parametros.Remove(fila);
            await db.SaveChangesAsync(ct);
        }
        // A null is cached instead of the key being removed, so the next read does not go back to
        // the database.
        _leidas[alias] = null;
        _cuentas.Olvidar(alias);
    }

    /// <summary>
    /// Las reglas de facturación de las ventas cobradas. En <c>MPAGO02</c> y no en <c>MPAGO01</c> a propósito:
    /// <c>MPAGO01</c> está cifrada con la llave, y las reglas se guardan en claro aparte.
    /// </summary>
    public async Task<CrmCobrosReglasDTO> LeerReglasAsync(string alias, CancellationToken ct = default)
    {
        await using var db = _dbFactory.CreateDbContext(alias);
        var texto = await db.Parametros.AsNoTracking()
            .Where(p => p.Codigo == CodigoReglas)
            .Select(p => p.Memo1)
            .FirstOrDefaultAsync(ct);

        if (string.IsNullOrWhiteSpace(texto))
        {
            return new CrmCobrosReglasDTO();
        }

        try
        {
            // A "null" literal or invalid JSON yields default rules instead of an exception.
            return JsonSerializer.Deserialize<CrmCobrosReglasDTO>(texto, Json) ?? new CrmCobrosReglasDTO();
        }
        catch (JsonException)
        {
            return new CrmCobrosReglasDTO();
        }
    }

    public async Task GuardarReglasAsync(string alias, CrmCobrosReglasDTO reglas, CancellationToken ct = default)
    {
        await using var db = _dbFactory.CreateDbContext(alias);
        var fila = await db.Parametros.FirstOrDefaultAsync(p => p.Codigo == CodigoReglas, ct);
        if (fila is null)
        {
            var empresa = await db.Empresas.AsNoTracking().Select(e => (short?)e.Numero).FirstOrDefaultAsync(ct);
            fila = new ParametrosModel { Empres = empresa ?? (short)1, Codigo = CodigoReglas, Descri = "CRM: facturación de las ventas cobradas" };
            db.Parametros.Add(fila);
        }
        fila.Memo1 = JsonSerializer.Serialize(reglas, Json);
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Trimmed, lower-cased alias, so "Base" and " base " are bound the same way as in _leidas,
    /// which ignores case.
    /// </summary>
    private static string Atadura(string alias) => Uso + "|" + alias.Trim().ToLowerInvariant() + "|" + Codigo;
}
