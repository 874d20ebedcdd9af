#nullable disable
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext;

/// <summary>
/// Representa la tabla FAE_AYUDANTES: los ayudantes del módulo de faenas que ofrecen los lookups
/// (columnas según ConsultarAyudantesAsync, que la lee).
/// </summary>
[Table("FAE_AYUDANTES")]
public class Fae_AyudantesModel
{
    [IsPrimaryKey]
    [Required]
    [Display(Name = "Número")]
    [Column("NUMERO")]
    public int Numero { get; set; }

    [MaxLength(60)]
    [Display(Name = "Nombre")]
    [Column("NOMBRE")]
    public string Nombre { get; set; }

    /// <summary>S/N; un ayudante inactivo no se ofrece.</summary>
    [MaxLength(1)]
    [Display(Name = "Activo")]
    [Column("ACTIVO")]
    [Firebird("CHAR(1)")]
    public string Activo { get; set; }
}
