using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext;

/// <summary>
/// Valores por defecto por usuario. La búsqueda es por login: el login está en LOGUSE, LOGUSER y
/// LOGUSER2; VALOR1 guarda el valor (GestionUsuariosService lee de acá la exención del doble factor).
/// </summary>
[Table("VALORSDEF")]
[ClavePrimaria("PK_VALORSDEF")]
public class ValorsdefModel
{
    [IsPrimaryKey]
    [Required]
    [MaxLength(10)]
    [Display(Name = "Loguse")]
    [Column("LOGUSE")]
    public string Loguse { get; set; }

    [MaxLength(10)]
    [Display(Name = "Loguser")]
    [Column("LOGUSER")]
    public string Loguser { get; set; }

    [MaxLength(10)]
    [Display(Name = "Loguser2")]
    [Column("LOGUSER2")]
    public string Loguser2 { get; set; }

    [Display(Name = "Valor1")]
    [Column("VALOR1")]
    public string Valor1 { get; set; }
}
