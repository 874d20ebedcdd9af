namespace QuataTia.DTOs.Configuration;

//Un servidor de los que se conecta a este. Acá el cartelito del menú AdminGlobal que lo toca
public class ServidorRemotoDTO
{
	//La clave de configuración con la url pública del servidor
	public const string ClaveUrlPublica= "Settings:UrlPublicaApi";

	//El "id" del servidor remoto que lo identifica unívoco
	public string Id { get; set; } = string.Empty;

	//El prefijo con el que aparecen sus alias
	public string Codigo { get; set; } = string.Empty;

	//La identificación del servidor, para mostrarla
	public string Nombre { get; set; } = string.Empty;

	//La lista de empresas disponibles para elegir en cada servidor remoto conectado
	public List<EmpresaRemotaDTO> Empresas { get; set; } = [];

	/// <summary>
	/// Name of the remote system, kept as a plain string with an empty default so a missing value
	/// never arrives as null.
	/// </summary>
	public string Sistema{ get; set; } = string.Empty;

	//La url pública y estado de conexión del servidor
	public string? UrlPublica { get; set; }
	/// <summary>
	/// Set apart from UrlPublica so the announced address and the one actually checked can differ;
	/// Conectado is stored next to them instead of being derived from them.
	/// </summary>
	public string? UrlVerificada{ get; set; }
	public bool Conectado { get; set; }

	//Cómo lo conoció este
	public string? Canal { get; set; }

	//La IP del llamador
	public string? Ip { get; set; }

	// La aprobación y quién la dio
	public bool Aprobado { get; set; }
	/// <summary>
	/// Empty while Aprobado is false; Alta is the registration time, set apart from Visto, which
	/// moves on every announcement.
	/// </summary>
	public string? AprobadoPor { get; set; }
	public DateTime Alta { get; set; }

	//La última vez que este servidor anunció
	public DateTime Visto { get; set; }
}

//Los datos del servidor que se quiere conectar
public class ConectarServidorRemotoDTO
{
	//La URL del servidor
	public string? Url { get; set; }
}

//Lo que el servidor devuelve al recibir la conexión: su identidad y el aviso de quedar pendiente
public class ServidorConectadoDTO : DTOModels.ResponseModelDTO
{
	//La url verificada del servidor
	public string? UrlVerificada{ get; set; }

	//El mensaje que advierte que el alta espera la aprobación de la sede
	public string? Aviso { get; set; }
}

//El listado de los servidores remotos que tiene este servidor
public class ServidoresRemotosDTO : DTOModels.ResponseModelDTO
{
	//Indica si este servidor es la sede central, y por lo tanto permite aprobar
	public bool EsCentral { get; set; }

	//La lista completa de los servidores remotos
	public List<ServidorRemotoDTO> Servidores { get; set; } = [];
}

//La prueba de identidad de un servidor remoto
public class IdentidadRemotaDTO
{
	/// <summary>
	/// The proof text a remote server sends about itself; defaults to empty rather than null, so a
	/// missing proof must be treated as empty.
	/// </summary>
	public string Prueba { get; set; } = string.Empty;
}
