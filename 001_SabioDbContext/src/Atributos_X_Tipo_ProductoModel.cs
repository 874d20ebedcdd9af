/*
 * Maps ATRIBUTOS_X_TIPO_PRODUCTO, a link table stating which attributes apply to each product
 * type. Tippro and Atributo together form the key, so each pair appears once, and both are
 * declared as foreign keys, to TIPO_PRODUCTO and ATRIBUTOS.
 */
using Comunes.Models;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    [Table("ATRIBUTOS_X_TIPO_PRODUCTO")]
    [Descripcion("Define que atributos son los apropiados para cada tipo de producto.")]
    [ClavePrimaria("PK_ATRIBUTOS_X_TIPO_PRODUCTO")]
    [ClaveForanea("FK_ATRIBUTOS_X_TIPO_PRODUCTO_1", "TIPPRO", "TIPO_PRODUCTO", "NUMERO")]
    [ClaveForanea("FK_ATRIBUTOS_X_TIPO_PRODUCTO_2", "ATRIBUTO", "ATRIBUTOS", "NUMERO")]
    public class Atributos_X_Tipo_ProductoModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Tippro")]
        [Column("TIPPRO")]
        [IsForeignKey(Tabla = "TIPO_PRODUCTO", Campo = "NUMERO")]
        public short Tippro { get; set; }

        [IsPrimaryKey]
        [Required]
        [Display(Name = "Atributo")]
        [Column("ATRIBUTO")]
        [IsForeignKey(Tabla = "ATRIBUTOS", Campo = "NUMERO")]
        public int Atributo { get; set; }
        
    }
}
