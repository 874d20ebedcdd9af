/*
 * Maps ALICUOTASPER, the provincial gross-income tax roll imported each month, whose rate is
 * applied to sales perceptions when the invoiced CUIT is found within its validity dates; rows can
 * also be entered by hand to make exceptions. The composite key JURISD, CUIT, VIGDSD lets one
 * taxpayer hold several validity periods per jurisdiction, and JURISD must match an
 * IMPUESTOS.NUMERO. The single-character code columns are tagged CHAR(1).
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext;

[Table("ALICUOTASPER")]
[Descripcion(@"Padron de contribuyentes de impuestos provinciales de ingresos brutos.
Se va importando todos los meses para la percepciones de IIBB en las ventas.
Al momento de facturar si encuentra el cuit con fecha de vigencia en este padron se toma la alicuota especificada aqui.
Esta tabla tambien se puede cargar a mano como una forma de crear una excepcion en la regla general de percibir.")]
[ClavePrimaria("PK_ALICUOTASPER", Columnas = "JURISD,CUIT,VIGDSD")]
[ClaveForanea("FK_ALICUOTASPER_JURISD", "JURISD", "IMPUESTOS", "NUMERO")]
public class AlicuotasperModel
{
    /// <summary>
    /// This is part of the composite key and also a foreign key, so each value must already exist
    /// as an IMPUESTOS number, for example the entry for Cordoba or ARBA.
    /// </summary>
    [IsPrimaryKey]
    [Required]
    [Display(Name = "Jurisdiccion")]
    [Column("JURISD")]
    [Descripcion(@"LBL:Jurisdiccion
DES:Es el numero de impuesto de la tabla IMPUESTOS que define a que tipo de jurisdiccion de padron corresponde. Ejemplo Cordoba, Tucuman, ARBA, etc.")]
    [IsForeignKey(Tabla = "IMPUESTOS", Campo = "NUMERO")]
    public int Jurisd { get; set; }

    [MaxLength(1)]
    [Display(Name = "Regimen")]
    [Column("REGIME")]
    [Firebird("CHAR(1)")]
    [Descripcion(@"LBL:Regimen")]
    public string? Regime { get; set; }

    [Display(Name = "Fecha Publicacion")]
    [Column("FECPUB")]
    [Descripcion(@"LBL:Fecha Publicacion")]
    public DateTime? Fecpub { get; set; }

    /// <summary>
    /// This is also part of the key, so the same CUIT and jurisdiction can appear again with a
    /// different start date.
    /// </summary>
    [IsPrimaryKey]
    [Required]
    [Display(Name = "Vigencia Desde")]
    [Column("VIGDSD")]
    [Descripcion(@"LBL:Vigencia Desde
DES:Fecha desde que entra en vigencia.")]
    public DateTime Vigdsd { get; set; }

    /// <summary>
    /// This end date is nullable, and the class sets no rule that ties it to Vigdsd.
    /// </summary>
    [Display(Name = "Vigencia Hasta")]
    [Column("VIGHST")]
    [Descripcion(@"LBL:Vigencia Hasta")]
    public DateTime? Vighst { get; set; }

    /// <summary>
    /// This holds 11 characters, the length of a CUIT without separators; ARCHIVOS_TRANSAC.CUIT
    /// allows 13.
    /// </summary>
    [IsPrimaryKey]
    [Required]
    [MaxLength(11)]
    [Display(Name = "Cuit")]
    [Column("CUIT")]
    [Descripcion(@"DES:Es el CUIT del contribuyente, debe coincidir con el de la tabla CUENTAS que se esta facturando.")]
    public string Cuit { get; set; }

    [MaxLength(1)]
    [Display(Name = "Tipo Contribuyente")]
    [Column("TIPCON")]
    [Firebird("CHAR(1)")]
    [Descripcion(@"LBL:Tipo Contribuyente")]
    public string? Tipcon { get; set; }

    [MaxLength(1)]
    [Display(Name = "Sujeto")]
    [Column("SUJETO")]
    [Firebird("CHAR(1)")]
    [Descripcion(@"LBL:Sujeto")]
    public string? Sujeto { get; set; }

    [MaxLength(1)]
    [Display(Name = "Cambio")]
    [Column("CAMBIO")]
    [Firebird("CHAR(1)")]
    [Descripcion(@"LBL:Cambio")]
    public string? Cambio { get; set; }

    /// <summary>
    /// Nullable, so a matching row may carry no rate; it is tagged with Firebird MONTOS6.
    /// </summary>
    [Display(Name = "Alicuota")]
    [Column("ALICUO")]
    [Firebird("MONTOS6")]
    [Descripcion(@"LBL:Alicuota
DES:Es la alicuota que se debe tomar para la percepcion que se esta haciendo.")]
    public decimal? Alicuo { get; set; }

}
