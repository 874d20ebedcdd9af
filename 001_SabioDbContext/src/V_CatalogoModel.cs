/*
 * Maps the V_CATALOGO view as a keyless Entity Framework Core type that is read and never written
 * or tracked. Each row brings an article code with its descriptions and short codes, decimal
 * figures such as COSREP, BONIFI, PORUTI, IVA, IMPINT and PRELIS, and classification codes that
 * each sit next to a name column: RUBRO/NOMRUB, SUBRUB/NOMSUB, MARCA/NOMMAR, MODELO/NOMMOD and
 * TIPPRO/NOMTIP. The first block of properties carries display labels. The block from TIPOBARRA on
 * maps columns only and adds barcode, status, record-data and stock values.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using Comunes.Models;

namespace SabioDbContext
{
    /// <summary>
    /// CODART is mapped as an ordinary nullable column, so nothing in the model stops two rows from
    /// sharing a code; a query that needs one row per code has to filter or group on its own.
    /// </summary>
    [Keyless]
    [Table("V_CATALOGO")]
    public class V_CatalogoModel 
    {
        [MaxLength(20)]
        [Display(Name = "Código")]
        [Column("CODART")]
        public String? Codart { get; set; }

        [MaxLength(250)]
        [Display(Name = "Descripción")]
        [Column("DESCRI")]
        public String? Descri { get; set; }

        /// <summary>
        /// Ubicac, Perfil, Moneda, Rubro, Subrub, Marca, Modelo and Tippro are non-nullable, so the
        /// view must return a value for each of them; a NULL in any of these columns makes
        /// materialisation throw.
        /// </summary>
        [Display(Name = "Ubicac")]
        [Column("UBICAC")]
        public Int32 Ubicac { get; set; }

        [MaxLength(20)]
        [Display(Name = "Codbar")]
        [Column("CODBAR")]
        public String? Codbar { get; set; }

        [MaxLength(20)]
        [Display(Name = "Codabr")]
        [Column("CODABR")]
        public String? Codabr { get; set; }

        /// <summary>
        /// This is the widest text column here. MaxLength only describes the column, and EF Core
        /// does not check it when reading, so a longer value still loads.
        /// </summary>
        [MaxLength(10240)]
        [Display(Name = "Observación")]
        [Column("OBSERV")]
        public String? Observ { get; set; }

        [Display(Name = "Esliqui")]
        [Column("ESLIQUI")]
        public Int16? Esliqui { get; set; }

        [Display(Name = "Nivel_Destacado")]
        [Column("NIVEL_DESTACADO")]
        public Int32? Nivel_Destacado { get; set; }

        [Display(Name = "Perfil")]
        [Column("PERFIL")]
        public Int16 Perfil { get; set; }

        [Display(Name = "Muelis")]
        [Column("MUELIS")]
        public Int16? Muelis { get; set; }

        [Display(Name = "Vtaweb")]
        [Column("VTAWEB")]
        public Int16? Vtaweb { get; set; }

        [Display(Name = "Sindto")]
        [Column("SINDTO")]
        public Int16? Sindto { get; set; }

        [Display(Name = "Cosrep")]
        [Column("COSREP")]
        public Decimal? Cosrep { get; set; }

        /// <summary>
        /// Bonifi and Poruti are decimals, and each has a string column of up to 20 characters next
        /// to it (STRBON, STRUTI). The two are mapped independently, so nothing in this class keeps
        /// them consistent with each other.
        /// </summary>
        [Display(Name = "Bonifi")]
        [Column("BONIFI")]
        public Decimal? Bonifi { get; set; }

        [MaxLength(20)]
        [Display(Name = "Strbon")]
        [Column("STRBON")]
        public String? Strbon { get; set; }

        [Display(Name = "Poruti")]
        [Column("PORUTI")]
        public Decimal? Poruti { get; set; }

        [MaxLength(20)]
        [Display(Name = "Struti")]
        [Column("STRUTI")]
        public String? Struti { get; set; }

        [Display(Name = "Iva")]
        [Column("IVA")]
        public Decimal? Iva { get; set; }

        [Display(Name = "Impint")]
        [Column("IMPINT")]
        public Decimal? Impint { get; set; }

        [Display(Name = "Prelis")]
        [Column("PRELIS")]
        public Decimal? Prelis { get; set; }

        [Display(Name = "Moneda")]
        [Column("MONEDA")]
        public Int16 Moneda { get; set; }

        [Display(Name = "Rubro")]
        [Column("RUBRO")]
        public Int16 Rubro { get; set; }

        [MaxLength(40)]
        [Display(Name = "Nomrub")]
        [Column("NOMRUB")]
        public String? Nomrub { get; set; }

        [Display(Name = "Subrub")]
        [Column("SUBRUB")]
        public Int16 Subrub { get; set; }

        [MaxLength(40)]
        [Display(Name = "Nomsub")]
        [Column("NOMSUB")]
        public String? Nomsub { get; set; }

        [Display(Name = "Marca")]
        [Column("MARCA")]
        public Int32 Marca { get; set; }

        [MaxLength(40)]
        [Display(Name = "Nommar")]
        [Column("NOMMAR")]
        public String? Nommar { get; set; }

        [Display(Name = "Modelo")]
        [Column("MODELO")]
        public Int32 Modelo { get; set; }

        /// <summary>
        /// Nommod allows 250 characters, unlike the 40 allowed for the name columns beside it.
        /// </summary>
        [MaxLength(250)]
        [Display(Name = "Nommod")]
        [Column("NOMMOD")]
        public String? Nommod { get; set; }

        [Display(Name = "Tippro")]
        [Column("TIPPRO")]
        public Int16 Tippro { get; set; }

        [MaxLength(40)]
        [Display(Name = "Nomtip")]
        [Column("NOMTIP")]
        public String? Nomtip { get; set; }

        [Display(Name = "Numimg")]
        [Column("NUMIMG")]
        public Int32? Numimg { get; set; }

        /// <summary>
        /// This is Int64, unlike Numimg, so a size above Int32.MaxValue (2147483647) still fits.
        /// </summary>
        [Display(Name = "Numimg_Size")]
        [Column("NUMIMG_SIZE")]
        public Int64? Numimg_Size { get; set; }

        [Display(Name = "Univta")]
        [Column("UNIVTA")]
        public Int32? Univta { get; set; }

        // Columnas de códigos (los códigos de barras del artículo juntos, separados por espacio) y estado, y los
        // datos de la ficha, que leen las consultas de ArticulosService (QueryCatalogo).
        [Column("TIPOBARRA")]
        public Int32? tipoBarra { get; set; }

        /// <summary>
        /// These string columns have no MaxLength, so the model puts no bound on their length; they
        /// also have no Display label, unlike the first block.
        /// </summary>
        [Column("BARRASGTIN")]
        public String? barrasGtin { get; set; }

        [Column("BARRAS")]
        public String? barras { get; set; }

        [Column("BARRASPROPIETARIO")]
        public String? barrasPropietario { get; set; }

        [Column("COD1")]
        public String? Cod1 { get; set; }

        [Column("COD2")]
        public String? Cod2 { get; set; }

        [Column("REFERENCIA")]
        public String? Referencia { get; set; }

        [Column("CODARTOMAS")]
        public String? CodartOmas { get; set; }

        /// <summary>
        /// EsPack is a nullable Boolean, so the provider must be able to read the view's ESPACK
        /// column as a boolean or materialisation fails; null, false and true are three separate
        /// cases.
        /// </summary>
        [Column("ESPACK")]
        public Boolean? EsPack { get; set; }

        [Column("ESTADO")]
        public String? Estado { get; set; }

        [Column("SFOTOART")]
        public String? SFotoArt { get; set; }

        [Column("DESLAR")]
        public String? Deslar { get; set; }

        [Column("PROVPART")]
        public String? Provpart { get; set; }

        /// <summary>
        /// Stkcalc and Stock_P are nullable, so a row with no stock figure reads as null, which is
        /// not the same as zero in comparisons or sums.
        /// </summary>
        [Column("STKCALC")]
        public Decimal? Stkcalc { get; set; }

        [Column("STOCK_P")]
        public Decimal? Stock_P { get; set; }

        [Column("FACSINST")]
        public Int16? Facsinst { get; set; }

        [Column("MERCTRANS")]
        public Int16? Merctrans { get; set; }
    }
}
