/*
 * Maps each row of the ETAPAS_FAC table to an object that describes how a client's billing is
 * split into two stages. Numint is the required key, and Cuenta points to the client. Etapa1 and
 * Etapa2 hold the stage percentages and share the PORCENTAJES Firebird tag, and Marca picks which
 * stage is charged. The class attributes name the table and its primary key, and declare two
 * indexes, one on CUENTA and one on MARCA.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;
using System.Text.Json.Serialization;

namespace SabioDbContext;

/// <summary>
/// Etapa1 and Etapa2 carry a split such as 70 and 30, but the class does not check their sum. Every
/// column except Numint may be null.
/// </summary>
[Table("ETAPAS_FAC")]
[Descripcion("Define las etapas de facturacion que tiene pacatado cada cliente. Ejemplo 70-30, 50-50, etc")]
[ClavePrimaria("PK_ETAPAS_FAC")]
[Indice("ID_ETAPAS_FAC_CUENTA","CUENTA")]
[Indice("ID_ETAPAS_FAC_MARCA","MARCA")]
public class Etapas_FacModel
{

    // GENERANDO: Los atributos para trazar la definicion del campo y su comportamiento:
    // IsPrimary       : Clave primaria
    // IsForeign       : Clave foranea
    // IsNullable       : Acepta NULL
    // IsUnique       : Valor unico (CONSTRAINT UNIQUE)  --- Unico dentro de la tabla generalmente
    // IsIdentity       : Auto incremental

    ///<Summary>
    /// NUMINT       INTEGER   NOT NULL      --  GEN_ETIFAC
    /// Numint del Etique (Rubros/etiquetas a facturar)
    ///</Summary>
    [IsPrimaryKey]
    [Required]
    [Display(Name = "Nro.Interno")]
    [Column("NUMINT")]
    public int Numint { get; set; }

    ///<Summary>
    /// CUENTA       INTEGER   (Nullable)
    /// Numint del cliente
    ///</Summary>
    [Display(Name = "Cuenta")]
    [Column("CUENTA")]
    public int? Cuenta { get; set; }

    ///<Summary>
    /// ETAPA1       NUMERIC   (Nullable)
    /// Porcentaje de la Etapa 1
    ///</Summary>
    [Display(Name = "Etapa1")]
    [Column("ETAPA1")]
    [Firebird("PORCENTAJES")]
    public decimal? Etapa1 { get; set; }

    ///<Summary>
    /// ETAPA2       NUMERIC   (Nullable)
    /// Porcentaje de la Etapa 2
    ///</Summary>
    [Display(Name = "Etapa2")]
    [Column("ETAPA2")]
    [Firebird("PORCENTAJES")]
    public decimal? Etapa2 { get; set; }

    ///<Summary>
    /// MARCA        SMALLINT  (Nullable)
    /// Define la marca de la etapa.
    /// { 0 | 1 } { Cobro en Etapa I | Cobro en Etapa II }
    ///</Summary>
    [Display(Name = "Marca")]
    [Column("MARCA")]
    public short? Marca { get; set; }

}
