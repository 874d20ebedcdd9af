/*
 * Maps a TABLAS_COMPRO row, a comprobante type identified by a text code with a description.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext
{
    /// <summary>
    /// Son los tipos de comprobantes:
    /// CANCELATORIOS	Cancelatorios
    /// MOVCONTABLES	Movimientos Contables
    /// MOVNOCONTABLES	Movimientos No Contables
    /// MOV_ARTICULOS	Movimientos De Articulos
    /// </summary>
    [Table("TABLAS_COMPRO")]
    [Descripcion(texto: "Son los tipos de comprobantes:\nCANCELATORIOS    Cancelatorios\nMOVCONTABLES    Movimientos Contables\nMOVNOCONTABLES    Movimientos No Contables\nMOV_ARTICULOS    Movimientos De Articulos")]
    [ClavePrimaria("PK_TABLAS_COMPRO")]
    public class Tablas_ComproModel
    {
        #region =================================================== Properties
        /// <summary>
        /// The only string primary key among these models; [Required] rejects null, empty and
        /// whitespace-only codes, and MaxLength caps them at 20 characters.
        /// </summary>
        [IsPrimaryKey]
        [Required]
        [MaxLength(20)]
        [Display(Name = "Código")]
        [Column("CODIGO")]
        public string Codigo { get; set; }

        /// <summary>
        /// Optional and nullable, capped at 40 characters.
        /// </summary>
        [MaxLength(40)]
        [Display(Name = "Descripción")]
        [Column("DESCRI")]
        public string Descri { get; set; }

        #endregion Properties
    }
}
