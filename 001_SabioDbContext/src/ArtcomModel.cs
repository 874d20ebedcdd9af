/*
 * Maps ARTCOM rows, keyed by main article and sequence number, with the component code, its
 * quantity and money, percentage and rate columns tagged through the Firebird attribute.
 */
using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SabioDbContext
{
    /// <summary>
    /// Componentes de un artículo compuesto (PPAL) con su cantidad, costo, precio e impuestos, como los lee la ficha del ABM.
    /// </summary>
    [Table("ARTCOM")]
    [ClavePrimaria("PK_ARTCOM")]
    public class ArtcomModel
    {
        /// <summary>
        /// Ppal and Numero together form the composite key, so a main article lists its components
        /// under increasing numbers.
        /// </summary>
        [IsPrimaryKey]
        [Required]
        [MaxLength(20)]
        [Display(Name = "Artículo principal")]
        [Column("PPAL")]
        public string Ppal { get; set; }

        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public int Numero { get; set; }

        /// <summary>
        /// Acom is capped at 20 characters, the same limit as Ppal, but is not Required.
        /// </summary>
        [MaxLength(20)]
        [Display(Name = "Componente")]
        [Column("ACOM")]
        public string Acom { get; set; }

        /// <summary>
        /// Cuanto is a non-nullable decimal, so a component row always reads a quantity. The money
        /// columns below are nullable.
        /// </summary>
        [Display(Name = "Cantidad")]
        [Column("CUANTO")]
        [Firebird("MONTOS")]
        public decimal Cuanto { get; set; }

        [Display(Name = "Costo")]
        [Column("COSCOM")]
        [Firebird("MONTOS")]
        public decimal? Coscom { get; set; }

        [Display(Name = "Precio")]
        [Column("PRECOM")]
        [Firebird("MONTOS")]
        public decimal? Precom { get; set; }

        [Display(Name = "Iva")]
        [Column("IVA")]
        [Firebird("PORCENTAJES")]
        public decimal? Iva { get; set; }

        /// <summary>
        /// Impint uses the TASAS tag, unlike Iva, which uses PORCENTAJES.
        /// </summary>
        [Display(Name = "Impuesto interno")]
        [Column("IMPINT")]
        [Firebird("TASAS")]
        public decimal? Impint { get; set; }
    }
}
