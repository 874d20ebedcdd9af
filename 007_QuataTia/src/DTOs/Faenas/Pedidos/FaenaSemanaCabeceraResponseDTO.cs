/*
 * Reuses FaenaSemanaBocaMediasDTO for both BocasAlta and MediasPorBoca, so the two lists share one
 * shape. All collections start empty and Estado defaults to an empty string.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Faenas.Pedidos;

public class FaenaSemanaCabeceraResponseDTO : ResponseModelDTO
{
    public List<FaenaSemanaBocaMediasDTO> BocasAlta { get; set; } = new();
    public List<short> DiasFaena { get; set; } = new();
    public string Estado { get; set; } = string.Empty;
    /// <summary>
    /// FechaDesde and FechaHasta are value types, so an unset date reads as DateTime.MinValue
    /// rather than null.
    /// </summary>
    public DateTime FechaDesde { get; set; }
    public DateTime FechaHasta { get; set; }
    public List<FaenaSemanaBocaMediasDTO> MediasPorBoca { get; set; } = new();
    public int Numero { get; set; }
}
