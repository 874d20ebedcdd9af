namespace QuataTia.DTOs.RalbeTia;

using System.Text.Json.Serialization;
using QuataTia.DTOs.Consola;

/// <summary>Un empujón de Selrovik hacia el panel.</summary>
public sealed class SelrovikEnVivoDTO
{
    /// <summary>Latido.</summary>
    public const string Latido = "latido";

    /// <summary>Abre la burbuja del turno.</summary>
    public const string Turno = "turno";

    /// <summary>Un trabajo aceptado y corriendo sin que nadie espere esta línea.</summary>
    public const string Fondo = "fondo";

    /// <summary>
    /// Pushes news from an automation; Motivo and Automatizacion describe it.
    /// </summary>
    public const string Novedades = "novedades";

    /// <summary>"latido", "turno", "fondo" o "novedades".</summary>
    [JsonPropertyName("tipo")]
    public string Tipo { get; set; } = Latido;

    /// <summary>
    /// Present on "turno" and "fondo" events; a "latido" carries only Tipo.
    /// </summary>
    [JsonPropertyName("runId")]
    public string RunId { get; set; }

    [JsonPropertyName("sessionId")]
    public string SessionId { get; set; }

    /// <summary>Trabajo de fondo.</summary>
    [JsonPropertyName("trabajo")]
    public SelrovikTrabajoDeFondoDTO Trabajo { get; set; }

    [JsonPropertyName("chatId")]
    public string ChatId { get; set; }

    [JsonPropertyName("chatTitulo")]
    public string ChatTitulo { get; set; }

    [JsonPropertyName("motivo")]
    public string Motivo { get; set; }

    [JsonPropertyName("automatizacion")]
    public string Automatizacion { get; set; }
}

/// <summary>Un chat de la cuenta que un turno de fondo le escribió por su cuenta.</summary>
public sealed class SelrovikTrabajoDeFondoDTO
{
    [JsonPropertyName("chatId")]
    public string ChatId { get; set; }

    [JsonPropertyName("titulo")]
    public string Titulo { get; set; } = string.Empty;

    [JsonPropertyName("runId")]
    public string RunId { get; set; } = string.Empty;

    /// <summary>
    /// Running state of the job; Fin stays null until it ends.
    /// </summary>
    [JsonPropertyName("estado")]
    public SelrovikTrabajoEstado Estado { get; set; }

    [JsonPropertyName("paso")]
    public string Paso { get; set; }

    /// <summary>Cuándo arrancó.</summary>
    [JsonPropertyName("inicio")]
    public DateTimeOffset Inicio { get; set; }

    /// <summary>Null mientras va.</summary>
    [JsonPropertyName("fin")]
    public DateTimeOffset? Fin { get; set; }
}

/// <summary>Una planilla de un archivo de la sesión activa, por tramos.</summary>
public sealed class SelrovikPlanillaDTO
{
    /// <summary>
    /// Default rows per chunk; a request may ask for more, up to MaxFilasPorTramo.
    /// </summary>
    public const int FilasPorTramo = 5000;

    /// <summary>
    /// Upper bound per chunk, twice the default of 5000.
    /// </summary>
    public const int MaxFilasPorTramo = 10000;

    public string FileId { get; set; } = string.Empty;

    public string Nombre { get; set; } = string.Empty;

    /// <summary>
    /// Starts at 1; goes up when the file changes, so the client can tell when it has a stale copy.
    /// </summary>
    public int Version { get; set; } = 1;

    /// <summary>Hojas que el libro trae, en el orden que las trae.</summary>
    public List<string> Hojas { get; set; } = new();

    public string Hoja { get; set; } = string.Empty;

    /// <summary>Desde qué fila de la hoja se arma la tanda.</summary>
    public int Desde { get; set; }

    /// <summary>
    /// Rows in the whole sheet, not in this chunk; with Desde it tells whether more chunks remain.
    /// </summary>
    public int TotalFilas { get; set; }

    public List<SqlColumnMetaDTO> Columnas { get; set; } = new();

    /// <summary>
    /// Each row's values line up by position with Columnas.
    /// </summary>
    public List<object[]> Filas { get; set; } = new();

    public string Cambio { get; set; }

    public DateTime Actualizado { get; set; }

    /// <summary>
    /// True when nothing changed since the version the client already has; Filas may then be empty.
    /// </summary>
    public bool SinCambios { get; set; }
}

public sealed class SelrovikArchivoDeAdjuntoRequestDTO
{
    public string SessionId { get; set; } = string.Empty;

    /// <summary>Nombre de la etiqueta en la sesión activa del IDE.</summary>
    public string Archivo { get; set; } = string.Empty;
}

public sealed class SelrovikArchivoDeAdjuntoDTO
{
    public string FileId { get; set; } = string.Empty;

    public string Nombre { get; set; } = string.Empty;
}

/// <summary>Estado del canal WhatsApp del asistente Selrovik.</summary>
public sealed class SelrovikWhatsAppEstadoDTO
{
    public bool Disponible { get; set; }

    /// <summary>Por qué no, cuando Disponible es false.</summary>
    public string Motivo { get; set; }

    /// <summary>
    /// Whether a phone is linked; Telefono and Desde are null until it is.
    /// </summary>
    public bool Vinculado { get; set; }

    /// <summary>El teléfono que quedó vinculado, o null todavía.</summary>
    public string Telefono { get; set; }

    /// <summary>Cuándo quedó vinculado.</summary>
    public DateTime? Desde { get; set; }

    /// <summary>
    /// Number of the channel itself, as opposed to the user's Telefono.
    /// </summary>
    public string NumeroCanal { get; set; }
}
