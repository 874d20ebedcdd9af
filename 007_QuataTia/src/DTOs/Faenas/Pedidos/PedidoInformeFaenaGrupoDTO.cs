/*
 * Holds one DiaFaena group: a list of rows, a decimal Medias, and a MediasPorBoca dictionary keyed
 * by string.
 */
namespace QuataTia.DTOs.Faenas.Pedidos;

public class PedidoInformeFaenaGrupoDTO
{
    public short DiaFaena { get; set; }
    public List<PedidoInformeFilaDTO> Formas { get; set; } = new();
    public decimal Medias { get; set; }
    public Dictionary<string, decimal> MediasPorBoca { get; set; } = new();
    public string Nombre { get; set; } = string.Empty;
}
