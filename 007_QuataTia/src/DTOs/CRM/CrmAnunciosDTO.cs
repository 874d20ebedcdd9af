using System.Text.Json.Serialization;

namespace QuataTia.DTOs.CRM;

/// <summary>
/// Un clic de un anuncio de Facebook/Instagram que llevó a una conversación.
/// </summary>
public class CrmClicAnuncioDTO
{
    public int Numero { get; set; }
    public DateTime Fecha { get; set; }
    public string Canal { get; set; } = string.Empty;     // whatsapp | instagram | facebook
    public string? Tipo { get; set; }                     // lo que vino en el link (origen de la campaña)
    public string? Anuncio { get; set; }                  // el ad_id de la red
    public string? AnuncioNombre { get; set; }           // el nombre del anuncio, con «Conseguir datos del anuncio»
    public string? Titulo { get; set; }
    public string? Campana { get; set; }                  // el campaign_id
    public string? CampanaNombre { get; set; }           // el nombre de la campaña
    public string? Conjunto { get; set; }
    public string? ConjuntoNombre { get; set; }
    public string? Url { get; set; }
    public int? Ticket { get; set; }
    /// <summary>
    /// Only clicks with a fbclid can be reported back to Meta.
    /// </summary>
    public bool ConIdDeClic { get; set; }                 // vino un fbclid: se le puede avisar al Meta

    // Marcas del embudo: cuándo se le avisó al Meta.
    public DateTime? MetaLead { get; set; }
    public DateTime? MetaCompra { get; set; }

    // Cómo se ve el anuncio y la campaña en pantalla: el nombre real si se lo consiguió, si no
    // el título del link, si no el id.
    [JsonIgnore] public string NombreVisible => AnuncioNombre ?? Titulo ?? (Anuncio != null ? "#" + Anuncio : "sin nombre");
    /// <summary>
    /// Unlike NombreVisible, this stays null when there is neither a name nor an id.
    /// </summary>
    [JsonIgnore] public string? CampanaVisible => CampanaNombre ?? (Campana != null ? "#" + Campana : null);
}

/// <summary>
/// En qué punto del embudo está una persona que vino de un anuncio:
/// · escribió: mandó un mensaje — el Lead.
/// · calificado: dejó el contacto bien identificado.
/// · compro: hizo una compra.
/// </summary>
public static class CrmAnuncioEstado
{
    public const string Escribio = "escribio";
    public const string Calificado = "calificado";
    public const string Compro = "compro";

    /// <summary>
    /// Any value other than the two known states, including null, is shown as "Escribió".
    /// </summary>
    public static string Nombre(string estado) => estado switch
    {
        Compro => "Compró",
        Calificado => "Calificado",
        _ => "Escribió",
    };
}

/// <summary>
/// Los filtros de la página: las fechas y los desplegables.
/// </summary>
public class CrmAnunciosFiltroDTO
{
    public DateTime? Desde { get; set; }
    public DateTime? Hasta { get; set; }
    public string? Canal { get; set; }                 // whatsapp | instagram | facebook
    public string? Anuncio { get; set; }               // el ad_id (lo que manda el desplegable)
    public string? Campana { get; set; }               // el campaign_id
    /// <summary>
    /// Uses the CrmAnuncioEstado values.
    /// </summary>
    public string? Estado { get; set; }                // escribio | calificado | compro
}

/// <summary>
/// Una de las líneas del remarketing: la persona que nos vino de un anuncio, con su
/// anuncio, su campaña y sus datos de Meta.
/// </summary>
public class CrmPersonaAnuncioDTO
{
    public string Nombre { get; set; } = string.Empty;
    public string? Telefono { get; set; }
    public string? Mail { get; set; }
    public string? IdEnLaRed { get; set; }             // el id de la persona en la red
    public string Red { get; set; } = string.Empty;
    public string? Anuncio { get; set; }
    public string? AnuncioId { get; set; }
    public string? Campana { get; set; }
    public string? CampanaId { get; set; }
    public string? Origen { get; set; }
    public DateTime PrimerMensaje { get; set; }
    public string Estado { get; set; } = CrmAnuncioEstado.Escribio;
    public decimal? Importe { get; set; }              // de la venta
    public DateTime? FechaVenta { get; set; }
    public int? Ticket { get; set; }                   // para el link a la página de detalle
    public string? MetaNombre { get; set; }
    public string? MetaApellido { get; set; }
    public string? MetaPais { get; set; }
    public DateTime? CompraAvisadaMeta { get; set; }  // cuándo se le avisó la compra al Meta
    /// <summary>
    /// Seconds since the Unix epoch, kept alongside FechaVenta for sending to Meta.
    /// </summary>
    public long? VentaUnix { get; set; }               // la fecha de la venta en tiempo Unix
}

/// <summary>
/// La página «Personas de los anuncios»: las líneas del remarketing y las opciones completas
/// de los desplegables.
/// </summary>
public class CrmAnunciosPersonasDTO
{
    public List<CrmPersonaAnuncioDTO> Personas { get; set; } = new();
    public List<CrmAnuncioOpcionDTO> Anuncios { get; set; } = new();
    public List<CrmAnuncioOpcionDTO> Campanas { get; set; } = new();
}
