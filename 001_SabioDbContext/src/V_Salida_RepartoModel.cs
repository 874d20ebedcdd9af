/*
 * Maps rows of the view V_SALIDA_REPARTO to a keyless, query-only EF Core entity with three
 * numeric and five string columns.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes;
using Microsoft.EntityFrameworkCore;

namespace SabioDbContext;

[Keyless]
[Table("V_SALIDA_REPARTO")]
public class V_Salida_RepartoModel {
    [Display(Name = "Número")]
    [Column("NUMERO")]
    public int Numero { get; set; } 

    /// <summary>
    /// On a non-nullable int or long, [Required] always passes validation, 0 included, because the
    /// value can never be null.
    /// </summary>
    [Required]
    [Display(Name = "Idcliente")]
    [Column("IDCLIENTE")]
    public int Idcliente { get; set; }

    /// <summary>
    /// Bultos is a long, so assigning it to an int needs a checked cast.
    /// </summary>
    [Required]
    [Display(Name = "Bultos")]
    [Column("BULTOS")]
    public long Bultos { get; set; }

    [Required]
    [Display(Name = "Comprobante")]
    [Column("COMPROBANTE")]
    public int Comprobante { get; set; }

    [MaxLength(1024)]
    [Display(Name = "Id_Repart")]
    [Column("ID_REPART")]
    public string Id_Repart { get; set; } = null!;

    [MaxLength(40)]
    [Display(Name = "Repartidor")]
    [Column("REPARTIDOR")]
    public string Repartidor { get; set; } = null!;

    [MaxLength(13)]
    [Display(Name = "Nrocomprobante")]
    [Column("NROCOMPROBANTE")]
    public string Nrocomprobante { get; set; } = null!;

    [MaxLength(1)]
    [Display(Name = "Letra")]
    [Column("LETRA")]
    public string Letra { get; set; } = null!;
}
