using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;
using System.Text.Json.Serialization;

namespace SabioDbContext;

/// <summary>
/// Tabla de Bolsas al vacio: catalogo del consumible de envasado (medida, precio USD).
/// Prefijo FAE_.
/// GEN: GEN_FAE_BOLSAS
/// </summary>
[Table("FAE_BOLSAS")]
[Descripcion("Catalogo de bolsas de envasado al vacio con su precio en USD por unidad.\nGEN: GEN_FAE_BOLSAS")]
[ClavePrimaria("PK_FAE_BOLSAS")]
[Chequeo("CK_FAE_BOLSAS_ACTIVO", "CHECK (ACTIVO IN ('S','N'))")]
[SabioPkGenerator("GEN_FAE_BOLSAS")]
public class Fae_BolsasModel
{
    // GENERANDO: Los atributos para trazar la definicion del campo y su comportamiento:
    // IsPrimary       : Clave primaria
    // IsForeign       : Clave foranea
    // IsNullable       : Acepta NULL
    // IsUnique       : Valor unico (CONSTRAINT UNIQUE)  --- Unico dentro de la tabla generalmente
    // IsIdentity       : Auto incremental

    /// <Summary>
    /// NUMERO INT NOT NULL
    /// Numero, Clave primaria y unica. GEN_FAE_BOLSAS
    /// </Summary>
    [IsPrimaryKey]
    [Required]
    [Display(Name = "Número")]
    [Column("NUMERO")]
    public int Numero { get; set; }

    /// <Summary>
    /// CODIGO VARCHAR(15) -- Nullable
    /// Codigo
    /// </Summary>
    [MaxLength(15)]
    [Display(Name = "Código")]
    [Column("CODIGO")]
    public string? Codigo { get; set; }

    /// <Summary>
    /// MEDIDA VARCHAR(20) -- Nullable
    /// Medida
    /// </Summary>
    [MaxLength(20)]
    [Display(Name = "Medida")]
    [Column("MEDIDA")]
    public string? Medida { get; set; }

    /// <Summary>
    /// PREUSD NUMERIC(18,4) NOT NULL -- DEFAULT 0
    /// Precio USD
    /// </Summary>
    [Display(Name = "Preusd")]
    [Column("PREUSD")]
    [Firebird("NUMERIC(18,4)")]
    [Defecto("0")]
    public decimal? Preusd { get; set; }

    /// <Summary>
    /// ACTIVO CHAR(1) NOT NULL -- 'S'/'N', Default 'S'
    /// Activo
    /// </Summary>
    [Required]
    [MaxLength(1)]
    [Display(Name = "Activo")]
    [Column("ACTIVO")]
    [Firebird("CHAR(1)")]
    [Defecto("'S'")]
    public string? Activo { get; set; }
}
