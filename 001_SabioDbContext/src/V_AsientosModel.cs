/*
 * Maps the V_ASIENTOS view so Entity Framework Core can read it: each row carries an entry number
 * and a line number, a date and optional time, an account code with its description, a nullable
 * amount and rate, and several code columns that come paired with a text column, such as CENCOS
 * with NOMBRE_CENTRO, NUMSUC with SUCURSAL and NUMTIPO with TIPO_ASIENTO. Because the class is
 * keyless, EF Core never tracks its instances and cannot insert, update or delete through it, so
 * it only serves queries.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using Comunes.Models;

namespace SabioDbContext
{
    /// <summary>
    /// With no key, EF Core cannot tell rows apart, so no identity resolution happens and two
    /// identical rows come back as two separate objects.
    /// </summary>
    [Keyless]
    [Table("V_ASIENTOS")]
    public class V_AsientosModel 
    {
        /// <summary>
        /// Fecha and the other non-nullable value properties (Numero, Reglon, Cencos, Numsuc,
        /// Deposi, Unineg, Respon) need the view to return a value, because a NULL in one of those
        /// columns makes EF Core throw while building the row; nullable ones such as Hora simply
        /// read as null.
        /// </summary>
        [Display(Name = "Fecha")]
        [Column("FECHA")]
        public DateTime Fecha { get; set; }

        [Display(Name = "Hora")]
        [Column("HORA")]
        public TimeSpan? Hora { get; set; }

        [MaxLength(250)]
        [Display(Name = "Concep")]
        [Column("CONCEP")]
        public String? Concep { get; set; }

        [Display(Name = "Número")]
        [Column("NUMERO")]
        public Int32 Numero { get; set; }

        /// <summary>
        /// The property and the column string both keep the spelling REGLON, while only the display
        /// label reads Renglón; the Column string must match the view's column exactly or the query
        /// fails.
        /// </summary>
        [Display(Name = "Renglón")]
        [Column("REGLON")]
        public Int16 Reglon { get; set; }

        [MaxLength(12)]
        [Display(Name = "Cuenta")]
        [Column("CUENTA")]
        public String? Cuenta { get; set; }

        [MaxLength(40)]
        [Display(Name = "Descripción")]
        [Column("DESCRI")]
        public String? Descri { get; set; }

        [MaxLength(1)]
        [Display(Name = "Tipo")]
        [Column("TIPO")]
        public String? Tipo { get; set; }

        /// <summary>
        /// Monto and Tasa are nullable, so a line with no figure reads as null rather than zero,
        /// and sums over them have to decide how to treat the null.
        /// </summary>
        [Display(Name = "Monto")]
        [Column("MONTO")]
        public Decimal? Monto { get; set; }

        [Display(Name = "Tasa")]
        [Column("TASA")]
        public Decimal? Tasa { get; set; }

        [MaxLength(50)]
        [Display(Name = "Observación")]
        [Column("OBSERV")]
        public String? Observ { get; set; }

        [MaxLength(3)]
        [Display(Name = "Comprobante")]
        [Column("COMPRO")]
        public String? Compro { get; set; }

        [MaxLength(15)]
        [Display(Name = "Nrocom")]
        [Column("NROCOM")]
        public String? Nrocom { get; set; }

        [MaxLength(100)]
        [Display(Name = "Nombre")]
        [Column("NOMBRE")]
        public String? Nombre { get; set; }

        [Display(Name = "Oculta")]
        [Column("OCULTA")]
        public Int16? Oculta { get; set; }

        [Display(Name = "Cencos")]
        [Column("CENCOS")]
        public Int16 Cencos { get; set; }

        [MaxLength(40)]
        [Display(Name = "Nombre_Centro")]
        [Column("NOMBRE_CENTRO")]
        public String? Nombre_Centro { get; set; }

        [Display(Name = "Presup")]
        [Column("PRESUP")]
        public Int16? Presup { get; set; }

        [Display(Name = "Numsuc")]
        [Column("NUMSUC")]
        public Int16 Numsuc { get; set; }

        [MaxLength(40)]
        [Display(Name = "Sucursal")]
        [Column("SUCURSAL")]
        public String? Sucursal { get; set; }

        [Display(Name = "Numtipo")]
        [Column("NUMTIPO")]
        public Int16? Numtipo { get; set; }

        [MaxLength(40)]
        [Display(Name = "Tipo_Asiento")]
        [Column("TIPO_ASIENTO")]
        public String? Tipo_Asiento { get; set; }

        [Display(Name = "Depósito")]
        [Column("DEPOSI")]
        public Int16 Deposi { get; set; }

        [Display(Name = "U.Negocio")]
        [Column("UNINEG")]
        public Int16 Unineg { get; set; }

        [Display(Name = "Respon")]
        [Column("RESPON")]
        public Int16 Respon { get; set; }

        [Display(Name = "Fecing")]
        [Column("FECING")]
        public DateTime? Fecing { get; set; }

        /// <summary>Sucursal que excluye el asiento del balance de otra (0 o nulo: ninguna).</summary>
        [Display(Name = "Excluirsucs")]
        [Column("EXCLUIRSUCS")]
        public int? Excluirsucs { get; set; }
    }
}
