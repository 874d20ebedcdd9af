/*
 * Declares the session user's internal profile: reading it, plus photo operations to get, upload
 * from base64, take from other sources, or remove the photo, and to look up photos for a set of
 * mail addresses or for the team; every call takes a cancellation token.
 */
using SabioAPI.Interfaces;
using QuataTia.DTOs.Agenda;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.GestionUsuarios;
using SabioDbContext;

namespace SabioAPI.Services;

/// <summary>
/// Contrato de <see cref="PerfilInternoService"/>.
/// </summary>
public interface IPerfilInternoService
{
    Task<PerfilInternoDTO> ObtenerAsync(CancellationToken ct);
    Task<PerfilFotoDTO> FotoAsync(CancellationToken ct);
    Task<PerfilFotoDTO> SubirFotoAsync(string base64, CancellationToken ct);
    Task<PerfilFotoDTO> FotoDeMicrosoftAsync(CancellationToken ct);
    Task<PerfilFotoDTO> FotoFijaAsync(CancellationToken ct);
    Task<MailFotosDTO> FotosDeMailsAsync(IReadOnlyCollection<string> direcciones, CancellationToken ct);
    Task<EquipoFotosDTO> FotosDelEquipoAsync(CancellationToken ct);
    Task<PerfilFotoDTO> QuitarFotoAsync(CancellationToken ct);
}
