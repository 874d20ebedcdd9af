using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext;

/// <summary>
/// Órdenes de compra por cuenta, como las lee el combo "compras" de FacturacionQuincenaService
/// (id CUENTA, texto NOMBRE). Su consulta no nombra una clave.
/// </summary>
[Keyless]
[Table("PURCHASEORDERS")]
public class PurchaseOrders
{
    [Display(Name = "Cuenta")]
    [Column("CUENTA")]
    public int Cuenta { get; set; }

    [Display(Name = "Nombre")]
    [Column("NOMBRE")]
    public string Nombre { get; set; }
}
