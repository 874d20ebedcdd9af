/*
 * Maps rows of the view V_REPARTOS_PENDIENTES to a keyless, query-only EF Core entity. From BULTO
 * onward it repeats the columns of V_RepartosModel with the same names, types and lengths, except
 * ORDEN. It lacks NUMERO, FECHA, ESTADO, VEHICULO, CHOFER and the other columns that come before
 * BULTO there. It adds IDTRANSPORTE and a string TRANSPORTE. Rows are not tracked or saved, and no
 * column is unique.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SabioDbContext;

/// <summary>
/// No key is declared, so EF Core does no identity resolution: two rows with equal values become
/// two separate objects.
/// </summary>
[Keyless]
[Table("V_REPARTOS_PENDIENTES")]
public class V_Repartos_PendientesModel {

    /// <summary>
    /// This view has no ORDEN column, so any sort order must come from other columns such as
    /// Idpedido or Bulto.
    /// </summary>
    [Display(Name = "Bulto")]
    [Column("BULTO")]
    public int Bulto { get; set; }

    [Display(Name = "Peso_Bulto")]
    [Column("PESO_BULTO")]
    public decimal? Peso_Bulto { get; set; }

    /// <summary>
    /// Cantid, Peso and Volumen are nullable, and a LINQ Sum over them skips nulls; for example,
    /// Peso values 3, null and 4 total 7.
    /// </summary>
    [Display(Name = "Cantidad")]
    [Column("CANTID")]
    public decimal? Cantid { get; set; }

    [MaxLength(20)]
    [Display(Name = "Código")]
    [Column("CODART")]
    public string Codart { get; set; } = null!;

    [MaxLength(250)]
    [Display(Name = "Descripción")]
    [Column("DESCRI")]
    public string Descri { get; set; } = null!;

    [Display(Name = "Peso")]
    [Column("PESO")]
    public decimal? Peso { get; set; }

    [Display(Name = "Volumen")]
    [Column("VOLUMEN")]
    public decimal? Volumen { get; set; }

    /// <summary>
    /// Idpedido is nullable. A filter such as Idpedido == 5 drops rows where it is NULL, and
    /// grouping by it gathers those rows into a single null group.
    /// </summary>
    [Display(Name = "Idpedido")]
    [Column("IDPEDIDO")]
    public int? Idpedido { get; set; }

    [MaxLength(3)]
    [Display(Name = "Comprobante")]
    [Column("COMPRO")]
    public string Compro { get; set; } = null!;

    [MaxLength(15)]
    [Display(Name = "Nrocom")]
    [Column("NROCOM")]
    public string Nrocom { get; set; } = null!;

    [Display(Name = "Cta.Cte.")]
    [Column("CTACTE")]
    public int Ctacte { get; set; }

    [Display(Name = "Fecha_Pedido")]
    [Column("FECHA_PEDIDO")]
    public DateTime? Fecha_Pedido { get; set; }

    [MaxLength(1024)]
    [Display(Name = "Atenci")]
    [Column("ATENCI")]
    public string Atenci { get; set; } = null!;

    [MaxLength(10240)]
    [Display(Name = "Obsolmedorn_Pedido")]
    [Column("OBSOLMEDORN_PEDIDO")]
    public string Obsolmedorn_Pedido { get; set; } = null!;

    /// <summary>
    /// Here the numeric id is Idtransporte and Transporte is a string of up to 40 characters. In
    /// V_RepartosModel, Transporte is an int, so code moving values between the two must map by
    /// meaning, not by name.
    /// </summary>
    [Display(Name = "Idtransporte")]
    [Column("IDTRANSPORTE")]
    public int? Idtransporte { get; set; }

    [MaxLength(40)]
    [Display(Name = "Transporte")]
    [Column("TRANSPORTE")]
    public string Transporte { get; set; } = null!;

    [MaxLength(100)]
    [Display(Name = "Cliente")]
    [Column("CLIENTE")]
    public string Cliente { get; set; } = null!;

    [Display(Name = "Zona")]
    [Column("ZONA")]
    public short Zona { get; set; }

    [MaxLength(40)]
    [Display(Name = "Nombre_Zona")]
    [Column("NOMBRE_ZONA")]
    public string Nombre_Zona { get; set; } = null!;

    [MaxLength(100)]
    [Display(Name = "Domicilio")]
    [Column("DOMICI")]
    public string Domici { get; set; } = null!;

    [MaxLength(40)]
    [Display(Name = "Barrio")]
    [Column("BARRIO")]
    public string Barrio { get; set; } = null!;

    [Display(Name = "Idlocali")]
    [Column("IDLOCALI")]
    public int? Idlocali { get; set; }

    [MaxLength(40)]
    [Display(Name = "Localidad")]
    [Column("LOCALIDAD")]
    public string Localidad { get; set; } = null!;

    [Display(Name = "Idprovincia")]
    [Column("IDPROVINCIA")]
    public short? Idprovincia { get; set; }

    [MaxLength(40)]
    [Display(Name = "Provincia")]
    [Column("PROVINCIA")]
    public string Provincia { get; set; } = null!;

    [MaxLength(10)]
    [Display(Name = "C.Postal")]
    [Column("CODPOS")]
    public string Codpos { get; set; } = null!;

    [MaxLength(40)]
    [Display(Name = "Teléfono")]
    [Column("TELEFO")]
    public string Telefo { get; set; } = null!;

    [MaxLength(40)]
    [Display(Name = "Movil")]
    [Column("MOVIL")]
    public string Movil { get; set; } = null!;

    [Display(Name = "Identi")]
    [Column("IDENTI")]
    public short Identi { get; set; }

    [MaxLength(13)]
    [Display(Name = "Cuit")]
    [Column("CUIT")]
    public string Cuit { get; set; } = null!;

    [Display(Name = "Vended")]
    [Column("VENDED")]
    public short Vended { get; set; }

    [MaxLength(40)]
    [Display(Name = "Nombre_Vendedor")]
    [Column("NOMBRE_VENDEDOR")]
    public string Nombre_Vendedor { get; set; } = null!;

    /// <summary>
    /// Idremito is nullable. The remito strings beside it are non-nullable only to the compiler and
    /// hold whatever the view returns.
    /// </summary>
    [Display(Name = "Idremito")]
    [Column("IDREMITO")]
    public int? Idremito { get; set; }

    [MaxLength(3)]
    [Display(Name = "Compro_Remito")]
    [Column("COMPRO_REMITO")]
    public string Compro_Remito { get; set; } = null!;

    [MaxLength(15)]
    [Display(Name = "Nrocom_Remito")]
    [Column("NROCOM_REMITO")]
    public string Nrocom_Remito { get; set; } = null!;
}
