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
    }
}
