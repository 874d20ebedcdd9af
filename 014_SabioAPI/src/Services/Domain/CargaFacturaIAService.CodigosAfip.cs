using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using ZXing;
using ZXing.Common;
using QuataTia.DTOs.RalbeTia;
using SkiaSharp;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace SabioAPI.Services.Domain
{
    public sealed partial class CargaFacturaIAService : ServiceErrorBase, ICargaFacturaIAService
    {
        private static CargaFacturaAltaProveedorItemDTO ItemAlta(string cuit, string nombre, int numint, string motivo) =>
            new CargaFacturaAltaProveedorItemDTO { Cuit = cuit, Nombre = nombre, Numint = numint, Motivo = motivo };

        // El código de barras del comprobante electrónico es la fuente más fiable del tipo: trae el
        // código real de la AFIP, mientras que la lectura del papel a veces confunde la letra.
        private sealed class CodigoBarrasAfip
        {
            public CodigoBarrasAfip(string cuit, short tipoAfip, int puntoVenta, string cae, DateTime vtoCae)
            {
                Cuit = cuit;
                TipoAfip = tipoAfip;
                PuntoVenta = puntoVenta;
                Cae = cae;
                VtoCae = vtoCae;
            }

            public string Cuit { get; }
            public short TipoAfip { get; }
            public int PuntoVenta { get; }
            public string Cae { get; }
            public DateTime VtoCae { get; }
        }

        // El código de barras lleva: cuit del emisor + tipo + punto de venta + CAE + vencimiento del CAE
        // + dígito verificador (42 dígitos con tipo de 3 y punto de venta de 5, 40 con 2 y 4).
        private static CodigoBarrasAfip LeerCodigoDeBarras(string texto)
        {
            if (string.IsNullOrWhiteSpace(texto)) return null;

            foreach (Match m in BarrasAfip.Matches(texto))
            {
                string digitos = m.Value;
                bool largo = digitos.Length == 42;
                string cuit = digitos.Substring(0, 11);
                // A 42-digit code has a 3-digit type at 11–13 and a 5-digit point of sale at
                // 14–18. A 40-digit code has a 2-digit type at 11–12 and a 4-digit point of sale
                // at 13–16. The CUIT always takes the first 11 digits.
                short tipo = short.Parse(largo ? digitos.Substring(11, 3) : digitos.Substring(11, 2), CultureInfo.InvariantCulture);
                int puntoVenta = int.Parse(largo ? digitos.Substring(14, 5) : digitos.Substring(13, 4), CultureInfo.InvariantCulture);
                // After the point of sale come the 14-digit CAE (resto 0–13) and the CAE expiry as
                // yyyyMMdd (resto 14–21). The check digit after that is not read.
                string resto = digitos[(largo ? 19 : 17)..];
                // A candidate is kept only if its CUIT check digit is valid, its point of sale is
                // positive, its type is a known invoice or note code and its expiry date parses.
                // Otherwise the next match is tried, so a stray run of digits doesn't stop a later
                // valid code from being found.
                if (CuitConDigitoValido(cuit) && puntoVenta > 0 && TipoAfipNombre(tipo) != "comprobante" &&
                    DateTime.TryParseExact(resto.Substring(14, 8), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime vtoCae))
                    return new CodigoBarrasAfip(cuit, tipo, puntoVenta, resto.Substring(0, 14), vtoCae);
            }
            return null;
        }

        // Lo que trae el código de barras manda sobre lo leído: emisor, tipo (con su letra y código),
        // punto de venta y el CAE si faltaba.
        private static void AplicarCodigoDeBarras(CargaFacturaLecturaDTO lectura)
        {
            CodigoBarrasAfip barras = LeerCodigoDeBarras(lectura.TextoExtraido);
            if (barras == null) return;

            if (lectura.CuitEmisor != barras.Cuit)
            {
                // When the read issuer was wrong and the barcode CUIT had been taken as the
                // recipient, the recipient is cleared so the same CUIT never ends up on both
                // sides.
                if (lectura.CuitReceptor == barras.Cuit) lectura.CuitReceptor = string.Empty;
                lectura.CuitEmisor = barras.Cuit;
            }

            // Letter and code are recomputed only when the type changes, so a read letter that
            // already agrees with the barcode is left as it was.
            if (lectura.TipoAfip != barras.TipoAfip)
            {
                lectura.TipoAfip = barras.TipoAfip;
                lectura.Letra = LetraDeTipoAfip(barras.TipoAfip);
                lectura.CodigoComprobante = CodigoDeTipoAfip(barras.TipoAfip);
            }

            lectura.PuntoVenta = barras.PuntoVenta;
            // A CAE that was already read is kept; the barcode only fills it in when it is blank.
            if (string.IsNullOrWhiteSpace(lectura.Cae)) lectura.Cae = barras.Cae;

            // Si la fecha leída es el vencimiento del CAE o una fecha futura, se busca en el texto la
            // fecha impresa más cercana a diez días antes del vencimiento y, si no dista más de diez
            // días de ese punto, se toma como emisión y se advierte.
            if (lectura.FechaEmision is { } leida && (leida.Date == barras.VtoCae.Date || leida.Date > DateTime.Today))
            {
                // Example: with the CAE expiring on the 20th, the target is the 10th. Any printed
                // date from the 1st to the 20th that is not later than today can be chosen, and
                // the one closest to the 10th wins.
                DateTime esperada = barras.VtoCae.AddDays(-10);
                DateTime? correcta = FechaEnTexto.Matches(lectura.TextoExtraido)
                    .Select(FechaImpresa)
                    .Where(d => d is { } x && x <= barras.VtoCae && x <= DateTime.Today && x != leida.Date)
                    .Select(d => d!.Value)
                    .OrderBy(d => Math.Abs((esperada - d).TotalDays))
                    .Cast<DateTime?>()
                    .FirstOrDefault();
                if (correcta is { } c && Math.Abs((esperada - c).TotalDays) <= 10)
                {
                    lectura.Advertencias.Add($"Corregí la fecha: leí {leida:dd/MM/yyyy} (vencimiento) y la emisión es {c:dd/MM/yyyy}.");
                    lectura.FechaEmision = c;
                }
            }

            // Siempre desde los componentes.
            lectura.NroComprobanteManual = $"{lectura.PuntoVenta:0000}-{lectura.Numero:00000000}";
            // Example: point of sale 3, number 145 and letter A give "0003-00000145" and
            // "000300000145A".
            lectura.NrocomNormalizado = $"{lectura.PuntoVenta:0000}{lectura.Numero:00000000}{lectura.Letra}";
            lectura.OrigenDatos = "barras";
        }

        // La lectura a veces corta mal los 12 dígitos del punto de venta y el número. Si el número
        // leído no aparece en el texto, los 12 dígitos juntos se vuelven a partir como 8 del número
        // y 4 del punto de venta; sólo se corrige si ambas partes aparecen en el texto.
        private static void CorregirNumeroContraTexto(CargaFacturaLecturaDTO lectura)
        {
            // A missing number, a missing point of sale or empty text gives nothing to check
            // against, so the reading is left as it is.
            if (lectura.Numero <= 0 || lectura.PuntoVenta <= 0 || string.IsNullOrWhiteSpace(lectura.TextoExtraido)) return;

            // Runs longer than 12 digits are cut into chunks of at most 12, so no value overflows
            // long.
            var numeros = Regex.Matches(lectura.TextoExtraido, @"\d{1,12}")
                .Select(m => long.Parse(m.Value, CultureInfo.InvariantCulture))
                .ToHashSet();
            // If the read number appears anywhere in the text, the reading is accepted as it
            // stands.
            if (numeros.Contains(lectura.Numero)) return;

            string juntos = $"{lectura.PuntoVenta:0000}{lectura.Numero:00000000}";
            // A number wider than 8 digits or a point of sale wider than 4 makes the string longer
            // than 12, and then there is no cut to redo.
            if (juntos.Length != 12) return;
            // Example: point of sale 0012 and number 34500003 make "001234500003", which splits
            // into number 123450 and point of sale 3.
            long nro = long.Parse(juntos[..8], CultureInfo.InvariantCulture);
            int pv = int.Parse(juntos[8..], CultureInfo.InvariantCulture);
            // The new cut is applied only if both of its parts appear in the text and both are
            // positive.
            if (nro <= 0 || pv <= 0 || !(numeros.Contains(nro) && numeros.Contains(pv))) return;

            lectura.Advertencias.Add($"Corregí el número: leí {lectura.PuntoVenta:0000}-{lectura.Numero:00000000} y en el papel es {pv:0000}-{nro:00000000}.");
            lectura.PuntoVenta = pv;
            lectura.Numero = nro;
            lectura.NroComprobanteManual = $"{lectura.PuntoVenta:0000}-{lectura.Numero:00000000}";
            lectura.NrocomNormalizado = $"{lectura.PuntoVenta:0000}{lectura.Numero:00000000}{lectura.Letra}";
        }

        private static DateTime? FechaImpresa(Match m)
        {
            int dia = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            int mes = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
            int anio = int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture);
            // Two-digit years are taken as 20xx. Impossible days or months return null and are not
            // thrown as errors.
            if (anio < 100) anio += 2000;
            if (mes < 1 || mes > 12 || dia < 1 || dia > DateTime.DaysInMonth(anio, mes)) return null;
            return new DateTime(anio, mes, dia);
        }

        // Dígito verificador del CUIT: pondera los 10 dígitos con 5,4,3,2,7,6,5,4,3,2 y saca 11 − resto mod 11.
        private static bool CuitConDigitoValido(string d)
        {
            if (d.Length != 11) return false;
            int[] factores = { 5, 4, 3, 2, 7, 6, 5, 4, 3, 2 };
            int suma = 0;
            for (int i = 0; i < 10; i++) suma += (d[i] - '0') * factores[i];
            int dv = 11 - suma % 11;
            // A remainder giving 11 maps to 0 and one giving 10 maps to 9, so the result is always
            // a single digit.
            dv = dv == 11 ? 0 : dv == 10 ? 9 : dv;
            return dv == d[10] - '0';
        }

        // Los CUIT del texto, sólo dígitos y sin repetir.
        private static List<string> CuitsEnTexto(string texto)
        {
            if (string.IsNullOrWhiteSpace(texto)) return new List<string>();
            return CuitEnTexto.Matches(texto)
                .Select(m => Digitos(m.Value))
                .Where(d => d.Length == 11)
                .Distinct(StringComparer.Ordinal)
                .ToList();
        }

        // Reparte los CUIT de la página entre emisor y receptor según el orden en que aparecen
        // de arriba hacia abajo.
        private static void OrdenarCuitsDelPapel(CargaFacturaLecturaDTO lectura, byte[] contenido, string nombreArchivo)
        {
            List<string> arriba = CuitsDeArribaHaciaAbajo(contenido, nombreArchivo, lectura.TextoExtraido);
            // With no CUITs on the page, the values already read are left untouched.
            if (arriba.Count == 0) return;

            // El emisor es confiable si vino del QR o del código de barras, o si no es la empresa y
            // figura en la página.
            bool confiable = lectura.CuitEmisor.Length == 11 && (
                lectura.OrigenDatos is "qr" or "barras" ||
                (lectura.CuitEmisor != lectura.CuitEmpresa && arriba.Contains(lectura.CuitEmisor)));
            if (confiable)
            {
                // The recipient is replaced only when it is missing or repeats the issuer, so a
                // valid one that was read is kept.
                if (lectura.CuitReceptor.Length != 11 || lectura.CuitReceptor == lectura.CuitEmisor)
                {
                    // Si la empresa figura en la página es el receptor; si no, el primero distinto del emisor.
                    lectura.CuitReceptor = arriba.Contains(lectura.CuitEmpresa)
                        ? lectura.CuitEmpresa
                        : arriba.FirstOrDefault(c => c != lectura.CuitEmisor) ?? string.Empty;
                }
                return;
            }

            // Without a trustworthy issuer, the first CUIT in visual order is taken as the issuer
            // and the second as the recipient.
            if (arriba.Count >= 2)
            {
                lectura.CuitEmisor = arriba[0];
                lectura.CuitReceptor = arriba[1];
                return;
            }

            string unico = arriba[0];
            // A single CUIT that is the company's own counts as the recipient; any other single
            // CUIT counts as the issuer. Whichever side it lands on is cleared from the other.
            if (unico == lectura.CuitEmpresa)
            {
                lectura.CuitReceptor = unico;
                if (lectura.CuitEmisor == unico) lectura.CuitEmisor = string.Empty;
            }
            else
            {
                lectura.CuitEmisor = unico;
                if (lectura.CuitReceptor == unico) lectura.CuitReceptor = string.Empty;
            }
        }

        // Los CUIT en el orden visual de la página (de arriba hacia abajo y de izquierda a derecha);
        // si no es un PDF o no sale ninguno, los del texto extraído.
        private static List<string> CuitsDeArribaHaciaAbajo(byte[] contenido, string nombreArchivo, string texto)
        {
            if (Path.GetExtension(nombreArchivo).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    using var stream = new MemoryStream(contenido);
                    using PdfDocument documento = PdfDocument.Open(stream);
                    var visual = new StringBuilder();
                    foreach (Page pagina in documento.GetPages())
                    {
                        // In PdfPig, Top grows upward on the page, so sorting by Top in descending
                        // order reads from top to bottom.
                        foreach (Word palabra in pagina.GetWords()
                                     .OrderByDescending(w => w.BoundingBox.Top)
                                     .ThenBy(w => w.BoundingBox.Left))
                            visual.Append(palabra.Text).Append(' ');
                        visual.AppendLine();
                    }
                    List<string> cuits = CuitsEnTexto(visual.ToString());
                    if (cuits.Count > 0) return cuits;
                }
                catch
                {
                }
            }
            // Any failure in opening or reading the PDF, or a PDF with no CUITs, falls back to the
            // extracted text.
            return CuitsEnTexto(texto);
        }

        // Decide si el comprobante fue emitido a la empresa: por el CUIT del receptor si lo hay o,
        // si no hay ninguno, por la razón social de la empresa en el texto.
        private static void ConfirmarDestinatario(
            CargaFacturaLecturaDTO lectura, string nombre, string denomi)
        {
            string empresa = lectura.CuitEmpresa;
            string receptor = lectura.CuitReceptor;

            // A document issued by the company itself is never treated as addressed to it,
            // whatever the recipient says.
            if (lectura.CuitEmisor.Length == 11 && lectura.CuitEmisor == empresa)
            {
                lectura.EmitidoALaEmpresa = false;
                return;
            }

            if (receptor.Length == 11)
            {
                lectura.EmitidoALaEmpresa = receptor == empresa;
                return;
            }

            // The company name is only tried when there is no recipient at all. A recipient that
            // is present but not 11 digits long gives false.
            lectura.EmitidoALaEmpresa = receptor.Length == 0 && TextoContieneRazon(lectura.TextoExtraido, nombre, denomi);
            // The company CUIT is filled in as recipient only when it is itself a full 11 digits.
            if (lectura.EmitidoALaEmpresa && empresa.Length == 11) lectura.CuitReceptor = empresa;
        }

        // Dos CUIT se tienen por el mismo si difieren en hasta dos dígitos o tienen los mismos dígitos en otro orden.
        private static bool CuitParecido(string a, string b)
        {
            if (a.Length != 11 || b.Length != 11) return false;
            // Example: 20123456789 and 20123456700 differ in two places and count as the same
            // CUIT. Two CUITs made of the same digits in a different order also count as the same.
            int diferentes = a.Zip(b).Count(p => p.First != p.Second);
            return diferentes <= 2 || new string(a.Order().ToArray()) == new string(b.Order().ToArray());
        }

        private static bool TextoContieneRazon(string texto, string nombre, string denomi)
        {
            if (string.IsNullOrWhiteSpace(texto)) return false;
            string norm = NormalizarRazon(texto);
            foreach (string r in new[] { nombre, denomi })
            {
                string clave = QuitarTipoSocietario(NormalizarRazon(r));
                // A key shorter than 5 characters after removing the company type is skipped,
                // since a very short name would match almost any text.
                if (clave.Length >= 5 && norm.Contains(clave, StringComparison.Ordinal)) return true;
            }
            return false;
        }

        // En mayúsculas, sin acentos ni dobles espacios.
        private static string NormalizarRazon(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return string.Empty;
            string u = s.Trim().ToUpperInvariant()
                .Replace('Á', 'A').Replace('É', 'E').Replace('Í', 'I').Replace('Ó', 'O').Replace('Ú', 'U');
            // Accents are stripped only from uppercase acute vowels, which is why the upper-casing
            // comes first. Ñ is kept.
            return Regex.Replace(u, @"\s+", " ");
        }

        private static string RazonClave(string s) =>
            Regex.Replace(Regex.Replace(QuitarTipoSocietario(NormalizarRazon(s)), @"[^A-Z0-9Ñ ]", " "), @"\s+", " ").Trim();

        // Quita el tipo societario (S.R.L., S.A.S., S.A., S.H.) con o sin puntos y espacios.
        private static string QuitarTipoSocietario(string s) =>
            Regex.Replace(s, @"\b(S\.?\s*R\.?\s*L\.?|S\.?\s*A\.?\s*S\.?|S\.?\s*A\.?|S\.?\s*H\.?)\b", string.Empty, RegexOptions.IgnoreCase).Trim();

        // La letra por código AFIP: B para 6/7/8, C para 11/12/13 y A para el resto.
        private static string LetraDeTipoAfip(short tipo) => tipo switch
        {
            1 or 2 or 3 or 51 or 52 or 53 => "A",
            4 or 5 or 9 or 10 => "A",
            6 or 7 or 8 => "B",
            11 or 12 or 13 => "C",
            _ => "A"
        };

        // Una FACTURA trae 1/6/11/51 y la nota de débito/crédito 2/3, 7/8, 12/13, 52/53.
        private static string CodigoDeTipoAfip(short tipo) => tipo switch
        {
            2 or 7 or 12 or 52 => "NDP",
            3 or 8 or 13 or 53 => "NCP",
            _ => "COM"
        };

        private static string TipoAfipNombre(short tipo) => tipo switch
        {
            1 or 6 or 11 or 51 => "factura",
            2 or 7 or 12 or 52 => "nota_debito",
            3 or 8 or 13 or 53 => "nota_credito",
            _ => "comprobante"
        };

        private static CargaFacturaIAService.AfipQrPayload LeerQrDeImagen(byte[] bytes)
        {
            try
            {
                using SKBitmap foto = SKBitmap.Decode(bytes);
                if (foto == null) return null;
                int ladoOriginal = Math.Max(foto.Width, foto.Height);

                bool[] nitido = { true };
                bool[] blancoYNegro = { false, true };
                // Photos of 900 px or more are tried at each size in LadosQr below 1.2 times their
                // own side, only shrunk and never sharpened. If no size fits, the original side is
                // used. Smaller photos are enlarged to 4 times, up to 1200, with hard edges, first
                // in color and then thresholded.
                IEnumerable<(int Lado, bool Nitido, bool BlancoYNegro)> intentos =
                    ladoOriginal >= 900
                        ? LadosQr.Where(l => l < ladoOriginal * 1.2).DefaultIfEmpty(ladoOriginal).Select(l => (l, false, false))
                        : from l in new[] { Math.Min(1200, ladoOriginal * 4) }
                          from n in nitido
                          from bn in blancoYNegro
                          select (l, n, bn);

                foreach (var (lado, ninodo, bnyn) in intentos)
                {
                    using SKBitmap monocromo = bnyn ? BlancoYNegro(foto) : null;
                    using SKBitmap bitmap = Preparar(monocromo ?? foto, lado, ninodo);
                    var source = new RGBLuminanceSource(bitmap.Bytes, bitmap.Width, bitmap.Height, RGBLuminanceSource.BitmapFormat.BGRA32);
                    // Each image is decoded both as a full scene and as a bare code, because
                    // either mode can miss what the other one reads.
                    foreach (bool pureBarcode in new[] { false, true })
                    {
                        var reader = new BarcodeReaderGeneric
                        {
                            AutoRotate = true,
                            Options = new DecodingOptions
                            {
                                PossibleFormats = new[] { BarcodeFormat.QR_CODE },
                                TryHarder = true,
                                TryInverted = true,
                                PureBarcode = pureBarcode
                            }
                        };
                        string texto = reader.Decode((LuminanceSource)source)?.Text;
                        if (texto == null) continue;
                        Match m = QrUrl.Match(texto);
                        // A QR counts only if it matches the tax-agency URL and its payload
                        // decodes. Other QRs are skipped and the search goes on.
                        if (m.Success && TryDecodeQrPayload(m.Groups[1].Value, out AfipQrPayload payload)) return payload;
                    }
                }

                // Un QR con módulos chiquitos no entra entero: se barre la foto por cuadrantes
                // ampliados, donde sí se resuelven los módulos.
                if (ladoOriginal >= 900)
                {
                    AfipQrPayload porPartes = LeerQrPorPartes(foto);
                    if (porPartes != null) return porPartes;
                }
            }
            catch (Exception ex) when (ex is not OutOfMemoryException) { }
            return null;
        }

        private static AfipQrPayload LeerQrPorPartes(SKBitmap original)
        {
            var options = new DecodingOptions { PossibleFormats = new[] { BarcodeFormat.QR_CODE }, TryHarder = true };
            var lectores = new[]
            {
                new BarcodeReaderGeneric { AutoRotate = true, Options = options },
                new BarcodeReaderGeneric(null, l => new GlobalHistogramBinarizer(l), null) { AutoRotate = true, Options = options }
            };
            // The windows are half the photo in each direction and move in steps of a quarter.
            // That gives 9 overlapping windows, tried from the bottom row up, so a QR cut by one
            // window lies whole in another.
            int ladoParte = original.Width / 2, ladoBase = original.Height / 2;
            foreach (int y in new[] { 2, 1, 0 })
                foreach (int x in new[] { 0, 1, 2 })
                {
                    int desdeX = x * original.Width / 4, desdeY = y * original.Height / 4;
                    using var subset = new SKBitmap(ladoParte, ladoBase, false);
                    if (!original.ExtractSubset(subset, SKRectI.Create(desdeX, desdeY, ladoParte, ladoBase))) continue;
                    using SKBitmap bitmap = Preparar(subset, Math.Min(1800, Math.Max(ladoParte, ladoBase) * 2), false);
                    var source = new RGBLuminanceSource(bitmap.Bytes, bitmap.Width, bitmap.Height, RGBLuminanceSource.BitmapFormat.BGRA32);
                    foreach (var lector in lectores)
                    {
                        string texto = lector.Decode((LuminanceSource)source)?.Text;
                        if (texto == null) continue;
                        Match m = QrUrl.Match(texto);
                        if (m.Success && TryDecodeQrPayload(m.Groups[1].Value, out AfipQrPayload payload)) return payload;
                    }
                }
            return null;
        }

        private static CargaFacturaIAService.AfipQrPayload LeerQrDeImagenesDelPdf(byte[] pdf)
        {
            try
            {
                using var stream = new MemoryStream(pdf);
                using PdfDocument documento = PdfDocument.Open(stream);
                // Sólo se miran las imágenes de las tres primeras páginas.
                foreach (Page página in documento.GetPages().Take(3))
                foreach (IPdfImage imagen in página.GetImages())
                {
                    // Images under 60 samples on a side are too small to hold a readable QR and
                    // are skipped.
                    if (imagen.WidthInSamples < 60 || imagen.HeightInSamples < 60) continue;
                    if (!TryBytesDeImagenPdf(imagen, out byte[] bytes, out string _)) continue;
                    AfipQrPayload qr = LeerQrDeImagen(bytes);
                    if (qr != null) return qr;
                }
            }
            catch (Exception ex) when (ex is not OutOfMemoryException) { }
            return null;
        }

        // Umbral en el promedio de luminancia: deja la imagen en blanco y negro para que el lector
        // distinga los módulos.
        private static SKBitmap BlancoYNegro(SKBitmap original)
        {
            using var copia = original.Copy(SKColorType.Bgra8888);
            SKColor[] pixeles = copia.Pixels;
            int[] luminancias = pixeles.Select(p => (p.Red * 299 + p.Green * 587 + p.Blue * 114) / ClavesPorConsulta).ToArray();
            int corte = luminancias.Length == 0 ? 128 : (int)luminancias.Average();
            var resultado = new SKBitmap(copia.Info);
            resultado.Pixels = luminancias.Select(l => l > corte ? SKColors.White : SKColors.Black).ToArray();
            return resultado;
        }

        private static SKBitmap Preparar(SKBitmap original, int lado, bool nitido)
        {
            // Only sharp mode enlarges the image; otherwise it is only ever reduced, never scaled
            // above 1.
            double escala = nitido
                ? (double)lado / Math.Max(original.Width, original.Height)
                : Math.Min(1, (double)lado / Math.Max(original.Width, original.Height));
            int ancho = Math.Max(1, (int)(original.Width * escala)), alto = Math.Max(1, (int)(original.Height * escala));

            // Un margen blanco (10% del lado, al menos 16 píxeles) hace de zona de silencio alrededor del QR.
            int margen = Math.Max(16, Math.Max(ancho, alto) / 10);
            var fondo = new SKBitmap(new SKImageInfo(ancho + 2 * margen, alto + 2 * margen, SKColorType.Bgra8888, SKAlphaType.Premul));
            using (var lienzo = new SKCanvas(fondo))
            {
                lienzo.Clear(SKColors.White);
                using SKImage imagen = SKImage.FromBitmap(original);
                // Sharp mode scales without filtering or antialiasing, so module edges stay crisp
                // when enlarged.
                using var pintura = new SKPaint { IsAntialias = !nitido };
                lienzo.DrawImage(imagen, new SKRect(margen, margen, margen + ancho, margen + alto), nitido ? new SKSamplingOptions(SKFilterMode.Nearest) : new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear), pintura);
                lienzo.Flush();
                return fondo;
            }
        }
    }
}
