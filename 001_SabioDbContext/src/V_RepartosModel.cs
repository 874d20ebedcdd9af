/*
 * Maps each row of the database view V_REPARTOS to a query-only EF Core entity, with one property
 * per column. [Column] ties each property to its column name, [Display] gives the label a UI
 * shows, and [MaxLength] caps string length for validation and the model. Because the type is
 * keyless, EF Core only reads it: rows are not change-tracked, cannot be saved back, and no column
 * is treated as unique.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SabioDbContext;

/// <summary>
/// With no key, no column identifies a row, so Numero may repeat and Find or SaveChanges cannot be
/// used. Group or filter by Numero explicitly when one entry per number is needed.
/// </summary>
[Keyless]
[Table("V_REPARTOS")]
public class V_RepartosModel {
    /// <summary>
    /// A non-nullable value-type property like this one needs the view to never return NULL in its
    /// column, because a NULL cannot be materialized into an int.
    /// </summary>
    [Display(Name = "Número")]
    [Column("NUMERO")]
    public int Numero { get; set; }

    [Display(Name = "Fecha")]
    [Column("FECHA")]
    public DateTime Fecha { get; set; }

    /// <summary>
    /// The time of day is kept apart from Fecha and may be null. Combine them as Fecha.Date plus
    /// Hora only when Hora has a value; for example, a Hora of 14:30 gives that date at 14:30.
    /// </summary>
    [Display(Name = "Hora")]
    [Column("HORA")]
    public TimeSpan? Hora { get; set; }

    [Display(Name = "Usuari")]
    [Column("USUARI")]
    public short Usuari { get; set; }

    /// <summary>
    /// The null! initializer only silences the nullable-reference warning. EF Core overwrites it
    /// with the column's value when it reads a row.
    /// </summary>
    [MaxLength(255)]
    [Display(Name = "Observación")]
    [Column("OBSERV")]
    public string Observ { get; set; } = null!;

    [Display(Name = "Estado")]
    [Column("ESTADO")]
    public short Estado { get; set; }

    [MaxLength(50)]
    [Display(Name = "Nombre_Estado")]
    [Column("NOMBRE_ESTADO")]
    public string Nombre_Estado { get; set; } = null!;

    [Display(Name = "Vehiculo")]
    [Column("VEHICULO")]
    public short Vehiculo { get; set; }

    [Display(Name = "Chofer")]
    [Column("CHOFER")]
    public short Chofer { get; set; }

    /// <summary>
    /// Here Transporte is the numeric column and Nombre_Transporte holds the name.
    /// V_Repartos_PendientesModel uses the same property name for a 40-character string instead.
    /// </summary>
    [Display(Name = "Transporte")]
    [Column("TRANSPORTE")]
    public int Transporte { get; set; }

    /// <summary>
    /// Unlike Chofer, Repartidor is nullable, so a NULL comes back as null rather than 0.
    /// </summary>
    [Display(Name = "Repartidor")]
    [Column("REPARTIDOR")]
    public short? Repartidor { get; set; }

    [MaxLength(20)]
    [Display(Name = "Patcha")]
    [Column("PATCHA")]
    public string Patcha { get; set; } = null!;

    [MaxLength(20)]
    [Display(Name = "Patalo")]
    [Column("PATALO")]
    public string Patalo { get; set; } = null!;

    [MaxLength(200)]
    [Display(Name = "Descri_Vehiculo")]
    [Column("DESCRI_VEHICULO")]
    public string Descri_Vehiculo { get; set; } = null!;

    /// <summary>
    /// The capacity values may be NULL. A lifted comparison such as Vehiculo_Pestot &gt; total is
    /// false when either side is null, so check HasValue first.
    /// </summary>
    [Display(Name = "Vehiculo_Pestot")]
    [Column("VEHICULO_PESTOT")]
    public decimal? Vehiculo_Pestot { get; set; }

    [Display(Name = "Vehiculo_Voltot")]
    [Column("VEHICULO_VOLTOT")]
    public decimal? Vehiculo_Voltot { get; set; }

    [MaxLength(40)]
    [Display(Name = "Nombre_Chofer")]
    [Column("NOMBRE_CHOFER")]
    public string Nombre_Chofer { get; set; } = null!;

    [MaxLength(20)]
    [Display(Name = "Dni_Chofer")]
    [Column("DNI_CHOFER")]
    public string Dni_Chofer { get; set; } = null!;

    [MaxLength(40)]
    [Display(Name = "Nombre_Transporte")]
    [Column("NOMBRE_TRANSPORTE")]
    public string Nombre_Transporte { get; set; } = null!;

    [MaxLength(60)]
    [Display(Name = "Telefono_Transporte")]
    [Column("TELEFONO_TRANSPORTE")]
    public string Telefono_Transporte { get; set; } = null!;

    [Display(Name = "Bulto")]
    [Column("BULTO")]
    public int Bulto { get; set; }

    [Display(Name = "Orden")]
    [Column("ORDEN")]
    public int Orden { get; set; }

    [Display(Name = "Peso_Bulto")]
    [Column("PESO_BULTO")]
    public decimal? Peso_Bulto { get; set; }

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

    /// <summary>
    /// Peso, Volumen, Cantid and Peso_Bulto are nullable. LINQ Sum over decimal? skips nulls, so
    /// Peso values 2.5, null and 1.0 total 3.5, and an empty set totals 0.
    /// </summary>
    [Display(Name = "Peso")]
    [Column("PESO")]
    public decimal? Peso { get; set; }

    [Display(Name = "Volumen")]
    [Column("VOLUMEN")]
    public decimal? Volumen { get; set; }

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

    /// <summary>
    /// Atenci and Obsolmedorn_Pedido allow 1024 and 10240 characters. [MaxLength] is checked by
    /// DataAnnotations validation and does not shorten text read from the view.
    /// </summary>
    [MaxLength(1024)]
    [Display(Name = "Atenci")]
    [Column("ATENCI")]
    public string Atenci { get; set; } = null!;

    [MaxLength(10240)]
    [Display(Name = "Obsolmedorn_Pedido")]
    [Column("OBSOLMEDORN_PEDIDO")]
    public string Obsolmedorn_Pedido { get; set; } = null!;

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
    /// Idremito is nullable. Compro_Remito and Nrocom_Remito are declared non-nullable, but that
    /// declaration only affects compiler warnings, so they hold whatever the view returns.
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
