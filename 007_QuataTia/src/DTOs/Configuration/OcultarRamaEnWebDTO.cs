/*
 * Wraps a single Ocultar flag; a new instance carries false.
 */
namespace QuataTia.DTOs.Configuration;

public class OcultarRamaEnWebDTO
{
    public bool Ocultar { get; set; }
}
