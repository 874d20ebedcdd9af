using BE_Ws_Afip;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Afip;
using SabioDbContext;

namespace SabioAPI.Services.Afip;

#nullable enable

// Helpers del circuito WSLSP (Liquido Primario de Granos).
//
// El circuito usa el mismo login (WSAA) y certificado (parametro 'CAECERT') que el resto del sistema,
// pero los endpoints salen de la configuracion del PtoVta (parametro GENCAE{ptoVta}, Texto1 'wslsp'):
//   - Memo1: URL de los WS de AUTENTICACION (WSAA: homol = wsaahomo, prod = wsaa).
//   - Memo2: URL del WS de SERVICIO del circuito.
//   - Boole1 = Debug (true en homologacion), Numer1 = NroRUCA (ID del emisor que se completa en el envio).
static class WslspConexion
{
    public const long CuitTesting = 20251416088;

    // Entrada de parametros de un punto de venta: GENCAE{ptoVta}, con fallback al default GENCAE0000.
    public static ParametrosModel? Gencae(Dictionary<string, ParametrosModel> parametros, int ptoVta) =>
        parametros.TryGetValue($"GENCAE{ptoVta:D4}", out ParametrosModel? gencae)
        ? gencae
        : (parametros.TryGetValue("GENCAE0000", out ParametrosModel? defaults) ? defaults : null);

    // True si el punto de venta del run esta configurado con el circuito WSLSP (bandera por PtoVta en GENCAE).
    public static bool EsWslsp(Dictionary<string, ParametrosModel> parametros, int ptoVta) =>
        string.Equals((Gencae(parametros, ptoVta)?.Texto1 ?? string.Empty).Trim(), "wslsp", StringComparison.OrdinalIgnoreCase);

    // Resuelve la configuracion del circuito a partir de los parametros: certificado (CAECERT, único por CUIT y compartido
    // entre circuitos) y endpoints (GENCAE{ptoVta}, donde Texto1 indica el circuito). Los endpoints WSAA/WSLSP tambien pueden
    // venir por punto de venta en Memo1/Memo2, con fallback a las fijas. null si falta la configuracion.
    public static Config? Resolver(Dictionary<string, ParametrosModel> parametros, int ptoVta, bool testing, bool aceptaSinServicio = false)
    {
        // Without a non-empty certificate in CAECERT.Memo1 there is no configuration, whatever the
        // point of sale says.
        if (!parametros.TryGetValue("CAECERT", out ParametrosModel? certificado) || string.IsNullOrEmpty(certificado.Memo1))
            return null;
        // Point of sale 5 looks up GENCAE0005 first, then the default GENCAE0000.
        ParametrosModel? gencae = Gencae(parametros, ptoVta);
        if (gencae is null)
            return null;
        string circuito = (gencae.Texto1 ?? string.Empty).Trim().ToLowerInvariant();
        // Only "wslsp" is accepted, compared after trimming and lowercasing. An empty circuit is
        // accepted only when aceptaSinServicio is set; any other circuit yields null.
        if (circuito == "wslsp")
        {
            // el circuito se marco explicitamente con wslsp
        }
        else if (aceptaSinServicio && circuito == string.Empty)
        {
            // se acepta el punto de venta sin circuito configurado
        }
        else
            return null;

        // Testing selects the homologation hosts; otherwise production.
        string urlAuth = testing ? "https://wsaahomo.afip.gov.ar/ws/services/LoginCms" : "https://wsaa.afip.gov.ar/ws/services/LoginCms";
        string urlService = testing ? "https://fwshomo.afip.gov.ar/wslsp/LspService" : "https://serviciosjava.afip.gob.ar/wslsp/LspService";
        // por punto de venta (GENCAE{ptoVta}): Memo1 = WSAA, Memo2 = el WS del circuito, con fallback a las fijas
        if (gencae.Memo1 is not null && gencae.Memo1.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            urlAuth = gencae.Memo1.Trim();
        if (gencae.Memo2 is not null && gencae.Memo2.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            urlService = gencae.Memo2.Trim();

        // A missing Boole1 means production mode, and a missing Numer1 sends NroRuca 0.
        return new Config(
            certificado.Memo1,
            urlAuth,
            urlService,
            gencae.Boole1 ?? false,
            (long)(gencae.Numer1 ?? 0));
    }

    // Obtiene un ticket de acceso al WS de AUTENTICACION (WSAA): login con ticket contra la URL de autenticacion resuelta.
    public static Task<AfipTokenInfo> PedirTicketAsync(Config config, long cuit, bool testing) =>
        Task.Run(() =>
        {
            // The login call is synchronous, so it runs on the thread pool to keep the caller
            // awaitable.
            var loginTicket = new LoginTicket();
            // Debug mode is on if either the parameters or the run ask for it. PfxBase64 must be
            // valid Base64, or the conversion throws inside the task.
            loginTicket.ObtenerLoginTicketResponse(
                "wslsp",
                config.UrlAuth,
                Convert.FromBase64String(config.PfxBase64),
                config.Debug || testing,
                cuit.ToString(),
                string.Empty);
            return new AfipTokenInfo(loginTicket.Token, loginTicket.Sign, loginTicket.ExpirationTime);
        });

    // CUIT del emisor: el de la empresa (Empresas.Cuit), solo los digitos; 0 si no tiene CUIT cargado.
    public static async Task<long> ObtenerCuitEmpresaAsync(SabioDbContext.SabioDbContext db, CancellationToken ct)
    {
        // Takes the first company row returned. With no rows the null CUIT becomes 0.
        string? cuitEmpresa = await db.Empresas.AsNoTracking()
            .Select(e => e.Cuit)
            .FirstOrDefaultAsync(ct);
        return SoloDigitos(cuitEmpresa);
    }

    /// <summary>
    /// Keeps only the digits and parses them, e.g. "20-12345678-9" gives 20123456789. Null, empty
    /// or digit-less input gives 0, and so do more digits than a long can hold.
    /// </summary>
    public static long SoloDigitos(string? cuit) =>
        long.TryParse(new string((cuit ?? string.Empty).Where(char.IsDigit).ToArray()), out long res) ? res : 0;

    // Convierte los errores del WS ('codigo' y 'descripcion') a 'MensajeAfipDTO' ('codigo-descripcion').
    public static List<MensajeAfipDTO> Errores(WSLSP.CodigoDescripcion[] errores) =>
        [.. (errores ?? []).Select(e => new MensajeAfipDTO(int.TryParse(e.codigo, out int c) ? c : 0, e.codigo + "-" + e.descripcion))];

    // Conexion al circuito WSLSP lista para usar: cert + URLs + NroRUCA, resueltos a partir de los parametros del punto de venta.
    public sealed record Config(string PfxBase64, string UrlAuth, string UrlService, bool Debug, long NroRuca);
}
