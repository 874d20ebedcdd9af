#nullable disable
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext;

/// <summary>
/// Representa la tabla AYUDA: los clientes (NUMINT de CUENTAS) configurados para el módulo de faenas,
/// con su día de entrega (columnas según los lookups de faenas que la leen: "Numint configurados en AYUDA").
/// </summary>
[Table("AYUDA")]
public class AyudaModel
{
    [IsPrimaryKey]
    [Required]
    [Display(Name = "Número")]
    [Column("NUMERO")]
    public int Numero { get; set; }

    [Required]
    [Display(Name = "Cuenta")]
    [Column("NUMINT")]
    [IsForeignKey(Tabla = "CUENTAS", Campo = "NUMINT")]
    public int Numint { get; set; }

    /// <summary>Día de entrega 1..5 (Lun..Vie).</summary>
    [Display(Name = "Diaent")]
    [Column("DIAENT")]
    public short Diaent { get; set; }
}
