/*
 * Describes server jobs for the playground (their kind, state, progress and timing), a summary of
 * a database structure comparison, and the Vitrina demos with their rubros, the upload receipt and
 * the request that creates or edits a demo. Types named as responses inherit ResponseModelDTO and
 * wrap a job, a job list, an upload or the Vitrina listing; the rest are plain payloads.
 * Collections start as empty lists, so a freshly built instance holds no null list.
 */
using QuataTia.DTOs.DTOModels;
namespace QuataTia.DTOs.Playground;

// ---- Un trabajo del servidor ----------------------------------------------------------------
public class PlaygroundTrabajoDTO
{
    public string Id { get; set; } = string.Empty;
    public string? Alias { get; set; }

    /// <summary>
    /// Seven known values for Tipo; Tipo itself is a plain string, so nothing in this type rejects
    /// any other value.
    /// </summary>
    public const string TipoPlantilla = "plantilla";
    public const string TipoEstructura = "estructura";
    public const string TipoDatos = "datos";
    public const string TipoRelevamiento = "relevamiento";
    public const string TipoCorte = "corte";
    public const string TipoMigracion = "migracion";
    public const string TipoVitrina = "vitrina";
    public string Tipo { get; set; } = string.Empty;                        // plantilla | estructura | datos | …
    public string Titulo { get; set; } = string.Empty;
    public string Creador { get; set; } = string.Empty;

    /// <summary>
    /// EnCola, Corriendo, Exito and Cancelado are independent flags; nothing here keeps them
    /// mutually exclusive, so the state has to be read from their combination.
    /// </summary>
    public bool EnCola { get; set; }                                       // pedido que aún no arrancó
    public bool Corriendo { get; set; }
    public bool Exito { get; set; }
    public bool Cancelado { get; set; }
    public string? Paso { get; set; }                                       // paso por el que va (solo mientras corre)
    public int? Porcentaje { get; set; }                                   // 0..100 (solo mientras corre); null = sin dato / indeterminado
    public string? Error { get; set; }
    /// <summary>
    /// Pedido is non-nullable and holds DateTime.MinValue if never set, while Inicio and Fin are
    /// nullable and can carry no value.
    /// </summary>
    public DateTime Pedido { get; set; }
    public DateTime? Inicio { get; set; }                                   // cuándo arrancó el proceso
    public DateTime? Fin { get; set; }
}

public class PlaygroundTrabajosResponseDTO : ResponseModelDTO
{
    public List<PlaygroundTrabajoDTO> Trabajos { get; set; } = new();
}

public class PlaygroundTrabajoResponseDTO : ResponseModelDTO
{
    public PlaygroundTrabajoDTO? Trabajo { get; set; }
}

// ---- Estructura de la base -----------------------------------------------------------------
public class PlaygroundEstructuraDTO
{
    public string Base { get; set; } = string.Empty;
    /// <summary>
    /// The counters are set independently; Fallidos and Muestra hold text entries whose count is
    /// not bound to any counter here.
    /// </summary>
    public int Cambios { get; set; }
    public int Faltan { get; set; }                                        // columnas por crear
    public int Difieren { get; set; }                                      // tipo o precisión distintos
    public int Aplicados { get; set; }
    public List<string> Fallidos { get; set; } = new();
    public List<string> Muestra { get; set; } = new();
}

// ---- Demos de la Vitrina -------------------------------------------------------------------
public class PlaygroundSubidaDTO : ResponseModelDTO
{
    public string Id { get; set; } = string.Empty;
    /// <summary>
    /// Recibidos is a long, so a value beyond the int limit of about 2.1 billion still fits.
    /// </summary>
    public long Recibidos { get; set; }                                     // cuánto llegó
}

public class PlaygroundVitrinaResponseDTO : ResponseModelDTO
{
    public bool Prendida { get; set; }                                      // la Vitrina funciona
    public List<PlaygroundVitrinaDemoDTO> Demos { get; set; } = new();
    public List<PlaygroundVitrinaRubroDTO> Rubros { get; set; } = new();
}

public class PlaygroundVitrinaDemoDTO
{
    public string Id { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public string Bajada { get; set; } = string.Empty;
    public string Rubro { get; set; } = string.Empty;
    public int Orden { get; set; }
    public DateTime Cargada { get; set; }
    public string Base { get; set; } = string.Empty;
    public string Usuario { get; set; } = string.Empty;
    public string Archivo { get; set; } = string.Empty;
    /// <summary>
    /// TamanoMb is an int in megabytes, unlike the long Recibidos of an upload.
    /// </summary>
    public int TamanoMb { get; set; }
    public int Pantallas { get; set; }
    public int PantallasDelRubro { get; set; }
    public bool Lista { get; set; }
    public string? Falta { get; set; }
}

public class PlaygroundVitrinaRubroDTO
{
    public string Id { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public string Bajada { get; set; } = string.Empty;
}

public class PlaygroundVitrinaDemoRequestDTO
{
    /// <summary>
    /// Every field except EsDeEjemplo is nullable, so a request can leave any of them unset; Orden
    /// as int? keeps 0 distinct from absent.
    /// </summary>
    public string? Id { get; set; }
    public string? Nombre { get; set; }
    public string? Bajada { get; set; }
    public string? Rubro { get; set; }
    public int? Orden { get; set; }
    /// <summary>
    /// Subida is a string, the same type as PlaygroundSubidaDTO.Id.
    /// </summary>
    public string? Subida { get; set; }
    public bool EsDeEjemplo { get; set; }
}
