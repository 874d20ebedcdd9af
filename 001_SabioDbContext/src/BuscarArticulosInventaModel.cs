/*
 * Describes one row of a raw SQL result rather than a table. It has no Table attribute and is
 * keyless, so EF Core only materializes it from FromSqlRaw and never tracks it. Each Column name
 * must match a column name returned by the query, or that property is not filled.
 */
using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SabioDbContext
{
    /// <summary>
    /// Fila de la búsqueda de artículos del ABM (ArticulosAbmService.BuscarArticulosAsync): artículo con su lugar
    /// en el depósito 1 (INVENTA) y el rubro de su subrubro; solo se lee con FromSqlRaw, no es una tabla.
    /// </summary>
    [Keyless]
    public class BuscarArticulosInventaModel
    {
        /// <summary>
        /// Column names are lower case, unlike the upper-case table models, and must match the
        /// result columns exactly as the query returns them.
        /// </summary>
        [Display(Name = "Codigo")]
        [Column("codigo")]
        public string Codigo { get; set; }

        /// <summary>
        /// The result column is named desc, so the query must return a column with exactly that
        /// name.
        /// </summary>
        [Display(Name = "Desc")]
        [Column("desc")]
        public string Desc { get; set; }

        /// <summary>
        /// Every value type here is nullable, so a NULL in any result column materializes without
        /// error.
        /// </summary>
        [Display(Name = "Prelis")]
        [Column("prelis")]
        public decimal? Prelis { get; set; }

        [Display(Name = "Cosrep")]
        [Column("cosrep")]
        public decimal? Cosrep { get; set; }

        [Display(Name = "Iva")]
        [Column("iva")]
        public decimal? Iva { get; set; }

        [Display(Name = "Tippro")]
        [Column("tippro")]
        public short? Tippro { get; set; }

        [Display(Name = "Cantbult")]
        [Column("cantbult")]
        public decimal? Cantbult { get; set; }

        [Display(Name = "Esbulto")]
        [Column("esbulto")]
        public short? Esbulto { get; set; }

        /// <summary>
        /// Deposito and Lugar are both nullable, so a row can come back with neither.
        /// </summary>
        [Display(Name = "Deposito")]
        [Column("deposito")]
        public short? Deposito { get; set; }

        [Display(Name = "Lugar")]
        [Column("lugar")]
        public string? Lugar { get; set; }

        [Display(Name = "Marca")]
        [Column("marca")]
        public int? Marca { get; set; }

        [Display(Name = "Modelo")]
        [Column("modelo")]
        public int? Modelo { get; set; }

        [Display(Name = "Subrub")]
        [Column("subrub")]
        public short? Subrub { get; set; }

        /// <summary>
        /// Rubro sits beside Subrub as its own nullable short result column.
        /// </summary>
        [Display(Name = "Rubro")]
        [Column("rubro")]
        public short? Rubro { get; set; }
    }
}
