using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;
using System.Text.Json.Serialization;

namespace SabioDbContext;

/// <summary>
/// Tabla de Desposte: cabecera del reporte de Desposte de una misma faena (kilos de ingreso / egreso / merma).
/// prefijo FAE_
/// GEN: GEN_FAE_DESPOSTE
/// </summary>
[Table("FAE_DESPOSTE")]
[Descripcion("Cabecera del reporte de desposte de una faena: kilos de ingreso, egreso y merma.\nGEN: GEN_FAE_DESPOSTE")]
[ClavePrimaria("PK_FAE_DESPOSTE")]
[ClaveForanea("FK_FAE_DESPOSTE_FAENA", "FAENA", "FAE_FAENAS", "NUMERO", AlBorrar="CASCADE")]
[Indice("IDX_FAE_DESPOSTE_FAENA", "FAENA")]
[SabioPkGenerator("GEN_FAE_DESPOSTE")]
public class Fae_DesposteModel
{
    // GENERANDO: Los atributos para trazar la definicion del campo y su comportamiento:
    // IsPrimary       : Clave primaria
    // IsForeign       : Clave foranea
    // IsNullable      : Acepta NULL
    // IsUnique        : Valor unico (CONSTRAINT UNIQUE)  --- Unico dentro de la tabla generalmente
    // IsIdentity      : Auto incremental

    /// <Summary>
    /// NUMERO INT NOT NULL
    /// Número, Clave primaria y unica. GEN_FAE_DESPOSTE
    /// </Summary>
    [IsPrimaryKey]
    [Required]
    [Display(Name = "Número")]
    [Column("NUMERO")]
    public int Numero { get; set; }

    /// <Summary>
    /// FAENA INT NOT NULL, FK -> FAE_FAENAS.NUMERO
    /// Faena a la que pertenece el desposte (1:1)
    /// </Summary>
    [Required]
    [Display(Name = "Faena")]
    [Column("FAENA")]
    [IsForeignKey(Tabla="FAE_FAENAS", Campo="NUMERO")]
    public int Faena { get; set; }

    /// <Summary>
    /// NROREP VARCHAR(15) -- Nullable
    /// Número del reporte
    /// </Summary>
    [MaxLength(15)]
    [Display(Name = "Nrorep")]
    [Column("NROREP")]
    public string? Nrorep { get; set; }

    /// <Summary>
    /// FECHA DATE
    /// Fecha del reporte
    /// </Summary>
    [Display(Name = "Fecha")]
    [Column("FECHA")]
    public System.DateTime? Fecha { get; set; }

    /// <Summary>
    /// KGING NUMERIC(18,4) -- DEFAULT 0
    /// Kilos de Ingreso
    /// </Summary>
    [Display(Name = "Kging")]
    [Column("KGING")]
    [Firebird("NUMERIC(18,4)")]
    [Defecto("0")]
    public decimal? Kging { get; set; }

    /// <Summary>
    /// KGEGR NUMERIC(18,4) -- DEFAULT 0
    /// Kilos de Egreso
    /// </Summary>
    [Display(Name = "Kgegr")]
    [Column("KGEGR")]
    [Firebird("NUMERIC(18,4)")]
    [Defecto("0")]
    public decimal? Kgegr { get; set; }

    /// <Summary>
    /// KGNOBL NUMERIC(18,4) -- DEFAULT 0
    /// Kilos de Ingreso Ajustados: KGING - KGEGR - PIEZAS DE MENUDENCIAS
    /// </Summary>
    [Display(Name = "Kgnobl")]
    [Column("KGNOBL")]
    [Firebird("NUMERIC(18,4)")]
    [Defecto("0")]
    public decimal? Kgnobl { get; set; }

    /// <Summary>
    /// MERMKG NUMERIC(18,4) -- DEFAULT 0
    /// KG de Merma
    /// </Summary>
    [Display(Name = "Mermkg")]
    [Column("MERMKG")]
    [Firebird("NUMERIC(18,4)")]
    [Defecto("0")]
    public decimal? Mermkg { get; set; }

    /// <Summary>
    /// MERMPC NUMERIC(18,6) -- DEFAULT 0
    /// % de Merma calculado: (Kgegr / Kging)*100, en centesimal
    /// </Summary>
    [Display(Name = "Mermpc")]
    [Column("MERMPC")]
    [Firebird("NUMERIC(18,6)")]
    [Defecto("0")]
    public decimal? Mermpc { get; set; }
}
