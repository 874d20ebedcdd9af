using QuataTia.DTOs.BuhoV2;

namespace SabioAPI.Interfaces.BuhoV2;

/// <summary>
/// Laboratorio Búho v2 — datos reales para arrancar la página.
/// </summary>
public interface IBuhoArranqueService
{
    /// <summary>
    /// Consulta el catálogo Sabio y devuelve las conexiones que Búho v2 puede mostrar
    /// al entrar. Solo lectura.
    /// </summary>
    Task<BuhoArranqueDTO> ObtenerAsync();
}
