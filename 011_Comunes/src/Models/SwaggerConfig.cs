/*
 * Lists the OpenAPI servers for the Swagger UI selector, each given as an absolute URL with a
 * readable description.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Comunes.Models
{
	/// <summary>
	/// Configuración de Swagger UI / OpenAPI.
	/// </summary>
	public class SwaggerConfig
	{
		/// <summary>
		/// Servers starts as an empty list, so it is non-null on a new instance even when nothing
		/// is configured.
		/// </summary>
		[Description("Lista de servidores OpenAPI (URL absoluta + descripción) que aparecen en el selector de Swagger UI.")]
		[Display(Name = "Servidores")]
		public List<SwaggerServer> Servers { get; set; } = new List<SwaggerServer>();
	}

	public class SwaggerServer
	{
		/// <summary>
		/// Url and Description have no initializers, so an entry that omits either one leaves it
		/// null.
		/// </summary>
		[Description("URL absoluta del servidor (ej: https://api.empresa.com).")]
		[Display(Name = "URL")]
		public string Url { get; set; }

		[Description("Descripción legible que aparece en el dropdown de Swagger.")]
		[Display(Name = "Descripción")]
		public string Description { get; set; }
	}
}
