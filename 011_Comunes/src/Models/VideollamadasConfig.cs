/*
 * Groups the calendar and video-call settings: a central return address plus OAuth credentials for
 * Google, Microsoft and Zoom. Google and Microsoft extend the shared client id and secret pair
 * with one extra field each. All three nested objects are created on construction, so none is null
 * on a new instance. Per the descriptions, empty credential strings fall back to built-in values.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Comunes.Models
{
	/// <summary>
	/// Configuración de la agenda y las videollamadas con Google, Microsoft o Zoom. Las
	/// credenciales son optativas: vacías, se usan las que vienen en el código.
	/// </summary>
	public class VideollamadasConfig
	{
		/// <summary>
		/// UrlCentral is the only setting here with a non-empty default. Each provider's return
		/// path is built from it, so changing it moves all three.
		/// </summary>
		[Description("Servidor central donde vuelven Google, Microsoft y Zoom (la única dirección registrada en cada aplicación: {esta}/agenda/videollamadas/meet|teams|zoom/volver). Reenvía el permiso al servidor de cada empresa.")]
		public string UrlCentral { get; set; } = "https://apierp.seldetia.com";

		[Description("Google (Meet y Gmail): cliente OAuth 'Aplicación web' de Google Cloud con las API de Google Calendar y Gmail habilitadas (alcances calendar.events y gmail.modify). Vuelta: {UrlCentral}/agenda/videollamadas/meet/volver.")]
		public OAuthGoogleConfig Google { get; set; } = new OAuthGoogleConfig();

		[Description("Microsoft Teams: registro de aplicación en Microsoft Entra (cuentas de cualquier organización) con los permisos delegados OnlineMeetings.ReadWrite y User.Read. Vuelta: {UrlCentral}/agenda/videollamadas/teams/volver. Sólo cuentas de trabajo o escuela.")]
		public OAuthMicrosoftConfig Microsoft { get; set; } = new OAuthMicrosoftConfig();

		/// <summary>
		/// Zoom uses the base OAuthAppConfig directly, so it has only a client id and a secret.
		/// </summary>
		[Description("Zoom: app 'General' del Zoom Marketplace (administrada por el usuario) con los alcances para crear reuniones y leer el usuario. Vuelta: {UrlCentral}/agenda/videollamadas/zoom/volver.")]
		public OAuthAppConfig Zoom { get; set; } = new OAuthAppConfig();
	}

	/// <summary>Credenciales de una aplicación OAuth.</summary>
	public class OAuthAppConfig
	{
		/// <summary>
		/// Both credential strings default to empty, and the Google and Microsoft subclasses
		/// inherit them unchanged.
		/// </summary>
		[Description("Id de la aplicación (client id). Vacío = el que viene en el código (el de Sabio).")]
		public string ClientId { get; set; } = string.Empty;

		[Description("(sensible) Secreto de la aplicación (client secret). Vacío = el que viene en el código (el de Sabio).")]
		public string ClientSecret { get; set; } = string.Empty;
	}

	public class OAuthGoogleConfig : OAuthAppConfig
	{
		/// <summary>
		/// The whole service-account JSON key is kept in this single string property and starts
		/// empty.
		/// </summary>
		[Description("(sensible) Gmail: la clave JSON de la cuenta de servicio de Google Cloud con delegación de todo el dominio (la autoriza el administrador de Google Workspace con los alcances https://mail.google.com/ y gmail.settings.sharing). Abre los buzones compartidos de Gmail de quienes son sus delegados. Vacía = sin buzones compartidos en Gmail.")]
		public string CuentaServicio { get; set; } = string.Empty;
	}

	public class OAuthMicrosoftConfig : OAuthAppConfig
	{
		/// <summary>
		/// Tenant starts empty, which the description treats the same as 'common'.
		/// </summary>
		[Description("El directorio. 'common' (o vacío) = cuentas de cualquier organización; o el id del directorio de una sola empresa.")]
		public string Tenant { get; set; } = string.Empty;
	}
}
