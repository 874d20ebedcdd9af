namespace QuataTia.DTOs.CRM;

/// <summary>
/// Un ticket que hay que volver a mirar, y por qué quedó ahí.
/// La Clave la arma el servidor y la recibe de vuelta al correr una acción, así no calcula nada.
/// </summary>
public class CrmSeguimientoDTO
{
    /// <summary>El ticket al que se vuelve.</summary>
    public int TicketNumero { get; set; }

    /// <summary>
    /// The ticket's title as shown in the follow-up list.
    /// </summary>
    public string Titulo { get; set; } = string.Empty;

    /// <summary>
    /// The contact's name as written; this is what gets passed to CrmSeguimientoTextos.Armar.
    /// </summary>
    public string Contacto { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to Normal (3) when the server sends no priority.
    /// </summary>
    public int Prioridad { get; set; } = CrmPrioridades.Normal;

    /// <summary>Por qué está en la lista y no en otro lado.</summary>
    public CrmSeguimientoMotivo Motivo { get; set; }

    /// <summary>Desde cuándo está en este estado.</summary>
    public DateTime Desde { get; set; }

    /// <summary>Lo último de ida y vuelta del chat, para que el agente sepa de qué se trata sin abrir el ticket.</summary>
    public string? UltimoTexto { get; set; }

    /// <summary>Si ese último mensaje se lo mandó el agente.</summary>
    public bool UltimoEsNuestro { get; set; }

    /// <summary>
    /// The contact's reaction to the last message, if any; null when there was none.
    /// </summary>
    public string? Reaccion { get; set; }

    /// <summary>
    /// Whether the last message has already been read.
    /// </summary>
    public bool Leido { get; set; }

    /// <summary>Cuántos se acumularon.</summary>
    public int Cantidad { get; set; }

    /// <summary>En cuánto tiene que estar para cumplir el plazo comprometido para su prioridad.</summary>
    public int MinutosObjetivo { get; set; }

    /// <summary>Si está fuera de ese plazo.</summary>
    public bool FueraDePlazo { get; set; }

    /// <summary>La Clave de la acción. El agente no la compone: la mandamos nosotros y él nos la devuelve.</summary>
    public string Clave => $"{TicketNumero}|{(int)Motivo}|{Desde.Ticks}";
}
