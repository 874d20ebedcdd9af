using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;
using System.Text.Json.Serialization;

namespace SabioDbContext;

/// <summary>
/// Extension de ARTICULOS 1:1 para el modulo Recupero Frigorifico:
/// huesos viven en ARTICULOS y solo les agregamos categoria
/// (Care s/Hueso o Pulpas Ciclo II) y familia (Colgado o Cajas).
/// Prefijo FAE_. GEN: GEN_FAE_ART_PARAM
/// </summary>
[Table("FAE_ART_PARAM")]
[Descripcion("Extension de ARTICULOS para el modulo: categoria (Care s/Hueso o Pulpas Ciclo II) y familia (Colgado o Cajas).\nGEN: GEN_FAE_ART_PARAM")]
[ClavePrimaria("PK_FAE_ART_PARAM")]
[ClaveUnica("UQ_FAE_ART_PARAM_ART", "ARTICU")]
[ClaveForanea("FK_FAE_ART_PARAM_ART", "ARTICU", "ARTICULOS", "CODIGO")]
[Chequeo("CK_FAE_ART_ACTIVO", "CHECK (ACTIVO IN ('S','N'))")]
[Chequeo("CK_FAE_ART_CATEGO", "CHECK (CATEGO IN ('C','P'))")]
[Chequeo("CK_FAE_ART_FAMILI", "CHECK (FAMILI IN ('G','J'))")]
[SabioPkGenerator("GEN_FAE_ART_PARAM")]
public class Fae_Art_ParamModel
{
    // GENERANDO: Los atributos para trazar la definicion del campo y su comportamiento:
    // IsPrimary       : Clave primaria
    // IsForeign       : Clave foranea
    // IsNullable       : Acepta NULL
    // IsUnique       : Valor unico (CONSTRAINT UNIQUE)  --- Unico dentro de la tabla generalmente
    // IsIdentity       : Auto incremental

    /// <Summary>
    /// NUMERO INT NOT NULL
    /// Numero, Clave primaria y unica. GEN_FAE_ART_PARAM
    /// </Summary>
    [IsPrimaryKey]
    [Required]
    [Display(Name = "Número")]
    [Column("NUMERO")]
    public int Numero { get; set; }

    /// <Summary>
    /// ARTICU VARCHAR(20) NOT NULL, FK -> ARTICULOS.CODIGO, UQ
    /// Codigo del articulo (hueso / menudencia)
    /// </Summary>
    [Required]
    [MaxLength(20)]
    [Display(Name = "Articu")]
    [Column("ARTICU")]
    [IsForeignKey(Tabla="ARTICULOS", Campo="CODIGO")]
    public string? Articu { get; set; }

    /// <Summary>
    /// CATEGO CHAR(1) NOT NULL, CHECK (CATEGO IN ('C','P'))
    /// Categoria: C = Care s/Hueso (cortes rojos) / P = Pulpas Ciclo II
    /// </Summary>
    [Required]
    [MaxLength(1)]
    [Display(Name = "Categoría")]
    [Column("CATEGO")]
    [Firebird("CHAR(1)")]
    public string? Catego { get; set; }

    /// <Summary>
    /// FAMILI CHAR(1) NOT NULL  -- Default := 'J', CHECK (FAMILI IN ('G','J'))
    /// Familia: G = Colgado / J = Cajas
    /// </Summary>
    [Required]
    [MaxLength(1)]
    [Display(Name = "Famili")]
    [Column("FAMILI")]
    [Firebird("CHAR(1)")]
    [Defecto("'J'")]
    public string? Famili { get; set; }

    /// <Summary>
    /// ORDEN SMALLINT -- Default 0
    /// Orden de columna del reporte por huesos / grilla
    /// </Summary>
    [Display(Name = "Orden")]
    [Column("ORDEN")]
    [Defecto("0")]
    public short? Orden { get; set; }

    /// <Summary>
    /// ACTIVO CHAR(1) NOT NULL  -- CHECK (ACTIVO IN ('S','N')), Default 'S'
    /// </Summary>
    [Required]
    [MaxLength(1)]
    [Display(Name = "Activo")]
    [Column("ACTIVO")]
    [Firebird("CHAR(1)")]
    [Defecto("'S'")]
    public string? Activo { get; set; }
}
