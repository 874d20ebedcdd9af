/*
 * Maps LUGAR_CARGA: a short NUMERO key with an optional name of up to 40 characters.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext;

[Table("LUGAR_CARGA")]
[ClavePrimaria("PK_LUGAR_CARGA")]
public class Lugar_CargaModel
{
    [Comunes.Models.IsPrimaryKey][Required][Display(Name="Número")][Column("NUMERO")]
    public short Numero { get; set; }

    [MaxLength(40)][Display(Name="Nombre")][Column("NOMBRE")]
    public string? Nombre { get; set; }
}
