/*
 * Full detail of one ticket for display, covering account, contact, company and agent data,
 * channel, state, reason and relation numbers with their names, dates, phone and device
 * identifiers, history and the last message. Most strings default to empty, but CuentaTelefono and
 * EmpresaNombre have no initializer and are null until assigned. Numbers here are non-nullable, so
 * missing ones read as 0, unlike the nullable fields in TicketResumenDTO.
 */
namespace QuataTia.DTOs.CRM;

public class TicketDetalleDTO
{
    public int Actualizacion { get; set; }
    public string AgenteIAArmo { get; set; } = string.Empty;
    public string AgenteTomo { get; set; } = string.Empty;
    public string Alias { get; set; } = string.Empty;
    public string Asignado { get; set; } = string.Empty;
    public string Canal { get; set; } = string.Empty;
    public bool CanalNombre { get; set; }
    public string CanalOrigen { get; set; } = string.Empty;
    public string CaracteristicaEqual { get; set; } = string.Empty;
    public string Carrier { get; set; } = string.Empty;
    public bool Cerrado { get; set; }
    public string ContactoNombre { get; set; } = string.Empty;
    public string CuentaNombre { get; set; } = string.Empty;
    public int CuentaNumint { get; set; }
    public string CuentaTelefono { get; set; }
    public string Descripcion { get; set; } = string.Empty;
    public string DevextremeTicketId { get; set; } = string.Empty;
    public string Direccion { get; set; } = string.Empty;
    public int EmpresaCuenta { get; set; }
    public string EmpresaNombre { get; set; }
    public bool Estado { get; set; }
    public string EstadoNombre { get; set; } = string.Empty;
    public int EstadoNumero { get; set; }
    public int MotivoNumero { get; set; }
    public string MotivoNombre { get; set; } = string.Empty;
    public int Tiporelacion { get; set; }
    public string TiporelacionNombre { get; set; } = string.Empty;
    /// <summary>
    /// EmpresaNumint is the only nullable number in this class, so it can be absent while the other
    /// ids default to 0.
    /// </summary>
    public int? EmpresaNumint { get; set; }
    public bool ContactoAgendado { get; set; }
    public int AgenteNumero { get; set; }
    public string AgenteNombre { get; set; } = string.Empty;
    public string UltimoAgenteNombre { get; set; } = string.Empty;
    public DateTime FechaAlta { get; set; }
    public DateTime FechaApertura { get; set; }
    /// <summary>
    /// FechaCerrado is non-nullable, so a ticket whose close date was never set holds
    /// DateTime.MinValue here rather than null.
    /// </summary>
    public DateTime FechaCerrado { get; set; }
    /// <summary>
    /// HaceHoras is held as text, and nothing in this class computes it from the dates.
    /// </summary>
    public string HaceHoras { get; set; } = string.Empty;
    public string Historial { get; set; } = string.Empty;
    public string Iccid { get; set; } = string.Empty;
    public string Imei { get; set; } = string.Empty;
    public string Motivo { get; set; } = string.Empty;
    public int Numero { get; set; }
    public string Obsolmedorn { get; set; } = string.Empty;
    public string Precarga { get; set; } = string.Empty;
    public bool StaffAsignado { get; set; }
    public string StageTicket { get; set; } = string.Empty;
    public string Telefono { get; set; } = string.Empty;
    public string TextoUltimoMensaje { get; set; } = string.Empty;
    /// <summary>
    /// TicketId and TicketNumero are strings while Numero is an int, and none of the three is
    /// derived from another here, so each must be filled separately.
    /// </summary>
    public string TicketId { get; set; } = string.Empty;
    public string TicketNumero { get; set; } = string.Empty;
    public string Titulo { get; set; } = string.Empty;
    /// <summary>
    /// UltimaModificacion is a string here but a DateTime? in TicketResumenDTO, so mapping between
    /// the two needs a conversion.
    /// </summary>
    public string UltimaModificacion { get; set; } = string.Empty;
    public int UsuarioAlta { get; set; }
    public int UsuarioModifica { get; set; }
    public int VendedorCuenta { get; set; }
    public string ViaContacto { get; set; } = string.Empty;
    public bool ViaContactoNombre { get; set; }
    public string VistoPorAgente { get; set; } = string.Empty;
}
