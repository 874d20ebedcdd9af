/*
 * Shapes a ticket exchanged with the front: the ticket as returned, with its account, contact,
 * agent, reasons, state and stored attachments, and the create request. Existing attachments are
 * referred to by Id and size, while new ones travel as base64 content; the request can also list
 * Ids of existing attachments to remove.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.CRM;

public class SelrovikTicketContactoDTO
{
    public int Numint { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public string? Telefono { get; set; }
    public bool Agendado { get; set; }
}

public class SelrovikTicketAdjuntoDTO
{
    public string Id { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public string? Tipo { get; set; }
    /// <summary>
    /// Bytes is a long, so attachment sizes above the int range fit.
    /// </summary>
    public long Bytes { get; set; }
}

public class SelrovikTicketArchivoNuevoDTO
{
    public string Nombre { get; set; } = string.Empty;
    public string? Tipo { get; set; }
    public string Base64 { get; set; } = string.Empty;
}

/// <summary>
/// Inherits ResponseModelDTO, so the same object also carries those response fields.
/// </summary>
public class SelrovikTicketDTO : ResponseModelDTO
{
    public string Id { get; set; } = string.Empty;
    public bool ASabio { get; set; }
    public string? Desde { get; set; }
    public string? Charla { get; set; }
    public int Cuenta { get; set; }
    public string? CuentaCuit { get; set; }
    public string CuentaNombre { get; set; } = string.Empty;
    public SelrovikTicketContactoDTO? Contacto { get; set; }
    public int AgenteNumero { get; set; }
    public string? AgenteNombre { get; set; }
    public string? Tipo { get; set; }
    public int Motivo { get; set; }
    /// <summary>
    /// Motivo holds a single number while Motivos lists CrmOpcionDTO options alongside it.
    /// </summary>
    public List<CrmOpcionDTO> Motivos { get; set; } = new();
    public string Titulo { get; set; } = string.Empty;
    public string Mensaje { get; set; } = string.Empty;
    public string Descripcion { get; set; } = string.Empty;
    public string? EmpresaConsultada { get; set; }
    public SelrovikTicketEstado Estado { get; set; }
    public List<SelrovikTicketAdjuntoDTO> Adjuntos { get; set; } = new();
    public int? TicketNumero { get; set; }
    public DateTime? Cuando { get; set; }
    public string? Detalle { get; set; }
}

public class SelrovikTicketCrearRequestDTO
{
    public int Motivo { get; set; }
    public string Titulo { get; set; } = string.Empty;
    public string Mensaje { get; set; } = string.Empty;
    public string Descripcion { get; set; } = string.Empty;
    /// <summary>
    /// New attachments and removals are separate lists, so one request can add and remove files.
    /// </summary>
    public List<SelrovikTicketArchivoNuevoDTO> Adjuntos { get; set; } = new();
    /// <summary>Ids de adjuntos existentes a quitar del ticket.</summary>
    public List<string> QuitarAdjuntos { get; set; } = new();
}
