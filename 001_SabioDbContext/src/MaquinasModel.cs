/*
 * Maps MAQUINAS rows keyed by a string CODIGO of up to 20 characters. Each row links to MODELO
 * through the MODELO column and to TIPOMAQUINAS through TIPO.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext;

[Table("MAQUINAS")]
[ClavePrimaria("PK_MAQUINAS")]
[ClaveForanea("FK_MAQUINAS_REFERENCE_MODELO", "MODELO", "MODELO", "NUMERO")]
[ClaveForanea("FK_MAQUINAS_REFERENCE_TIPOMAQU", "TIPO", "TIPOMAQUINAS", "NUMERO")]
public class MaquinasModel
{
    [Comunes.Models.IsPrimaryKey][Required][MaxLength(20)][Display(Name="Código")][Column("CODIGO")]
    public string Codigo { get; set; } = null!;

    [MaxLength(60)][Display(Name="Descripción")][Column("DESCRI")]
    public string? Descri { get; set; }

    /// <summary>
    /// Modelo and Tipo are non-nullable value types without Required, so they hold 0 on a new
    /// instance until they are set.
    /// </summary>
    [IsForeignKey(Tabla="MODELO", Campo="NUMERO")][Display(Name="Modelo")][Column("MODELO")]
    public int Modelo { get; set; }

    [IsForeignKey(Tabla="TIPOMAQUINAS", Campo="NUMERO")][Display(Name="Tipo")][Column("TIPO")]
    public short Tipo { get; set; }
}
