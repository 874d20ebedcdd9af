/*
 * Resolves the Zernio CRM channel settings for a company alias, reading an encrypted JSON profile
 * from that company's parameter row and falling back to appsettings only for the configured
 * default alias. LeerGuardado is the single read path: it checks a per-alias in-memory cache, then
 * opens the alias's database, decrypts, deserializes and caches the result. Obtener and
 * ObtenerParaConfigurar turn that raw profile into a CanalCrm with trimmed values and defaults
 * filled in. GuardarAsync encrypts and writes the profile, then drops the cached entry so the next
 * read goes back to the database.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using Comunes;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using SabioDbContext;

namespace SabioAPI.Services.WhatsApp;

/// <summary>
/// Implementa <see cref="ICrmCanales"/>: saca de cada configuración de empresa el perfil del canal de
/// CRM (en ParametrosModel, codigo <see cref="Codigo"/>, datos cifrados con
/// <see cref="SabioAPI.Services.Agenda.AgendaOAuth"/>) y se lo da resuelto al que lo pida.
/// </summary>
/// <remarks>
/// Fallback a appsettings sólo para la empresa "por defecto" (Settings:SabioIA:WhatsApp:DefaultAlias):
/// así esa empresa sigue funcionando con el canal cargado en Settings:SabioIA:WhatsApp:Zernio
/// hasta que se cargue el suyo desde la pantalla. Para el resto de las empresas, si no tienen canal
/// cargado, el CRM queda inactivo.
///
/// Cache corto (<see cref="Vigencia"/>) para no tocar la base en cada mensaje de la charla.
/// </remarks>
public class CrmCanales : ICrmCanales
{
    /// <summary>El "Codigo" del ParametrosModel donde se guarda el canal de CRM de cada empresa.</summary>
    public const string Codigo = "CRMCANAL";

    private IConfiguration _configuration;
    private ISabioDbContextFactory _dbFactory;
    private IConfiguracionEmpresasService _empresas;
    private SabioAPI.Services.Agenda.AgendaOAuth _oauth;
    /// <summary>
    /// Purpose value passed to both Cifrar and Descifrar together with Atadura, so writes and reads
    /// must use the same pair.
    /// </summary>
    private const string UsoCifrado = "crm-canal";

    private const string BasePorDefecto = "https://zernio.com/api/";

    /// <summary>
    /// A completed read, including "no profile" and "undecryptable", is reused for one minute;
    /// after any other failure the next attempt comes after ten seconds.
    /// </summary>
    private static readonly TimeSpan Vigencia = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan Reintento = TimeSpan.FromSeconds(10);

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Keys are trimmed lower-case aliases. A cached null Canal means "no profile" and is answered
    /// without a query, unlike a missing key, which forces a database read.
    /// </summary>
    private readonly ConcurrentDictionary<string, (CanalCrmGuardado? Canal, DateTime Hasta)> _cache =
        new(StringComparer.OrdinalIgnoreCase);

    public CrmCanales(
        IConfiguration configuration,
        ISabioDbContextFactory dbFactory,
        IConfiguracionEmpresasService empresas,
        SabioAPI.Services.Agenda.AgendaOAuth oauth)
    {
        _configuration = configuration;
        _dbFactory = dbFactory;
        _empresas = empresas;
        _oauth = oauth;
    }

    /// <summary>
    /// A stored profile wins only when enabled and with non-blank ApiKey and WebhookSecret. A
    /// stored but disabled or incomplete profile returns null even for the default alias, because
    /// the appsettings fallback needs no stored profile at all.
    /// </summary>
    public CanalCrm? Obtener(string? alias)
    {
        if (string.IsNullOrWhiteSpace(alias)) return null;
        alias = alias.Trim().ToLowerInvariant();

        var guardado = LeerGuardado(alias);
        if (guardado != null && guardado.Habilitado
            && !string.IsNullOrWhiteSpace(guardado.ApiKey)
            && !string.IsNullOrWhiteSpace(guardado.WebhookSecret))
        {
            return DesdeGuardado(alias, guardado);
        }

        // El CRM de la empresa por defecto sigue viviendo en el appsettings.
        if (guardado == null && EsAliasPorDefecto(alias))
        {
            return DesdeAppsettings(alias);
        }

        return null;
    }

    /// <summary>
    /// Looser than Obtener: ignores Habilitado and WebhookSecret and needs only an ApiKey, so a
    /// disabled profile still resolves here. The alias must not be null, since Trim is called on it
    /// directly.
    /// </summary>
    public CanalCrm? ObtenerParaConfigurar(string alias)
    {
        alias = alias.Trim().ToLowerInvariant();
        var guardado = LeerGuardado(alias);
        if (guardado != null && !string.IsNullOrWhiteSpace(guardado.ApiKey))
        {
            return DesdeGuardado(alias, guardado);
        }

        if (guardado == null && EsAliasPorDefecto(alias))
        {
            return DesdeAppsettings(alias);
        }

        return null;
    }

    /// <summary>
    /// Runs every login alias through Obtener and keeps only the non-null channels.
    /// </summary>
    public IReadOnlyList<CanalCrm> Todos()
    {
        return _empresas.ListarAliasesLogin()
            .Select(Obtener)
            .Where(c => c != null)
            .Select(c => c!)
            .ToList();
    }

    /// <summary>
    /// True for the default alias even when appsettings has Enabled off, and for any alias with a
    /// stored profile even if it is disabled.
    /// </summary>
    public bool UsaCrm(string? alias)
        => !string.IsNullOrWhiteSpace(alias) && (EsAliasPorDefecto(alias.Trim().ToLowerInvariant()) || LeerGuardado(alias) != null);

    public IReadOnlyList<string> EmpresasConCrm()
        => _empresas.ListarAliasesLogin().Where(UsaCrm).ToList();

    public CanalCrmGuardado? LeerGuardado(string alias)
    {
        alias = alias.Trim().ToLowerInvariant();

        if (_cache.TryGetValue(alias, out var hit) && hit.Hasta > DateTime.UtcNow)
        {
            return hit.Canal;
        }

        // Aliases outside the login list return null without querying the database or writing to
        // the cache.
        if (!_empresas.ListarAliasesLogin().Contains(alias, StringComparer.OrdinalIgnoreCase))
        {
            return null;
        }

        CanalCrmGuardado? canal = null;
        try
        {
            using var db = _dbFactory.CreateDbContext(alias);
            // The profile belongs to the lowest-numbered company row in that alias's database;
            // GuardarAsync picks the same row.
            var empresa = db.Empresas.AsNoTracking().OrderBy(e => e.Numero).Select(e => e.Numero).FirstOrDefault();

            var cifrado = db.Parametros
                .AsNoTracking()
                .Where(p => p.Empres == empresa && p.Codigo == Codigo)
                .Select(p => p.Memo1)
                .FirstOrDefault();

            if (!string.IsNullOrWhiteSpace(cifrado))
            {
                // For alias "acme" the binding passed is "acme|CRMCANAL".
                var json = _oauth.Descifrar(cifrado, UsoCifrado, Atadura(alias));
                canal = JsonSerializer.Deserialize<CanalCrmGuardado>(json, Json);
            }
        }
        catch (System.Security.Cryptography.CryptographicException ex)
        {
            // No se puede descifrar (cambió la Llave) → el canal guardado no sirve: CRM inactivo.
            MyLogger.logger.Error(ex,
                "CRM: el canal guardado de {Alias} no se pudo descifrar (¿cambió Settings:Llave?). Hay que volver a cargarlo.",
                alias);
            // Caching a disabled profile for the full Vigencia makes Obtener return null and keeps
            // this error from being logged on every call.
            canal = new CanalCrmGuardado { Habilitado = false };
        }
        catch (Exception ex)
        {
            // Error transitorio (base no disponible, etc.): NO se guarda "nada" en cache — se reintenta enseguida
            // y, si antes se tenía un canal, se sigue usando ese mientras tanto.
            MyLogger.logger.Warning(ex, "CRM: no se pudo leer el canal de {Alias}; sigue el último leído", alias);
            // The previous profile, or null if none was cached, is kept, but only for Reintento,
            // so the database is tried again soon.
            var anterior = _cache.TryGetValue(alias, out var prev) ? prev.Canal : null;
            _cache[alias] = (anterior, DateTime.UtcNow.Add(Reintento));
            return anterior;
        }

        // A null result is cached too, so companies without a profile are not queried on every
        // message.
        _cache[alias] = (canal, DateTime.UtcNow.Add(Vigencia));
        return canal;
    }

    public async Task GuardarAsync(string alias, CanalCrmGuardado canal, CancellationToken ct = default)
    {
        alias = alias.Trim().ToLowerInvariant();

        // A blank secret becomes 32 random bytes written as 64 lower-case hex characters; a given
        // secret is only trimmed. The caller's object is changed, so it holds the final secret
        // afterwards.
        canal.WebhookSecret = string.IsNullOrWhiteSpace(canal.WebhookSecret)
            ? Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant()
            : canal.WebhookSecret.Trim();

        await using var db = _dbFactory.CreateDbContext(alias);
        var empresa = await db.Empresas.AsNoTracking().OrderBy(e => e.Numero).Select(e => e.Numero)
            .FirstOrDefaultAsync(ct);

        var fila = await db.Parametros.FirstOrDefaultAsync(p => p.Empres == empresa && p.Codigo == Codigo, ct);
        if (fila == null)
        {
            // The first save for a company creates the row; later saves overwrite Memo1 in place.
            fila = new ParametrosModel { Empres = empresa, Codigo = Codigo, Descri = "Canal del CRM (Zernio)" };
            db.Parametros.Add(fila);
        }

        fila.Memo1 = _oauth.Cifrar(JsonSerializer.Serialize(canal, Json), UsoCifrado, Atadura(alias));
        // Habilitado is also copied into a plain column, readable without decrypting Memo1.
        fila.Boole1 = canal.Habilitado;
        await db.SaveChangesAsync(ct);

        // Without this, readers would keep the old cached profile for up to one minute.
        Invalidar(alias);
    }

    public void Invalidar(string alias) => _cache.TryRemove(alias.Trim().ToLowerInvariant(), out _);

    private static string Atadura(string alias) => alias + "|" + Codigo;

    /// <summary>
    /// If the setting is missing, null never equals the alias, so no alias counts as default.
    /// </summary>
    private bool EsAliasPorDefecto(string alias)
        => string.Equals(_configuration["Settings:SabioIA:WhatsApp:DefaultAlias"]?.Trim(), alias, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Relies on ApiKey being non-blank, which both callers check first. Blank fields fall back to
    /// "sandbox_start", "es_AR" and a webhook URL built from Settings:UrlPublicaApi.
    /// </summary>
    private CanalCrm DesdeGuardado(string alias, CanalCrmGuardado g)
        => new(
            Alias: alias,
            ApiKey: g.ApiKey!.Trim(),
            BaseUrl: NormalizarBase(g.BaseUrl),
            CuentaWhatsApp: Vacio(g.CuentaWhatsApp),
            UsarSandbox: g.UsarSandbox,
            WebhookSecret: g.WebhookSecret ?? string.Empty,
            WebhookUrl: Vacio(g.WebhookUrl) ?? UrlWebhookDeEsteServidor(alias),
            PlantillaInicial: Vacio(g.PlantillaInicial) ?? "sandbox_start",
            PlantillaIdioma: Vacio(g.PlantillaIdioma) ?? "es_AR",
            CuentasRedes: new Dictionary<string, string>(g.CuentasRedes, StringComparer.OrdinalIgnoreCase),
            DesdeAppsettings: false);

    /// <summary>
    /// Returns null unless Zernio:Enabled is true. The language default here is "en", not "es_AR",
    /// no webhook URL is built, and CuentasRedes is always empty.
    /// </summary>
    private CanalCrm? DesdeAppsettings(string alias)
    {
        var habilitado = _configuration.GetValue<bool>("Settings:SabioIA:WhatsApp:Zernio:Enabled");
        if (!habilitado) return null;

        return new CanalCrm(
            Alias: alias,
            ApiKey: _configuration["Settings:SabioIA:WhatsApp:Zernio:ApiKey"] ?? string.Empty,
            BaseUrl: NormalizarBase(_configuration["Settings:SabioIA:WhatsApp:Zernio:BaseUrl"]),
            CuentaWhatsApp: Vacio(_configuration["Settings:SabioIA:WhatsApp:Zernio:AccountId"]),
            UsarSandbox: _configuration.GetValue<bool>("Settings:SabioIA:WhatsApp:Zernio:UsarSandbox"),
            WebhookSecret: _configuration["Settings:SabioIA:WhatsApp:Zernio:WebhookSecret"] ?? string.Empty,
            WebhookUrl: Vacio(_configuration["Settings:SabioIA:WhatsApp:Zernio:WebhookUrl"]),
            PlantillaInicial: _configuration["Settings:SabioIA:WhatsApp:Zernio:PlantillaInicial"] ?? "sandbox_start",
            PlantillaIdioma: _configuration["Settings:SabioIA:WhatsApp:Zernio:PlantillaIdioma"] ?? "en",
            CuentasRedes: new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
            DesdeAppsettings: true);
    }

    /// <summary>
    /// Null when Settings:UrlPublicaApi is blank. A base "X/" with alias "acme" gives
    /// "X/webhooks/zernio/acme": the trailing slash is dropped and the alias is URL-escaped.
    /// </summary>
    private string? UrlWebhookDeEsteServidor(string alias)
    {
        var baseApi = Vacio(_configuration["Settings:UrlPublicaApi"]);
        return baseApi == null ? null : $"{baseApi.TrimEnd('/')}/webhooks/zernio/{Uri.EscapeDataString(alias)}";
    }

    /// <summary>
    /// A blank value becomes BasePorDefecto, and a slash is added when missing, so "abc" becomes
    /// "abc/".
    /// </summary>
    private static string NormalizarBase(string? baseUrl)
    {
        var b = Vacio(baseUrl) ?? BasePorDefecto;
        return b.EndsWith('/') ? b : b + "/";
    }

    /// <summary>
    /// Turns blank or whitespace-only text into null and trims the rest, so "??" defaults apply to
    /// blank values as well as missing ones.
    /// </summary>
    private static string? Vacio(string? texto) => string.IsNullOrWhiteSpace(texto) ? null : texto.Trim();
}
