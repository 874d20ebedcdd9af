/*
 * Maps rows of the V_COMPROBANTE_VINCU_DIRECTO table function, which
 * SabioDbContext.V_Comprobante_Vincu_Directo(asient) exposes through FromExpression, so these rows
 * come only from that composable query. The class has no Table attribute and is keyless, so EF
 * Core reads the rows untracked and cannot save them.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SabioDbContext
{
    /// <summary>
    /// Fila de la función V_COMPROBANTE_VINCU_DIRECTO(asient): cada comprobante contra vinculado en forma directa al asiento (SabioDbContext.V_Comprobante_Vincu_Directo).
    /// </summary>
    [Keyless]
    public class V_Comprobante_Vincu_DirectoModel
    {
        [Display(Name = "AsientContra")]
        [Column("ASIENTCONTRA")]
        public int? AsientContra { get; set; }

        [Display(Name = "TablaContra")]
        [Column("TABLACONTRA")]
        public string TablaContra { get; set; }

        /// <summary>
        /// Importe and ImporteDescontado are non-nullable decimals, so the function has to return a
        /// value in both for every row; EF Core cannot read NULL into a decimal.
        /// </summary>
        [Display(Name = "Importe")]
        [Column("IMPORTE")]
        public decimal Importe { get; set; }

        [Display(Name = "ImporteDescontado")]
        [Column("IMPORTEDESCONTADO")]
        public decimal ImporteDescontado { get; set; }

        [Display(Name = "ClaseInterna")]
        [Column("CLASEINTERNA")]
        public string ClaseInterna { get; set; }

        [Display(Name = "PermiteExpandir")]
        [Column("PERMITEEXPANDIR")]
        public bool PermiteExpandir { get; set; }
    }
}
