/*
 * Declares private records used by the service: an internal user, and a candidate seller match
 * carrying its scoring data.
 */
namespace SabioAPI.Services.Domain;

using Comunes;
using QuataTia.DTOs.RalbeTia;

public sealed partial class MaestrosIAService : ServiceErrorBase, Interfaces.IMaestrosIAService
{
    private sealed partial record UsuarioInterno(short Numero, string Login, string Nombre, string Email);

    private sealed record VendedorParecido(VendedorRadiografiaDTO Vendedor, List<string> Coinciden, bool PorApellido, int ApellidoDistancia, int Faltan)
    {
        /// <summary>
        /// Accepts only surname matches with nothing missing, plus surname distance at most 1 or at
        /// least two matches; e.g. distance 2 with one match fails.
        /// </summary>
        public bool SeToma => PorApellido && Faltan == 0 && (ApellidoDistancia <= 1 || Coinciden.Count >= 2);
    }
}
