/*
 * Maps ARCHIVOS_TRANSAC_ESTADOS, a lookup of named states keyed by NUMINT that
 * ARCHIVOS_TRANSAC_LOGS.ESTADO must reference.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext;

[Table("ARCHIVOS_TRANSAC_ESTADOS")]
[ClavePrimaria("PK_ARCHIVOS_TRANSAC_ESTADOS")]
public class Archivos_Transac_EstadosModel
{
    [IsPrimaryKey]
    [Required]
    [Display(Name = "Nro.Interno")]
    [Column("NUMINT")]
    public int Numint { get; set; }

    [Required]
    [MaxLength(100)]
    [Display(Name = "Nombre")]
    [Column("NOMBRE")]
    public string Nombre { get; set; }

}
