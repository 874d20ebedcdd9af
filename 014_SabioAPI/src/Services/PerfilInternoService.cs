namespace SabioAPI.Services;

using System.Collections.Concurrent;
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using SabioAPI.Services.Agenda.Mail;
using QuataTia.DTOs.Agenda;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.GestionUsuarios;
using SabioDbContext;
using SkiaSharp;

/// <summary>
/// Perfil interno del usuario: su usuario y su foto.
/// </summary>
/// <remarks>
/// La foto se guarda en base64, de a 20.480 caracteres en MEMO1/MEMO2 de PARAMETROS
/// (clave USFT + usuario con cinco dígitos), en la empresa del propio usuario.
/// </remarks>
public sealed partial class PerfilInternoService(
    ISabioDbContextFactory dbFactory,
    IHttpContextAccessor httpContextAccessor,
    IGestionUsuariosService usuarios,
    ISistemaConfigService sistemaConfig,
    IAgendaMailService mail) : ServiceErrorBase, IPerfilInternoService
{
    // Cuánto hay que esperar para no volver a la nube por la foto: Microsoft la cambia de vez en cuando.
    private static readonly TimeSpan VidaFotoMicrosoft = TimeSpan.FromDays(1);

    // Caracteres de la foto en base64 por cada campo MEMO.
    private const int TramoMemo = 20480;

    /// <summary>
    /// Marks a stored parameter with no photo of its own; FotoAsync then finds the row and does not
    /// query Microsoft again until the user changes it.
    /// </summary>
    private const string SinFoto = "sin-foto";

    // Cuánto se guarda en CACHÉ lo que cada usuario del sistema tiene como correo.
    private static readonly TimeSpan VidaMailsUsuarios = TimeSpan.FromMinutes(5);

    // El mismo dato por empresa. Si un usuario cambia de correo, a los cinco minutos se ve.
    private static readonly ConcurrentDictionary<string, (Dictionary<string, int> Mails, DateTime Vence)> MailsUsuarios =
        new(StringComparer.OrdinalIgnoreCase);

    // Tope de direcciones que se atienden en un mismo pedido.
    private const int MaxFotosPorPedido = 100;

    private ISabioDbContextFactory dbFactory = dbFactory;
    private IHttpContextAccessor httpContextAccessor = httpContextAccessor;
    private IGestionUsuariosService usuarios = usuarios;
    private ISistemaConfigService sistemaConfig = sistemaConfig;
    private IAgendaMailService mail = mail;

    /// <summary>
    /// Alias de la empresa y usuario del ticket. Nunca vienen del cuerpo de la petición.
    /// </summary>
    private (string? Alias, int Usuario) Contexto()
        => AgendaMailService.Usuario(httpContextAccessor.HttpContext?.User);

    /// <summary>
    /// Nombre del parámetro con la foto: USFT más el usuario de cinco dígitos.
    /// Cada usuario tiene la suya y nadie más la lee.
    /// </summary>
    private static string Codigo(int usuario) => $"USFT{usuario:00000}";

    /// <summary>Marca la respuesta como fallida con el error dado.</summary>
    private static T Fallar<T>(T dto, ErrorModelDTO error) where T : ResponseModelDTO
    {
        dto.Success = false;
        dto.Error = error;
        return dto;
    }

    /// <inheritdoc />
    public async Task<PerfilInternoDTO> ObtenerAsync(CancellationToken ct)
    {
        var dto = new PerfilInternoDTO();

        var (alias, usuario) = Contexto();
        if (alias is null)
        {
            return Fallar(dto, CreateUnauthorizedError("No se pudo identificar la empresa o el usuario."));
        }

        dto.Usuario = await usuarios.ObtenerUsuarioAsync(alias, (short)usuario, ct);
        if (dto.Usuario is null)
        {
            return Fallar(dto, CreateNotFoundError("No se encontró tu usuario."));
        }

        // Root users skip the ABMUSUARIO permission lookup; Esroot is compared with true, so a
        // null value counts as not root.
        dto.PuedeAdministrar = dto.Usuario.Esroot == true || await sistemaConfig.TienePermisoAsync(alias, "ABMUSUARIO");

        // If the mail accounts cannot be read, the profile still loads with an empty Microsoft
        // account list instead of failing.
        var mails = await mail.CuentasAsync();
        dto.CuentasMicrosoft = mails.Success
            ? [.. mails.Cuentas.Where(c => c.Conectada).Select(c => c.Direccion)]
            : [];

        // The photo step can refresh and save an expired Microsoft photo, so opening the profile
        // may write to PARAMETROS.
        dto.Foto = await FotoAsync(ct);
        dto.Success = true;
        return dto;
    }
}
