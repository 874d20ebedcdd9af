/*
 * Compact ticket row for lists in which nearly every field is nullable, so a missing value stays
 * null instead of becoming empty or 0. Only Cerrado, EsperaRespuesta, EstadoNumero, Numero and
 * UltimoMensaje are non-nullable, and the dates are DateTime? rather than text.
 */
namespace QuataTia.DTOs.CRM;

public class TicketResumenDTO
{
    /// <summary>
    /// Asignado and ViaContacto are int? here but strings in TicketDetalleDTO, so the two classes
    /// do not map field by field.
    /// </summary>
    public int? Asignado { get; set; }
    public string? Canal { get; set; }
    public string? CaracteristicaEqual { get; set; }
    public string? Carrier { get; set; }
    public bool Cerrado { get; set; }
    /// <summary>El último mensaje es del cliente y nadie lo contestó todavía.</summary>
    public bool EsperaRespuesta { get; set; }
    public string? CuentaNombre { get; set; }
    public string? Direccion { get; set; }
    public string? Estado { get; set; }
    public string? EstadoNombre { get; set; }
    public int EstadoNumero { get; set; }
    public DateTime? FechaAlta { get; set; }
    public DateTime? FechaCerrado { get; set; }
    public DateTime? FechaUltimoMov { get; set; }
    public string? Iccid { get; set; }
    public string? Imei { get; set; }
    public int Numero { get; set; }
    public string? Obsolmedorn { get; set; }
    public string? Precarga { get; set; }
    public string? Telefono { get; set; }
    public string? TelefonoTipo { get; set; }
    public string? Titulo { get; set; }
    public DateTime? UltimaModificacion { get; set; }
    public string UltimoMensaje { get; set; } = string.Empty;
    public int? UltimoMensajeDetalle { get; set; }
    public int? UsuarioAlta { get; set; }
    public int? UsuarioModifica { get; set; }
    public int? ViaContacto { get; set; }
    public string? ViaContactoNombre { get; set; }
    /// <summary>
    /// VistoPorAgente is a bool? here, allowing a third unset state, while TicketDetalleDTO holds
    /// it as a string.
    /// </summary>
    public bool? VistoPorAgente { get; set; }
}
