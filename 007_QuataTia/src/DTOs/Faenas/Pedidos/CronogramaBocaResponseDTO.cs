/*
 * Mirrors the save request and adds Nombre and EsPropio. FormasObligatorias is non-nullable here,
 * and the type derives from ResponseModelDTO.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Faenas.Pedidos;

public class CronogramaBocaResponseDTO : ResponseModelDTO
{
    public int Calidad { get; set; }
    public List<PedidoDisponibleDTO> Celdas { get; set; } = new();
    public int Cuenta { get; set; }
    public bool EsPropio { get; set; }
    public List<int> FormasObligatorias { get; set; } = new();
    public string Nombre { get; set; } = string.Empty;
}
