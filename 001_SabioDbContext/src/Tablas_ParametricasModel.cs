using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SabioDbContext
{
    /// <summary>
    /// Nombres de los códigos paramétricos (tipos de lista, tipos de aplicación) que muestra la ficha del ABM de artículos.
    /// </summary>
    [Table("TABLAS_PARAMETRICAS")]
    [ClavePrimaria("PK_TABLAS_PARAMETRICAS")]
    public class Tablas_ParametricasModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Código")]
        [Column("CODIGO")]
        public long Codigo { get; set; }

        [MaxLength(100)]
        [Display(Name = "Descripción")]
        [Column("DESCRIPCION")]
        public string Descripcion { get; set; }
    }
}
