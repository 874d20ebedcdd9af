/*
 * Data shapes exchanged between the agent chat screen and the server: chat summaries and stored
 * chat documents, the events the agent emits while it works, feedback votes, restored in-progress
 * turns, messages queued mid-turn, a snapshot of the open screen, the user's agent profile,
 * proposal type names, plans, the pase classes and attachment limits. Most classes are plain
 * property bags. The logic sits in two places. The AgentEventDTO fact readers turn loosely typed
 * JSON values into strings, ints, doubles or bulleted lists without throwing. AgentPropuestaTipos
 * maps its five canvas types to titles and icons.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuataTia.DTOs.RalbeTia
{
    /// <summary>Fila del selector de chats.</summary>
    public sealed class AgentChatResumenDTO
    {
        /// <summary>
        /// Id and Preview start empty, while Title and Mode start as "Nuevo chat" and "Asistente",
        /// so a summary built without data still shows those labels.
        /// </summary>
        public string Id { get; set; } = "";
        public string Title { get; set; } = "Nuevo chat";
        public string Mode { get; set; } = "Asistente";
        public string Preview { get; set; } = "";
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        public int MessageCount { get; set; }
        public bool EsBorrador { get; set; }
        public bool Fijado { get; set; }
        /// <summary>
        /// Automatizacion has no default and may stay null.
        /// </summary>
        public string Automatizacion { get; set; }
        public DateTime? NovedadEn { get; set; }
        /// <summary>
        /// NovedadEn is what SinLeer compares against LeidaEn. SinLeer is marked JsonIgnore, so it
        /// is never serialized and each side recomputes it from the two dates.
        /// </summary>
        public bool NovedadConProblema { get; set; }
        /// <summary>Hay una novedad posterior a la última lectura (o nunca se leyó).</summary>
        [JsonIgnore]
        public bool SinLeer => NovedadEn.HasValue
            && (!LeidaEn.HasValue || NovedadEn.Value > LeidaEn.Value);
        /// <summary>
        /// The comparison in SinLeer is strict. With NovedadEn 10:05 and LeidaEn 10:00 the chat is
        /// unread, and with both at 10:05 it is read. With LeidaEn null and any NovedadEn it is
        /// unread, and with NovedadEn null it is never unread.
        /// </summary>
        public DateTime? LeidaEn { get; set; }
        public bool Oculta { get; set; }
    }

    /// <summary>El JSON viaja como string: el cliente lo vuelve a parsear.</summary>
    public sealed class AgentChatDocumentoDTO
    {
        /// <summary>
        /// Initialized to a new summary, so a document built without one still exposes a Resumen
        /// with its defaults.
        /// </summary>
        public AgentChatResumenDTO Resumen { get; set; } = new();
        /// <summary>
        /// Kept as a string, so System.Text.Json writes it as one escaped string value rather than
        /// nested objects, and the receiver has to parse it again.
        /// </summary>
        public string Json { get; set; } = "";
    }

    /// <summary>Empresa que la máquina tiene configurada.</summary>
    public sealed class AgentEmpresaConsultaDTO
    {
        public string Alias { get; set; } = string.Empty;
        public string Nombre { get; set; } = string.Empty;
        /// <summary>
        /// Playground and Creada have no default and may be null.
        /// </summary>
        public string Playground { get; set; }
        public DateTime? Creada { get; set; }
    }

    /// <summary>Lo que el agente le cuenta a la pantalla mientras trabaja.</summary>
    public sealed class AgentEventDTO
    {
        /// <summary>
        /// The JsonPropertyName attributes fix the lowercase wire names whatever naming policy is
        /// in use, so renaming a C# property does not change the JSON contract.
        /// </summary>
        [JsonPropertyName("sessionId")]
        public string SessionId { get; set; } = string.Empty;

        [JsonPropertyName("turnId")]
        public string TurnId { get; set; } = string.Empty;

        [JsonPropertyName("type")]
        public string Type { get; set; } = string.Empty;

        [JsonPropertyName("seq")]
        public long Seq { get; set; }

        [JsonPropertyName("ts")]
        public DateTimeOffset Ts { get; set; }

        /// <summary>
        /// Keeps "User" when the incoming JSON omits the field.
        /// </summary>
        [JsonPropertyName("audience")]
        public string Audience { get; set; } = "User";

        [JsonPropertyName("text")]
        public string Text { get; set; }

        /// <summary>
        /// Each value stays a raw JsonElement, so numbers, strings, arrays and objects all
        /// deserialize. Fact, FactInt, FactDouble and FactLista read them and return an empty
        /// string or 0 instead of throwing when Facts is null or the key is missing.
        /// </summary>
        [JsonPropertyName("facts")]
        public Dictionary<string, JsonElement> Facts { get; set; }

        public string Fact(string key)
        {
            if (Facts == null || !Facts.TryGetValue(key, out var value)) return string.Empty;
            // String values come back unquoted through GetString. Any other kind returns the
            // element's raw text, so the number 12.50 yields "12.50" and an object yields its JSON
            // text. FactLista also uses this for non-array values.
            return value.ValueKind == JsonValueKind.String
                ? value.GetString() ?? string.Empty
                : value.ToString();
        }

        /// <summary>Números que llegan como entero, decimal o texto.</summary>
        public int FactInt(string key)
        {
            if (Facts != null && Facts.TryGetValue(key, out var value))
            {
                // Numbers are tried as int first, so any value that fits comes back exact.
                if (value.ValueKind == JsonValueKind.Number)
                {
                    if (value.TryGetInt32(out int n)) return n;
                    // A value beyond int but within long is clamped instead of wrapping, so
                    // 5000000000 becomes 2147483647 and -5000000000 becomes -2147483648.
                    if (value.TryGetInt64(out long big)) return (int)Math.Clamp(big, int.MinValue, int.MaxValue);
                    // Fractional numbers use Math.Round's default to-even rule, so 12.6 gives 13,
                    // 2.5 gives 2 and 3.5 gives 4.
                    if (value.TryGetDouble(out double d)) return (int)Math.Round(d);
                }
                // Non-number kinds such as the string "42" fall through to an invariant-culture
                // integer parse that accepts surrounding spaces and a sign, so " -7 " gives -7.
                // Text like "4.5" or "abc" fails and gives 0.
                if (int.TryParse(value.ToString(), System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out int parsed)) return parsed;
            }
            // A null Facts, a missing key or an unparsable value all give 0, which cannot be told
            // apart from a real 0.
            return 0;
        }

        /// <summary>Los factores llegan como número o texto ("0.35") según cómo
        /// hayan viajado; así los dos llegan igual.</summary>
        public double FactDouble(string key)
        {
            if (Facts == null || !Facts.TryGetValue(key, out var value)) return 0;
            // JSON numbers are read directly. A string such as "0.35" goes through an
            // invariant-culture Float parse and yields 0.35, while "0,35" fails that parse and
            // yields 0.
            if (value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out double n)) return n;
            return double.TryParse(value.ToString(), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double parsed) ? parsed : 0;
        }

        /// <summary>Una lista como texto, un elemento por renglón con viñeta;
        /// si no es lista, el texto tal cual.</summary>
        public string FactLista(string key)
        {
            if (Facts == null || !Facts.TryGetValue(key, out var value)) return string.Empty;
            // Anything that is not an array is returned through Fact, so a plain string comes back
            // unchanged and without a bullet.
            if (value.ValueKind != JsonValueKind.Array) return Fact(key);
            // Each element is read as text, blank ones are dropped, and the rest are trimmed and
            // prefixed with "• ". For ["a", " b ", ""] the result is "• a\n• b", and an empty
            // array gives an empty string.
            var items = value.EnumerateArray()
                .Select(item => item.ValueKind == JsonValueKind.String ? item.GetString() : item.ToString())
                .Where(item => !string.IsNullOrWhiteSpace(item))
                .Select(item => "• " + item!.Trim());
            return string.Join('\n', items);
        }
    }

    /// <summary>
    /// Arriba and Abajo give the two vote strings for Valor, and MaxComentario gives 300 for
    /// Comentario. This class applies none of them to its own properties.
    /// </summary>
    public sealed class AgentFeedbackDTO
    {
        public const string Arriba = "up";
        public const string Abajo = "down";
        public const int MaxComentario = 300;

        /// <summary>
        /// SessionId has no default and may be null, unlike TurnId and Valor, which start empty.
        /// </summary>
        public string SessionId { get; set; }
        public string TurnId { get; set; } = string.Empty;
        public string Valor { get; set; } = string.Empty;

        /// <summary>Por qué la votó abajo, cuando lo dice.</summary>
        public string Comentario { get; set; }
    }

    /// <summary>Lo que una restauración trae para la película de progreso.</summary>
    public sealed class AgentTurnoEnCursoDTO
    {
        /// <summary>
        /// Disparo keeps "usuario" when the JSON omits it. Fin is nullable, and Terminado and
        /// Cancelado are independent flags, so each has to be checked on its own.
        /// </summary>
        [JsonPropertyName("runId")]
        public string RunId { get; set; } = string.Empty;

        [JsonPropertyName("sessionId")]
        public string SessionId { get; set; } = string.Empty;

        [JsonPropertyName("turnId")]
        public string TurnId { get; set; } = string.Empty;

        [JsonPropertyName("pregunta")]
        public string Pregunta { get; set; } = string.Empty;

        [JsonPropertyName("disparo")]
        public string Disparo { get; set; } = "usuario";

        [JsonPropertyName("inicio")]
        public DateTimeOffset Inicio { get; set; }

        [JsonPropertyName("fin")]
        public DateTimeOffset? Fin { get; set; }

        [JsonPropertyName("terminado")]
        public bool Terminado { get; set; }

        [JsonPropertyName("cancelado")]
        public bool Cancelado { get; set; }

        [JsonPropertyName("eventos")]
        public int Eventos { get; set; }

        [JsonPropertyName("motivo")]
        public string Motivo { get; set; }
    }

    /// <summary>Un mensaje que el operador escribió mientras el agente trabajaba.</summary>
    public sealed class AgentMensajeEnColaDTO
    {
        /// <summary>
        /// Both fields start empty, so a message missing either one still deserializes with
        /// non-null strings.
        /// </summary>
        [JsonPropertyName("id")]
        public string Id { get; set; } = string.Empty;

        [JsonPropertyName("texto")]
        public string Texto { get; set; } = string.Empty;
    }

    public sealed class AgentMensajeEnColaRespuestaDTO
    {
        [JsonPropertyName("ok")]
        public bool Ok { get; set; }
    }

    /// <summary>Qué está mirando el usuario ahora mismo: pantalla abierta,
    /// filtros, grilla visible y los errores.</summary>
    public sealed class AgentPantallaActivaDTO
    {
        /// <summary>Código de la pantalla.</summary>
        public string Codigo { get; set; } = string.Empty;
        /// <summary>Nombre visible (p. ej. "Movimientos por cliente").</summary>
        public string Label { get; set; }
        public string Formul { get; set; }
        /// <summary>Query-string resumida de la pantalla.</summary>
        public string Parame { get; set; }
        /// <summary>Documento elegido en la grilla.</summary>
        public string Seleccion { get; set; }
        /// <summary>Lo que hay en pantalla ahora mismo: la grilla con
        /// sus filas, los filtros y los errores.</summary>
        public AgentPantallaFotoDTO Foto { get; set; }
    }

    /// <summary>
    /// All four lists start empty, so a snapshot can be iterated without null checks unless the
    /// JSON explicitly sets a list to null.
    /// </summary>
    public sealed class AgentPantallaFotoDTO
    {
        public List<AgentGrillaFotoDTO> Grillas { get; set; } = new();
        public List<string> Filtros { get; set; } = new();
        public List<AgentCampoFotoDTO> Campos { get; set; } = new();
        public List<AgentErrorFotoDTO> Errores { get; set; } = new();
    }

    public sealed class AgentGrillaFotoDTO
    {
        public List<string> Columnas { get; set; } = new();
        /// <summary>
        /// Each row is a list of strings. Total, Pagina and Paginas are plain ints carried as
        /// given, and nothing here ties them to the rows present.
        /// </summary>
        public List<List<string>> Filas { get; set; } = new();
        public int Total { get; set; }
        public int Pagina { get; set; }
        public int Paginas { get; set; }
        public string Busqueda { get; set; }
        public string Orden { get; set; }
    }

    public sealed class AgentCampoFotoDTO
    {
        public string Etiqueta { get; set; } = string.Empty;
        public string Valor { get; set; }
        public string Error { get; set; }
    }

    public sealed class AgentErrorFotoDTO
    {
        public DateTime Hora { get; set; }
        /// <summary>
        /// Tipo defaults to "error" and Mensaje to empty, while Titulo and Pantalla may stay null.
        /// </summary>
        public string Tipo { get; set; } = "error";
        public string Titulo { get; set; }
        public string Mensaje { get; set; } = string.Empty;
        public string Pantalla { get; set; }
    }

    /// <summary>Lo que el usuario puede hacer con el agente.</summary>
    public sealed class AgentPerfilDTO
    {
        /// <summary>
        /// The four lists start empty. Audio is a nullable bool, so null stays distinct from false.
        /// </summary>
        public List<string> Especialistas { get; set; } = new();
        public List<string> Capacidades { get; set; } = new();
        public List<string> Tools { get; set; } = new();
        public List<string> Pantallas { get; set; } = new();
        public bool PuedeUsar { get; set; }
        public bool PuedeModoAutonomo { get; set; }
        public bool Externo { get; set; }
        public bool? Audio { get; set; }
    }

    /// <summary>Nombres acordados para los tipos de propuesta, con
    /// íconos y títulos de los lienzos.</summary>
    public static class AgentPropuestaTipos
    {
        /// <summary>
        /// The constant values are the wire strings. TituloCanvas and IconoCanvas switch on them as
        /// constant patterns, so changing a value changes what those methods recognise.
        /// </summary>
        public const string Conciliacion = "conciliacion";
        public const string CargaFactura = "carga_factura";
        public const string CrmRespuesta = "crm_respuesta";
        public const string Informe = "informe";
        public const string Tablero = "tablero";
        public const string Usuarios = "usuarios";
        public const string Comprobantes = "comprobantes";
        public const string Configuracion = "configuracion";
        public const string Maestros = "maestros";
        public const string ListaPrecios = "lista_precios";
        public const string Evento = "evento";
        public const string Mail = "mail";
        public const string Ticket = "ticket";
        public const string Relevamiento = "relevamiento";
        public const string Version = "version";
        public const string Reversion = "reversion";

        /// <summary>
        /// Only five of the sixteen types count as canvases, compared ordinally and
        /// case-sensitively: "usuarios" is true, while "Usuarios" and null are false.
        /// </summary>
        public static bool EsCanvas(string tipo) =>
            string.Equals(tipo, Usuarios, StringComparison.Ordinal)
            || string.Equals(tipo, Comprobantes, StringComparison.Ordinal)
            || string.Equals(tipo, Configuracion, StringComparison.Ordinal)
            || string.Equals(tipo, Maestros, StringComparison.Ordinal)
            || string.Equals(tipo, ListaPrecios, StringComparison.Ordinal);

        /// <summary>
        /// Any other type, including null and non-canvas types like "informe", falls to "Borrador".
        /// A new canvas type therefore has to be added here and in EsCanvas together.
        /// </summary>
        public static string TituloCanvas(string tipo) => tipo switch
        {
            Usuarios => "Gestión de usuarios",
            Comprobantes => "Gestión de comprobantes",
            Configuracion => "Configuración del sistema",
            Maestros => "Cuentas y vendedores",
            ListaPrecios => "Lista de precios",
            _ => "Borrador",
        };

        /// <summary>
        /// Returns an icon name for each canvas type and "file-text" for everything else, following
        /// the same fallback rule as TituloCanvas.
        /// </summary>
        public static string IconoCanvas(string tipo) => tipo switch
        {
            Usuarios => "users",
            Comprobantes => "receipt",
            Configuracion => "settings",
            Maestros => "contact-round",
            ListaPrecios => "upload",
            _ => "file-text",
        };
    }

    /// <summary>
    /// Strings start empty and the three lists start as empty lists, so a plan read without those
    /// fields still has non-null members.
    /// </summary>
    public sealed class AgentPlanDTO
    {
        public int Revision { get; set; }
        public string Id { get; set; } = "";
        public string Titulo { get; set; } = "";
        public string Resumen { get; set; } = "";
        public string Markdown { get; set; } = "";
        public DateTime CreadoUtc { get; set; }
        public List<AgentPlanNoSeHaceDTO> NoSeHace { get; set; } = new();
        public List<AgentPlanDecisionDTO> Decisiones { get; set; } = new();
        public List<string> TarjetasConDecisiones { get; set; } = new();
    }

    public sealed class AgentPlanNoSeHaceDTO
    {
        public string Que { get; set; } = "";
        public string Motivo { get; set; } = "";
    }

    public sealed class AgentPlanDecisionDTO
    {
        public string Texto { get; set; } = "";
        public List<string> Opciones { get; set; } = new();
        public string Sobre { get; set; } = "";
    }

    /// <summary>
    /// The pase classes carry only strings, dates and flags. The request sends Alias, Url and an
    /// optional ServidorId, and AgentPaseRemotoDTO returns a Pase with its Vence time. The accepted
    /// pair sends a Pase and returns Aceptado, and the validation pair sends Id, Llave, Pase and
    /// Alias and returns Ok with Vence.
    /// </summary>
    public sealed class AgentPaseRemotoRequestDTO
    {
        public string Alias { get; set; } = string.Empty;
        public string Url { get; set; } = string.Empty;
        public string ServidorId { get; set; }
    }

    public sealed class AgentPaseRemotoDTO
    {
        public string Pase { get; set; } = string.Empty;
        public DateTime Vence { get; set; }
    }

    public sealed class AgentPaseAceptadoRequestDTO
    {
        public string Pase { get; set; } = string.Empty;
    }

    public sealed class AgentPaseAceptadoDTO
    {
        public bool Aceptado { get; set; }
    }

    public sealed class AgentPaseValidarRequestDTO
    {
        public string Id { get; set; } = string.Empty;
        public string Llave { get; set; } = string.Empty;
        public string Pase { get; set; } = string.Empty;
        public string Alias { get; set; } = string.Empty;
    }

    public sealed class AgentPaseValidadoDTO
    {
        public bool Ok { get; set; }
        public DateTime Vence { get; set; }
    }

    /// <summary>Lo mínimo que la pantalla necesita decidir sin mirar el motor:
    /// si puede adjuntar, cuántos y cuánto pesan como máximo cada uno.</summary>
    public sealed class AgentConfigDTO
    {
        /// <summary>
        /// MaxBytesPorAdjunto and MaxBytesPorAdjuntoSubido are separate long limits, so a caller
        /// has to pick the one that matches where the attachment goes.
        /// </summary>
        public int MaxAdjuntos { get; set; }
        public long MaxBytesPorAdjunto { get; set; }
        /// <summary>Tope por archivo subido al servidor.</summary>
        public long MaxBytesPorAdjuntoSubido { get; set; }
        public bool ModoEquipoSabio { get; set; }
    }
}
