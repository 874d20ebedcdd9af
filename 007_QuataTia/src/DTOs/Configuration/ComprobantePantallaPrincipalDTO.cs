namespace QuataTia.DTOs.Configuration;

/// <summary>
/// Pestaña principal de la pantalla del comprobante (la configuración la arma vacía; la completa la UI).
/// </summary>
public class ComprobantePantallaPrincipalDTO
{
}
