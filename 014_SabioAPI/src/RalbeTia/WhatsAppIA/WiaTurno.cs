namespace SabioAPI.RalbeTia.WhatsAppIA;

using SabioAPI.Services.WhatsAppIA;
using QuataTia.DTOs.WhatsAppIA;

/// <summary>
/// El pizarrón de un turno: las herramientas del flujo escriben y leen acá.
/// </summary>
public sealed class WiaTurno
{
    /// <summary>Alias que conversa.</summary>
    public string Alias { get; set; } = string.Empty;

    public WiaLineaGuardada Linea { get; set; } = new();

    /// <summary>Política efectiva del turno.</summary>
    public WiaPoliticaDTO Politica { get; set; } = new();

    /// <summary>Identidad resuelta del contacto, o null si no se conoce.</summary>
    public WiaCliente? Cliente { get; set; }

    /// <summary>Parámetros de catálogo de la tienda.</summary>
    public WiaTienda? Tienda { get; set; }

    /// <summary>Mensaje del contacto tal como llegó (mostrarle al LLM qué preguntó).</summary>
    public string MensajeDelContacto { get; set; } = string.Empty;

    /// <summary>
    /// Allows one holder at a time, for tools that must not run concurrently within a turn.
    /// </summary>
    public SemaphoreSlim EnSerie { get; } = new(1, 1);

    /// <summary>Documentos a mandar al contacto después de la respuesta.</summary>
    public List<WiaEnvioDTO> Envios { get; } = new();

    public List<WiaTrazaDTO> Trazas { get; } = new();

    /// <summary>true = sesión de prueba.</summary>
    public bool Prueba { get; set; }

    /// <summary>
    /// Trace results are cut to 1500 characters plus an ellipsis; the lock keeps concurrent tool
    /// calls from corrupting the list.
    /// </summary>
    public void Anotar(string herramienta, string pedido, string resultado, bool error, string? politica = null)
    {
        lock (Trazas)
        {
            Trazas.Add(new WiaTrazaDTO
            {
                Herramienta = herramienta,
                Pedido = pedido,
                Resultado = resultado.Length > 1500 ? resultado[..1500] + "…" : resultado,
                Error = error,
                Politica = politica,
            });
        }
    }

    public void Mandar(string tipo, string nombre, string url)
    {
        lock (Envios)
        {
            // A repeated URL is ignored and at most 6 documents are queued per turn; extra calls
            // are silently dropped.
            if (Envios.Any(e => e.Url == url) || Envios.Count >= 6)
            {
                return;
            }

            Envios.Add(new WiaEnvioDTO { Tipo = tipo, Nombre = nombre, Url = url });
        }
    }
}
