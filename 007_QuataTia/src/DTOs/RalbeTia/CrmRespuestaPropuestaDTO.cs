namespace QuataTia.DTOs.RalbeTia;

/// <summary>Circuito de respuestas del CRM: los textos guardados de una cuenta y lo que dijo el que responde.</summary>
public sealed class CrmRespuestaPropuestaDTO
{
    /// <summary>
    /// Ticket the proposed reply belongs to, for the account given by CuentaNumint.
    /// </summary>
    public int TicketNumero { get; set; }

    public int CuentaNumint { get; set; }

    public string CuentaNombre { get; set; }

    public string Texto { get; set; } = string.Empty;

    public List<CrmRespuestaAccionDTO> Acciones { get; set; } = new();

    /// <summary>Vendedor (usuario de UserSecurity) elegido en el pie de la ficha, a cuyo nombre se graba la respuesta.</summary>
    public int CodigoVendedor { get; set; }
}
