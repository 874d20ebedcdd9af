/*
 * Maps LOGREPARTOS rows, each keyed by NUMERO, with a date, a time, a user, an ESTADO, a VEHICULO,
 * a CHOFER and a TRANSPORTE, plus an optional note and REPARTIDOR. Five class-level foreign keys
 * tie those columns to USUARIOS, ESTADOS_LOGREPARTOS, VEHICULOS, CHOFERES and TRANSPORTES.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext;

[Table("LOGREPARTOS")]
[ClavePrimaria("PK_LOGREPARTOS")]
[ClaveForanea("FK_LOGREPARTOS_1", "USUARI", "USUARIOS", "NUMERO")]
[ClaveForanea("FK_LOGREPARTOS_2", "ESTADO", "ESTADOS_LOGREPARTOS", "NUMERO")]
[ClaveForanea("FK_LOGREPARTOS_3", "VEHICULO", "VEHICULOS", "NUMERO")]
[ClaveForanea("FK_LOGREPARTOS_4", "CHOFER", "CHOFERES", "NUMERO")]
[ClaveForanea("FK_LOGREPARTOS_5", "TRANSPORTE", "TRANSPORTES", "CUENTA")]
public class LogrepartosModel
{
    [Comunes.Models.IsPrimaryKey][Required][Display(Name="Número")][Column("NUMERO")]
    public int Numero { get; set; }

    /// <summary>
    /// FECHA and HORA are kept as separate required columns, a DateTime and a TimeSpan, so a full
    /// moment needs both of them.
    /// </summary>
    [Required][Display(Name="Fecha")][Column("FECHA")]
    public DateTime Fecha { get; set; }

    [Required][Display(Name="Hora")][Column("HORA")]
    public TimeSpan Hora { get; set; }

    [Required][IsForeignKey(Tabla="USUARIOS", Campo="NUMERO")][Display(Name="Usuari")][Column("USUARI")]
    public short Usuari { get; set; }

    [MaxLength(255)][Display(Name="Observación")][Column("OBSERV")]
    public string? Observ { get; set; }

    [Required][IsForeignKey(Tabla="ESTADOS_LOGREPARTOS", Campo="NUMERO")][Display(Name="Estado")][Column("ESTADO")]
    public short Estado { get; set; }

    [Required][IsForeignKey(Tabla="VEHICULOS", Campo="NUMERO")][Display(Name="Vehiculo")][Column("VEHICULO")]
    public short Vehiculo { get; set; }

    [Required][IsForeignKey(Tabla="CHOFERES", Campo="NUMERO")][Display(Name="Chofer")][Column("CHOFER")]
    public short Chofer { get; set; }

    /// <summary>
    /// Unlike the other links, TRANSPORTE is an int and references TRANSPORTES.CUENTA rather than a
    /// NUMERO column.
    /// </summary>
    [Required][IsForeignKey(Tabla="TRANSPORTES", Campo="CUENTA")][Display(Name="Transporte")][Column("TRANSPORTE")]
    public int Transporte { get; set; }

    /// <summary>
    /// Nullable and, unlike the other short codes in this row, not declared as a foreign key.
    /// </summary>
    [Display(Name="Repartidor")][Column("REPARTIDOR")]
    public short? Repartidor { get; set; }
}
