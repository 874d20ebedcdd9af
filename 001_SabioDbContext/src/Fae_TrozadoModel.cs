/*
 * Maps FAE_TROZADO, which holds the quartering figures for one FAE_MEDIAS row: kilograms in and
 * out, loss, weight per cut, and a level per cut. MEDIA is a cascading foreign key and also a
 * unique key. Each media therefore has at most one row, and deleting the media deletes that row.
 * The three level columns accept only 'N1', 'N2' or 'N3' through CHECK constraints and default to
 * 'N1'. NUMERO comes from GEN_FAE_TROZADO.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext
{
    /// <summary>
    /// Datos del cuarteo de una media, uno a uno con Fae_Medias.
    /// </summary>
    [Table("FAE_TROZADO")]
    [Descripcion("Cuarteo de la media res, uno a uno con FAE_MEDIAS. Kilos por cuarto, merma y nivel de frralsarendo.\nGEN: GEN_FAE_TROZADO")]
    [ClavePrimaria("PK_FAE_TROZADO")]
    [ClaveUnica("UQ_FAE_TROZADO_MEDIA", "MEDIA")]
    [ClaveForanea("FK_FAE_TROZADO_MEDIA", "MEDIA", "FAE_MEDIAS", "NUMERO", AlBorrar = "CASCADE")]
    [Chequeo("CK_FAE_TROZADO_NIVCAR", "CHECK (NIVCAR IN ('N1','N2','N3'))")]
    [Chequeo("CK_FAE_TROZADO_NIVCOR", "CHECK (NIVCOR IN ('N1','N2','N3'))")]
    [Chequeo("CK_FAE_TROZADO_NIVPIE", "CHECK (NIVPIE IN ('N1','N2','N3'))")]
    [SabioPkGenerator("GEN_FAE_TROZADO")]
    public class Fae_TrozadoModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public Int32 Numero { get; set; }

        /// <summary>
        /// UQ_FAE_TROZADO_MEDIA enforces the one-to-one pairing with FAE_MEDIAS.
        /// </summary>
        [Required]
        [Display(Name = "Media")]
        [Column("MEDIA")]
        [IsForeignKey(Tabla = "FAE_MEDIAS", Campo = "NUMERO")]
        public Int32 Media { get; set; }

        [MaxLength(15)]
        [Display(Name = "Nrotro")]
        [Column("NROTRO")]
        public String Nrotro { get; set; }

        [Display(Name = "Fecha")]
        [Column("FECHA")]
        public DateTime? Fecha { get; set; }

        /// <summary>
        /// Declared as fixed-width CHAR(3), so Firebird pads shorter values with trailing spaces.
        /// </summary>
        [MaxLength(3)]
        [Display(Name = "Tipmed")]
        [Column("TIPMED")]
        [Firebird("CHAR(3)")]
        public String Tipmed { get; set; }

        /// <summary>
        /// The kilogram columns use NUMERIC(18,4) and default to 0.
        /// </summary>
        [Display(Name = "Kgent")]
        [Column("KGENT")]
        [Firebird("NUMERIC(18,4)")]
        [Defecto("0")]
        public Decimal? Kgent { get; set; }

        [Display(Name = "Kgobt")]
        [Column("KGOBT")]
        [Firebird("NUMERIC(18,4)")]
        [Defecto("0")]
        public Decimal? Kgobt { get; set; }

        [Display(Name = "Mermkg")]
        [Column("MERMKG")]
        [Firebird("NUMERIC(18,4)")]
        [Defecto("0")]
        public Decimal? Mermkg { get; set; }

        /// <summary>
        /// MERMPC keeps six decimal places, unlike the four used by the kilogram columns around it.
        /// </summary>
        [Display(Name = "Mermpc")]
        [Column("MERMPC")]
        [Firebird("NUMERIC(18,6)")]
        [Defecto("0")]
        public Decimal? Mermpc { get; set; }

        [Display(Name = "Kgcort")]
        [Column("KGCORT")]
        [Firebird("NUMERIC(18,4)")]
        [Defecto("0")]
        public Decimal? Kgcort { get; set; }

        [Display(Name = "Kgcare")]
        [Column("KGCARE")]
        [Firebird("NUMERIC(18,4)")]
        [Defecto("0")]
        public Decimal? Kgcare { get; set; }

        [Display(Name = "Kgpier")]
        [Column("KGPIER")]
        [Firebird("NUMERIC(18,4)")]
        [Defecto("0")]
        public Decimal? Kgpier { get; set; }

        [Display(Name = "Kgcost")]
        [Column("KGCOST")]
        [Firebird("NUMERIC(18,4)")]
        [Defecto("0")]
        public Decimal? Kgcost { get; set; }

        /// <summary>
        /// CHAR(2), and it must match its CHECK list; for example 'N2' is accepted and 'N4' is
        /// rejected.
        /// </summary>
        [MaxLength(2)]
        [Display(Name = "Nivcor")]
        [Column("NIVCOR")]
        [Firebird("CHAR(2)")]
        [Defecto("'N1'")]
        public String Nivcor { get; set; }

        [MaxLength(2)]
        [Display(Name = "Nivcar")]
        [Column("NIVCAR")]
        [Firebird("CHAR(2)")]
        [Defecto("'N1'")]
        public String Nivcar { get; set; }

        /// <summary>
        /// CK_FAE_TROZADO_NIVPIE applies the same 'N1' to 'N3' rule to this column.
        /// </summary>
        [MaxLength(2)]
        [Display(Name = "Nivpie")]
        [Column("NIVPIE")]
        [Firebird("CHAR(2)")]
        [Defecto("'N1'                    -- nivel de frralsarendo Pierna")]
        public String Nivpie { get; set; }
    }
}
