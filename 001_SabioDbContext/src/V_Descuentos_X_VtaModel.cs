/*
 * Describes the rows of V_DESCUENTOS_X_VTA as a read-only EF Core entity used for querying. Each
 * property is bound to its column by Column, labelled for UIs by Display, and length-checked by
 * MaxLength during validation, which leaves strings read from the database untouched.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SabioDbContext
{
    /// <summary>
    /// Without a key, EF Core neither tracks nor saves these rows, so changes to the underlying
    /// data cannot be made through this class.
    /// </summary>
    [Table("V_DESCUENTOS_X_VTA")]
    [Keyless]
    public class V_Descuentos_X_VtaModel
    {
        /// <summary>
        /// Numint, Rubro and Tipo are non-nullable, so a NULL in any of them makes materialization
        /// throw, while the other numeric and date columns are nullable.
        /// </summary>
        [Display(Name = "Nro.Interno")]
        [Column("NUMINT")]
        public int Numint { get; set; }

        [Display(Name = "Client")]
        [Column("CLIENT")]
        public int? Client { get; set; }

        [Display(Name = "Rubro")]
        [Column("RUBRO")]
        public short Rubro { get; set; }

        [Display(Name = "Subrub")]
        [Column("SUBRUB")]
        public short? Subrub { get; set; }

        [Display(Name = "Categoría")]
        [Column("CATEGO")]
        public short? Catego { get; set; }

        [MaxLength(20)]
        [Display(Name = "Código")]
        [Column("CODART")]
        public string? Codart { get; set; }

        [Display(Name = "Marca")]
        [Column("MARCA")]
        public short? Marca { get; set; }

        [MaxLength(20)]
        [Display(Name = "Diasem")]
        [Column("DIASEM")]
        public string? Diasem { get; set; }

        [Display(Name = "Sindto")]
        [Column("SINDTO")]
        public short? Sindto { get; set; }

        [MaxLength(20)]
        [Display(Name = "Strdes")]
        [Column("STRDES")]
        public string? Strdes { get; set; }

        [Display(Name = "Acumul")]
        [Column("ACUMUL")]
        public int? Acumul { get; set; }

        [Display(Name = "Sumado")]
        [Column("SUMADO")]
        public int? Sumado { get; set; }

        [Display(Name = "Tipo")]
        [Column("TIPO")]
        public short Tipo { get; set; }

        /// <summary>
        /// Volume, Maximo and Multip are decimal?, so arithmetic on them is exact base-10 but
        /// lifted: Volume * Multip with Multip null gives null rather than zero, unless a default
        /// is supplied with ??.
        /// </summary>
        [Display(Name = "Volume")]
        [Column("VOLUME")]
        public decimal? Volume { get; set; }

        [Display(Name = "Maximo")]
        [Column("MAXIMO")]
        public decimal? Maximo { get; set; }

        [Display(Name = "Multip")]
        [Column("MULTIP")]
        public decimal? Multip { get; set; }

        /// <summary>
        /// Fecvig and Feccad are nullable dates, and in C# a comparison such as Feccad &gt;=
        /// DateTime.Today is false when Feccad is null, so rows with a null date drop out of such
        /// filters unless null is tested explicitly.
        /// </summary>
        [Display(Name = "Fecvig")]
        [Column("FECVIG")]
        public DateTime? Fecvig { get; set; }

        [Display(Name = "Feccad")]
        [Column("FECCAD")]
        public DateTime? Feccad { get; set; }

        [Display(Name = "Priori")]
        [Column("PRIORI")]
        public short? Priori { get; set; }

        [MaxLength(10)]
        [Display(Name = "Color")]
        [Column("COLOR")]
        public string? Color { get; set; }

        [MaxLength(40)]
        [Display(Name = "Nombre")]
        [Column("NOMBRE")]
        public string? Nombre { get; set; }

        [Display(Name = "Engrupo")]
        [Column("ENGRUPO")]
        public int? Engrupo { get; set; }

        [Display(Name = "Ctrvig")]
        [Column("CTRVIG")]
        public int? Ctrvig { get; set; }

        [Display(Name = "Desact")]
        [Column("DESACT")]
        public int? Desact { get; set; }

        [MaxLength(202)]
        [Display(Name = "Descripcion")]
        [Column("DESCRIPCION")]
        public string? Descripcion { get; set; }

        [Display(Name = "Can_Usado")]
        [Column("CAN_USADO")]
        public decimal? Can_Usado { get; set; }

        [Display(Name = "Puede_Aplicar")]
        [Column("PUEDE_APLICAR")]
        public int? Puede_Aplicar { get; set; }
    }
}
