/*
 * Holds one production row: a DiaFaena and NombreFaena paired with a DiaTrabajo and NombreTrabajo,
 * plus a Tarea and a decimal Cantidad.
 */
namespace QuataTia.DTOs.Faenas.Pedidos;

public class PedidoInformeProduccionDTO
{
    public decimal Cantidad { get; set; }
    public short DiaFaena { get; set; }
    public short DiaTrabajo { get; set; }
    public string NombreFaena { get; set; } = string.Empty;
    public string NombreTrabajo { get; set; } = string.Empty;
    public string Tarea { get; set; } = string.Empty;
}
