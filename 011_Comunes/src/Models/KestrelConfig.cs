using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Comunes.Models
{
	/// <summary>
	/// Configuración de Kestrel (servidor web). Sirve para ajustar el comportamiento del
	/// servidor en producción, por ejemplo detrás de un firewall que corta conexiones idle.
	/// </summary>
	public class KestrelConfig
	{
		[Description("Máximo de conexiones upgraded a WebSocket concurrentes.")]
		[Display(Name = "Máximo de Conexiones WebSocket Concurrentes")]
		public int MaxConcurrentUpgradedConnections { get; set; } = 100;

		/// <summary>
		/// 52428800 = 50 × 1024 × 1024 bytes. The type is long, so limits above 2 GB fit.
		/// </summary>
		[Description("Tamaño máximo del body de un request en bytes (default 50MB).")]
		[Display(Name = "Tamaño Máximo de Request Body (bytes)")]
		public long MaxRequestBodySize { get; set; } = 52428800; // 50 MB

		/// <summary>
		/// Keep below the idle cutoff of any firewall in front of the server; default 120 s.
		/// </summary>
		[Description("Timeout de KeepAlive en segundos. Reducir si el firewall corta conexiones idle (ej: SonicWall).")]
		[Display(Name = "Timeout de KeepAlive (segundos)")]
		public int KeepAliveTimeoutSeconds { get; set; } = 120;

		/// <summary>
		/// Whole seconds, like KeepAliveTimeoutSeconds; default 30.
		/// </summary>
		[Description("Timeout para recibir headers completos del request (segundos).")]
		[Display(Name = "Timeout de Headers (segundos)")]
		public int RequestHeadersTimeoutSeconds { get; set; } = 30;
	}

	/// <summary>
	/// Path base de la API cuando está detrás de un proxy inverso.
	/// </summary>
	public class PathBaseConfiguration
	{
		/// <summary>
		/// Empty means no path base; a value such as '/api' starts with a slash.
		/// </summary>
		[Description("Path base de la API. Vacío en desarrollo local, '/api' en producción detrás de Caddy.")]
		[Display(Name = "PathBase (para proxy inverso)")]
		public string Path { get; set; } = "";
	}
}
