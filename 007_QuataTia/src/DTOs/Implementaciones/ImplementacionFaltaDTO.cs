/*
 * Holds Titulo, Detalle, Icono, Boton, Listar and Clave strings plus an Alerta flag. Every string
 * defaults to empty.
 */
namespace QuataTia.DTOs.Implementaciones;

public class ImplementacionFaltaDTO
{
    public bool Alerta { get; set; }
    public string Boton { get; set; } = string.Empty;
    public string Clave { get; set; } = string.Empty;
    public string Detalle { get; set; } = string.Empty;
    public string Icono { get; set; } = string.Empty;
    public string Listar { get; set; } = string.Empty;
    public string Titulo { get; set; } = string.Empty;
}
