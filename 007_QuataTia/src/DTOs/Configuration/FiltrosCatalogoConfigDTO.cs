namespace QuataTia.DTOs.Configuration;

//Cada ítem de un filtro del catálogo
public class FiltroOpcionDTO
{
	/// <summary>
	/// Numero is the value the filter sends and Nombre what the select shows.
	/// </summary>
	public int Numero { get; set; }
	public string Nombre { get; set; } = string.Empty;
}

//Para el filtro sub-rubro, dependiendo de un filtro
public class FiltroSubRubroOpcionDTO : FiltroOpcionDTO
{
	//Para que el select de sub-rubros muestre sólo los del rubro elegido
	public short Rubro { get; set; }
}

//Para el filtro modelo, dependiendo de un filtro
public class FiltroModeloOpcionDTO : FiltroOpcionDTO
{
	//Para que el select de modelos muestre sólo los de la marca elegida
	public int? Marca { get; set; }
}

//Filtro de tipo de descuento, donde se busca si pertenece a un grupo de descuentos o no
public class FiltroTipoDescuentoOpcionDTO : FiltroOpcionDTO
{
	//Indica cuando el tipo de descuento es un grupo
	public bool Engrupo { get; set; }

	/// <summary>
	/// Optional display color for the discount type; null means the type has none assigned.
	/// </summary>
	public string? Color { get; set; }
}

//Todo lo que el configurador muestra para armar el "Buscar por filtros"
public class FiltrosCatalogoConfigDTO
{
	// Filtro para Categoria
	public List<FiltroOpcionDTO>? Rubros { get; set; }

	// Filtro para Marca
	public List<FiltroOpcionDTO>? Marcas { get; set; }

	// Filtro para Tipo
	public List<FiltroOpcionDTO>? TiposProducto { get; set; }

	//Filtro para Sub-Rubro
	public List<FiltroSubRubroOpcionDTO>? SubRubros { get; set; }

	//Filtro para Modelo
	public List<FiltroModeloOpcionDTO>? Modelos { get; set; }

	// Filtro para Tipo de Descuento
	public List<FiltroTipoDescuentoOpcionDTO>? TiposDescuento { get; set; }

	//Filtro para Atributo de Producto
	public List<FiltroOpcionDTO>? OpcionesAtributo { get; set; }
}
