/*
 * Maps the V_CUPONES view of card coupons. It is keyless, so EF Core only reads these rows and
 * never tracks or saves them. Nullable annotations are disabled, so every string column here
 * accepts null without warnings.
 */
#nullable disable
using System;
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext;

/// <summary>
/// Vista V_CUPONES: los cupones de tarjeta con su tipo de pago (columnas de TarjetasLiquidacionService).
/// </summary>
[Keyless]
[Table("V_CUPONES")]
public class V_CuponesModel
{
    /// <summary>
    /// Numint is the only non-nullable column. The entity declares no key, so rows that share a
    /// Numint are not merged and each one is returned.
    /// </summary>
    [Display(Name = "Nro.Interno")]
    [Column("NUMINT")]
    public int Numint { get; set; }

    [Display(Name = "Tarjet")]
    [Column("TARJET")]
    public short? Tarjet { get; set; }

    [Display(Name = "Numtar")]
    [Column("NUMTAR")]
    public string Numtar { get; set; }

    [Display(Name = "Autori")]
    [Column("AUTORI")]
    public string Autori { get; set; }

    [Display(Name = "Titula")]
    [Column("TITULA")]
    public string Titula { get; set; }

    [Display(Name = "Monto")]
    [Column("MONTO")]
    public decimal? Monto { get; set; }

    [Display(Name = "Tippag")]
    [Column("TIPPAG")]
    public string Tippag { get; set; }

    [Display(Name = "Telefo")]
    [Column("TELEFO")]
    public string Telefo { get; set; }

    [Display(Name = "Id_Web")]
    [Column("ID_WEB")]
    public string Id_Web { get; set; }
}
