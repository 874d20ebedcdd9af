/*
 * Maps the ACTIVIDADES table of client and supplier activities to a class with a short NUMERO key
 * and a required name of at most 40 characters.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext;

[Table("ACTIVIDADES")]
[Descripcion("Son las actividades de los clientes y/o proveedores del sistema.")]
[ClavePrimaria("PK_ACTIVIDADES")]
public class ActividadesModel
{
	[IsPrimaryKey]
	[Required]
	[Display(Name = "Número")]
	[Column("NUMERO")]
	public short Numero { get; set; }

	[Required]
	[MaxLength(40)]
	[Display(Name = "Nombre")]
	[Column("NOMBRE")]
	public string Nombre { get; set; }

}
