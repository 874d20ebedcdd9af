namespace QuataTia.DTOs.Articulos;

public class ArticuloABMStockDepositoDTO
{
    public decimal Cantidad { get; set; }
    public string NombreDeposito { get; set; } = string.Empty;
    public int Numdep { get; set; }
}
