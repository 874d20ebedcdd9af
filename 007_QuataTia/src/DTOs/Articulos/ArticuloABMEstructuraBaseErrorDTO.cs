namespace QuataTia.DTOs.Articulos;

/// <summary>
/// Respuesta del ABM de artículos cuando la base no tiene la estructura que espera esta versión
/// (el código «ESTRUCTURA_BASE_DATOS» y el mensaje para el usuario).
/// </summary>
public class ArticuloABMEstructuraBaseErrorDTO
{
    public string Codigo { get; set; } = string.Empty;
    public string Mensaje { get; set; } = string.Empty;
}
