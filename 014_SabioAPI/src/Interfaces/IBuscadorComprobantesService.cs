namespace SabioAPI.Interfaces;

/// <summary>
/// Multi-field search: a voucher matches if any field matches, and each result carries its total
/// amount and status.
/// </summary>
public interface IBuscadorComprobantesService
{
    /// <summary>
    /// Buscador multicampo: arma el filtro SQL inferido y muestra los comprobantes
    /// que coinciden en cualquiera de los campos, junto con su importe total y estado.
    /// </summary>
    Task<QuataTia.DTOs.Comprobantes.Buscador.BuscadorComprobantesResponseDTO> BuscarAsync(
        QuataTia.DTOs.Comprobantes.Buscador.BuscadorComprobantesRequestDTO request);
}
