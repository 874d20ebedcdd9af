/*
 * Reads a supplier invoice into a reading DTO. It takes up to four of the largest images from the
 * first page of a PDF. It sends the extracted text to the auxiliary AI model with a fixed JSON
 * schema, then parses the reply. Issuer names and contact fields are cleaned here, and contact
 * fields are filled only while still blank. Contact values come from the parsed objects or from
 * regex matches on the header text before «Señores», so whichever source is applied first wins.
 * ReconciliarAritmetica then completes the per-VAT-rate breakdown and totals and warns when the
 * total is off by more than one unit.
 */
using System.IO.Compression;
using System.Linq;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.RegularExpressions;
using SkiaSharp;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;
using DocumentFormat.OpenXml.Wordprocessing;
using A = DocumentFormat.OpenXml.Drawing;
using Microsoft.AspNetCore.Hosting;
using Serilog;
using RalbeTia.Sdk.Configuration;
using QuataTia.DTOs.RalbeTia;
using SabioDbContext;
using IOPath = System.IO.Path;
using StatusCodes = Microsoft.AspNetCore.Http.StatusCodes;

namespace SabioAPI.Services.Domain;

public sealed partial class CargaFacturaIAService : ServiceErrorBase, ICargaFacturaIAService
{
    /// <summary>
    /// Only the first page is scanned. Images under 3200 samples (e.g. 50×60 = 3000) or with fewer
    /// than 500 usable bytes are skipped. Any exception while opening or reading the PDF returns an
    /// empty list, which also drops candidates already collected.
    /// </summary>
    private static List<(byte[] Bytes, string Mime)> ExtraerImagenesDelPdf(byte[] pdf)
    {
        var candidatas = new List<(byte[] Bytes, string Mime, int Pixeles)>();
        try
        {
            using var ms = new MemoryStream(pdf);
            using var doc = PdfDocument.Open(ms);
            var pagina = doc.GetPages().FirstOrDefault();
            if (pagina is null) return new List<(byte[], string)>();

            foreach (var img in pagina.GetImages())
            {
                var pixeles = img.WidthInSamples * img.HeightInSamples;
                if (pixeles < 3200) continue; // lunar o raya: no aporta
                if (TryBytesDeImagenPdf(img, out var bytes, out var mime) && bytes.Length >= 500)
                    candidatas.Add((bytes, mime, pixeles));
            }
        }
        catch
        {
            return new List<(byte[], string)>(); // sin imágenes: la lectura sigue igual
        }

        // Keeps the four candidates with the most samples, largest first; for example, five
        // qualifying images of 9000, 4000, 12000, 3500 and 6000 samples yield those of 12000,
        // 9000, 6000 and 4000.
        return candidatas.OrderByDescending(x => x.Pixeles).Take(4).Select(x => (x.Bytes, x.Mime)).ToList();
    }

    /// <summary>
    /// Tries four sources in order: PdfPig's PNG rendering (over 500 bytes), the raw stream if it
    /// already starts with a JPEG marker, the raw stream inflated as zlib, and PdfPig's decoded
    /// bytes if they are JPEG. On false, bytes stays empty and mime stays "image/png".
    /// </summary>
    private static bool TryBytesDeImagenPdf(IPdfImage img, out byte[] bytes, out string mime)
    {
        bytes = Array.Empty<byte>();
        mime = "image/png";

        if (img.TryGetPng(out var png) && png is { Length: > 500 })
        {
            bytes = png;
            return true;
        }

        // The raw stream is copied to an array so the JPEG check and the zlib attempt can index
        // into it.
        var raw = img.RawBytes.ToArray();
        if (EsJpeg(raw))
        {
            bytes = raw;
            mime = "image/jpeg";
            return true;
        }

        // JPG incrustado con FlateDecode: PdfPig entrega el stream todavía
        // comprimido con zlib (arranca con 0x78); descomprimido, queda el JPEG.
        if (raw.Length > 2 && raw[0] == 0x78)
        {
            // Only InvalidDataException is caught here; anything else thrown while inflating
            // propagates to the catch in ExtraerImagenesDelPdf and empties its whole result.
            try
            {
                using var z = new ZLibStream(new MemoryStream(raw), CompressionMode.Decompress);
                using var plano = new MemoryStream();
                z.CopyTo(plano);
                var planoBytes = plano.ToArray();
                if (EsJpeg(planoBytes))
                {
                    bytes = planoBytes;
                    mime = "image/jpeg";
                    return true;
                }
            }
            catch (InvalidDataException) { /* no era zlib: seguí */ }
        }

        // Last attempt: the filtered bytes PdfPig returns are accepted only if they exceed 500
        // bytes and start with a JPEG marker.
        if (img.TryGetBytesAsMemory(out var mem) && mem.Length > 500)
        {
            var arr = mem.ToArray();
            if (EsJpeg(arr))
            {
                bytes = arr;
                mime = "image/jpeg";
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Checks the FF D8 FF start-of-image marker; an array of three bytes or fewer is rejected even
    /// if those bytes match.
    /// </summary>
    private static bool EsJpeg(byte[] b)
        => b.Length > 3 && b[0] == 0xff && b[1] == 0xd8 && b[2] == 0xff;

    /// <summary>Limpia el nombre leído del papel: comillas, líneas de más y rótulos como «Razón social:».</summary>
    private static string LimpiarNombrePapel(string raw)
    {
        // Example: `"Razón social: ACME SA\nCalle 1"` loses its quotes and is cut to its first
        // line. The label is then removed, giving «ACME SA». Text starting with a brace gives an
        // empty string.
        var t = raw.Trim().Trim('"', '\'', '`');

        // Un título entre llaves es un rótulo en JSON, no un nombre legible.
        if (t.StartsWith('{')) return string.Empty;

        // Si el modelo se pasó a la línea siguiente, el nombre quedó embarrado
        // de contexto: solo interesa la primera línea.
        var salto = t.IndexOf('\n');
        if (salto > 0) t = t[..salto].Trim();

        // Saca el rótulo inicial («Razón social:», «Emisor:», «Nombre comercial:», «Nombre:»).
        t = Regex.Replace(t, @"^(raz[oó]n social|emisor|nombre comercial|nombre)\s*:\s*", string.Empty,
            RegexOptions.IgnoreCase).Trim();
        return t;
    }

    /// <summary>Falso cuando el texto parece una frase de montaje, no un nombre.</summary>
    private static bool EsNombreEmisorUtil(string nombre)
    {
        // NormalizarRazon runs before the checks, so the phrase and tax-category tests compare
        // against its output and not the raw name.
        if (nombre.Length < 3) return false;
        var n = NormalizarRazon(nombre);
        if (n.StartsWith("CONTEXTODETECTADO", StringComparison.Ordinal) ||
            n.StartsWith("RESUMEN", StringComparison.Ordinal) ||
            n.Contains("CONTEXTO DETECTADO", StringComparison.Ordinal))
            return false;
        // Exact matches only: a name that merely contains «FACTURA» still passes this test.
        if (n is "RESPONSABLE INSCRIPTO" or "FACTURA" or "CONSUMIDOR FINAL" or "MONOTRIBUTO")
            return false;
        // Names starting with CUIT are rejected, as are names with fewer than three characters
        // left after SoloDigitos removes its matches.
        if (n.StartsWith("CUIT", StringComparison.Ordinal) || SoloDigitos.Replace(n, "").Length < 3)
            return false;
        return true;
    }

    /// <summary>
    /// Each regex looks only at the issuer's part of the text, and each field is set only when it
    /// is still blank, so values already on the reading are kept. Mail and web use the whole match;
    /// the gross-income, CBU and phone patterns use their first capture group.
    /// </summary>
    private static void ExtraerContactoDelTexto(CargaFacturaLecturaDTO lectura)
    {
        // No text, or text that starts with «Señores», gives an empty header and nothing is
        // filled.
        var cabecera = TextoDelEmisorEnPapel(lectura.TextoExtraido);
        if (string.IsNullOrWhiteSpace(cabecera)) return;

        var m = IngBrutosEnTexto.Match(cabecera);
        if (m.Success && string.IsNullOrWhiteSpace(lectura.IngbruEmisor))
            lectura.IngbruEmisor = RecortarCampo(m.Groups[1].Value, MaxPiezasPorLote);

        m = MailEnTexto.Match(cabecera);
        if (m.Success && string.IsNullOrWhiteSpace(lectura.MailEmisor))
            lectura.MailEmisor = MailParaCuenta(m.Value);

        m = WwwEnTexto.Match(cabecera);
        if (m.Success && string.IsNullOrWhiteSpace(lectura.WwwEmisor))
            lectura.WwwEmisor = RecortarWww(m.Value);

        m = CbuEnTexto.Match(cabecera);
        if (m.Success && string.IsNullOrWhiteSpace(lectura.CbuEmisor))
            lectura.CbuEmisor = CbuParaCuenta(m.Groups[1].Value);

        m = TelEnTexto.Match(cabecera);
        if (m.Success && string.IsNullOrWhiteSpace(lectura.TelefonoEmisor))
            lectura.TelefonoEmisor = RecortarCampo(m.Groups[1].Value, 40);

        m = MovilEnTexto.Match(cabecera);
        if (m.Success && string.IsNullOrWhiteSpace(lectura.MovilEmisor))
            lectura.MovilEmisor = RecortarCampo(m.Groups[1].Value, 40);
    }

    /// <summary>Antes de «Señores»: ahí está el emisor; después, el cliente con sus datos.</summary>
    private static string TextoDelEmisorEnPapel(string? texto)
    {
        var t = texto ?? "";
        if (string.IsNullOrWhiteSpace(t)) return "";
        // Cuts at the first whole-word «señores» or «senores», in any case. Example: "ACME SA Tel
        // 123 Señores: Cliente SRL" becomes "ACME SA Tel 123 ". With no match the whole text is
        // returned, client data included.
        var m = Regex.Match(t, @"\bse[nñ]ores\b", RegexOptions.IgnoreCase);
        return m.Success ? t[..m.Index] : t;
    }

    /// <summary>
    /// Adapts the full extraction to the shared fill-if-blank copy below.
    /// </summary>
    private static void CopiarContactoSiVacio(CargaFacturaLecturaDTO dest, ExtraccionRaw src)
        => CopiarContactoSiVacio(dest,
            src.DomicilioEmisor, src.TelefonoEmisor, src.MovilEmisor,
            src.MailEmisor, src.WwwEmisor, src.IngbruEmisor, src.CbuEmisor);

    /// <summary>
    /// Same copy for the smaller contact-only object the model may return.
    /// </summary>
    private static void CopiarContactoSiVacio(CargaFacturaLecturaDTO dest, ContactoEmisorRaw src)
        => CopiarContactoSiVacio(dest,
            src.DomicilioEmisor, src.TelefonoEmisor, src.MovilEmisor,
            src.MailEmisor, src.WwwEmisor, src.IngbruEmisor, src.CbuEmisor);

    /// <summary>
    /// Writes a field only when the destination is blank. Address is cut to 100 and phones to 40 by
    /// RecortarCampo, and mail, web and CBU go through their own normalizers.
    /// </summary>
    private static void CopiarContactoSiVacio(CargaFacturaLecturaDTO dest,
        string? domicilio, string? telefono, string? movil,
        string? mail, string? www, string? ingbru, string? cbu)
    {
        if (string.IsNullOrWhiteSpace(dest.DomicilioEmisor))
            dest.DomicilioEmisor = RecortarCampo(domicilio, 100);
        if (string.IsNullOrWhiteSpace(dest.TelefonoEmisor))
            dest.TelefonoEmisor = RecortarCampo(telefono, 40);
        if (string.IsNullOrWhiteSpace(dest.MovilEmisor))
            dest.MovilEmisor = RecortarCampo(movil, 40);
        if (string.IsNullOrWhiteSpace(dest.MailEmisor))
            dest.MailEmisor = MailParaCuenta(mail);
        if (string.IsNullOrWhiteSpace(dest.WwwEmisor))
            dest.WwwEmisor = RecortarWww(www);
        if (string.IsNullOrWhiteSpace(dest.IngbruEmisor))
            dest.IngbruEmisor = RecortarCampo(ingbru, MaxPiezasPorLote);
        if (string.IsNullOrWhiteSpace(dest.CbuEmisor))
            dest.CbuEmisor = CbuParaCuenta(cbu);
    }

    /// <summary>
    /// Cuts the reply to its first-to-last brace span and deserializes it case-insensitively. An
    /// empty span, invalid JSON or a JSON null returns false with extraido null.
    /// </summary>
    private static bool TryParseContactoEmisor(string raw, out ContactoEmisorRaw? extraido)
    {
        extraido = null;
        var json = ExtraerObjetoJson(raw);
        if (string.IsNullOrWhiteSpace(json)) return false;
        try
        {
            extraido = JsonSerializer.Deserialize<ContactoEmisorRaw>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            return extraido is not null;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Example: «Aquí va: {"a":1} listo» becomes «{"a":1}». If there is no brace pair, or the last
    /// «}» comes before the first «{», the result is empty.
    /// </summary>
    private static string ExtraerObjetoJson(string raw)
    {
        var t = LimpiarJson(raw);
        if (t.StartsWith('{')) return t;
        var i = t.IndexOf('{');
        var j = t.LastIndexOf('}');
        return i >= 0 && j > i ? t[i..(j + 1)] : string.Empty;
    }

    /// <summary>
    /// Sends a fixed prompt plus the invoice text to the auxiliary model and returns the raw reply
    /// for TryParseExtraccion. The keys in the prompt's JSON template must stay aligned with
    /// ExtraccionRaw's properties, which are matched case-insensitively. The rule in the prompt
    /// that neto = iva × 100 / alicuota mirrors the local completion in CompletarAlicuotas.
    /// </summary>
    private async Task<string> ExtraerJsonDeTextoAsync(string texto, CancellationToken ct)
        => await InvocarIAAsync(_agents.Modelos.Auxiliar, @"Extraé los datos de un comprobante fiscal argentino. Devolvé SOLO JSON, sin markdown:
{""esComprobante"":true,""esRemito"":false,""tipoDetectado"":""factura"",""motivo"":"""",""cuitEmisor"":"""",""razonEmisor"":"""",
""domicilioEmisor"":"""",""telefonoEmisor"":"""",""movilEmisor"":"""",""mailEmisor"":"""",""wwwEmisor"":"""",
""ingbruEmisor"":"""",""cbuEmisor"":"""",
""cuitReceptor"":"""",""tipoAfip"":1,""letra"":""A"",""puntoVenta"":0,""numero"":0,""fechaEmision"":""yyyy-MM-dd"",
""cae"":"""",""moneda"":""PES"",""cotizacion"":1,""total"":0,""neto"":0,""iva"":0,""noGravado"":0,""exento"":0,
""percepcionIva"":0,""percepcionIibb"":0,
""netoPorAlicuota"":[{""alicuota"":21,""neto"":0,""iva"":0}],
""renglones"":[{""orden"":1,""codigoProveedor"":"""",""descripcion"":"""",""cantidad"":1,""precioUnitario"":0,
""descuentoPorc"":0,""alicuotaIva"":21,""importeNeto"":0}],
""comprobantesAsociados"":[{""tipoAfip"":1,""puntoVenta"":0,""numero"":0,""fecha"":null}],
""ordenCompra"":"""",""remitos"":[],""tipoCambioPapel"":0,""equivalenteUsd"":0,""condicionCancelacion"":""""}
Si no es un comprobante, esComprobante=false y motivo dice qué parece ser. Un remito (de entrega,
remito R, «documento no válido como factura») no es comprobante fiscal: esComprobante=false,
esRemito=true, y completá igual cuitEmisor, razonEmisor, cuitReceptor, puntoVenta, numero,
fechaEmision, ordenCompra y renglones (cantidad, descripción y código; precios sólo si los trae).
ordenCompra es la orden de compra que cita el papel (OC, O/C, Orden de Compra N°), tal como
está impresa (""4342"", ""0001-00004238"", ""1-4323""); vacío si no cita ninguna o el campo está
vacío. remitos son los remitos que cita el papel (Remito N°, Rto., R-, «según remito»), cada
uno tal como está impreso (""0008-00001731"", ""1731""); lista vacía si no cita ninguno.
tipoCambioPapel es el tipo de cambio impreso (""tc 1524.50"", ""TIPO DE CAMBIO $ 1545"",
""1 USD: $1550""); 0 si no hay. equivalenteUsd es el total en dólares impreso como equivalencia
de un comprobante en pesos (""son dólares usd 443,23"", ""EQUIVALE A U$S 828,03""); 0 si no hay.
condicionCancelacion resume en una frase cómo dice que se paga si lo dice (""en pesos al BNA
divisa vendedor del cierre del día anterior"", ""en dólares billete""); vacío si no lo dice.
cuitEmisor es el del que factura (prestador / proveedor), el CUIT del encabezado
izquierdo. cuitReceptor es el del destinatario (Señores / cliente), nunca el emisor.
razonEmisor es el nombre del que factura (membrete), NUNCA el de Señores. Si el
nombre no está en el texto (solo en el logo), dejá razonEmisor vacío.
domicilioEmisor, telefonoEmisor, movilEmisor, mailEmisor, wwwEmisor, ingbruEmisor
y cbuEmisor son del que factura. Si no están en el texto, vacíos. No uses los del cliente.
En un resumen de servicios el CUIT del titular suele estar junto a su razón social,
a veces sin guiones. Importes con punto decimal. No inventes CAE ni CUITs.
total, neto, iva y renglones van en la moneda del comprobante, no convertidos a pesos.
Si dice Dólares / DOL / USD, moneda=""DOL"" y cotizacion es la del papel (ej. 1525). Si dice
Euros / EUR / €, moneda=""EUR"" y cotizacion es la del papel.
El pie en pesos (""equivalente $ ..."") NO es el total: es solo la conversión legal.
La moneda es la de los importes impresos (precios y total). Una leyenda de conversión
(""convertida tc 1524 son dólares usd 443"", ""equivale a U$S 46"", ""esta factura equivale a
dólares"") NO cambia la moneda: si los importes llevan $ o son pesos, moneda=""PES"" y el
total es el impreso en pesos.

Impuestos: netoPorAlicuota lleva UNA entrada por cada alícuota de IVA que declara el
comprobante, aunque el detalle de renglones no diga qué renglón corresponde a cada una.
Si el papel muestra el importe de IVA pero no el neto de esa alícuota, calculá el neto
como iva * 100 / alicuota. ""iva"" es la suma de TODAS las alícuotas, no la de una sola.
Las percepciones y los impuestos internos NO son IVA: van en percepcionIva /
percepcionIibb, nunca dentro de iva ni de netoPorAlicuota.
""renglones"" es el detalle de conceptos con su cantidad e importe tal como está impreso.", texto, ct);

    /// <summary>
    /// Unlike TryParseContactoEmisor, the LimpiarJson output is deserialized whole, without cutting
    /// to the brace span, and every exception is turned into false.
    /// </summary>
    private static bool TryParseExtraccion(string raw, out ExtraccionRaw? extraido)
    {
        extraido = null;
        try
        {
            extraido = JsonSerializer.Deserialize<ExtraccionRaw>(LimpiarJson(raw),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            return extraido != null;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Sin la validación de la OC no hay dónde dejar el aviso de cancelación.</summary>
    private static void AgregarAvisoCancelacion(CargaFacturaLecturaDTO lectura)
    {
        // The condition's trailing periods are trimmed so the sentence reads «se cancela en
        // dólares billete: el importe…» rather than doubling punctuation.
        if (lectura.ValidacionOc is null || string.IsNullOrWhiteSpace(lectura.CondicionCancelacion)) return;
        lectura.ValidacionOc.AvisoCancelacion = $"El papel dice que se cancela {lectura.CondicionCancelacion.Trim().TrimEnd('.')}: el importe a pagar depende de la cotización de ese momento. Es aparte: no cambia la comparación con la orden de compra.";
    }

    /// <summary>
    /// Separa una OC impresa en prefijo (solo si trae dos grupos de dígitos) y número.
    /// null si no hay ningún entero, o si el último grupo no es un número válido.
    /// </summary>
    internal static (int? numeroPapel, int prestacion)? NumeroDeOc(string? oc)
    {
        // Examples: «0001-00004238» gives prefix 1 and number 4238. «4342» gives (null, 4342).
        // «1-2-3» has three groups, so the prefix is null and the number is 3.
        var grupos = Regex.Matches(oc ?? string.Empty, @"\d+").Select(m => m.Value).ToList();
        if (grupos.Count == 0) return null;

        var ultimo = grupos[^1];
        // Leading zeros are trimmed and PadLeft keeps «0000» parseable as 0, which is then
        // rejected. The length check counts the raw group, so «000000001» (nine characters) is
        // rejected.
        if (!int.TryParse(ultimo.TrimStart('0').PadLeft(1, '0'), out var numero) || numero <= 0 || ultimo.Length > 8)
            return null;

        // A prefix is taken only when there are exactly two digit groups and the first is positive
        // with at most five digits.
        int? prefijo = grupos.Count == 2 && int.TryParse(grupos[0], out var p) && p > 0 && grupos[0].Length <= 5
            ? p
            : null;
        return (prefijo, numero);
    }

    /// <summary>«000800034116A» → «A 0008-00034116»: la letra al frente y el número con guión.</summary>
    private static string NumeroLegible(string? nrocom)
    {
        // Reformats only a 13-character value whose first twelve are digits; the thirteenth is
        // moved to the front unchecked. Anything else comes back trimmed and unchanged.
        var t = (nrocom ?? "").Trim();
        return t.Length == 13 && t.Substring(0, 12).All(char.IsDigit) ? $"{t[12]} {t[..4]}-{t[4..12]}" : t;
    }

    // Completa lo que falte de cada alícuota leída con la otra mitad: el IVA desde el neto, o el neto desde el IVA.
    private static void CompletarAlicuotas(CargaFacturaLecturaDTO lectura)
    {
        // Rates of zero or less are skipped, and entries with both halves set or both zero are
        // left as they are. Example: 21% with neto 1000 gives iva 210.00; 10.5% with iva 105 gives
        // neto 1000.00.
        foreach (var a in lectura.NetoPorAlicuota.Where(a => a.Alicuota > 0))
        {
            if (a.Iva == 0 && a.Neto > 0)
                a.Iva = decimal.Round(a.Neto * a.Alicuota / 100m, 2);
            else if (a.Neto == 0 && a.Iva > 0)
                a.Neto = decimal.Round(a.Iva * 100m / a.Alicuota, 2);
        }
    }

    private static void ReconciliarAritmetica(CargaFacturaLecturaDTO lectura)
    {
        // The breakdown is rebuilt from the line items only when none was read. Each line
        // contributes ImporteNeto if positive, else price × quantity. Example: two 21% lines, one
        // of 100 and one of 3 × 50 with no importe, give neto 250 and iva 52.50.
        if (lectura.NetoPorAlicuota.Count == 0 && lectura.Renglones.Count > 0)
        {
            lectura.NetoPorAlicuota = lectura.Renglones
                .GroupBy(r => r.AlicuotaIva)
                .Select(g => new CargaFacturaAlicuotaDTO
                {
                    Alicuota = g.Key,
                    Neto = g.Sum(r => r.ImporteNeto > 0 ? r.ImporteNeto : r.PrecioUnitario * r.Cantidad),
                    Iva = 0 // se calcula debajo con la alícuota
                })
                .ToList();

            foreach (var a in lectura.NetoPorAlicuota)
                a.Iva = decimal.Round(a.Neto * a.Alicuota / 100m, 2);
        }

        // Entries read from the paper are completed after the rebuild, so both paths leave the
        // breakdown with neto and IVA filled where possible.
        CompletarAlicuotas(lectura);

        // A read Neto is kept; only a zero Neto takes the sum of the breakdown.
        if (lectura.Neto == 0)
            lectura.Neto = lectura.NetoPorAlicuota.Sum(a => a.Neto);

        var ivaDeAlicuotas = lectura.NetoPorAlicuota.Sum(a => a.Iva);
        // Iva is raised to the breakdown's sum when that is larger, but this method does not lower
        // it.
        if (ivaDeAlicuotas > lectura.Iva)
            lectura.Iva = ivaDeAlicuotas;

        var total2 = lectura.Neto + lectura.Iva + lectura.NoGravado + lectura.Exento
                    + lectura.PercepcionIva + lectura.PercepcionIibb;

        // A missing or non-positive total is replaced by the computed one and marked correct
        // without comparison.
        if (lectura.Total <= 0)
        {
            lectura.Total = total2;
            lectura.AritmeticaOk = true;
        }
        else
        {
            // Allows a difference of up to 1.00, so 1210.50 read against 1210 computed passes and
            // 1212 does not. A computed total of zero also passes, because then nothing was read
            // to compare against.
            lectura.AritmeticaOk = Math.Abs(total2 - lectura.Total) <= 1.00m || total2 == 0;
            if (!lectura.AritmeticaOk)
            {
                lectura.AdvertenciaAritmetica =
                    $"La suma de netos e impuestos ({total2.ToString("C2", Cultura)}) no cierra con el total {lectura.Total.ToString("C2", Cultura)}.";
                lectura.Advertencias.Add(lectura.AdvertenciaAritmetica);
            }
        }
    }
}
