/*
 * Wraps a list of short order rows for tracking; each row has a required Fecha and an optional
 * Cliente and Estado, and the list starts empty.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.BuhoV2
{
    public class PedidosSeguimientoBuhoDTO : ResponseModelDTO
    {
        public List<PedidoSeguimientoItemBuhoDTO> Pedidos { get; set; } = new();
    }

    public class PedidoSeguimientoItemBuhoDTO
    {
        public int Numint { get; set; }
        public string Compro { get; set; } = string.Empty;
        public string Nrocom { get; set; } = string.Empty;
        public DateTime Fecha { get; set; }
        public string? Cliente { get; set; }
        public string? Estado { get; set; }
    }
}
