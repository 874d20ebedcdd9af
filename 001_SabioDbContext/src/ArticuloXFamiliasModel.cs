using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SabioDbContext
{
    /// <summary>
    /// Familias a las que pertenece un artículo (CODFAM = FAMILIAS.NUMERO), como las lee la ficha del ABM.
    /// </summary>
    [Table("ARTICULOXFAMILIAS")]
    [ClavePrimaria("PK_ARTICULOXFAMILIAS")]
    public class ArticuloXFamiliasModel
    {
        [IsPrimaryKey]
        [Required]
        [MaxLength(20)]
        [Display(Name = "Artículo")]
        [Column("CODIGO")]
        public string Codigo { get; set; }

        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public int Numero { get; set; }

        [Display(Name = "Familia")]
        [Column("CODFAM")]
        public short Codfam { get; set; }
    }
}
