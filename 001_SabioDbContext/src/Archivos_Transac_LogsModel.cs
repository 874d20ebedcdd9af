/*
 * Maps ARCHIVOS_TRANSAC_LOGS, entries that each tie one ARCHIVOS_TRANSAC row to one
 * ARCHIVOS_TRANSAC_ESTADOS state, with a date, a time and an optional observation. Both links are
 * foreign keys, so the file and the state must exist before a log row is stored.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext;

[Table("ARCHIVOS_TRANSAC_LOGS")]
[ClavePrimaria("PK_ARCHIVOS_TRANSAC_LOGS")]
[ClaveForanea("FK_ARCHIVOS_TRANSAC_LOGS_ARCHIV", "ARCHIV", "ARCHIVOS_TRANSAC", "NUMINT")]
[ClaveForanea("FK_ARCHIVOS_TRANSAC_LOGS_ESTADO", "ESTADO", "ARCHIVOS_TRANSAC_ESTADOS", "NUMINT")]
public class Archivos_Transac_LogsModel
{
    [IsPrimaryKey]
    [Required]
    [Display(Name = "Nro.Interno")]
    [Column("NUMINT")]
    public int Numint { get; set; }

    [Required]
    [Display(Name = "Archiv")]
    [Column("ARCHIV")]
    [IsForeignKey(Tabla = "ARCHIVOS_TRANSAC", Campo = "NUMINT")]
    public int Archiv { get; set; }

    [MaxLength(1000)]
    [Display(Name = "Observación")]
    [Column("OBSERV")]
    public string? Observ { get; set; }

    /// <summary>
    /// The date and the time are stored in separate required columns, a DateTime here and a
    /// TimeSpan in HORA.
    /// </summary>
    [Required]
    [Display(Name = "Fecha")]
    [Column("FECHA")]
    public DateTime Fecha { get; set; }

    [Required]
    [Display(Name = "Hora")]
    [Column("HORA")]
    public TimeSpan Hora { get; set; }

    [Required]
    [Display(Name = "Estado")]
    [Column("ESTADO")]
    [IsForeignKey(Tabla = "ARCHIVOS_TRANSAC_ESTADOS", Campo = "NUMINT")]
    public int Estado { get; set; }

}
