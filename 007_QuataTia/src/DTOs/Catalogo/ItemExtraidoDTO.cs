/*
 * One extracted Codigo with its int Cantidad.
 */
namespace QuataTia.DTOs.Catalogo;

public class ItemExtraidoDTO
{
    public int Cantidad { get; set; }
    public string Codigo { get; set; } = string.Empty;
}
