using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.MercadoLibre;

// La integración con MercadoLibre: la conexión, la reputación y los avisos.

// ---- Cuenta --------------------------------------------------------------------------------
public class MercadoLibreReputacionDTO
{
    public string? Nivel { get; set; }
    public string? Medalla { get; set; }
    public int Ventas { get; set; }
    /// <summary>
    /// Rates that MercadoLibre may leave out; null means no data, not zero.
    /// </summary>
    public decimal? Reclamos { get; set; }
    public decimal? Demoras { get; set; }
    public decimal? Cancelaciones { get; set; }
}

public class MercadoLibreCuentaDTO
{
    /// <summary>
    /// A long, because MercadoLibre user ids can be larger than an int can hold.
    /// </summary>
    public long Id { get; set; }                                         // el id de MercadoLibre de la cuenta
    public string Nickname { get; set; } = string.Empty;                 // lo que la web muestra para reconocerla
    public string? Nombre { get; set; }                                  // razón social / nombre completo
    public string? Sitio { get; set; }                                   // el MLA, el MLC...
    public string? Perfil { get; set; }
    public string? Mail { get; set; }
    public bool UserProducts { get; set; }
    public string? MercadoEnvios { get; set; }
    public bool Multiorigen { get; set; }
    public List<string> ModosEnvio { get; set; } = new();
    public List<string> Bloqueos { get; set; } = new();
    public MercadoLibreReputacionDTO Reputacion { get; set; } = new();
    public DateTime LeidaEl { get; set; }
    public DateTime ConectadaEl { get; set; }
    public string? ConectadaPor { get; set; }
}

// ---- Avisos --------------------------------------------------------------------------------
public class MercadoLibreAvisosDTO
{
    public string? Direccion { get; set; }
    public bool Registrada { get; set; }
    public string? Problema { get; set; }
    public DateTime? UltimoAviso { get; set; }
    /// <summary>
    /// How many notifications are waiting to be processed.
    /// </summary>
    public int EnCola { get; set; }
}

// ---- Diagnóstico ---------------------------------------------------------------------------
public class MercadoLibreEstadoDTO : ResponseModelDTO
{
    public MercadoLibreEstado Estado { get; set; }
    public MercadoLibreCuentaDTO? Cuenta { get; set; }
    public MercadoLibreAvisosDTO? Avisos { get; set; }
    public int MovimientosHoy { get; set; }
    public int ErroresHoy { get; set; }
    public MercadoLibreTrabajoDTO? Trabajo { get; set; }

    // El motivo del estado, en lenguaje del operador.
    public string? Motivo { get; set; }
}

// La dirección para autorizar la cuenta.
public class MercadoLibreConectarDTO : ResponseModelDTO
{
    /// <summary>
    /// Null when no authorization link could be built.
    /// </summary>
    public string? Url { get; set; }
}

public class MercadoLibreConfirmarRequestDTO
{
    /// <summary>
    /// The code received after authorization, which the server exchanges to link the account.
    /// </summary>
    public string? Codigo { get; set; }
}

public class MercadoLibreMensajeDTO : ResponseModelDTO
{
    public string? Mensaje { get; set; }
}
