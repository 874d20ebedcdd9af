namespace SabioAPI.Services.MercadoLibre;

/// <summary>
/// Lo que vuelve al navegador después de la vuelta de Mercado Libre — sea del flujo en este
/// servidor (OAuth) o del que pasa por la central (SABIO-ML-V2 §2.4).
/// </summary>
public sealed record MercadoLibreVuelta(bool Ok, string Mensaje, string Volver, string Reenviar = null, string Conexion = null)
{
}
