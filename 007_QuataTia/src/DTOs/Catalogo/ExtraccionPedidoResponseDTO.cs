/*
 * List of extracted items, empty by default, plus a Mensaje.
 */
namespace QuataTia.DTOs.Catalogo;

public class ExtraccionPedidoResponseDTO
{
    public List<ItemExtraidoDTO> Items { get; set; } = new();
    public string Mensaje { get; set; } = string.Empty;
}
