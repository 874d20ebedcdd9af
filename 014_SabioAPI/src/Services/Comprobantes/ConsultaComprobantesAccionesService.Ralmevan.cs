/*
 * Holds the Ralmevan helpers of the voucher actions service: it reads connection settings from a
 * parameters record into a private config object, reformats stored voucher numbers into
 * branch-number text and a remito number, and posts camelCase JSON with an X-Api-Key header,
 * reducing the reply to a short status string. Failures are reported as a 400 response DTO through
 * ErrorRalmevan. PostRalmevanAsync does not validate its config, so the checks on BaseUrl and
 * ApiKey in ArmarConfigRalmevan are the only ones.
 */
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Comprobantes.ConsultaComprobantes;
using QuataTia.DTOs.DTOModels;
using SabioDbContext;

namespace SabioAPI.Services.Comprobantes;

public partial class ConsultaComprobantesAccionesService : IConsultaComprobantesAccionesService
{
    private sealed record FilaContexto(
        string? Compro,
        string? Tabla,
        short Tipcom,
        string? Nrocom = null,
        string? Observ = null,
        int? Ctacte = null,
        string? Error = null);

    /// <summary>
    /// Accepts an optional single letter and dash, then a branch of one to four digits and a number
    /// of one to eight digits separated by a dash, with spaces allowed around each part; "A - 6 -
    /// 5615" captures A, 6 and 5615.
    /// </summary>
    private static readonly Regex NroComPantallaRegex = new(
        @"^\s*(?:([A-Za-z])\s*-\s*)?(\d{1,4})\s*-\s*(\d{1,8})\s*$");

    private static readonly JsonSerializerOptions JsonRalmevan = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private sealed record ImpuestoNotaLiquidoRalmevan(string Tipo, string CodCpt, decimal Tasa, decimal Importe);

    /// <summary>
    /// Only the 21 and 10.5 rates map to a concept code; any other rate, including 0, yields null.
    /// </summary>
    private static string? CodCptIvaRalmevan(decimal tasa)
        => tasa == 21m ? "IVA001"
         : tasa == 10.5m ? "IVA002"
         : null;

    private static Dictionary<int, string> ParsearCodigosImpuestosRalmevan(string? memo)
    {
        var dict = new Dictionary<int, string>();
        // Entries are key-code pairs split on commas, semicolons or line breaks, so "3-iva1;5-x"
        // gives {3: "IVA1", 5: "X"}. An entry with no dash, more than one dash, a non-integer key
        // or a blank code is skipped, and a repeated key keeps the last code.
        foreach (var parte in (memo ?? "").Split(new[] { ',', ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var toks = parte.Split('-');
            if (toks.Length == 2 &&
                int.TryParse(toks[0].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var conf) &&
                !string.IsNullOrWhiteSpace(toks[1]))
                dict[conf] = toks[1].Trim().ToUpperInvariant();
        }

        return dict;
    }

    /// <summary>TEXTREFER/nroOrden: sucursal-número como se ve en la pantalla (00006-00005615).</summary>
    private static string ReferenciaSabio(string? nrocom)
    {
        if (string.IsNullOrWhiteSpace(nrocom))
            return "";
        var t = nrocom.Trim();
        // Only a 13-character value is reformatted: the first four characters are the branch, the
        // next eight the number, and the last is not read, so "0006000056151" becomes
        // "00006-00005615". Any other value comes back trimmed but otherwise unchanged.
        if (t.Length == 13 &&
            int.TryParse(t[..4], NumberStyles.Integer, CultureInfo.InvariantCulture, out var suc) &&
            int.TryParse(t.Substring(4, 8), NumberStyles.Integer, CultureInfo.InvariantCulture, out var num))
        {
            return $"{suc:00000}-{num:00000000}";
        }

        return t;
    }

    /// <summary>nrocuentaIntegracion: TEXTO2 si está informado; si no, el ctacte.</summary>
    private static string CuentaRalmevan(ConfigRalmevanApi cfg, int ctacte)
        => !string.IsNullOrWhiteSpace(cfg.NroCtaParam)
            ? cfg.NroCtaParam
            : ctacte.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Nro de remito: los ocho dígitos que siguen a los cuatro de sucursal (000600005615 → 5615).
    /// </summary>
    private static int NroRemitoRalmevan(string? nrocom)
    {
        if (string.IsNullOrWhiteSpace(nrocom))
            return 0;
        var t = nrocom.Trim();
        // Values shorter than 12 characters, or whose eight characters after the branch are not an
        // integer, give 0, so 0 also means no usable number.
        if (t.Length < 12 ||
            !int.TryParse(t.Substring(4, 8), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n))
        {
            return 0;
        }

        return n;
    }

    private static async Task<string> PostRalmevanAsync(ConfigRalmevanApi cfg, string path, object body)
    {
        var json = JsonSerializer.Serialize(body, JsonRalmevan);
        // A new client is created and disposed on each call, with a two-minute timeout; nothing
        // here catches exceptions, so network errors and timeouts reach the caller.
        using var cli = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };
        cli.DefaultRequestHeaders.TryAddWithoutValidation("X-Api-Key", cfg.ApiKey);
        var content = new StringContent(json, Encoding.UTF8, "application/json");
        var resp = await cli.PostAsync(cfg.BaseUrl + path, content);
        var body2 = await resp.Content.ReadAsStringAsync();
        // Non-success replies come back as text prefixed with "Error: " instead of an exception,
        // so callers must inspect the string; both branches pass through Truncar with a limit of
        // 250.
        if (!resp.IsSuccessStatusCode)
            return Truncar("Error: " + body2, 250);
        return string.IsNullOrWhiteSpace(body2) ? "OK." : Truncar(body2.Trim(), 250);
    }

    private sealed class ConfigRalmevanApi
    {
        public string BaseUrl { get; set; } = "";
        public string ApiKey { get; set; } = "";
        public string NroCtaParam { get; set; } = "";
        public string CodEmp { get; set; } = "";
        public string CodForPedido { get; set; } = "NP";
        public string CodForNota { get; set; } = "";
        public string NroDireccion { get; set; } = "";
        public Dictionary<int, string>? CodigosImpuestos { get; set; }
    }

    /// <summary>
    /// Arma la config Ralmevan: TEXTO1 = URL base; TEXTO2 = nro de cuenta (nrocuentaIntegracion);
    /// NRODIRECCION = dirección recibida; MEMO1 = ApiKey (X-Api-Key); MEMO2 = "codEmp",
    /// opcional ";codForPedido" (default "NP") y opcional ";codForNota".
    /// </summary>
    private static bool ArmarConfigRalmevan(ParametrosModel ralmevan, long nroDire, out ConfigRalmevanApi cfg, out string error)
    {
        // Trailing slashes are removed because PostRalmevanAsync appends the path by plain
        // concatenation.
        cfg = new ConfigRalmevanApi
        {
            BaseUrl = (ralmevan.Texto1 ?? "").Trim().TrimEnd('/'),
            ApiKey = (ralmevan.Memo1 ?? "").Trim(),
            NroCtaParam = (ralmevan.Texto2 ?? "").Trim(),
            NroDireccion = nroDire.ToString(CultureInfo.InvariantCulture),
        };
        error = "";

        var memo2 = (ralmevan.Memo2 ?? "").Trim();
        // Split always returns at least one element, so CodEmp is the text before the first
        // semicolon; "E01;;NC" gives CodEmp "E01", CodForPedido "NP" because the second part is
        // blank, and CodForNota "NC".
        var partes = memo2.Split(';');
        cfg.CodEmp = partes.Length > 0 ? partes[0].Trim() : "";
        cfg.CodForPedido = partes.Length > 1 && !string.IsNullOrWhiteSpace(partes[1])
            ? partes[1].Trim()
            : "NP";
        cfg.CodForNota = partes.Length > 2 && !string.IsNullOrWhiteSpace(partes[2])
            ? partes[2].Trim()
            : "";

        // The checks run in the order URL, ApiKey, codEmp and stop at the first failure; cfg is
        // already filled in even when false is returned.
        if (string.IsNullOrWhiteSpace(cfg.BaseUrl))
        {
            error = "APITUTTO.TEXTO1 no tiene la URL base de Ralmevan.";
            return false;
        }
        if (string.IsNullOrWhiteSpace(cfg.ApiKey))
        {
            error = "APITUTTO.MEMO1 no tiene la ApiKey de Ralmevan.";
            return false;
        }
        if (string.IsNullOrWhiteSpace(cfg.CodEmp))
        {
            error = "APITUTTO.MEMO2 debe informar codEmp (y opcionalmente ;codForPedido).";
            return false;
        }

        return true;
    }

    /// <summary>
    /// The same text goes into Mensaje and the error detail, with status code 400.
    /// </summary>
    private static ConsultaComprobanteRalmevanResponseDTO ErrorRalmevan(string detail)
        => new()
        {
            Success = false,
            Mensaje = detail,
            Error = new ErrorModelDTO { ErrorTitle = "Error", StatusCode = 400, Detail = detail }
        };

    private const decimal ToleranciaTotalRalmevan = 0.05m;
}
