using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;
using System.Text.Json.Serialization;

namespace SabioDbContext;

/// <summary>
/// Tabla de Cajas: catalogo de cajas del frigorifico.
/// El COSTO es compuesto (tapa + fondo + bolsa de fondo + etiqueta + cinta prorrateada).
/// Prefijo FAE_.
/// GEN: GEN_FAE_CAJAS
/// </summary>
[Table("FAE_CAJAS")]
[Descripcion("Catalogo de cajas del frigorifico. El costo es compuesto: tapa + fondo + bolsa de fondo + etiqueta + cinta prorrateada.\nGEN: GEN_FAE_CAJAS")]
[ClavePrimaria("PK_FAE_CAJAS")]
[Chequeo("CK_FAE_CAJAS_ACTIVO", "CHECK (ACTIVO IN ('S','N'))")]
[Chequeo("CK_FAE_CAJAS_PENDIE", "CHECK (PENDIE IN ('S','N'))")]
[SabioPkGenerator("GEN_FAE_CAJAS")]
public class Fae_CajasModel
{
    // GENERANDO: Los atributos para trazar la definicion del campo y su comportamiento:
    // IsPrimary       : Clave primaria
    // IsForeign       : Clave foranea
    // IsNullable       : Acepta NULL
    // IsUnique       : Valor unico (CONSTRAINT UNIQUE)  --- Unico dentro de la tabla generalmente
    // IsIdentity       : Auto incremental

    /// <Summary>
    /// NUMERO INT NOT NULL
    /// Numero, Clave primaria y unica. GEN_FAE_CAJAS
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
    /// CODFRI VARCHAR(15) -- Nullable
    /// Codigo SAP
    /// </Summary>
    [MaxLength(15)]
    [Display(Name = "Codfri")]
    [Column("CODFRI")]
    public string? Codfri { get; set; }

    /// <Summary>
    /// DESCRI VARCHAR(60) -- Nullable
    /// Descripcion
    /// </Summary>
    [MaxLength(60)]
    [Display(Name = "Descripción")]
    [Column("DESCRI")]
    public string? Descri { get; set; }

    /// <Summary>
    /// CTAPA NUMERIC(18,4)  -- DEFAULT 0
    /// Tapa
    /// </Summary>
    [Display(Name = "Ctapa")]
    [Column("CTAPA")]
    [Firebird("NUMERIC(18,4)")]
    [Defecto("0")]
    public decimal? Ctapa { get; set; }

    /// <Summary>
    /// CFONDO NUMERIC(18,4) -- DEFAULT 0
    /// Fondo
    /// </Summary>
    [Display(Name = "Cfondo")]
    [Column("CFONDO")]
    [Firebird("NUMERIC(18,4)")]
    [Defecto("0")]
    public decimal? Cfondo { get; set; }

    /// <Summary>
    /// CBOLFO NUMERIC(18,4) -- DEFAULT 0
    /// Bolsa de fondo
    /// </Summary>
    [Display(Name = "Cbolfo")]
    [Column("CBOLFO")]
    [Firebird("NUMERIC(18,4)")]
    [Defecto("0")]
    public decimal? Cbolfo { get; set; }

    /// <Summary>
    /// CETIQ NUMERIC(18,4) -- DEFAULT 0
    /// Etiqueta
    /// </Summary>
    [Display(Name = "Cetiq")]
    [Column("CETIQ")]
    [Firebird("NUMERIC(18,4)")]
    [Defecto("0")]
    public decimal? Cetiq { get; set; }

    /// <Summary>
    /// CCINTA NUMERIC(18,4) -- DEFAULT 0
    /// Cinta prorrateada
    /// </Summary>
    [Display(Name = "Ccinta")]
    [Column("CCINTA")]
    [Firebird("NUMERIC(18,4)")]
    [Defecto("0")]
    public decimal? Ccinta { get; set; }

    /// <Summary>
    /// COSTO NUMERIC(18,4) -- DEFAULT 0
    /// Costo total de la caja (calculado con el SP de consumibles: fondo + tapa + bolsa + etiqueta + cinta prorrateada)
    /// </Summary>
    [Display(Name = "Costo")]
    [Column("COSTO")]
    [Firebird("NUMERIC(18,4)")]
    [Defecto("0")]
    public decimal? Costo { get; set; }

    /// <Summary>
    /// PENDIE CHAR(1) NOT NULL -- 'S'/'N', Default 'N'
    /// Pendiente
    /// </Summary>
    [Required]
    [MaxLength(1)]
    [Display(Name = "Pendie")]
    [Column("PENDIE")]
    [Firebird("CHAR(1)")]
    [Defecto("'N'")]
    public string? Pendie { get; set; }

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
