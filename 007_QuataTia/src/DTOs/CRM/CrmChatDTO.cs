/*
 * Carries the request that opens a ticket from a chat, with data-annotation limits on the title,
 * description and initial message. It also carries the opening data that CrmAperturaTicketDTO
 * bundles, whose Detalle stays out of JSON.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.CRM;

public class CrearTicketRequestDTO
{
    /// <summary>
    /// Required rejects null, empty and whitespace-only text, so the empty default fails validation
    /// until a title is set.
    /// </summary>
    [Required(ErrorMessage = "El título es requerido")]
    [StringLength(250, ErrorMessage = "El título no puede exceder 250 caracteres")]
    public string Titulo { get; set; } = string.Empty;

    [StringLength(1024, ErrorMessage = "La descripción no puede exceder 1024 caracteres")]
    public string? Descripcion { get; set; }

    /// <summary>
    /// If the JSON omits Motivo, it keeps 1, just as Tiporelacion keeps 2 and Estado keeps 1 below.
    /// </summary>
    public int Motivo { get; set; } = 1;

    [Required(ErrorMessage = "La cuenta es requerida")]
    public int Cuenta { get; set; }

    // Opcional.
    public int? Contacto { get; set; }

    public int Tiporelacion { get; set; } = 2;

    public int Estado { get; set; } = 1;

    public int Agente { get; set; }
    public CrmAperturaTicketDTO? Apertura { get; set; }

    public bool SinAvisos { get; set; }

    [Required(ErrorMessage = "El mensaje inicial es requerido")]
    public string MensajeInicial { get; set; } = string.Empty;

    // El número del que escribe.
    public string? TelefonoWhatsApp { get; set; }

    // El canal por el que llegó el chat: "whatsapp" o "instagram".
    public string? Canal { get; set; }

    public string? Origen { get; set; }
}

// Los datos con que se abre un ticket.
public class CrmAperturaTicketDTO
{
    public int TicketNumero { get; set; }
    public string Titulo { get; set; } = string.Empty;
    public string? Tipo { get; set; }
    public string Cuenta { get; set; } = string.Empty;
    public bool ConSelrovik { get; set; }
    public string? EmpresaConsultada { get; set; }
    public bool DeLaWeb { get; set; }
    public string? Preferencia { get; set; }
    public string ArmadoPor { get; set; } = string.Empty;
    public List<int> Adjuntos { get; set; } = new();

    /// <summary>
    /// System.Text.Json neither writes nor reads Detalle, so after a round trip it is 0.
    /// </summary>
    [JsonIgnore]
    public int Detalle { get; set; }
}
