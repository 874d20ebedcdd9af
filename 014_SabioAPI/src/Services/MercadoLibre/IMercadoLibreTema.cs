using QuataTia.DTOs.MercadoLibre;

namespace SabioAPI.Services.MercadoLibre;

/// <summary>
/// Un motor que atiende avisos de MercadoLibre de ciertos topics.
/// </summary>
public interface IMercadoLibreTema
{
    /// <param name="tema">El topic del aviso.</param>
    /// <returns>Si este motor sabe atender ese topic.</returns>
    bool Atiende(string tema);

    /// <summary>
    /// Atiende un aviso y devuelve el movimiento resultante.
    /// </summary>
    Task<MercadoLibreActividadDTO?> AtenderAsync(string alias,
        MercadoLibreAviso aviso, MercadoLibreApi api, MercadoLibreConexion conexion,
        CancellationToken ct);
}
