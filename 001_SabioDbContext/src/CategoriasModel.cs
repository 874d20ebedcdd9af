/*
 * Maps CATEGORIAS, the account category master: a short Numero key and a required name of up to 40
 * characters.
 */
using Comunes.Models;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext;

[Table("CATEGORIAS")]
[Descripcion("Maestro de categorias de CUENTAS.")]
[ClavePrimaria("PK_CATEGORIAS")]
public class CategoriasModel
{
    [IsPrimaryKey, Required]
    [Display(Name = "Número")]
    [Column("NUMERO")]
    public short Numero { get; set; }

    [Required, MaxLength(40)]
    [Display(Name = "Nombre")]
    [Column("NOMBRE")]
    public string Nombre { get; set; } = null!;
}
