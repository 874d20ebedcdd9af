using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext;

/// <summary>
/// Horarios de corte del reparto por zona: cada turno ("L-V", "L-S", "S", "D") con su hora de
/// corte en texto ("8:30"). Lo lee EstadisticasComprasService.ObtenerCortesAsync por la zona de la
/// cuenta.
/// </summary>
[Table("CORTES_REPARTO")]
[ClavePrimaria("PK_CORTES_REPARTO", Columnas = "ZONA,TURNO")]
[ClaveForanea("FK_CORTES_REPARTO_ZONA", "ZONA", "ZONAS", "NUMERO")]
public class Cortes_RepartoModel
{
    [IsPrimaryKey]
    [Required]
    [Display(Name = "Zona")]
    [Column("ZONA")]
    [IsForeignKey(Tabla = "ZONAS", Campo = "NUMERO")]
    public short Zona { get; set; }

    [IsPrimaryKey]
    [Required]
    [MaxLength(20)]
    [Display(Name = "Turno")]
    [Column("TURNO")]
    public string Turno { get; set; }

    [MaxLength(5)]
    [Display(Name = "Hora")]
    [Column("HORA")]
    public string? Hora { get; set; }
}
