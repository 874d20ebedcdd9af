/*
 * Row pairing a warehouse number and name with a quantity.
 */
namespace QuataTia.DTOs.Articulos;

public class ArticuloABMStockDepositoDTO
{
    /// <summary>
    /// The empty constructor serves serializers and object initializers; the other sets all three
    /// fields at once.
    /// </summary>
    public ArticuloABMStockDepositoDTO() { }

    public ArticuloABMStockDepositoDTO(int numdep, string nombreDeposito, decimal cantidad)
    {
        Numdep = numdep;
        NombreDeposito = nombreDeposito;
        Cantidad = cantidad;
    }

    public decimal Cantidad { get; set; }
    public string NombreDeposito { get; set; } = string.Empty;
    public int Numdep { get; set; }
}
