/*
 * Maps the ARTICULOS_APLICACIONES link table, which pairs an article code with a model number and
 * gives each pair an optional order.
 */
using Comunes.Models;
using SabioDbContext;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;


namespace SabioDbContext
{
	[Descripcion("Define en que modelos se aplica cada articulo. Sirve por ejemplo para asociar repuestos a modelos y marcas de vehiculos.")]
	[Table("ARTICULOS_APLICACIONES")]
	
	[ClavePrimaria("PK_ARTICULOS_APLICACIONES")]
	[ClaveForanea("FK_ARTICULOS_APLICACIONES_COD", "CODART", "ARTICULOS", "CODIGO", AlActualizar = "CASCADE")]
	[ClaveForanea("FK_ARTICULOS_APLICACIONES_MOD", "MODELO", "MODELO", "NUMERO")]
	
	public class Articulos_AplicacionesModel
	{
		/// <summary>
		/// Codart and Modelo together form the key, so each article–model pair appears once. The
		/// foreign key on CODART is declared with AlActualizar = "CASCADE".
		/// </summary>
		[IsPrimaryKey]
		[Required]
		[MaxLength(20)]
		[Display(Name = "Código")]
		[Column("CODART")]
		[IsForeignKey(Tabla = "ARTICULOS", Campo = "CODIGO")]
		public string? Codart { get; set; }
		
		[IsPrimaryKey]
		[Required]
		[Display(Name = "Modelo")]
		[Column("MODELO")]
		[IsForeignKey(Tabla = "MODELO", Campo = "NUMERO")]
		public int Modelo { get; set; }
		
		/// <summary>
		/// Orden is outside the key, and nothing here keeps it unique per article.
		/// </summary>
		[Display(Name = "Orden")]
		[Column("ORDEN")]
		public short? Orden { get; set; }
	}
}
