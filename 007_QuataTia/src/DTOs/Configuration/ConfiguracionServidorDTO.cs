namespace QuataTia.DTOs.Configuration;

//La configuración entera de este servidor, la que llega a las demás instancias cuando estas se
//la piden a este
public class ConfiguracionServidorDTO : DTOModels.ResponseModelDTO
{
	// Datos del servidor
	public string Sistema { get; set; } = string.Empty;
	/// <summary>
	/// Role of this server, sent as a string next to Sistema so receivers can tell the instances
	/// apart without looking at the sections.
	/// </summary>
	public string Rol { get; set; } = string.Empty;

	//El consecutivo de esta versión, para que los que extraen cacheen y pregunten despues nada más si avanzó
	public long Version { get; set; }

	//Indica si además de los campos de lectura se pudo acceder en esta respuesta a los de secreto
	public bool ConLlave { get; set; }

	//El canal por el que llegó esta respuesta
	public string? Canal { get; set; }

	//La lista de las secciones armada con el mismo armado que tiene el front
	public List<ConfiguracionSeccionDTO> Secciones { get; set; } = [];
}

//Un campo del menú con lo que hay en la config en esta instalación
public class ConfiguracionCampoDTO
{
	/// <summary>
	/// Clave is the configuration key and Grupo the section it falls under; Tipo defaults to
	/// "texto" when the field doesn't state one, and Opciones only matters for types that pick from
	/// a list.
	/// </summary>
	public string Clave { get; set; } = string.Empty;
	public string Grupo { get; set; } = string.Empty;
	public string? Descripcion { get; set; }
	public string Etiqueta { get; set; } = string.Empty;
	public string Tipo { get; set; } = "texto";
	public List<string>? Opciones { get; set; }
	public string? Valor { get; set; }

	//Indica cuando el campo es de secreto
	public bool Secreto { get; set; }
	/// <summary>
	/// When Secreto is true, TieneValor says whether there is a value even when Valor is not sent;
	/// EnEsquema marks a key known to the menu, as opposed to one that only exists in the config.
	/// </summary>
	public bool TieneValor { get; set; }
	public bool EnEsquema { get; set; }
	/// <summary>
	/// Fecha, Usuario and Origen describe the last recorded change of the value; they are null when
	/// there is no such record.
	/// </summary>
	public DateTime? Fecha { get; set; }
	public string? Usuario { get; set; }
	public string? Origen { get; set; }
}

//La respuesta del detalle de una sección: los campos de esa sección en esta instalación
public class ConfiguracionSeccionDetalleDTO : DTOModels.ResponseModelDTO
{
	/// <summary>
	/// Seccion is never null because of the default; Campos holds the fields of that section only.
	/// </summary>
	public ConfiguracionSeccionDTO Seccion { get; set; } = new();
	public List<ConfiguracionCampoDTO> Campos { get; set; } = [];

	// El consecutivo de la versión
	public long Version { get; set; }
}

//Lo que el menú envía a grabar: el par clave valor
public class ConfiguracionCambioDTO
{
	/// <summary>
	/// With Borrar true the key is removed and Valor is not meant to be used; a null Valor without
	/// Borrar is still a write.
	/// </summary>
	public string Clave { get; set; } = string.Empty;
	public string? Valor { get; set; }

	//Indica que la clave se borra
	public bool Borrar { get; set; }
}

//El grupo completo de cambios que viaja con su versión
public class ConfiguracionGrabarDTO
{
	// La versión vista por el menú
	public long? Version { get; set; }
	/// <summary>
	/// All changes travel together with the single Version read by the menu, so they are checked
	/// against that version as one group.
	/// </summary>
	public List<ConfiguracionCambioDTO> Cambios { get; set; } = [];
}

//La respuesta que trae la versión nueva para usar en la próxima acción
public class ConfiguracionGrabadoDTO : DTOModels.ResponseModelDTO
{
	/// <summary>
	/// Version is the number to send with the next save; Grabado says whether this group was
	/// stored.
	/// </summary>
	public long Version { get; set; }
	public bool Grabado { get; set; }

	/// <summary>
	/// Results of the checks run for the saved values; empty when no check applies.
	/// </summary>
	public List<ConfiguracionPruebaDTO> Pruebas { get; set; } = [];

	/// <summary>
	/// EnDemos carries the text of the step that copies to the demo instance, and EnDemosOk says
	/// whether it succeeded.
	/// </summary>
	public string? EnDemos { get; set; }
	public bool EnDemosOk { get; set; }
}

//El historial de los cambios
public class ConfiguracionHistorialDTO : DTOModels.ResponseModelDTO
{

	/// <summary>
	/// History entries of the changes; empty when there are none.
	/// </summary>
	public List<ConfiguracionHistorialItemDTO> Cambios { get; set; } = [];
}
