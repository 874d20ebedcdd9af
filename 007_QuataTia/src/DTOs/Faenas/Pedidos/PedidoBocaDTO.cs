/*
 * Holds one account's order setup: quality ids, day shorts, form ids and
 * FormasMultiploObligatorio, a second list of form ids. Every list starts empty.
 */
namespace QuataTia.DTOs.Faenas.Pedidos;

public class PedidoBocaDTO
{
    public List<int> Calidades { get; set; } = new();
    public int Cuenta { get; set; }
    public short DiaInicial { get; set; }
    public List<short> Dias { get; set; } = new();
    public List<int> Formas { get; set; } = new();
    public List<int> FormasMultiploObligatorio { get; set; } = new();
    public string Nombre { get; set; } = string.Empty;
}
