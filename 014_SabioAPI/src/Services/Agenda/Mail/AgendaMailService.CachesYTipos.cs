/*
 * Holds the shared static state and small helpers for the agenda mail service.
 * CambiarLosQueEstanAsync reclassifies and relabels inbox messages already received from one
 * sender, and reaches the mail API only through the pedir delegate it is given. The static
 * concurrent dictionaries are process-wide string-keyed caches, many storing a value together with
 * the time it was stored, and each has a TimeSpan lifetime declared beside it. The nested classes
 * and records are the shapes of stored accounts, learned sorting and label settings. The remaining
 * helpers build Graph recipient arrays, date strings and Gmail filter bodies.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IdentityModel.Tokens.Jwt;
using System.IO.Compression;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Microsoft.IdentityModel.Tokens;
using RalbeTia.Sdk;
using UglyToad.PdfPig;
using QuataTia.DTOs.Agenda;
using ILoggerFactory = Microsoft.Extensions.Logging.ILoggerFactory;
using DocumentFormat.OpenXml.Packaging;
using Microsoft.Extensions.Options;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.Streaming;
using NPOI.XSSF.UserModel;

namespace SabioAPI.Services.Agenda.Mail;

public sealed partial class AgendaMailService : ServiceErrorBase, IAgendaMailService
{
    /// <summary>
    /// Pasa a Destacados u Otros, y a la etiqueta pedida, los mensajes de la bandeja de
    /// entrada que ya llegaron de una dirección. Devuelve cuántos se movieron y cuántos
    /// se etiquetaron.
    /// </summary>
    private static async Task<(int Movidos, int Etiquetados)> CambiarLosQueEstanAsync(Abierto b, string direccion, bool? otros, string? etiqueta, HashSet<string> nuestras, Func<HttpMethod, string, JsonNode?, Task<Respuesta>> pedir)
    {
        // Single quotes in the address are doubled so that an address such as o'neil stays inside
        // the OData string literal. The whole expression is then escaped for the query string.
        var filtro = Uri.EscapeDataString("from/emailAddress/address eq '" + direccion.Replace("'", "''") + "'");
        // Only this one page is read, up to 200 messages, and only the fields the loop compares
        // are requested.
        var lista = await pedir(HttpMethod.Get, $"{b.Base}/mailFolders/inbox/messages?$filter={filtro}&$select=id,inferenceClassification,categories&$top=200", null);
        // A failed listing is reported as nothing moved and nothing labelled.
        if (!lista.Ok)
            return (0, 0);

        int movidos = 0, etiquetados = 0;
        // A reply with no value array becomes an empty array, so the loop does nothing.
        var mensajes = lista.Json?["value"] as JsonArray ?? new JsonArray();
        foreach (var mensaje in mensajes)
        {
            var id = mensaje?["id"]?.GetValue<string>();
            if (string.IsNullOrEmpty(id))
                continue;

            var cuerpo = new JsonObject();
            // A null otros leaves the classification alone, true means "other" and false means
            // "focused". The class is sent only when it differs from the message's current one.
            var clase = otros is null ? null : otros.Value ? "other" : "focused";
            if (clase != null && mensaje!["inferenceClassification"]?.GetValue<string>() != clase)
                cuerpo["inferenceClassification"] = clase;

            var actuales = (mensaje!["categories"] as JsonArray ?? new JsonArray())
                .Select(c => c?.GetValue<string>())
                .Where(c => !string.IsNullOrEmpty(c))
                .Select(c => c!)
                .ToList();
            // Every category found in nuestras is dropped and etiqueta is appended. Example: with
            // actuales [Work, A], nuestras {A, B} and etiqueta B, nuevas becomes [Work, B].
            var nuevas = actuales.Where(c => !nuestras.Contains(c)).ToList();
            if (etiqueta != null)
                nuevas.Add(etiqueta);

            // Both lists are sorted and then compared without regard to case, so [A] against [a]
            // counts as unchanged and sends no categories.
            var cambiaEtiqueta = !nuevas.OrderBy(c => c).SequenceEqual(actuales.OrderBy(c => c), StringComparer.OrdinalIgnoreCase);
            if (cambiaEtiqueta)
                cuerpo["categories"] = new JsonArray(nuevas.Select(c => (JsonNode)c).ToArray());

            // When neither the class nor the categories change, no PATCH is sent.
            if (cuerpo.Count == 0)
                continue;

            // The update goes to /messages/{id} rather than through the inbox path, and the id is
            // escaped because it can contain URL characters.
            var respuesta = await pedir(HttpMethod.Patch, b.Base + "/messages/" + Uri.EscapeDataString(id), cuerpo);
            // A failed update is skipped silently and adds to neither count.
            if (!respuesta.Ok)
                continue;

            if (cuerpo.ContainsKey("inferenceClassification"))
                movidos++;
            // A change that only removes categories, when etiqueta is null, is not counted as
            // labelled.
            if (cambiaEtiqueta && etiqueta != null)
                etiquetados++;
        }

        return (movidos, etiquetados);
    }

    private static readonly ConcurrentDictionary<string, (string Json, DateTime Cuando)> Memorias = new(StringComparer.OrdinalIgnoreCase);
    private static readonly ConcurrentDictionary<string, string> Entradas = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Upper-case copies are built once, when the type is initialised.
    /// </summary>
    private static readonly string[] PantallasCuentaCorriente =
        AgendaPantallas.CuentaCorriente.Select(p => p.ToUpperInvariant()).ToArray();

    private static readonly ConcurrentDictionary<string, (bool Ok, DateTime Cuando)> VenCuentas = new(StringComparer.OrdinalIgnoreCase);
    private static readonly TimeSpan VidaVeCuentas = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Unlike most of these caches, the keys here are compared case-sensitively.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (List<MailDireccionDTO> Lista, DateTime Cuando)> Sugeridas = new(StringComparer.Ordinal);
    private static readonly TimeSpan VidaSugerencias = TimeSpan.FromSeconds(45);

    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Candados = new(StringComparer.OrdinalIgnoreCase);
    private static readonly JsonSerializerOptions JsonFila = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private static readonly ConcurrentDictionary<string, (string Json, DateTime Cuando)> Filas = new(StringComparer.OrdinalIgnoreCase);
    private static readonly ConcurrentDictionary<string, long> Grabaciones = new(StringComparer.OrdinalIgnoreCase);
    private static readonly TimeSpan VidaFila = TimeSpan.FromSeconds(30);

    /// <summary>
    /// The value flows with the async execution context, so a user forced in one request's flow is
    /// not seen by concurrent flows.
    /// </summary>
    private static readonly AsyncLocal<(string codigo, int id)?> UsuarioForzado = new();

    private static readonly ConcurrentDictionary<string, TurnoGraph> TurnosGraph = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keys are compared ordinally and case-sensitively.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (string Dueno, DateTime Cuando)> DuenosToken = new(StringComparer.Ordinal);

    private static readonly TimeSpan EsperaMaxGraph = TimeSpan.FromSeconds(10);

    private static readonly ConcurrentDictionary<string, IReadOnlyDictionary<string, string>> Conocidas = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Skips the first four characters and parses the rest. Example: "ABCD42" gives 42. Text that
    /// is not numeric, or a result of zero or less, gives 0. A code shorter than four characters
    /// makes AsSpan throw.
    /// </summary>
    internal static int IdDeCodigo(string codigo) => int.TryParse(codigo.AsSpan(4), out var id) && id > 0 ? id : 0;

    internal static JsonArray DestinatariosJson(IEnumerable<MailDireccionDTO>? lista) => new(lista?.Select(d => (JsonNode)new JsonObject
    {
        ["emailAddress"] = new JsonObject
        {
            ["address"] = d.Direccion.Trim(),
            ["name"] = string.IsNullOrWhiteSpace(d.Nombre) ? d.Direccion.Trim() : d.Nombre.Trim()
        }
    }).ToArray() ?? Array.Empty<JsonNode>());

    /// <summary>
    /// The invariant culture keeps "/" literal, because in a custom format "/" otherwise becomes
    /// the current culture's date separator.
    /// </summary>
    internal static string FechaGraph(DateTime d) => d.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// With otros set, the filter adds the promotions label and, when conSacar is true, removes the
    /// personal one. Otherwise it adds personal and, when conSacar is true, removes all four labels
    /// in PestanasOtros. The criteria match on the sender address.
    /// </summary>
    private static System.Text.Json.Nodes.JsonObject FiltroGmail(bool conSacar, bool otros, string direccion)
    {
        var accion = new System.Text.Json.Nodes.JsonObject { ["addLabelIds"] = new System.Text.Json.Nodes.JsonArray(otros ? "CATEGORY_PROMOTIONS" : "CATEGORY_PERSONAL") };
        if (conSacar)
            accion["removeLabelIds"] = otros ? new System.Text.Json.Nodes.JsonArray(System.Text.Json.Nodes.JsonValue.Create("CATEGORY_PERSONAL")) : new System.Text.Json.Nodes.JsonArray(PestanasOtros.Select(e => (System.Text.Json.Nodes.JsonNode)e).ToArray());
        return new System.Text.Json.Nodes.JsonObject { ["criteria"] = new System.Text.Json.Nodes.JsonObject { ["from"] = direccion }, ["action"] = accion };
    }

    /// <summary>Color "#RRGGBB" a sus componentes 0-255.</summary>
    internal static (int R, int G, int B) ColorRgb(string hex) => (Convert.ToInt32(hex.Substring(1, 2), 16), Convert.ToInt32(hex.Substring(3, 2), 16), Convert.ToInt32(hex.Substring(5, 2), 16));

    /// <summary>
    /// Holds an automatic flag, the last UTC time and the labels defined for an account.
    /// </summary>
    private sealed class OrdenCuenta
    {
        public bool Auto { get; set; }

        public DateTime? UltimoUtc { get; set; }

        public List<Etiqueta> Etiquetas { get; set; } = new();
    }

    private sealed class Etiqueta
    {
        public string Nombre { get; set; } = string.Empty;

        public string? Descripcion { get; set; }

        public string Color { get; set; } = "preset0";
    }

    /// <summary>
    /// Default-valued members are left out when writing, so false, 0 and null drop from the stored
    /// JSON. F is always written.
    /// </summary>
    private sealed class Recuerdo
    {
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public bool O { get; set; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? E { get; set; }

        public long F { get; set; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public bool C { get; set; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public int V { get; set; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public bool R { get; set; }
    }

    /// <summary>
    /// Shares the O and E names with Recuerdo, but F here is a DateTime rather than a long.
    /// </summary>
    private sealed class RecuerdoViejo
    {
        public bool O { get; set; }

        public string? E { get; set; }

        public DateTime F { get; set; }
    }

    private sealed class MemoriaOrden
    {
        public Dictionary<string, Dictionary<string, Recuerdo>> B { get; set; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// New instances start with V set to 2.
        /// </summary>
        public int V { get; set; } = 2;
    }

    private static readonly ConcurrentDictionary<string, byte> Avisados = new(StringComparer.OrdinalIgnoreCase);

    private static readonly ConcurrentDictionary<string, (string Alias, int Usuario, string Secreto, DateTime Expira)> Vigentes = new(StringComparer.Ordinal);

    private static readonly ConcurrentDictionary<string, SemaphoreSlim> TurnosGmail = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Pairs each Graph well-known folder name with a Gmail system label id and a display name,
    /// five entries in all.
    /// </summary>
    private static readonly (string Pest, string Id, string Nom)[] SistemaGmail =
    {
        ("inbox", "INBOX", "Bandeja de entrada"),
        ("drafts", "DRAFT", "Borradores"),
        ("sentitems", "SENT", "Enviados"),
        ("deleteditems", "TRASH", "Papelera"),
        ("junkemail", "SPAM", "Spam")
    };

    private static readonly ConcurrentDictionary<string, (string Token, DateTime Cuando)> TokensDelegados = new(StringComparer.OrdinalIgnoreCase);

    private static readonly ConcurrentDictionary<string, DateTime> Delegaciones = new(StringComparer.OrdinalIgnoreCase);
    private static readonly TimeSpan VidaDelegacion = TimeSpan.FromMinutes(30);

    private static readonly TimeSpan RenovarGmailAntes = TimeSpan.FromDays(2);

    private static readonly TimeSpan VidaEtiquetasGmail = TimeSpan.FromMinutes(5);
    /// <summary>
    /// These are the Gmail category labels other than CATEGORY_PERSONAL. FiltroGmail removes all of
    /// them when a sender is sent to personal.
    /// </summary>
    private static readonly string[] PestanasOtros = { "CATEGORY_PROMOTIONS", "CATEGORY_SOCIAL", "CATEGORY_UPDATES", "CATEGORY_FORUMS" };
    /// <summary>
    /// Holds 27 "#rrggbb" strings in the seven-character form that ColorRgb reads. Example:
    /// "#4a86e8" gives (74, 134, 232).
    /// </summary>
    private static readonly string[] ColoresGmail = { "#fb4c2f", "#ffad47", "#16a766", "#4a86e8", "#a479e2", "#f691b3", "#cc3a21", "#eaa041", "#149e60", "#3c78d8", "#8e63ce", "#e07798", "#ac2b16", "#cf8933", "#0b804b", "#285bac", "#653e9b", "#b65775", "#822111", "#a46a21", "#076239", "#1c4587", "#41236d", "#83334c", "#666666", "#434343", "#999999" };

    private static readonly ConcurrentDictionary<string, (Dictionary<string, string> Etiquetas, DateTime Cuando)> EtiquetasGmailVistas = new(StringComparer.OrdinalIgnoreCase);

    private static readonly ConcurrentDictionary<string, ConcurrentDictionary<string, (string Alias, int Usuario, string Buzon, DateTime Vence)>> Vigilados = new(StringComparer.OrdinalIgnoreCase);

    private static readonly ConcurrentDictionary<string, ulong> HistorialesGmail = new(StringComparer.OrdinalIgnoreCase);

    private static readonly TimeSpan EsperaBaja = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Sets the subscription lifetime at three days, with renewal 36 hours ahead and a 15-minute
    /// window for what counts as recent.
    /// </summary>
    private static readonly TimeSpan VidaSuscripcion = TimeSpan.FromDays(3);
    private static readonly TimeSpan RenovarAntes = TimeSpan.FromHours(36);
    private static readonly TimeSpan Reciente = TimeSpan.FromMinutes(15);

    private sealed partial record ConexionMail(string Direccion, string Nombre, AgendaOAuthTokens Tokens, bool Compartidos, bool Google = false);

    private sealed record Aprendido(string Direccion, bool Otros, string Etiqueta, bool Confirmado, bool Regla);

    private sealed class Guardado
    {
        public List<Cuenta> Cuentas { get; set; } = new();
    }

    private sealed class Cuenta
    {
        public string Id { get; set; } = string.Empty;

        public string Direccion { get; set; } = string.Empty;

        public string? Proveedor { get; set; }

        /// <summary>
        /// Derived from Proveedor and ignored by the serializer, so it is never stored and is
        /// recomputed after loading.
        /// </summary>
        [JsonIgnore]
        public bool Google => Proveedor == ProveedorGoogle;

        public string Nombre { get; set; }

        public AgendaOAuthTokens? Tokens { get; set; }

        public bool Compartidos { get; set; }

        public string? Firma { get; set; }

        public OrdenCuenta Orden { get; set; }

        public VigiaGmail? Gmail { get; set; }

        public List<Compartido> Buzones { get; set; } = new();

        public List<Suscripcion> EnVivo { get; set; } = new();
    }

    private sealed class Compartido
    {
        public string Direccion { get; set; } = string.Empty;

        public string? Nombre { get; set; }

        public VigiaGmail? Gmail { get; set; }

        public OrdenCuenta? Orden { get; set; }
    }

    /// <summary>
    /// Because it derives from InvalidOperationException, any handler for that type also catches
    /// it. Its message tells the user to shrink a signature or disconnect an account.
    /// </summary>
    private sealed class FilaLlenaException : InvalidOperationException
    {
        public FilaLlenaException()
            : base("No hay lugar para guardarlo: las cuentas de mail con sus firmas ocupan más de lo que entra. Achicá una firma (sin imágenes pegadas) o desconectá una cuenta que no uses.")
        {
        }
    }

    /// <summary>
    /// Disposing puts back the UsuarioForzado value saved at construction, including null, so
    /// wrapping a forced user in a using block restores the outer value when the block ends.
    /// </summary>
    private sealed class RestaurarUsuario : IDisposable
    {
        private (string codigo, int id)? _previo;

        public RestaurarUsuario((string codigo, int id)? previo) => _previo = previo;

        public void Dispose() => UsuarioForzado.Value = _previo;
    }
}
