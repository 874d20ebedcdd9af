/*
 * Describes one row of the database object V_LIQUIDO_CONSIGNADOS_MONTO as a plain Entity Framework
 * Core type used only for reading. Each property maps to one column by its Column attribute, and
 * the Display attribute gives the label that UI and validation code show for it. Every value type
 * is nullable, so a NULL in any column reads as null instead of failing the mapping. The class has
 * no methods and no shared state.
 */
using Comunes;
using Microsoft.EntityFrameworkCore;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Keyless tells EF Core that the rows have no primary key. Results are not change-tracked and
    /// cannot be saved back through SaveChanges. Two identical rows come back as two separate
    /// objects.
    /// </summary>
    [Table("V_LIQUIDO_CONSIGNADOS_MONTO")]
    [Keyless]
    public class V_Liquido_Consignados_MontoModel
    {
        /// <summary>
        /// Asient and Reglon are plain nullable columns. They are not a key, and nothing in the
        /// mapping makes their pairs unique.
        /// </summary>
        [Display(Name ="Asient")]
        [Column("ASIENT")]
        public int? Asient { get; set; }
        [Display(Name ="Reglon")]
        [Column("REGLON")]
        public short? Reglon { get; set; }
        /// <summary>
        /// The DateTime? properties keep whatever date and time the column holds. No time zone or
        /// kind is set here.
        /// </summary>
        [Display(Name ="Fecha")]
        [Column("FECHA")]
        public DateTime? Fecha { get; set; }
        /// <summary>
        /// MaxLength is the limit that data-annotation validation checks and that EF Core uses when
        /// it builds a column type. A longer value read from the database is not cut to fit.
        /// </summary>
        [Display(Name ="Compro")]
        [MaxLength(3)]
        [Column("COMPRO")]
        public string Compro { get; set; }
        [Display(Name ="Nrocom")]
        [Column("NROCOM")]
        [MaxLength(15)]
        public string Nrocom { get; set; }
        [Display(Name ="Liqpro")]
        [Column("LIQPRO")]
        public int? Liqpro { get; set; }
        [Display(Name ="Nroliq")]
        [Column("NROLIQ")]
        [MaxLength(22)]
        public string Nroliq { get; set; }
        /// <summary>
        /// Obsliq allows up to 10240 characters, far more than any other string here. Validation of
        /// a copied or edited instance checks this limit.
        /// </summary>
        [Display(Name ="Obsliq")]
        [Column("OBSLIQ")]
        [MaxLength(10240)]
        public string Obsliq { get; set; }
        [Display(Name ="Nrocai")]
        [Column("NROCAI")]
        [MaxLength(20)]
        public string Nrocai { get; set; }
        [Display(Name ="Feccai")]
        [Column("FECCAI")]
        public DateTime? Feccai { get; set; }
        [Display(Name ="Fecdes")]
        [Column("FECDES")]
        public DateTime? Fecdes { get; set; }
        [Display(Name ="Fechas")]
        [Column("FECHAS")]
        public DateTime? Fechas { get; set; }
        /// <summary>
        /// The Lp_ amounts are decimal? so they keep exact base-ten values. Sums over them do not
        /// pick up binary rounding.
        /// </summary>
        [Display(Name ="Lp_Subtotal")]
        [Column("LP_SUBTOTAL")]
        public decimal? Lp_Subtotal { get; set; }
        [Display(Name ="Lp_Alicuota")]
        [Column("LP_ALICUOTA")]
        public decimal? Lp_Alicuota { get; set; }
        [Display(Name ="Lp_Iva")]
        [Column("LP_IVA")]
        public decimal? Lp_Iva { get; set; }
        [Display(Name ="Lp_Percepcion")]
        [Column("LP_PERCEPCION")]
        public decimal? Lp_Percepcion { get; set; }
        [Display(Name ="Lp_Impo_Ibr")]
        [Column("LP_IMPO_IBR")]
        public decimal? Lp_Impo_Ibr { get; set; }
        /// <summary>
        /// Lp_Comision is double? while the Lp_ amounts around it are decimal?. C# has no implicit
        /// conversion between the two, so arithmetic that mixes them needs an explicit cast.
        /// </summary>
        [Display(Name ="Lp_Comision")]
        [Column("LP_COMISION")]
        public double? Lp_Comision { get; set; }
        [Display(Name ="Lp_Rentab")]
        [Column("LP_RENTAB")]
        public decimal? Lp_Rentab { get; set; }            
        [Display(Name ="Lp_Imp_Comision")]
        [Column("LP_IMP_COMISION")]
        public decimal? Lp_Imp_Comision { get; set; }            
        [Display(Name ="Lp_Total")]
        [Column("LP_TOTAL")]
        public decimal? Lp_Total { get; set; }            
        [Display(Name ="Lp_Nrocae")]
        [MaxLength(512)]
        [Column("LP_NROCAE")]
        public string Lp_Nrocae { get; set; }
        [Display(Name ="Lp_Feccae")]
        [Column("LP_FECCAE")]
        public DateTime? Lp_Feccae { get; set; }
        [Display(Name ="Iva")]
        [Column("IVA")]
        public decimal? Iva { get; set; }
        [Display(Name ="Codart")]
        [Column("CODART")]
        [MaxLength(20)]
        public string Codart { get; set; }
        [MaxLength(250)]
        [Display(Name ="Descri")]
        [Column("DESCRI")]
        public string Descri { get; set; }
        /// <summary>
        /// Cantid and Neto are double?, but Totnet just below is decimal?. Multiplying Cantid by
        /// Neto gives a double, and storing it beside Totnet needs a conversion.
        /// </summary>
        [Display(Name ="Cantid")]
        [Column("CANTID")]
        public double? Cantid { get; set; }
        [Display(Name ="Neto")]
        [Column("NETO")]
        public double? Neto { get; set; }            
        [Display(Name ="Totnet")]
        [Column("TOTNET")]
        public decimal? Totnet { get; set; }
        /// <summary>
        /// By EF Core convention, short? maps to a smallint column. A value outside -32768 to 32767
        /// cannot be held here.
        /// </summary>
        [Display(Name ="Rubro")]
        [Column("RUBRO")]
        public short? Rubro { get; set; }
        [Display(Name ="Signo")]
        [MaxLength(1)]
        [Column("SIGNO")]
        public string Signo { get; set; }
        [Display(Name ="Tippro")]
        [Column("TIPPRO")]
        public short? Tippro { get; set; }
        [Display(Name ="Numlis")]
        [Column("NUMLIS")]
        public short? Numlis { get; set; }
        [Display(Name ="Nomlis")]
        [Column("NOMLIS")]
        [MaxLength(40)]
        public string Nomlis { get; set; }
        [Display(Name = "L_Comi")]
        [Column("L_COMI")]
        public decimal? L_Comi { get; set; }
        [Display(Name ="L_Netfac")]
        [Column("L_NETFAC")]
        public decimal? L_Netfac { get; set; }
        [Display(Name ="L_Factor")]
        [Column("L_FACTOR")]
        public decimal? L_Factor { get; set; }
        /// <summary>
        /// L_Moniva and L_Totiva are double?, while L_Comi, L_Netfac and L_Factor are decimal?.
        /// Code that combines this group has to convert between the two types.
        /// </summary>
        [Display(Name ="L_Moniva")]
        [Column("L_MONIVA")]
        public double? L_Moniva { get; set; }
        [Display(Name ="L_Totiva")]
        [Column("L_TOTIVA")]
        public double? L_Totiva { get; set; }
        [Display(Name ="Ctacte")]
        [Column("CTACTE")]
        public int? Ctacte { get; set; }
        [Display(Name ="Nombre")]
        [Column("NOMBRE")]
        [MaxLength(100)]
        public string Nombre { get; set; }
        [Display(Name ="Numer1")]
        [Column("NUMER1")]
        public int? Numer1 { get; set; }
        [Display(Name ="Autori")]
        [Column("AUTORI")]
        public int? Autori { get; set; }
        [Display(Name ="Medida")]
        [Column("MEDIDA")]
        [MaxLength(2)]
        public string Medida { get; set; }
        [Display(Name ="Numsuc")]
        [Column("NUMSUC")]
        public short? Numsuc { get; set; }
        [Display(Name ="Articulo")]
        [Column("ARTICULO")]
        [MaxLength(20)]
        public string Articulo { get; set; }
        [Display(Name = "Tasa")]
        [Column("TASA")]
        public decimal? Tasa { get; set; }
        /// <summary>
        /// Preuni and Totdes are double?, but Tasa and Descue are decimal?. The same explicit
        /// conversion applies when they are used together.
        /// </summary>
        [Display(Name = "Preuni")]
        [Column("PREUNI")]
        public double? Preuni { get; set; }
        [Display(Name ="Descue")]
        [Column("DESCUE")]
        public decimal? Descue { get; set; }
        [Display(Name ="Totdes")]
        [Column("TOTDES")]
        public double? Totdes { get; set; }
        [Display(Name ="Perc_Ibr")]
        [Column("PERC_IBR")]
        public decimal? Perc_Ibr { get; set; }
        [Display(Name ="Impo_Ibr")]
        [Column("IMPO_IBR")]
        public decimal? Impo_Ibr { get; set; }            
        [Display(Name ="Alic_Ibr")]
        [Column("ALIC_IBR")]
        public decimal? Alic_Ibr { get; set; }
        /// <summary>
        /// Negoci is the only long? property, so it holds values beyond the int range used by the
        /// other numeric fields.
        /// </summary>
        [Display(Name ="Negoci")]
        [Column("NEGOCI")]
        public long? Negoci { get; set; }
        [Display(Name ="Codafi")]
        [Column("CODAFI")]
        [MaxLength(11)]
        public string Codafi { get; set; }
        [Display(Name = "Nrorem")]
        [Column("NROREM")]
        [MaxLength(15)]
        public string Nrorem { get; set; }
        /// <summary>
        /// Idlinea is only a nullable column and not an identity, because the type is keyless.
        /// Matching a row by it relies on the data, not on EF Core.
        /// </summary>
        [Display(Name = "Idlinea")]
        [Column("IDLINEA")]
        public int? Idlinea { get; set; }
        [Display(Name ="Tiprem")]
        [Column("TIPREM")]
        [MaxLength(4)]
        public string Tiprem { get; set; }
        /// <summary>
        /// The remaining rem columns, Canrem, Punrem, Ivarem and Netrem, are all decimal?. A row
        /// with no matching data reads these as null rather than zero.
        /// </summary>
        [Display(Name = "Canrem")]
        [Column("CANREM")]
        public decimal? Canrem { get; set; }
        [Display(Name = "Punrem")]
        [Column("PUNREM")]
        public decimal? Punrem { get; set; }
        [Display(Name = "Ivarem")]
        [Column("IVAREM")]
        public decimal? Ivarem { get; set; }
        [Display(Name = "Netrem")]
        [Column("NETREM")]
        public decimal? Netrem { get; set; }


    }
}
