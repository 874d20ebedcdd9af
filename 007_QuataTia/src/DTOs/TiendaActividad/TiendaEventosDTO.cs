using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.TiendaActividad;

/// <summary>
/// Un evento que llega desde el portal.
/// </summary>
public class TiendaEventoPortalDTO
{
    /// <summary>
    /// Compared against the constants in TiendaEventoTipo; an empty string matches none of them.
    /// </summary>
    public string Tipo { get; set; } = "";
    public int? Cuenta { get; set; }
    public string? Codart { get; set; }
    public decimal? Cantidad { get; set; }
    public decimal? Importe { get; set; }
    /// <summary>
    /// Optional payload fields: which ones are filled depends on Tipo, so every one is nullable.
    /// </summary>
    public int? Numint { get; set; }
    public string? Texto { get; set; }
    public int? Resultado { get; set; }
    public string? Datos { get; set; }
}

/// <summary>
/// El paquete de eventos que manda el portal: pantallas, búsquedas, filtros y ver
/// fichas de un tirón, todo en un solo request en vez de uno por clic.
/// </summary>
public class TiendaEventosPortalRequestDTO
{
    /// <summary>
    /// Starts empty, so a request with no events still has a list to loop over without a null
    /// check.
    /// </summary>
    public List<TiendaEventoPortalDTO> Eventos { get; set; } = [];
    public string? Origen { get; set; }
    public string? Dispositivo { get; set; }
}

/// <summary>
/// Los tipos de evento que entiende el registro de actividad del portal.
/// </summary>
public static class TiendaEventoTipo
{
    public const string Ingreso = "INGRESO";
    public const string Fallido = "FALLIDO";     // clave que no entró
    public const string Pantalla = "PANTALLA";   // pantallas del portal: Home, Inicio, etc.
    public const string Busqueda = "BUSQUEDA";
    public const string Filtro = "FILTRO";       // usó/limpió los criterios de una búsqueda filtrada
    public const string Ficha = "FICHA";
    public const string Agrega = "AGREGA";
    public const string Cantidad = "CANTIDAD";   // subió/bajó la cantidad de un renglón del carrito
    public const string Quita = "QUITA";
    public const string Rechazo = "RECHAZO";   // el cliente abrió el resumen y se arrepintió (no confirmó el pedido)
    public const string Pedido = "PEDIDO";
    public const string Cotiza = "COTIZA";       // mando el carrito por mail (cotización) en vez de pedir
    public const string Cliente = "CLIENTE";     // tocó un dato suyo (pestaña Mis datos)
    public const string Importa = "IMPORTA";     // importó un carrito desde un PDF o planilla
    public const string Anuncio = "ANUNCIO";     // tocó un anuncio de la pantalla de inicio (promociones, novedades, destacados de esta semana)
    public const string Descarga = "DESCARGA";   // abrió/descargó un adjunto (catálogo, documento, lista de precios) de la lista "Para tener a mano"
    public const string Error = "ERROR";         // el portal vio un error con un contexto (qué estaba haciendo)
    public const string Aviso = "AVISO";         // el portal decidió no mandarle un pedido al vendedor, con el motivo

    /// <summary>Lo que el portal puede mandar: el resto se registra solo en el backend.</summary>
    public static readonly IReadOnlySet<string> DelPortal = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        Pantalla, Filtro, Ficha, Rechazo, Cotiza, Cliente, Importa, Anuncio, Descarga, Error,
    };
}
