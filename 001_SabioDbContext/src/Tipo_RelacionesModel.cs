using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Tipos de relaciones.
    /// </summary>
    [Table("TIPO_RELACIONES")]
    [ClavePrimaria("PK_TIPO_RELACIONES")]
    public class Tipo_RelacionesModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public short Numero { get; set; }

        [Display(Name = "Nombre")]
        [Column("NOMBRE")]
        public string? Nombre { get; set; }

        [Display(Name = "Ordtab")]
        [Column("ORDTAB")]
        public short? Ordtab { get; set; }

        /// <summary>Rótulo del problema en este tipo.</summary>
        [Display(Name = "Cappro")]
        [Column("CAPPRO")]
        public string? Cappro { get; set; }

        /// <summary>Rótulo de la solución en este tipo.</summary>
        [Display(Name = "Capsol")]
        [Column("CAPSOL")]
        public string? Capsol { get; set; }

        /// <summary>Rótulo del resultado (realizada) en este tipo.</summary>
        [Display(Name = "Capres")]
        [Column("CAPRES")]
        public string? Capres { get; set; }

        /// <summary>Tipo de cuenta del contacto de este tipo (cuentas.Tipo); null si no aplica.</summary>
        [Display(Name = "Tipcue")]
        [Column("TIPCUE")]
        public short? Tipcue { get; set; }
    }
}
