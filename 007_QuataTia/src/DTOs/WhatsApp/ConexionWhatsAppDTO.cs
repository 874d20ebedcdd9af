namespace QuataTia.DTOs.WhatsApp;

/// <summary>
/// Estado de la conexión <b>real</b> con Zernio — el cable que une este sistema con
/// el proveedor. <see cref="Estado"/> es el veredicto: mientras no diga
/// <c>conectado</c>, ningún mensaje sale aunque el resto de la pantalla ande.
/// </summary>
public class ConexionWhatsAppDTO
{
    /// <summary>
    /// <c>conectado</c> — podemos enviar;
    /// <c>sin_cuenta</c> — no hay cuenta con WhatsApp en Zernio, ni sandbox;
    /// <c>proveedor_no_disponible</c> — no pudimos consultar en este momento.
    /// </summary>
    public string Estado { get; set; } = "sin_cuenta";

    /// <summary>La cuenta conectada a verificar. Vacío cuando no hay ninguna.</summary>
    public string AccountId { get; set; } = string.Empty;

    /// <summary>El número visible — de la sesión sandbox o del número de negocio.</summary>
    public string? Numero { get; set; }

    /// <summary>
    /// Null when the provider does not report a profile.
    /// </summary>
    public string? NombrePerfil { get; set; }
    public string? FotoPerfilUrl { get; set; }

    /// <summary>
    /// Verdadero mientras la cuenta es el número de prueba de Zernio.
    /// </summary>
    public bool EsSandbox { get; set; }

    /// <summary>
    /// Defaults to true, so it only reads false when a check has actually found the alias missing.
    /// </summary>
    public bool AliasConfigurado { get; set; } = true;

    /// <summary>
    /// Zero is also the value when the provider could not be queried, so read it together with
    /// ProveedorDisponible.
    /// </summary>
    public int CantidadChats { get; set; }

    /// <summary>
    /// Verdadero cuando pudimos hablar con Zernio en este momento; falso cuando
    /// no pudimos consultar (clave ausente, caído, rate limit). Mientras sea
    /// falso no se afirma nada sobre el estado de la API.
    /// </summary>
    public bool ProveedorDisponible { get; set; }

    /// <summary>
    /// Only meaningful when ProveedorDisponible is false or Estado is not conectado.
    /// </summary>
    public string? Error { get; set; }

    /// <summary>
    /// Si en Zernio está registrado nuestro webhook — el que trae los estados de
    /// entrega y lo que contesta el cliente. Es lo que separa "manda" de "manda y
    /// sabemos qué pasó".
    /// </summary>
    public bool WebhookRegistrado { get; set; }

    /// <summary>La URL a la que Zernio manda los eventos, si está registrado.</summary>
    public string? WebhookUrl { get; set; }

    /// <summary>Cuándo llegó el último evento. <c>null</c> = callado desde que se registró — el receptor no anda o Zernio no llega a él.</summary>
    public DateTime? UltimoEventoWebhook { get; set; }

    /// <summary>
    /// Messages held back while Estado is not conectado, since nothing is sent until it is.
    /// </summary>
    public int MensajesEnEspera { get; set; }

    /// <summary>Existe si hay sesión sandbox (cuentas prueba) para el tenant.</summary>
    public SandboxSesionDTO? SesionSandbox { get; set; }
}

/// <summary>
/// Cuerpo para arrancar la sesión de WhatsApp sandbox con un teléfono.
/// </summary>
public class ActivarSandboxRequestDTO
{
    /// <summary>
    /// Sent as typed. Any formatting the provider expects must be applied before the call.
    /// </summary>
    public string Telefono { get; set; } = string.Empty;
}
