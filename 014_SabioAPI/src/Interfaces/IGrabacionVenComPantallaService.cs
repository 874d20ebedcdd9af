using QuataTia.DTOs.ComprobantesCon;

namespace SabioAPI.Interfaces;

/// <summary>
/// Servicio de grabación de pantallas sobre ven_com.
/// </summary>
public interface IGrabacionVenComPantallaService
{
    /// <summary>
    /// Graba los datos de la pantalla sobre ven_com.
    /// </summary>
    Task<GrabarVenComResponse> GrabarAsync(GrabarVenComRequest request);
}
