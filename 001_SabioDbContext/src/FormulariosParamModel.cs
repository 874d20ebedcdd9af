using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Valores numerados de un formulario de configuración: cada fila guarda el valor Nro del formulario Id.
    /// </summary>
    [Table("FORMULARIOS_PARAM")]
    [ClavePrimaria("PK_FORMULARIOS_PARAM")]
    public class FormulariosParamModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Id")]
        [Column("ID")]
        public short Id { get; set; }

        [IsPrimaryKey]
        [Required]
        [Display(Name = "Nro")]
        [Column("NRO")]
        public short Nro { get; set; }

        [Display(Name = "Valor")]
        [Column("VALOR")]
        public short Valor { get; set; }
    }
}
