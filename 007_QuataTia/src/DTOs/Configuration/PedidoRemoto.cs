namespace QuataTia.DTOs.Configuration;

//Lo que el acceso pide a un sistema remoto
public class PedidoRemotoDTO
{
	//Identifica el pedido, el remoto lo repite en la respuesta
	public string Id { get; set; } = string.Empty;

	//CONFIGURACION o CASOS
	public string Operacion { get; set; } = string.Empty;

	// Los datos propios de cada operación
	public string? Clave { get; set; }

	/// <summary>
	/// Free text that goes with the operation, next to the optional key; which of the two a given
	/// operation reads is decided by whoever handles it, not by this type.
	/// </summary>
	public string? Texto { get; set; }

	//Nombre del caso de uso
	public string? Alias { get; set; }

	//La versión de este remoto, para que el pedido pueda llevarse la configuración ya vista
	public long? Version { get; set; }

	//La grabación que lleva el pedido
	public ConfiguracionGrabarDTO? Cambios { get; set; }

	//El que pide, solo a modo informativo
	public string? Usuario { get; set; }
}

//La respuesta remota: eco del pedido y su cuerpo
public class RespuestaRemotaDTO
{
	//El mismo Id, para alojar la respuesta en su pedido
	public string PedidoId { get; set; } = string.Empty;

	//El cuerpo de la respuesta como texto
	public string Cuerpo { get; set; } = string.Empty;

	//El estado de la respuesta
	public int Estado { get; set; }
}
