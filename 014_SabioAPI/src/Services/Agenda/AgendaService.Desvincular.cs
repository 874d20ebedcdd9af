/*
 * Removes every link of one type from a reminder and from all the other rows in its batch, and
 * holds the static settings and caches this class uses. DesvincularAsync resolves the caller's
 * alias and user, then loads the row with EventoPropioAsync, which also checks ownership. It then
 * rewrites the JSON payload in each batch row's Detall column and saves once. Afterwards it
 * re-reads the batch and publishes it. The caches keyed by alias ignore case, but
 * ClientesPorEmpresa uses the default comparer, so its keys are case-sensitive.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Agenda;
using QuataTia.DTOs.DTOModels;
using SabioDbContext;

namespace SabioAPI.Services.Agenda;

/// <summary>
/// El servicio va en trozos: este desata un vínculo de un recordatorio y
/// guarda los datos que comparten los demás trozos.
/// </summary>
public sealed partial class AgendaService : ServiceErrorBase, IAgendaService
{
    /// <summary>
    /// Errors are returned inside the response through Fallar rather than thrown. Only a
    /// cancellation that the caller requested gets its own message.
    /// </summary>
    public async Task<AgendaRespuestaDTO> DesvincularAsync(int numero, AgendaVinculo tipo,
        CancellationToken ct)
    {
        var salida = new AgendaRespuestaDTO();
        try
        {
            var (alias, usuario) = Contexto();
            // A null alias means the caller cannot be resolved, so no database is opened.
            if (alias is null)
                return Fallar(salida, CreateUnauthorizedError("No se pudo identificar la empresa o el usuario."));

            // The context is per alias and is disposed when the method returns, after Mapear has
            // used the loaded row.
            using var db = dbFactory.CreateDbContext(alias);

            // When fila is null the error is always set, which is why the null-forgiving error! is
            // used.
            var (fila, error) = await EventoPropioAsync(db, numero, usuario, ct);
            if (fila is null) return Fallar(salida, error!);

            // El lote se desata entero: soltar el vínculo de una fila y no de
            // sus hermanas lo dejaba repetido en las otras.
            foreach (var hermana in await FilasDelLoteAsync(db, fila))
            {
                var pl = LeerPayload(hermana.Detall);
                // Rows whose payload cannot be read are left untouched rather than failing the
                // whole batch.
                if (pl is null) continue;

                // All links of the given type are dropped, including duplicates. For example,
                // links [Cliente 5, Ticket 9, Cliente 7] unlinked by Cliente leave [Ticket 9].
                pl.V = VinculosJson(LeerVinculos(pl).Where(v => v.Tipo != tipo));
                pl.Lk = 0; // ya no viajan juntas
                hermana.Detall = Serializar(pl);
            }

            // One save covers every changed row, so the batch is committed together.
            await db.SaveChangesAsync(ct);

            // Se publica el lote entero para que ninguna fila siga viéndose atada.
            Publicar(alias, await FilasDelLoteAsync(db, fila), usuario);

            // The result is mapped from the row found by number, not from the rows that were
            // published.
            salida.Item = Mapear(fila, usuario, alias);
            salida.Mensaje = "Listo: el evento ya no está atado.";
            return salida;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // An OperationCanceledException from any other source falls through to the general
            // handler. That handler logs it and reports a 500.
            return Fallar(salida, CreateParameterError("Se cortó el pedido."));
        }
        catch (Exception ex)
        {
            // The log line names the reminder number so the failure can be traced.
            Registrar(ex, $"soltar el recordatorio N° {numero}");
            return Fallar(salida, CreateGenericError(
                "No se pudo soltar el evento. Si vuelve a pasar, avisale al administrador.", ex, 500));
        }
    }

    /// <summary>
    /// El recordatorio, por su N° de protocolo, releído de la base.
    /// </summary>
    private async Task<(AlertasModel? Fila, ErrorModelDTO? Error)> EventoPropioAsync(
        SabioDbContext.SabioDbContext db, int numero, int usuario, CancellationToken ct)
    {
        // The lookup is by Numero alone. The checks below decide whether the row belongs to this
        // feature and this user.
        var fila = await db.Alertas.FirstOrDefaultAsync(a => a.Numero == numero, ct);
        // A row with a different Priori is reported as not found, as is a row whose payload does
        // not parse.
        if (fila is null || fila.Priori != Marca || LeerPayload(fila.Detall) is null)
            return (null, CreateNotFoundError("Ese evento ya no existe."));

        // Solo el emisor o el destinatario.
        if (fila.Usuari != usuario && fila.Propie != usuario)
            return (null, CreateUnauthorizedError("Ese evento no es tuyo: lo ata quien lo creó o a quien le llegó."));

        // Matching either Usuari or Propie is enough.
        return (fila, null);
    }

    private static readonly TimeSpan VentanaAviso = TimeSpan.FromHours(24);

    /// <summary>
    /// GetCultureInfo returns a cached read-only culture. Formatting with it does not depend on the
    /// server's thread culture.
    /// </summary>
    private static readonly CultureInfo Ar = CultureInfo.GetCultureInfo("es-AR");

    // Las acciones que puede mandar el aviso: solo estas dos.
    private static readonly IReadOnlyList<(string Clave, string Rotulo)> AccionesAviso =
    [
        ("hecho", "✓ Hecho"),
        ("hora", "En 1 hora"),
    ];

    // Dominios ya resueltos en este proceso, con su resultado.
    private static readonly
        ConcurrentDictionary<string, bool> DominiosVistos =
        new(StringComparer.OrdinalIgnoreCase);

    private const decimal Completado = 100m;

    /// <summary>
    /// WhenWritingDefault drops properties at their default value, such as 0, false or null. A
    /// Payload with Lk = 0 therefore writes no Lk key. Reading ignores name case, and the relaxed
    /// encoder leaves accented letters and symbols like ✓ unescaped.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault,
        PropertyNameCaseInsensitive = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>Por qué pantallas se entra a cada vínculo.</summary>
    private static readonly Dictionary<AgendaVinculo, string[]> PantallasVinculo = new()
    {
        [AgendaVinculo.Cliente] = AgendaPantallas.CuentaCorriente,
        [AgendaVinculo.Comprobante] = ["ConsultaComprobantes"],
        [AgendaVinculo.Usuario] = ["GestionUsuarios"],
        [AgendaVinculo.Vendedor] = ["ConsultaComprobantes", "FrmVenCom", "FrmCobPag", "MovimientosDeStock"],
        [AgendaVinculo.Ticket] = ["CrmChat"]
    };

    /// <summary>
    /// Each alias, compared ignoring case, has its own set of channels keyed by Guid.
    /// </summary>
    private static readonly ConcurrentDictionary<string,
        ConcurrentDictionary<Guid, Channel<bool>>> Oyentes =
        new(StringComparer.OrdinalIgnoreCase);

    // Seguimientos abiertos por alias, con el momento en que se armó la lista.
    private static readonly ConcurrentDictionary<string,
        (List<SeguimientoAbierto> Arman, DateTime Cuando)> Seguimientos =
        new(StringComparer.OrdinalIgnoreCase);

    private static readonly TimeSpan VidaSeguimientos = TimeSpan.FromMinutes(10);

    // Los clientes de contacto de cada usuario, con el momento de la consulta.
    private static readonly ConcurrentDictionary<string,
        (List<int> Clientes, DateTime Cuando)> ClientesContacto =
        new(StringComparer.OrdinalIgnoreCase);

    private static readonly TimeSpan VidaClientesContacto = TimeSpan.FromMinutes(5);

    // Los clientes de una empresa, después de la primera consulta.
    private static readonly ConcurrentDictionary<string,
        (DateTime Cuando, List<(int Numero, string Nombre)> Datos)> ClientesPorEmpresa = new();

    /// <summary>
    /// Null becomes an empty string before encoding, so "&lt;b&gt;" becomes "&amp;lt;b&amp;gt;" and
    /// null becomes "". The three helpers below do exactly the same.
    /// </summary>
    internal static string HtmlDeCodigo(string? c) => WebUtility.HtmlEncode(c ?? string.Empty);

    internal static string HtmlDeTexto(string? t) => WebUtility.HtmlEncode(t ?? string.Empty);

    internal static string HtmlDeTitulo(string? t) => WebUtility.HtmlEncode(t ?? string.Empty);

    internal static string HtmlDeNombre(string? t) => WebUtility.HtmlEncode(t ?? string.Empty);

    /// <summary>
    /// This is the object read from and written back to an alert's Detall text by LeerPayload and
    /// Serializar.
    /// </summary>
    internal sealed class Payload
    {
        public AgendaRepeticion R { get; set; }
        public List<int>? D { get; set; }
        public DateTime A { get; set; }
        public int Av { get; set; }
        public bool Pm { get; set; }
        public List<string>? M { get; set; }
        public bool Pw { get; set; }
        public string? N { get; set; }
        public int G { get; set; }
        public string? U { get; set; }
        public List<VinculoJson>? V { get; set; }
        /// <summary>
        /// DesvincularAsync sets this to 0 on every row of the batch it unlinks.
        /// </summary>
        public int Lk { get; set; }
        public int Du { get; set; }
        public string? C { get; set; }
        public string? W { get; set; }
        public int Lo { get; set; }
        public int F { get; set; }
        public bool Mu { get; set; }
        public int In { get; set; }
        public int Ic { get; set; }
        public DateTime? It { get; set; }
        public int As { get; set; }
        public bool Ia { get; set; }
        public DateTime? Pa { get; set; }
        public int Pv { get; set; }
        public int Pi { get; set; }
        public bool Mv { get; set; }
        public int Sq { get; set; }
        public string? Ri { get; set; }
        public string? Rp { get; set; }
        public string? Sb { get; set; }
        public string? Sc { get; set; }
        public bool Iv { get; set; }
        public int Un { get; set; }
        public int Li { get; set; }
        public string? Lc { get; set; }
        public short Lt { get; set; }
    }

    /// <summary>
    /// This is one entry of Payload.V, rebuilt by VinculosJson after filtering.
    /// </summary>
    internal sealed class VinculoJson
    {
        public int T { get; set; }
        public int I { get; set; }
        public string? C { get; set; }
        public short K { get; set; }
    }

    private sealed class PayloadCrm
    {
        public int T { get; set; }
        public string? M { get; set; }
    }

    /// <summary>
    /// Being a record, two entries with the same four values compare equal.
    /// </summary>
    private sealed record SeguimientoAbierto(int Numero, string Titulo, string Buzon, string Conversacion);
}
