using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SabioDbContext
{
    /// <summary>
    /// Moneda de referencia de los proveedores (PORCEN), como la lee la ficha del ABM de artículos.
    /// Sus consultas no nombran una clave.
    /// </summary>
    [Keyless]
    [Table("DEFMON")]
    public class DefmonModel
    {
        [Display(Name = "Moneda")]
        [Column("PORCEN")]
        public short? Porcen { get; set; }
    }
}
