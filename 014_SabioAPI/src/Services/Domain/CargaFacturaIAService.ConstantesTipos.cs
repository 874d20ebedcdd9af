using System.Globalization;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Microsoft.SemanticKernel.ChatCompletion;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using RalbeTia.Sdk;
using RalbeTia.Sdk.Events;
using QuataTia.DTOs.RalbeTia;
using SabioDbContext;
using Serilog;

namespace SabioAPI.Services.Domain;

/// <summary>
/// Carga de facturas de proveedor con IA: la IA lee la factura, propone el producto del
/// catálogo que corresponde a cada renglón y la propuesta se concilia contra la base.
/// </summary>
public sealed partial class CargaFacturaIAService : ServiceErrorBase, ICargaFacturaIAService
{
    // Tolerancia al contrastar la propuesta con el precio del catálogo.
    private static readonly decimal ToleranciaPrecio = 0.02m;

    /// <summary>
    /// Tolerance for whole-number source amounts, kept apart from ToleranciaPrecio so either can be
    /// tuned alone; both are currently 0.02.
    /// </summary>
    private static readonly decimal ToleranciaOrigenEntero = 0.02m;

    // Tokens alfanuméricos, con guiones, barras o puntos internos.
    private static readonly Regex Tokens = new(@"[A-Z0-9]+(?:[\-/.][A-Z0-9]+)*", RegexOptions.Compiled);
    /// <summary>
    /// Argentine culture, so amounts and dates are read with comma decimals and day-first order.
    /// </summary>
    private static readonly CultureInfo Cultura = CultureInfo.GetCultureInfo("es-AR");

    // El QR de AFIP/ARCA de la factura electrónica: el payload va en el parámetro "p" del link.
    private static readonly Regex QrUrl = new(@"https?://[a-z0-9.\-]*(?:afip|arca)\.gob\.ar/[^\s?]*\?p=([A-Za-z0-9_\-+/=%]+)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// True when the normalized VAT code equals a key exactly, or when the normalized name contains
    /// a key of four or more characters; shorter keys match only the code, so a key like "US"
    /// cannot hit inside an unrelated name.
    /// </summary>
    internal static bool CoincideMoneda(string codiva, string nombre, params string[] claves)
    {
        var iva = CargaFacturaLecturaDTO.NormalizarMoneda(codiva);
        var nom = CargaFacturaLecturaDTO.NormalizarMoneda(nombre);
        return claves.Any(k => iva == k)
            || claves.Any(k => k.Length >= 4 && nom.Contains(k, StringComparison.Ordinal));
    }
    /// <summary>
    /// Matches any non-digit, so replacing its matches with nothing leaves only the digits.
    /// </summary>
    private static readonly Regex SoloDigitos = new(@"\D", RegexOptions.Compiled);
    /// <summary>
    /// Eleven digits in a 2-8-1 grouping, with an optional dash or space between groups; the word
    /// boundaries keep it from matching inside a longer digit run.
    /// </summary>
    private static readonly Regex CuitEnTexto = new(@"\b(\d{2}[\-\s]?\d{8}[\-\s]?\d)\b", RegexOptions.Compiled);
    private static readonly Regex MailEnTexto = new(@"[a-zA-Z0-9._%+\-]+@[a-zA-Z0-9.\-]+\.[a-zA-Z]{2,}", RegexOptions.Compiled);
    private static readonly Regex WwwEnTexto = new(@"(?:https?://|www\.)[^\s<>""']+", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Captures 4 to 20 characters after the gross income tax label, whether it is written out,
    /// abbreviated with dots or as "iibb".
    /// </summary>
    private static readonly Regex IngBrutosEnTexto = new(@"(?:ing(?:resos)?\.?\s*brutos|i\.?\s*i\.?\s*b\.?\s*b\.?|iibb)\s*:?\s*([A-Za-z0-9.\-/]{4,20})",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    // El CBU puede venir separado en tramos con guiones o espacios.
    private static readonly Regex CbuEnTexto = new(@"\bCBU\b\s*:?\s*([\d\s\-]{22,32})",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Phone capture runs 8 to 22 characters of digits, spaces, dashes, plus signs and parentheses,
    /// so a formatted number stays whole.
    /// </summary>
    private static readonly Regex TelEnTexto = new(@"(?:tel(?:[eé]fono)?|tel\.?)\s*:?\s*([\d\s\-+()]{8,22})",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex MovilEnTexto = new(@"(?:whats?app|cel(?:ular)?|m[oó]vil)\s*:?\s*([\d\s\-+()]{8,22})",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    // Número de orden de compra y de remito tal como aparecen en el texto de la factura.
    private static readonly Regex OcEnTexto = new(@"(?:\bO\.?\s?C\.?|\bO/C|\bO\.\s?COMPRA|\bOrden\s+de\s+Compra)\s*(?:N\s*[°º\.]?|Nro\.?|N[úu]mero)?\s*:?\s*(?!\d{10})(\d{1,5}(?:\s?[-/]\s?\d{1,8}){0,2})\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// The (?!\d{10}) lookahead rejects a run of ten or more digits right after the label, and at
    /// most one separator is allowed, unlike the purchase order pattern, which allows two.
    /// </summary>
    private static readonly Regex RemitoEnTexto = new(@"(?:\bRemitos?|\bRto\.?|\bRem\.)\s*(?:N\s*[°º\.]?|Nro\.?|N[úu]mero)?\s*:?\s*(?!\d{10})(\d{1,5}(?:\s?[-/]\s?\d{1,8})?)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    // Tolerancias al contrastar importes con la orden de compra, en dólares y en pesos.
    private static readonly decimal ToleranciaOcUsd = 0.05m;
    /// <summary>
    /// One whole peso of slack, against five cents in dollars.
    /// </summary>
    private static readonly decimal ToleranciaOcPesos = 1.00m;
    // Código de barras fiscal de AFIP: 40 o 42 dígitos corridos.
    private static readonly Regex BarrasAfip = new(@"(?<!\d)(\d{40}|\d{42})(?!\d)", RegexOptions.Compiled);
    // Fechas d/m/aaaa o d/m/aa.
    private static readonly Regex FechaEnTexto = new(@"(?<!\d)(\d{1,2})/(\d{1,2})/(\d{4}|\d{2})(?!\d)", RegexOptions.Compiled);
    // Lados en px con que se prueba el render de la página al buscar el QR, en este orden.
    private static readonly int[] LadosQr = new[] { 2400, 1400, 3600 };

    /// <summary>
    /// A PDF always goes to extraction; an image counts only above 500 bytes, so tiny files return
    /// an empty list just like unsupported types.
    /// </summary>
    private static List<(byte[] Bytes, string MimeType)> ImagenesDelAdjunto(ref Adjunto adjunto)
    {
        if (adjunto.ext == ".pdf")
        {
            return ExtraerImagenesDelPdf(adjunto.contenido);
        }
        if (EsImagen(adjunto.ext) && adjunto.contenido.Length > 500)
        {
            return new List<(byte[] Bytes, string MimeType)>(1) { (adjunto.contenido, MimeDeImagen(adjunto.ext)) };
        }
        return new List<(byte[] Bytes, string MimeType)>();
    }
    /// <summary>Un archivo adjunto: su extensión (con el punto, en minúsculas) y su contenido.</summary>
    private struct Adjunto
    {
        public string ext;
        public byte[] contenido;
    }
    private sealed record ResultadoConciliacion(List<CargaFacturaImputacionDTO> Aplicadas,
        List<CargaFacturaRenglonDTO> SinAplicar,
        List<CargaFacturaConciliacionDTO> Conciliacion,
        List<string> Pendientes);
    // Al cerrarse, avisa que la llamada a la herramienta terminó bien.
    private sealed class PasoCierre : IAsyncDisposable
    {
        private readonly AgentEventEmitter _emisor;
        private readonly string _id;
        private readonly string _llamada;
        private readonly CancellationToken _ct;

        /// <summary>
        /// Keeps the cancellation token so the closing event is emitted under the same token as the
        /// call.
        /// </summary>
        public PasoCierre(AgentEventEmitter emitter, string id, string llamada, CancellationToken ct)
        {
            _emisor = emitter;
            _id = id;
            _llamada = llamada;
            _ct = ct;
        }
        /// <summary>
        /// Emits ok true whenever it is disposed, so it should be disposed only on the success
        /// path; with no emitter it does nothing.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            var emisor = _emisor;
            if (emisor is null) return;
            await emisor.EmitFactAsync(AgentEventType.ToolResult, new Dictionary<string, object?>
            {
                ["tool"] = _id,
                ["llamada"] = _llamada,
                ["ok"] = true,
            }, _ct);
        }
    }
    // El payload del QR fiscal de AFIP/ARCA.
    private sealed record AfipQrPayload
    {
        public string Cuit { get; init; } = string.Empty;
        public int PtoVta { get; init; }
        public short TipoCmp { get; init; }
        public long NroCmp { get; init; }
        public decimal Importe { get; init; }
        /// <summary>
        /// Defaults to pesos at rate 1 when the payload leaves currency and rate out.
        /// </summary>
        public string Moneda { get; init; } = "PES";
        public decimal Ctz { get; init; } = 1m;
        public int TipoDocRec { get; init; }
        public string NroDocRec { get; init; } = string.Empty;
        public string CodAut { get; init; } = string.Empty;
        public DateTime? Fecha { get; init; }
    }
}
