/*
 * Maps the ZONAS table to an entity keyed by Numero, marked with [IsPrimaryKey] and named PK_ZONAS
 * at class level, with a required Nombre of at most 40 characters.
 */
#nullable disable
using Comunes.Models;
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext;

[Table("ZONAS")]
[Descripcion("Maestro de Zonas de cuentas.(clientes/proveedores)")]
[ClavePrimaria("PK_ZONAS")]
public class ZonasModel
{
    [Required]
    [Display(Name = "Número")]
    [Column("NUMERO")]
    [IsPrimaryKey]
    public short Numero { get; set; }

    [Required]
    [MaxLength(40)]
    [Display(Name = "Nombre")]
    [Column("NOMBRE")]
    public string Nombre { get; set; }
}
