using Comunes.Interfaces;
using Newtonsoft.Json;
using Npgsql;
using RalbeTia.Sdk;
using RalbeTia.Sdk.Configuration;
using SabioAPI.SabioIA.Services.Multimodal;
using QuataTia.DTOs.RalbeTia;
using SabioDbContext;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SabioAPI.Services.Domain
{
    /// <summary>
    /// Carga de facturas de compra (proveedores). Usa el mismo lector multimodal (AFSP)
    /// que el documental inteligente: el archivo (PDF, imagen o zip) se lee con visión,
    /// incluido lo que tenga dentro de imágenes, el QR de AFIP y las URLs de verificación.
    /// </summary>
    public sealed partial class CargaFacturaIAService: ServiceErrorBase, ICargaFacturaIAService
    {
        /// <summary>
        /// Sube y lee una carpeta completa (.zip): un comprobante suele venir con su
        /// remito aparte, y antes se leía sólo el primer archivo. Las piezas útiles se
        /// leen una a una (hasta 8) y se juntan, para que el sistema compare lo que
        /// traen (orden de compra, cantidades) y relacione los documentos.
        /// </summary>
        private async Task<string> LeerZipAsync(byte[] bytes, CancellationToken ct)
        {
            try
            {
                var sb = new StringBuilder();
                using (var ms = new MemoryStream(bytes))
                using (var zip = new ZipArchive(ms, ZipArchiveMode.Read))
                {
                    var leidos = 0;
                    foreach (var entrada in zip.Entries)
                    {
                        // At most 8 pieces are read; only entries that produced text count toward
                        // the limit, so skipped or failed entries do not use it up.
                        if (leidos >= 8) break;
                        // Folders, hidden files and macOS resource forks are skipped before being
                        // opened.
                        if (string.IsNullOrEmpty(entrada.Name) || entrada.Name.StartsWith('.')
                            || entrada.FullName.Contains("__MACOSX", StringComparison.OrdinalIgnoreCase)) continue;
                        // Entries over 8,000,000 bytes or of declared length zero are skipped; the
                        // length comes from the zip directory, not from the bytes actually read.
                        if (entrada.Length <= 0 || entrada.Length > 8_000_000) continue;

                        await using var stream = entrada.Open();
                        using var pieza = new MemoryStream();
                        await stream.CopyToAsync(pieza, ct);
                        var texto = await LeerContenidoAsync(pieza.ToArray(), entrada.Name, ct);
                        // A piece whose reading came back as an "[Error" marker or empty is left
                        // out of the joined text instead of being passed on.
                        if (string.IsNullOrWhiteSpace(texto) || texto.StartsWith("[Error")) continue;
                        // Each piece is prefixed with its file name so later extraction can tell
                        // which document each block came from.
                        sb.Append("--- ").Append(entrada.Name).Append(" ---\n").Append(texto).Append('\n');
                        leidos++;
                    }
                    return sb.ToString();
                }
            }
            catch (InvalidDataException)
            {
                return "[Error al procesar zip: el archivo está dañado.]";
            }
        }

        /// <summary>
        /// Pasa un PDF por el lector multimodal de SABIO (documentos): salida libre, sin
        /// esquema, para traerse TODO lo que el agente vea del documento (datos sueltos
        /// dentro de imágenes o maquetados).
        /// </summary>
        private async Task<string> TranscribirPdfAsync(byte[] bytes, string fileName, CancellationToken ct)
        {
            var r = await _vision.AnalyzeImageAsync(new SabioAIImageAnalysisRequest
            {
                ImageBytes = bytes,
                MimeType = "application/pdf",
                FileName = fileName,
                RoleContext = "Carga de facturas de compra",
                TaskContext = "comprobante_fiscal",
                UserPrompt = "Transcribí el encabezado del emisor (razón social, CUIT, IIBB, domicilio), el tipo y número del comprobante, la fecha, el CUIT del cliente, el CAE, la moneda y la cotización, la orden de compra o el remito si figuran, los renglones (código, descripción, cantidad, precio unitario, alícuota) y los totales, incluido lo que esté dentro de imágenes o logos. Indicá cuál es el CUIT del emisor y cuál el del cliente. No inventes datos que no se vean.",
                MaxTokens = 3000,
                ModeloRespaldo = _agents.Modelos.Auxiliar,
                RespuestaLibre = true
            }, ct);

            // Failures are returned as text starting with "[Error", never thrown; callers check
            // that prefix before using the transcription.
            return r.Success ? r.AnalysisText : "[Error al leer el PDF: " + r.Error + "]";
        }

        /// <summary>
        /// La imagen se transcribe por el mismo lector multimodal de SABIO (AFSP), con el
        /// mime de la imagen y salida libre.
        /// </summary>
        private async Task<string> TranscribirImagenAsync(byte[] bytes, string fileName, string ext, CancellationToken ct)
        {
            var r = await _vision.AnalyzeImageAsync(new SabioAIImageAnalysisRequest
            {
                ImageBytes = bytes,
                MimeType = MimeDeImagen(ext),
                FileName = fileName,
                RoleContext = "Carga de facturas de compra",
                TaskContext = "comprobante_fiscal",
                UserPrompt = "Transcribí TODO el texto visible del comprobante, en orden. Incluí CUIT, número, fecha, importes, alícuotas, renglones, CAE, domicilio, teléfonos, mail, web, IIBB, CBU y cualquier URL de AFIP/ARCA. No inventes líneas que no se vean.",
                MaxTokens = 4000,
                ModeloRespaldo = _agents.Modelos.Auxiliar,
                RespuestaLibre = true
            }, ct);

            return r.Success ? r.AnalysisText : "[Error al leer imagen: " + r.Error + "]";
        }

        /// <summary>
        /// Lo que el texto no da: el QR de la factura electrónica vive como IMAGEN y la URL
        /// (https://www.afip.gob.ar/fe/qr/?p=<payload>) casi nunca está como texto seleccionable
        /// del PDF. Se busca en el texto (también entre los <see cref="Hyperlink"/> del PDF)
        /// y, en imágenes y páginas, por decodificación del QR.
        /// </summary>
        private static AfipQrPayload IntentarLeerQr(byte[] bytes, string fileName, string texto)
        {
            // The cheap text search comes first; image decoding runs only when the text has no
            // valid QR URL.
            var m = QrUrl.Match(texto ?? string.Empty);
            if (m.Success && TryDecodeQrPayload(m.Groups[1].Value, out var payload))
            {
                return payload;
            }

            if (EsImagen(Path.GetExtension(fileName).ToLowerInvariant()))
            {
                return LeerQrDeImagen(bytes);
            }

            // Anything that is neither an image nor a PDF has no further place to look for a QR.
            if (!Path.GetExtension(fileName).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            try
            {
                using var ms = new MemoryStream(bytes);
                using var doc = PdfDocument.Open(ms);
                foreach (var page in doc.GetPages())
                {
                    var textoPagina = ContentOrderTextExtractor.GetText(page, true) ?? string.Empty;
                    m = QrUrl.Match(textoPagina);
                    if (m.Success && TryDecodeQrPayload(m.Groups[1].Value, out payload))
                    {
                        return payload;
                    }

                    foreach (var link in page.GetHyperlinks())
                    {
                        m = QrUrl.Match(link.Uri ?? string.Empty);
                        if (m.Success && TryDecodeQrPayload(m.Groups[1].Value, out payload))
                        {
                            return payload;
                        }
                    }
                }
            }
            catch
            {
                // Si el PDF no se puede abrir, se prueba con las imágenes del PDF.
            }

            return LeerQrDeImagenesDelPdf(bytes);
        }

        /// <summary>
        /// Hay facturas que traen el importe del QR en centavos. Si el total /100
        /// cuadra con la suma de componentes del papel, manda la lectura del papel.
        /// </summary>
        private static void CorregirImporteDelQr(CargaFacturaLecturaDTO lectura)
        {
            var sumaComponentes = lectura.Neto + lectura.Iva + lectura.PercepcionIva
                + lectura.PercepcionIibb + lectura.NoGravado + lectura.Exento;
            // With no components or no positive total there is nothing to compare against, so the
            // QR amount stays as it came.
            if (sumaComponentes <= 0 || lectura.Total <= 0) return;

            var enPapel = lectura.Total / 100m;
            // Both tests must hold: total/100 within 1% of the component sum, and the raw total
            // more than 5% off it. With components of 12,100 and a QR total of 1,210,000, the /100
            // value is 12,100 and the total becomes 12,100; a total of 12,150 is left alone.
            if (Math.Abs(enPapel - sumaComponentes) <= sumaComponentes * 0.01m
                && Math.Abs(lectura.Total - sumaComponentes) > sumaComponentes * 0.05m)
            {
                lectura.Advertencias.Add("El QR de ARCA trae el importe en centavos ("
                    + lectura.Total.ToString("N2", Cultura) + "): tomé el total del papel.");
                lectura.Total = enPapel;
            }
        }

        private static bool TryDecodeQrPayload(string raw, out AfipQrPayload payload)
        {
            payload = null;
            try
            {
                // The QR payload is URL-safe Base64, possibly percent-encoded: '-' and '_' map
                // back to '+' and '/', and missing padding is restored so Convert.FromBase64String
                // accepts it. A length of 1 mod 4 is left as is, fails to decode and lands in the
                // catch.
                var b64 = Uri.UnescapeDataString(raw).Replace('-', '+').Replace('_', '/');
                switch (b64.Length % 4)
                {
                    case 2: b64 += "=="; break;
                    case 3: b64 += "="; break;
                }

                var json = Encoding.UTF8.GetString(Convert.FromBase64String(b64));
                using var doc = JsonDocument.Parse(json);
                var r = doc.RootElement;
                payload = new AfipQrPayload
                {
                    Cuit = r.TryGetProperty("cuit", out var c) ? c.ToString() : string.Empty,
                    PtoVta = r.TryGetProperty("ptoVta", out var pv) ? pv.GetInt32() : 0,
                    TipoCmp = r.TryGetProperty("tipoCmp", out var tc) ? tc.GetInt16() : (short)0,
                    NroCmp = r.TryGetProperty("nroCmp", out var nc) ? nc.GetInt64() : 0,
                    Importe = r.TryGetProperty("importe", out var im) ? im.GetDecimal() : 0m,
                    Moneda = r.TryGetProperty("moneda", out var mo) ? mo.GetString() ?? "PES" : "PES",
                    Ctz = r.TryGetProperty("ctz", out var cz) ? cz.GetDecimal() : 1m,
                    TipoDocRec = r.TryGetProperty("tipoDocRec", out var td) ? td.GetInt32() : 0,
                    NroDocRec = r.TryGetProperty("nroDocRec", out var nd) ? nd.ToString() : string.Empty,
                    CodAut = r.TryGetProperty("codAut", out var ca) ? ca.ToString() : string.Empty,
                    Fecha = ParseFechaQr(r)
                };
                // A payload only counts when it carries a comprobante type and number above zero;
                // any parse or type error in a field also returns false, so a partial or odd QR
                // never replaces the header.
                return payload.TipoCmp > 0 && payload.NroCmp > 0;
            }
            catch
            {
                return false;
            }
        }

        // "fecha" viene como número YYYYMMDD en el QR de la factura electrónica.
        private static DateTime? ParseFechaQr(JsonElement r)
        {
            if (!r.TryGetProperty("fecha", out var fe))
            {
                return null;
            }

            // The date is tried first as a YYYYMMDD number (20240315), then as text in that
            // format, then as free text in the service culture and finally in the invariant
            // culture; null when none fits.
            if (fe.ValueKind == JsonValueKind.Number && fe.TryGetInt32(out var n))
            {
                var s = n.ToString(CultureInfo.InvariantCulture);
                if (DateTime.TryParseExact(s, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
                {
                    return d;
                }
            }

            var txt = fe.ValueKind == JsonValueKind.String ? fe.GetString() : fe.ToString();
            if (string.IsNullOrWhiteSpace(txt))
            {
                return null;
            }

            if (DateTime.TryParseExact(txt, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d2))
            {
                return d2;
            }

            return DateTime.TryParse(txt, Cultura, DateTimeStyles.None, out var d3)
                ? d3
                : DateTime.TryParse(txt, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d4) ? d4 : null;
        }

        /// <summary>
        /// El QR de ARCA es la fuente de cabecera que no falla: trae CUIT del emisor y del
        /// receptor, tipo, punto de venta, número, fecha, moneda, cotización e importe total.
        /// Lo que no está ahí (alícuotas, renglones, orden de compra) lo puede dar la visión.
        /// </summary>
        private static void AplicarQr(CargaFacturaLecturaDTO lectura, AfipQrPayload qr)
        {
            lectura.CuitEmisor = Digitos(qr.Cuit);
            lectura.CuitReceptor = Digitos(qr.NroDocRec);
            // When the receiver digits equal the issuer's 11-digit CUIT, the receiver is cleared
            // instead of keeping a copy of the issuer.
            if (lectura.CuitReceptor.Length == 11 && lectura.CuitReceptor == lectura.CuitEmisor)
            {
                lectura.CuitReceptor = string.Empty; // el QR repite el emisor
            }

            lectura.TipoAfip = qr.TipoCmp;
            lectura.PuntoVenta = qr.PtoVta;
            lectura.Numero = qr.NroCmp;
            lectura.Total = qr.Importe;
            lectura.Moneda = string.IsNullOrWhiteSpace(qr.Moneda) ? "PES" : qr.Moneda;
            // A zero or negative exchange rate becomes 1 so amounts are never multiplied by zero.
            lectura.Cotizacion = qr.Ctz <= 0 ? 1m : qr.Ctz;
            lectura.Cae = qr.CodAut;
            lectura.FechaEmision = qr.Fecha;
            lectura.Letra = LetraDeTipoAfip(qr.TipoCmp);
            lectura.CodigoComprobante = CodigoDeTipoAfip(qr.TipoCmp);
            // Point of sale padded to 4 digits and number to 8: PtoVta 3, NroCmp 1234 gives
            // "0003-00001234"; the normalized form drops the dash and appends the letter,
            // "000300001234A".
            lectura.NroComprobanteManual = $"{qr.PtoVta:0000}-{qr.NroCmp:00000000}";
            lectura.NrocomNormalizado = $"{qr.PtoVta:0000}{qr.NroCmp:00000000}{lectura.Letra}";
            lectura.TipoDetectado = TipoAfipNombre(qr.TipoCmp);

            if (!lectura.EsMonedaSoportada)
            {
                lectura.FueraDeAlcance = true;
                lectura.MotivoAlcance = "Moneda " + lectura.Moneda + ".";
            }
        }

        /// <summary>
        /// La extracción con visión (completa) para el emisor, cabecera y el resto de los
        /// datos. Si lo que vino es una imagen, se TRANSCRIBE con AFSP y de ese texto se
        /// arma el JSON; si es un PDF, se extrae del texto y, cuando no alcanza, se
        /// transcribe el PDF entero.
        /// </summary>
        private async Task CompletarConVisionAsync(CargaFacturaLecturaDTO lectura, byte[] bytes, string fileName, CancellationToken ct)
        {
            var ext = Path.GetExtension(fileName).ToLowerInvariant();
            string raw;
            ExtraccionRaw extraido;

            if (EsImagen(ext))
            {
                // La imagen se transcribe entera y recién después se arma el JSON.
                var transcripcionImg = await TranscribirImagenAsync(bytes, fileName, ext, ct);
                raw = await ExtraerJsonDeTextoAsync(transcripcionImg, ct);
            }
            else
            {
                // Si lo ya extraído no alcanza (pocos CUIT y sin código de barras: o
                // hay imágenes/logos, o el texto está roto), se transcribe el PDF entero
                // por el mismo lector multimodal de SABIO y se completa con eso.
                if (CuitsEnTexto(lectura.TextoExtraido).Count < 2
                    && LeerCodigoDeBarras(lectura.TextoExtraido) == null)
                {
                    var transcripcion = await TranscribirPdfAsync(bytes, fileName, ct);
                    if (!string.IsNullOrWhiteSpace(transcripcion) && !transcripcion.StartsWith("[Error", StringComparison.Ordinal))
                    {
                        lectura.TextoExtraido += "\n--- Transcripción del PDF (incluye imágenes) ---\n" + transcripcion;
                    }
                }

                raw = await ExtraerJsonDeTextoAsync(lectura.TextoExtraido, ct);
                // If the JSON cannot be parsed or describes neither a comprobante nor a remito,
                // the PDF is transcribed (again if already done above) and extraction is repeated
                // on the longer text.
                if (!TryParseExtraccion(raw, out var pintado)
                    || pintado is null
                    || (!pintado.EsComprobante && !pintado.EsRemito))
                {
                    var transcripcion = await TranscribirPdfAsync(bytes, fileName, ct);
                    if (!string.IsNullOrWhiteSpace(transcripcion) && !transcripcion.StartsWith("[Error", StringComparison.Ordinal))
                    {
                        lectura.TextoExtraido += "\n--- Transcripción del PDF (incluye imágenes) ---\n" + transcripcion;
                        raw = await ExtraerJsonDeTextoAsync(lectura.TextoExtraido, ct);
                    }
                }
            }

            // With no usable extraction the reading is marked as not a comprobante and all other
            // fields keep their earlier values.
            if (!TryParseExtraccion(raw, out extraido) || extraido is null)
            {
                lectura.EsComprobante = false;
                lectura.MotivoComprobante = "No pude leer un comprobante en el archivo.";
                return;
            }

            lectura.EsComprobante = extraido.EsComprobante;
            // Un remito sólo cuenta como tal si no es un comprobante.
            lectura.EsRemito = !extraido.EsComprobante && extraido.EsRemito;
            lectura.TipoDetectado = extraido.TipoDetectado ?? string.Empty;
            lectura.MotivoComprobante = extraido.Motivo ?? string.Empty;
            lectura.OrigenDatos = "vision";

            // Everything from here overwrites the reading, including values that may have been set
            // from the QR.
            lectura.CuitEmisor = Digitos(extraido.CuitEmisor);
            lectura.RazonEmisor = extraido.RazonEmisor ?? string.Empty;
            CopiarContactoSiVacio(lectura, extraido);

            lectura.CuitReceptor = Digitos(extraido.CuitReceptor);
            lectura.TipoAfip = extraido.TipoAfip;
            lectura.Letra = string.IsNullOrWhiteSpace(extraido.Letra) ? LetraDeTipoAfip(extraido.TipoAfip) : extraido.Letra.Trim().ToUpperInvariant();
            lectura.PuntoVenta = extraido.PuntoVenta;
            lectura.Numero = extraido.Numero;
            lectura.FechaEmision = extraido.FechaEmision;
            lectura.Cae = extraido.Cae ?? string.Empty;
            lectura.Moneda = string.IsNullOrWhiteSpace(extraido.Moneda) ? "PES" : extraido.Moneda;
            lectura.Cotizacion = extraido.Cotizacion <= 0 ? 1m : extraido.Cotizacion;
            lectura.Total = extraido.Total;
            lectura.Neto = extraido.Neto;
            lectura.Iva = extraido.Iva;
            lectura.NoGravado = extraido.NoGravado;
            lectura.Exento = extraido.Exento;
            lectura.PercepcionIva = extraido.PercepcionIva;
            lectura.PercepcionIibb = extraido.PercepcionIibb;

            lectura.CodigoComprobante = CodigoDeTipoAfip(lectura.TipoAfip);
            lectura.NroComprobanteManual = $"{lectura.PuntoVenta:0000}-{lectura.Numero:00000000}";
            lectura.NrocomNormalizado = $"{lectura.PuntoVenta:0000}{lectura.Numero:00000000}{lectura.Letra}";

            lectura.NetoPorAlicuota = extraido.NetoPorAlicuota ?? new List<CargaFacturaAlicuotaDTO>();
            lectura.Renglones = extraido.Renglones ?? new List<CargaFacturaRenglonDTO>();
            lectura.ComprobantesAsociados = extraido.ComprobantesAsociados ?? new List<CargaFacturaAsociadoDTO>();
            AplicarDatosDeCompra(lectura, extraido);

            // Los chequeos de alcance valen igual partan del QR o de la visión.
            if (!lectura.EsMonedaSoportada)
            {
                lectura.FueraDeAlcance = true;
                lectura.MotivoAlcance = "El comprobante está en " + lectura.Moneda + ".";
            }
            else if (lectura.EsExtranjera && !lectura.EsRemito && !lectura.QrPresente && string.IsNullOrWhiteSpace(lectura.Cae))
            {
                // Sin QR ni CAE y no es un remito: emisor del exterior. Un remito del
                // exterior no se excluye.
                lectura.FueraDeAlcance = true;
                lectura.MotivoAlcance = "Comprobante en " + (lectura.EsEuros ? "euros" : "dólares") + " sin CAE de ARCA: parece del exterior.";
            }
        }

        /// <summary>
        /// El QR no trae renglones ni alícuotas, y los PDF maquetados a veces no sacan
        /// el texto entero: si no hay texto, se lee el PDF con visión para TRANSCRIBIRLO
        /// y se extrae de ese texto completo lo que falte.
        /// </summary>
        private async Task CompletarRenglonesAsync(CargaFacturaLecturaDTO lectura, byte[] bytes, string fileName, CancellationToken ct)
        {
            // Transcription here is only attempted for PDFs with no extracted text; images with no
            // text return without changes.
            if (string.IsNullOrWhiteSpace(lectura.TextoExtraido)
                && Path.GetExtension(fileName).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                var transcripcion = await TranscribirPdfAsync(bytes, fileName, ct);
                if (!string.IsNullOrWhiteSpace(transcripcion) && !transcripcion.StartsWith("[Error", StringComparison.Ordinal))
                {
                    lectura.TextoExtraido = transcripcion;
                }
            }

            if (string.IsNullOrWhiteSpace(lectura.TextoExtraido))
            {
                return;
            }

            var raw = await ExtraerJsonDeTextoAsync(lectura.TextoExtraido, ct);
            if (!TryParseExtraccion(raw, out var extraido) || extraido is null)
            {
                return;
            }

            // Unlike the lists and amounts below, the issuer name is replaced whenever the
            // extraction returns one, even if a name was already set.
            lectura.RazonEmisor = extraido.RazonEmisor ?? lectura.RazonEmisor;
            CopiarContactoSiVacio(lectura, extraido);
            // Lists and amounts are filled only when still empty or zero, so values from the QR or
            // an earlier pass are kept.
            if (lectura.NetoPorAlicuota.Count == 0)
            {
                lectura.NetoPorAlicuota = extraido.NetoPorAlicuota ?? new List<CargaFacturaAlicuotaDTO>();
            }

            if (lectura.Renglones.Count == 0)
            {
                lectura.Renglones = extraido.Renglones ?? new List<CargaFacturaRenglonDTO>();
            }

            if (lectura.ComprobantesAsociados.Count == 0)
            {
                lectura.ComprobantesAsociados = extraido.ComprobantesAsociados ?? new List<CargaFacturaAsociadoDTO>();
            }

            if (lectura.Neto == 0) lectura.Neto = extraido.Neto;
            if (lectura.Iva == 0) lectura.Iva = extraido.Iva;
            if (lectura.PercepcionIva == 0) lectura.PercepcionIva = extraido.PercepcionIva;
            if (lectura.PercepcionIibb == 0) lectura.PercepcionIibb = extraido.PercepcionIibb;
            if (lectura.NoGravado == 0) lectura.NoGravado = extraido.NoGravado;
            if (lectura.Exento == 0) lectura.Exento = extraido.Exento;

            AplicarDatosDeCompra(lectura, extraido);
        }

        private static void AplicarDatosDeCompra(CargaFacturaLecturaDTO lectura, ExtraccionRaw extraido)
        {
            // Orden de compra: lo que respondió la visión, y si viene vacío se toma del texto.
            var orden = (extraido.OrdenCompra ?? string.Empty).Trim();
            // An order value with no digit is treated as missing, and the text regex is used
            // instead.
            if (orden.Length == 0 || !orden.Any(char.IsDigit))
            {
                var match = OcEnTexto.Match(lectura.TextoExtraido ?? string.Empty);
                orden = match.Success ? match.Groups[1].Value.Trim() : string.Empty;
            }
            // Order, remito and payment condition values are cut to 30, 30 and 200 characters.
            lectura.OrdenCompra = orden.Length > 30 ? orden[..30] : orden;

            var remitos = (extraido.Remitos ?? new List<string>())
                .Select(r => (r ?? string.Empty).Trim())
                .Where(r => r.Length > 0 && r.Any(char.IsDigit))
                .ToList();
            if (remitos.Count == 0)
            {
                remitos = RemitoEnTexto.Matches(lectura.TextoExtraido ?? string.Empty)
                    .Select(m => m.Groups[1].Value.Trim())
                    .ToList();
            }
            // Remitos are trimmed, de-duplicated after the cut and limited to MaxPiezasPorLote.
            lectura.Remitos = remitos
                .Select(r => r.Length > 30 ? r[..30] : r)
                .Distinct()
                .Take(MaxPiezasPorLote)
                .ToList();

            // Tipo de cambio en el papel. Por debajo de 1 no es una cotización.
            var tcPapel = NumeroDe(extraido.TipoCambioPapel);
            // Values of 1 or less are treated as absent and stored as 0.
            lectura.TipoCambioPapel = tcPapel > 1m ? tcPapel : 0m;

            // Equivalente en USD.
            var usd = NumeroDe(extraido.EquivalenteUsd);
            lectura.EquivalenteUsd = usd > 0m ? usd : 0m;

            var cancelacion = (extraido.CondicionCancelacion ?? string.Empty).Trim();
            lectura.CondicionCancelacion = cancelacion.Length > 200 ? cancelacion[..200] : cancelacion;
        }

        private static decimal NumeroDe(JsonElement? valor)
        {
            if (valor is not JsonElement e)
            {
                return 0m;
            }

            if (e.ValueKind == JsonValueKind.Number && e.TryGetDecimal(out var n))
            {
                return n;
            }

            if (e.ValueKind != JsonValueKind.String)
            {
                return 0m;
            }

            // Puede llegar con símbolo o texto ("U$S 950,25"): se filtran los números.
            var texto = e.GetString() ?? string.Empty;
            // Signs and letters are dropped, so a negative amount comes back positive.
            var digitos = new string(texto.Where(c => char.IsDigit(c) || c == ',' || c == '.').ToArray());
            if (digitos.Length == 0)
            {
                return 0m;
            }

            var ultimaComa = digitos.LastIndexOf(',');
            var ultimoPunto = digitos.LastIndexOf('.');
            // The separator that appears last is taken as the decimal one; everything before it is
            // thousands grouping.
            if (ultimaComa > ultimoPunto)
            {
                // Coma decimal y punto de miles (13.553,00 = 13553).
                digitos = digitos.Replace(".", string.Empty).Replace(',', '.');
            }
            else if (ultimoPunto > ultimaComa && ultimaComa >= 0)
            {
                // Coma de miles y punto decimal (1,420.50 = 1420.50).
                digitos = digitos.Replace(",", string.Empty);
            }
            else if (ultimoPunto >= 0 && digitos.Length - ultimoPunto - 1 == 3)
            {
                // Sin coma y con tres cifras detrás del punto: es punto de miles (178.500 = 178500).
                if (digitos.Count(c => c == '.') >= 1 && !digitos.Contains(','))
                {
                    digitos = digitos.Replace(".", string.Empty);
                }
            }

            // Anything left unparseable, such as "1.2.3" with two decimal points, yields 0, the
            // same as an absent value.
            return decimal.TryParse(digitos, NumberStyles.Number, CultureInfo.InvariantCulture, out var valor2)
                ? valor2
                : 0m;
        }

        private static bool NecesitaDatosDelProveedor(CargaFacturaLecturaDTO l)
        {
            // Supplier data is only requested for a new or unassigned supplier, on a document
            // issued to the company, with an issuer CUIT of exactly 11 digits.
            return (l.ProveedorNuevo || l.CuentaProveedor <= 0)
                && l.EmitidoALaEmpresa
                && Digitos(l.CuitEmisor).Length == 11;
        }

        private static string ArmarPromptDatosProveedor(string textoPapel)
        {
            // The text sent in the prompt is limited to its first 6000 characters.
            var recorte = textoPapel.Length <= 6000 ? textoPapel : textoPapel[..6000];
            return "Esta es UNA factura argentina completa (el PDF o las imágenes de la hoja entera: logo, encabezado, detalle y pie). Abajo va también el texto extraído.\n\n"
                + "Extraé los datos del EMISOR (quien FACTURA / prestador / proveedor), que suelen estar arriba o en el logo. NUNCA uses el bloque Señores / cliente / destinatario.\n"
                + "Devolvé SOLO este JSON, sin markdown:\n"
                + "{\"razonEmisor\":\"\",\"domicilioEmisor\":\"\",\"telefonoEmisor\":\"\",\"movilEmisor\":\"\",\"mailEmisor\":\"\",\"wwwEmisor\":\"\",\"ingbruEmisor\":\"\",\"cbuEmisor\":\"\"}\n"
                + "Si un dato no se ve, vacío. No inventes. Si hay dos domicilios del emisor, unilos con \" / \".\n\n"
                + "Texto de la factura:\n"
                + recorte;
        }
    }
}
