/*
 * Maps the INFORMES table: a numbered entry keyed by NUMERO, with a required name of up to 60
 * characters.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext;

[Table("INFORMES")]
[ClavePrimaria("PK_INFORMES")]
public class InformesModel
{
    [Comunes.Models.IsPrimaryKey][Required][Display(Name="Número")][Column("NUMERO")]
    public int Numero { get; set; }

    [Required][MaxLength(60)][Display(Name="Nombre")][Column("NOMBRE")]
    public string Nombre { get; set; } = null!;
}
