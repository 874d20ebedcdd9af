/*
 * Maps the ARTIPR view as a keyless entity, read and not tracked. Each row ties an article to one
 * supplier: the supplier's own code and name, its currency, six percentage columns, a price, a
 * comment and two integer columns. Because the type has no key, EF Core does not save changes made
 * to these instances.
 */
using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SabioDbContext
{
    /// <summary>
    /// Proveedores de cada artículo como los lee la ficha del ABM (ArticulosAbmService.CargarProveedoresAsync):
    /// proveedor (CUENTAS.NUMINT), su código del artículo, moneda del proveedor, porcentajes y precio. Es una vista
    /// (migracion-postgres/ARTIPR.sql) sobre lo que graba el ABM en ARTICULOS_X_PROVEEDOR.
    /// </summary>
    [Keyless]
    [Table("ARTIPR")]
    public class ArtiprModel
    {
        /// <summary>
        /// Codart and Numero are Required but, with no key attribute here, they only describe the
        /// row and do not identify it to EF Core.
        /// </summary>
        [Required]
        [MaxLength(20)]
        [Display(Name = "Artículo")]
        [Column("CODART")]
        public string Codart { get; set; }

        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public int Numero { get; set; }

        /// <summary>
        /// Monprov and Codpro are nullable, so a row may lack a supplier currency or a supplier
        /// number.
        /// </summary>
        [Display(Name = "Moneda del proveedor")]
        [Column("MONPROV")]
        public short? Monprov { get; set; }

        [Display(Name = "Proveedor")]
        [Column("CODPRO")]
        public int? Codpro { get; set; }

        /// <summary>
        /// Codigo is the supplier's own article code, up to 30 characters. This is wider than the
        /// 20 allowed for Codart.
        /// </summary>
        [MaxLength(30)]
        [Display(Name = "Código del proveedor")]
        [Column("CODIGO")]
        public string Codigo { get; set; }

        /// <summary>
        /// Nompro is a nullable string of up to 60 characters.
        /// </summary>
        [MaxLength(60)]
        [Display(Name = "Nombre del proveedor")]
        [Column("NOMPRO")]
        public string? Nompro { get; set; }

        /// <summary>
        /// Porc1 to Porc6 are six independent nullable decimals, all tagged PORCENTAJES. None
        /// depends on another in this model.
        /// </summary>
        [Display(Name = "Porc1")]
        [Column("PORC1")]
        [Firebird("PORCENTAJES")]
        public decimal? Porc1 { get; set; }

        [Display(Name = "Porc2")]
        [Column("PORC2")]
        [Firebird("PORCENTAJES")]
        public decimal? Porc2 { get; set; }

        [Display(Name = "Porc3")]
        [Column("PORC3")]
        [Firebird("PORCENTAJES")]
        public decimal? Porc3 { get; set; }

        [Display(Name = "Porc4")]
        [Column("PORC4")]
        [Firebird("PORCENTAJES")]
        public decimal? Porc4 { get; set; }

        [Display(Name = "Porc5")]
        [Column("PORC5")]
        [Firebird("PORCENTAJES")]
        public decimal? Porc5 { get; set; }

        [Display(Name = "Porc6")]
        [Column("PORC6")]
        [Firebird("PORCENTAJES")]
        public decimal? Porc6 { get; set; }

        /// <summary>
        /// Precio carries the MONTOS tag, like the other money columns in these models.
        /// </summary>
        [Display(Name = "Precio")]
        [Column("PRECIO")]
        [Firebird("MONTOS")]
        public decimal? Precio { get; set; }

        /// <summary>
        /// Coment is the longest text here, capped at 250 characters.
        /// </summary>
        [MaxLength(250)]
        [Display(Name = "Comentario")]
        [Column("COMENT")]
        public string? Coment { get; set; }

        /// <summary>
        /// Pprecio and Classif are nullable ints.
        /// </summary>
        [Display(Name = "Preferido")]
        [Column("PPRECIO")]
        public int? Pprecio { get; set; }

        [Display(Name = "Clasificación")]
        [Column("CLASSIF")]
        public int? Classif { get; set; }
    }
}
