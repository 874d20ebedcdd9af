using System.Collections.Concurrent;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Comunes;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Mcp;
using SabioAPI.Extensions;
using SabioAPI.Interfaces;

namespace SabioAPI.Services.Mcp;

/// <summary>
/// El token simple del MCP: uno por usuario interno, que el usuario genera, ve y revoca desde la
/// interfaz (<c>cuenta/mcp/token</c>) y con el que su cliente MCP entra a <c>/mcp</c>
/// (<see cref="McpAutenticacion"/>). Sólo se guarda el hash del token, con su alta y su vencimiento, en
/// la carpeta pública (un archivo por empresa); el token en claro se muestra una sola vez, al generarlo.
/// El token lleva la empresa adelante (<c>alias.secreto</c>) para saber dónde buscarlo.
/// </summary>
public sealed class McpTokenService : ServiceErrorBase, IMcpTokenService
{
    /// <summary>Cuánto vale un token desde que se genera.</summary>
    private static readonly TimeSpan Vigencia = TimeSpan.FromDays(365);

    private const string ClaveAsistente = "SabioMcp.Asistente";

    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Candados = new(StringComparer.OrdinalIgnoreCase);

    private sealed record Guardado(string Hash, DateTime Creado, DateTime Vence);

    private readonly IHttpContextAccessor _http;
    private readonly ISabioDbContextFactory _dbFactory;

    public McpTokenService(IHttpContextAccessor http, ISabioDbContextFactory dbFactory)
    {
        _http = http;
        _dbFactory = dbFactory;
    }

    public async Task<McpTokenDTO> EstadoAsync(string urlApi)
    {
        if (Sesion() is not { } yo) return new McpTokenDTO { Success = false, Error = CreateUnauthorizedError() };
        var tokens = await LeerAsync(yo.Alias);
        var dto = new McpTokenDTO { Url = Url(urlApi) };
        if (tokens.TryGetValue(yo.Usuario, out var g))
        {
            dto.Activo = g.Vence > DateTime.UtcNow;
            dto.Creado = g.Creado;
            dto.Vence = g.Vence;
        }
        return dto;
    }

    public async Task<McpTokenDTO> GenerarAsync(string urlApi)
    {
        if (Sesion() is not { } yo) return new McpTokenDTO { Success = false, Error = CreateUnauthorizedError() };
        string token = yo.Alias + "." + Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        var ahora = DateTime.UtcNow;
        var guardado = new Guardado(Hash(token), ahora, ahora + Vigencia);
        // Uno por usuario: generar reemplaza al anterior, que deja de valer.
        await CambiarAsync(yo.Alias, t => t[yo.Usuario] = guardado);
        string url = Url(urlApi);
        return new McpTokenDTO
        {
            Activo = true,
            Creado = guardado.Creado,
            Vence = guardado.Vence,
            Url = url,
            Token = token,
            Comando = $"claude mcp add --transport http melvaza {url} --header \"Authorization: Bearer {token}\"",
        };
    }

    public async Task<McpTokenDTO> RevocarAsync(string urlApi)
    {
        if (Sesion() is not { } yo) return new McpTokenDTO { Success = false, Error = CreateUnauthorizedError() };
        await CambiarAsync(yo.Alias, t => t.Remove(yo.Usuario));
        return new McpTokenDTO { Activo = false, Url = Url(urlApi) };
    }

    public async Task<McpUsuario?> ValidarAsync(string token, CancellationToken ct)
    {
        int punto = token?.IndexOf('.') ?? -1;
        if (punto <= 0) return null;
        string alias = token![..punto].ToLowerInvariant();
        string hash = Hash(token);

        var tokens = await LeerAsync(alias);
        var (usuario, guardado) = tokens.FirstOrDefault(t =>
            CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(t.Value.Hash), Encoding.ASCII.GetBytes(hash)));
        if (guardado is null || guardado.Vence <= DateTime.UtcNow) return null;

        // El usuario tiene que seguir habilitado (Habili en true es inhabilitado).
        try
        {
            await using var db = _dbFactory.CreateDbContext(alias);
            var u = await db.Usuarios.AsNoTracking()
                .Where(x => x.Numero == usuario && (x.Habili == null || x.Habili == false))
                .Select(x => new { x.Numero, x.Login, x.Esroot })
                .FirstOrDefaultAsync(ct);
            return u is null ? null : new McpUsuario(alias, u.Numero, u.Login, u.Esroot == true);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            MyLogger.logger.Warning(ex, "MCP: no se pudo validar el token de {Alias}", alias);
            return null;
        }
    }

    /// <summary>La identidad con que corre el pedido MCP: los mismos claims que el login de un interno.</summary>
    public static ClaimsPrincipal Principal(McpUsuario usuario, string esquema)
    {
        var claims = new List<Claim>
        {
            new("Alias", usuario.Alias),
            new("User", usuario.Login),
            new("TipoUsuario", ((int)TipoUsuario.Interno).ToString(), ClaimValueTypes.Integer32),
            new("UserId", usuario.Numero.ToString(), ClaimValueTypes.Integer32),
            new("role", "Interno"),
        };
        if (usuario.EsRoot) claims.Add(new Claim("role", "InternoRoot"));
        return new ClaimsPrincipal(new ClaimsIdentity(claims, esquema, "User", "role"));
    }

    /// <summary>El modelo que el cliente MCP dijo que es, en este pedido; null fuera del MCP.</summary>
    public static string? Asistente(HttpContext? http) => http?.Items[ClaveAsistente] as string;

    /// <summary>El nombre del modelo que manda el cliente, recortado; null si viene vacío.</summary>
    public static string? NormalizarModelo(string? modelo)
    {
        string? limpio = modelo?.Trim();
        if (string.IsNullOrEmpty(limpio)) return null;
        return limpio.Length <= 80 ? limpio : limpio[..80];
    }

    private (string Alias, short Usuario)? Sesion()
    {
        var user = _http.HttpContext?.User;
        string? alias = user?.GetAlias()?.Trim().ToLowerInvariant();
        return string.IsNullOrEmpty(alias) || !short.TryParse(user!.FindFirst("UserId")?.Value, out short numero) || numero <= 0
            ? null
            : (alias, numero);
    }

    private static string Url(string urlApi) => urlApi.TrimEnd('/') + "/mcp";

    private static string Hash(string token) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)));

    private static string Archivo(string alias)
    {
        // El alias entra en un nombre de archivo: sólo letras, dígitos, guion y guion bajo.
        string seguro = new string(alias.Where(c => char.IsLetterOrDigit(c) || c is '-' or '_').ToArray());
        return Path.Combine(FuncionesComunes.PUBLIC_PATH, "mcp", seguro + ".json");
    }

    private static async Task<Dictionary<short, Guardado>> LeerAsync(string alias)
    {
        string ruta = Archivo(alias);
        if (!File.Exists(ruta)) return new Dictionary<short, Guardado>();
        try
        {
            return JsonSerializer.Deserialize<Dictionary<short, Guardado>>(await File.ReadAllTextAsync(ruta))
                   ?? new Dictionary<short, Guardado>();
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            MyLogger.logger.Warning(ex, "MCP: no se pudieron leer los tokens de {Alias}", alias);
            return new Dictionary<short, Guardado>();
        }
    }

    private static async Task CambiarAsync(string alias, Action<Dictionary<short, Guardado>> cambio)
    {
        var candado = Candados.GetOrAdd(alias, _ => new SemaphoreSlim(1, 1));
        await candado.WaitAsync();
        try
        {
            var tokens = await LeerAsync(alias);
            cambio(tokens);
            string ruta = Archivo(alias);
            Directory.CreateDirectory(Path.GetDirectoryName(ruta)!);
            await File.WriteAllTextAsync(ruta + ".tmp", JsonSerializer.Serialize(tokens));
            File.Move(ruta + ".tmp", ruta, overwrite: true);
        }
        finally
        {
            candado.Release();
        }
    }
}
