using QuataTia.DTOs.CRM;

namespace SabioAPI.Interfaces.CRM;

/// <summary>
/// The contact is identified by numint; telefono is optional.
/// </summary>
public interface ICRMFichaContactoService
{
    /// <summary>Arma la ficha del contacto.</summary>
    Task<FichaContactoDTO?> ObtenerAsync(int contactoNumint, string? telefono);
}
