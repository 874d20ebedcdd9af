using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Extensions;
using SabioAPI.Interfaces;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Mcp;
using SabioDbContext;

namespace SabioAPI.Services.Mcp;

/// <summary>
/// El token simple (bearer) del MCP de cada usuario interno: «{alias}.{usuario}.{secreto}». En la
/// base de la empresa queda sólo la huella del secreto, con el alta y el vencimiento (Parametros
/// MCPTK{usuario}); el token entero se ve una sola vez, al generarlo.
/// </summary>
public sealed class McpTokenService : ServiceErrorBase, IMcpTokenService
{
    private const string PrefijoToken = "MCPTK";
    private const int DiasVigencia = 365;
    private const int MaxModelo = 60;
    private const string ClaveAsistente = "SabioMcp.Asistente";

    private readonly ISabioDbContextFactory _dbFactory;
    private readonly IHttpContextAccessor _http;

    public McpTokenService(ISabioDbContextFactory dbFactory, IHttpContextAccessor http)
    {
        _dbFactory = dbFactory;
        _http = http;
    }

    public async Task<McpTokenDTO> EstadoAsync(string urlApi)
    {
        var dto = new McpTokenDTO();
        var (alias, usuario) = Contexto();
        if (alias == null)
            return Fallar(dto, CreateUnauthorizedError("No se pudo identificar la empresa o el usuario."));

        await using var db = _dbFactory.CreateDbContext(alias);
        var codigo = Codigo(usuario);
        var fila = await db.Parametros.AsNoTracking().FirstOrDefaultAsync(p => p.Codigo == codigo);
        Llenar(dto, fila, urlApi);
        return dto;
    }

    public async Task<McpTokenDTO> GenerarAsync(string urlApi)
    {
        var dto = new McpTokenDTO();
        var (alias, usuario) = Contexto();
        if (alias == null)
            return Fallar(dto, CreateUnauthorizedError("No se pudo identificar la empresa o el usuario."));

        await using var db = _dbFactory.CreateDbContext(alias);
        var codigo = Codigo(usuario);
        var fila = await db.Parametros.FirstOrDefaultAsync(p => p.Codigo == codigo);
        if (fila == null)
        {
            var empres = await db.Empresas.AsNoTracking().Select(e => (short?)e.Numero).FirstOrDefaultAsync() ?? 1;
            fila = new ParametrosModel { Empres = empres, Codigo = codigo, Descri = "MCP: token del usuario" };
            db.Parametros.Add(fila);
        }

        // Uno nuevo reemplaza al anterior, que deja de valer.
        var secreto = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var ahora = DateTime.Now;
        fila.Texto1 = Huella(secreto);
        fila.Fecha1 = ahora;
        fila.Fecha2 = ahora.AddDays(DiasVigencia);
        await db.SaveChangesAsync();

        Llenar(dto, fila, urlApi);
        dto.Token = $"{alias}.{usuario}.{secreto}";
        dto.Comando = $"claude mcp add --transport http melvaza {dto.Url} --header \"Authorization: Bearer {dto.Token}\"";
        return dto;
    }

    public async Task<McpTokenDTO> RevocarAsync(string urlApi)
    {
        var dto = new McpTokenDTO();
        var (alias, usuario) = Contexto();
        if (alias == null)
            return Fallar(dto, CreateUnauthorizedError("No se pudo identificar la empresa o el usuario."));

        await using var db = _dbFactory.CreateDbContext(alias);
        var codigo = Codigo(usuario);
        await db.Parametros.Where(p => p.Codigo == codigo).ExecuteDeleteAsync();
        Llenar(dto, null, urlApi);
        return dto;
    }

    /// <summary>
    /// Vale si la huella coincide con la guardada, no venció y el usuario sigue habilitado.
    /// </summary>
    public async Task<McpUsuario?> ValidarAsync(string token, CancellationToken ct)
    {
        var partes = (token ?? string.Empty).Trim();
        var ultimo = partes.LastIndexOf('.');
        var anterior = ultimo > 0 ? partes.LastIndexOf('.', ultimo - 1) : -1;
        if (anterior <= 0 || !short.TryParse(partes[(anterior + 1)..ultimo], out var numero) || numero <= 0)
            return null;
        var alias = partes[..anterior];
        var secreto = partes[(ultimo + 1)..];

        try
        {
            await using var db = _dbFactory.CreateDbContext(alias);
            var codigo = Codigo(numero);
            var fila = await db.Parametros.AsNoTracking().FirstOrDefaultAsync(p => p.Codigo == codigo, ct);
            if (fila?.Texto1 == null || fila.Fecha2 < DateTime.Now
                || !CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(fila.Texto1), Encoding.ASCII.GetBytes(Huella(secreto))))
                return null;

            var usuario = await db.Usuarios.AsNoTracking().Where(u => u.Numero == numero)
                .Select(u => new { u.Login, u.Habili, u.Esroot }).FirstOrDefaultAsync(ct);
            // Habili en true es un usuario deshabilitado.
            if (usuario == null || usuario.Habili == true)
                return null;
            return new McpUsuario(alias, numero, usuario.Login ?? string.Empty, usuario.Esroot == true);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // Un alias que no existe no es un token válido.
            MyLogger.logger.Warning(e, "MCP: no se pudo validar el token de {Alias}", alias);
            return null;
        }
    }

    /// <summary>La identidad de un usuario del MCP, con los mismos claims que el token del portal.</summary>
    public static ClaimsPrincipal Principal(McpUsuario usuario, string esquema)
    {
        var claims = new List<Claim>
        {
            new("Alias", usuario.Alias),
            new("User", usuario.Login),
            new("TipoUsuario", ((int)TipoUsuario.Interno).ToString(), ClaimValueTypes.Integer32),
            new("UserId", usuario.Numero.ToString(), ClaimValueTypes.Integer32),
            new("role", "Interno"),
            // Las sesiones del MCP son de un usuario: el SDK pide este claim.
            new(ClaimTypes.NameIdentifier, $"{usuario.Alias}.{usuario.Numero}"),
        };
        if (usuario.EsRoot)
            claims.Add(new Claim("role", "InternoRoot"));
        return new ClaimsPrincipal(new ClaimsIdentity(claims, esquema, "User", "role"));
    }

    /// <summary>El modelo que dijo el cliente MCP en este pedido, para la firma; null fuera del MCP.</summary>
    public static string? Asistente(HttpContext? contexto)
        => contexto?.Items.TryGetValue(ClaveAsistente, out var valor) == true ? valor as string : null;

    /// <summary>El nombre del modelo como se firma: recortado, en una línea y con tope; null si viene vacío.</summary>
    public static string? NormalizarModelo(string? modelo)
    {
        var limpio = string.Join(' ', new string((modelo ?? string.Empty).Select(c => char.IsControl(c) ? ' ' : c).ToArray())
            .Split(' ', StringSplitOptions.RemoveEmptyEntries));
        if (limpio.Length == 0)
            return null;
        return limpio.Length > MaxModelo ? limpio[..MaxModelo].TrimEnd() : limpio;
    }

    private (string? Alias, short Usuario) Contexto()
    {
        var user = _http.HttpContext?.User;
        var alias = user?.GetAlias();
        var id = user?.FindFirst("UserId")?.Value;
        return !string.IsNullOrWhiteSpace(alias) && short.TryParse(id, out var numero) && numero > 0
            ? (alias, numero)
            : (null, 0);
    }

    private static string Codigo(int usuario) => PrefijoToken + usuario.ToString("00000");

    private static string Huella(string secreto)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(secreto)));

    private static void Llenar(McpTokenDTO dto, ParametrosModel? fila, string urlApi)
    {
        dto.Url = $"{urlApi.TrimEnd('/')}/mcp";
        dto.Activo = fila?.Texto1 != null && !(fila.Fecha2 < DateTime.Now);
        dto.Creado = fila?.Fecha1;
        dto.Vence = fila?.Fecha2;
    }

    private static T Fallar<T>(T dto, ErrorModelDTO error) where T : ResponseModelDTO
    {
        dto.Success = false;
        dto.Error = error;
        return dto;
    }
}
