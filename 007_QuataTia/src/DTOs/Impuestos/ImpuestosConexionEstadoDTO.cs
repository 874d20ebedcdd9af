/*
 * Session state: SesionActiva and Caducado flags, with Caduca kept as text.
 */
namespace QuataTia.DTOs.Impuestos;

public class ImpuestosConexionEstadoDTO
{
    public string Caduca { get; set; } = string.Empty;
    public bool Caducado { get; set; }
    public bool SesionActiva { get; set; }
}
