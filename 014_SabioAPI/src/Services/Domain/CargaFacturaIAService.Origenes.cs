/*
 * Chooses which pending origins a read invoice should be matched against, applies an origin's
 * whole balance when the invoice has no line detail, and scores invoice lines against origin
 * lines. OrigenesCandidatos narrows the origins in a fixed order: the user's pick, then cited
 * remitos, then the cited order, and otherwise all of them. AplicarOrigenEntero reads and updates
 * the caller's consumido dictionary, keyed by origin line Numint, so that later work sees
 * quantities already applied. Every price comparison goes through PrecioEnMonedaDelPapel, which
 * converts origin prices into the invoice's currency. LeerAsync reads a single file through the
 * batch reader.
 */
using Microsoft.Extensions.Caching.Memory;
using RalbeTia.Sdk.Configuration;
using RalbeTia.Sdk.Events;
using RalbeTia.Sdk.Providers;
using System.Globalization;
using System.Text.Json;
using SabioAPI.Interfaces;
using SabioAPI.SabioIA.Services;
using SabioAPI.SabioIA.Services.Multimodal;
using QuataTia.DTOs;
using QuataTia.DTOs.RalbeTia;

namespace SabioAPI.Services.Domain
{
public sealed partial class CargaFacturaIAService : ServiceErrorBase, ICargaFacturaIAService
    {
        /// <summary>
        /// Returns the candidate origins together with a Spanish reason phrase that later goes into
        /// warnings. The phrase is empty only when no filter matched and every origin is returned.
        /// </summary>
        private static (List<CargaFacturaOrigenPendienteDTO>, string) OrigenesCandidatos(CargaFacturaLecturaDTO lectura, CargaFacturaReglasDTO reglas, int? origenNumero)
        {
            // A null or non-positive number skips this step. So does a number that matches no
            // origin, and the search then falls through to remitos.
            if (origenNumero is > 0)
            {
                var elegidos = reglas.Origenes.Where(o => o.Numero == origenNumero.Value).ToList();
                if (elegidos.Count > 0)
                    return (elegidos, "porque los eligió el usuario");
            }

            if (lectura.Remitos.Count > 0)
            {
                // Keeps only the remitos whose citation parses. Item1 is later compared with an
                // origin's first four digits and Item2 with its next eight.
                var citados = lectura.Remitos
                    .Select(r => NumeroDeOc(r))
                    .Where(n => n.HasValue)
                    .Select(n => n!.Value)
                    .ToList();

                var porRemito = reglas.Origenes.Where(o =>
                {
                    var crudo = o.NrocomCrudo;
                    // The first 12 characters must all be digits. For example, "000300001234"
                    // gives pv 3 and nro 1234.
                    if (crudo.Length < 12 || !crudo.Substring(0, 12).All(char.IsDigit))
                        return false;
                    var pv = int.Parse(crudo.Substring(0, 4), CultureInfo.InvariantCulture);
                    var nro = int.Parse(crudo.Substring(4, 8), CultureInfo.InvariantCulture);
                    // A citation whose Item1 is null or not positive matches that number under any
                    // pv.
                    return citados.Any(c => c.Item2 == nro && (c.Item1 is not > 0 || c.Item1 == pv));
                }).ToList();

                if (porRemito.Count > 0)
                    return (porRemito, "por los remitos que cita la factura (" + string.Join(", ", lectura.Remitos) + ")");
            }

            var oc = NumeroDeOc(lectura.OrdenCompra);
            if (oc.HasValue)
            {
                var numeroOc = oc.Value.Item2;
                // The && binds tighter than ||. An origin matches by NroOcRaiz, or, only when its
                // OcRaiz is empty, by the eight-digit number inside NrocomCrudo.
                var porOc = reglas.Origenes
                    .Where(o => o.NroOcRaiz == numeroOc || o.OcRaiz.Length == 0 && NumeroDeNrocom(o.NrocomCrudo) == numeroOc)
                    .ToList();
                if (porOc.Count > 0)
                    return (porOc, "por la orden de compra que cita la factura (" + lectura.OrdenCompra + ")");
            }

            return (reglas.Origenes, string.Empty);
        }

        /// <summary>
        /// Returns null when it cannot or should not apply. On success it adds each applied
        /// quantity to consumido and appends a warning to lectura. It also adds a warning when the
        /// values disagree.
        /// </summary>
        private static ResultadoConciliacion? AplicarOrigenEntero(CargaFacturaLecturaDTO lectura, List<CargaFacturaOrigenPendienteDTO> origenes, Dictionary<int, decimal> consumido, string porque)
        {
            // Prefers the sum of the per-rate nets and falls back to Neto. A non-positive result
            // aborts, which also keeps the later division by neto safe.
            var neto = lectura.NetoPorAlicuota.Sum(a => a.Neto);
            if (neto <= 0m)
                neto = lectura.Neto;
            if (neto <= 0m)
                return null;

            // Pending is Saldo minus what consumido already holds for that line. Lines with
            // nothing left are dropped.
            var renglones = origenes
                .SelectMany(o => o.Renglones.Select(r => (Origen: o, Renglon: r, Pendiente: r.Saldo - consumido.GetValueOrDefault(r.Numint), Precio: PrecioEnMonedaDelPapel(r, lectura))))
                .Where(x => x.Pendiente > 0m)
                .ToList();

            // A single unpriced line aborts everything, because the total balance value could not
            // be computed.
            if (renglones.Count == 0 || renglones.Any(x => x.Precio is not > 0m))
                return null;

            var valorSaldo = renglones.Sum(x => x.Precio!.Value * x.Pendiente);
            // Allows a 2% gap. With a balance worth 1000, a net of 1015 (1.5%) passes, while a net
            // of 1030 (3%) only adds the warning.
            if (Math.Abs(valorSaldo - neto) / neto > 0.02m)
            {
                lectura.Advertencias.Add($"Hay {string.Join(", ", origenes.Select(o => o.Compro + " " + o.Nrocom))} con saldo {porque}, pero su saldo vale {Fmt(valorSaldo)} y el neto de la factura {Fmt(neto)}: no lo apliqué entero. Hace falta el detalle o elegir qué renglones.");
                return null;
            }

            // Scales the origin prices so that the lines add up to the net. For 1015 against 1000
            // the factor is 1.015, so a price of 10 becomes 10.15.
            var factor = neto / valorSaldo;
            var imputaciones = new List<CargaFacturaImputacionDTO>();
            var conciliacion = new List<CargaFacturaConciliacionDTO>();
            foreach (var x in renglones)
            {
                // consumido is written only after the tolerance check, so a rejected application
                // leaves it untouched.
                consumido[x.Renglon.Numint] = consumido.GetValueOrDefault(x.Renglon.Numint) + x.Pendiente;
                var precio = decimal.Round(x.Precio!.Value * factor, 4);
                var origen = x.Origen.Compro + " " + x.Origen.Nrocom;

                // Each Neto is rounded to 2 decimals, so the lines can differ from the invoice net
                // by cents. The rate falls back to 21 when the line's Iva is not positive.
                imputaciones.Add(new CargaFacturaImputacionDTO
                {
                    Codart = x.Renglon.Codart,
                    Descripcion = x.Renglon.Descri,
                    Neto = decimal.Round(precio * x.Pendiente, 2),
                    Alicuota = x.Renglon.Iva > 0m ? x.Renglon.Iva : 21m,
                    Origen = "regla",
                    Motivo = "Aplicado entero a " + origen + ": el papel no trae detalle y el saldo vale lo mismo que el neto.",
                    Cantidad = x.Pendiente,
                    NumintOrigen = x.Renglon.Numint,
                    ComproOrigen = x.Origen.Compro,
                    NrocomOrigen = x.Origen.Nrocom,
                    Estado = "ok"
                });

                // Records both the origin's converted price and the scaled price actually used.
                conciliacion.Add(new CargaFacturaConciliacionDTO
                {
                    Papel = "(sin detalle en la factura)",
                    Origen = origen,
                    RenglonOrigen = x.Renglon.Descri,
                    Aplicado = x.Pendiente,
                    PrecioOc = x.Precio,
                    PrecioPapel = precio,
                    Estado = "ok",
                    Detalle = "Aplicado entero: el saldo del origen da el neto de la factura."
                });
            }

            lectura.Advertencias.Add("Orígenes elegidos " + porque + "; la factura no trae detalle y se aplicó el saldo entero.");
            // With no invoice detail there are no unmatched invoice lines, so that list and the
            // string list are empty.
            return new ResultadoConciliacion(imputaciones, new List<CargaFacturaRenglonDTO>(), conciliacion, new List<string>());
        }

        /// <summary>
        /// Scores how well an invoice line matches an origin line, from 0 up to 140 (code 60,
        /// description 40, price 30, quantity 10). Price can subtract 20.
        /// </summary>
        private static int Puntaje(CargaFacturaRenglonDTO p, CargaFacturaOrigenRenglonDTO o, CargaFacturaLecturaDTO lectura)
        {
            var codigo = NormalizarCodigo(p.CodigoProveedor);
            var puntosCodigo = 0;
            // Codes shorter than 3 characters after normalizing earn no code points.
            if (codigo.Length >= 3)
            {
                if (codigo == NormalizarCodigo(o.Codart) || codigo == NormalizarCodigo(o.Codpro) || codigo == NormalizarCodigo(o.Codbar))
                    puntosCodigo = 60;
                else if (NormalizarCodigo(o.Descri).Contains(codigo, StringComparison.Ordinal))
                    puntosCodigo = 45;
            }

            var puntosDescripcion = PuntosDescripcion(p.Descripcion, o.Descri);
            // Without a code hit, a description score under 16 rejects the pair outright, whatever
            // the price and quantity say.
            if (puntosCodigo == 0 && puntosDescripcion < 16)
                return 0;

            var puntosPrecio = 0;
            var unitario = UnitarioPapel(p);
            var precioOc = PrecioEnMonedaDelPapel(o, lectura);
            if (unitario > 0m && precioOc is > 0m)
            {
                // The deviation is relative to the origin price. A unit price of 10.1 against 10
                // is 1% and scores 25. A deviation from 10% up to 30% scores 0, and anything
                // beyond 30% scores -20.
                var desvio = Math.Abs(unitario - precioOc.Value) / precioOc.Value;
                puntosPrecio = desvio <= 0.005m ? 30
                    : desvio <= 0.02m ? 25
                    : desvio <= 0.10m ? 10
                    : desvio > 0.30m ? -20
                    : 0;
            }

            var cantidad = CantidadPapel(p);
            // Quantity scores 10 when it equals the balance, 5 when it is below it, and 0 when it
            // exceeds it.
            var puntosCantidad = cantidad == o.Saldo ? 10 : cantidad <= o.Saldo ? 5 : 0;
            return puntosCodigo + puntosDescripcion + puntosPrecio + puntosCantidad;
        }

        /// <summary>
        /// Returns 0 to 40. A full score comes from an equal text with spaces removed, or from an
        /// invoice text of at least 8 characters contained in the origin text.
        /// </summary>
        private static int PuntosDescripcion(string papel, string origen)
        {
            var textoPapel = NormalizarTexto(papel);
            var textoOrigen = NormalizarTexto(origen);
            if (textoPapel.Length < 3 || textoOrigen.Length < 3)
                return 0;

            var compactoPapel = textoPapel.Replace(" ", "", StringComparison.Ordinal);
            var compactoOrigen = textoOrigen.Replace(" ", "", StringComparison.Ordinal);
            if (compactoPapel == compactoOrigen || compactoPapel.Length >= 8 && compactoOrigen.Contains(compactoPapel, StringComparison.Ordinal))
                return 40;

            var tokensPapel = Tokens.Matches(textoPapel)
                .Select(m => m.Value)
                .Where(t => t.Length >= 2)
                .Distinct()
                .ToList();
            var tokensOrigen = Tokens.Matches(textoOrigen)
                .Select(m => m.Value)
                .Where(t => t.Length >= 2)
                .ToHashSet(StringComparer.Ordinal);
            if (tokensPapel.Count == 0)
                return 0;

            // Tokens of 4 or more characters also count when either token is a prefix of the
            // other.
            var coinciden = tokensPapel.Count(t => tokensOrigen.Contains(t)
                || t.Length >= 4 && tokensOrigen.Any(x => x.Length >= 4 && (x.StartsWith(t, StringComparison.Ordinal) || t.StartsWith(x, StringComparison.Ordinal))));
            // Uses integer division. Two of three tokens matching gives 80 / 3 = 26.
            return coinciden * 40 / tokensPapel.Count;
        }

        private static decimal? PrecioEnMonedaDelPapel(CargaFacturaOrigenRenglonDTO o, CargaFacturaLecturaDTO lectura)
        {
            // Takes MonedaErp when it is positive. Otherwise it uses 1 unless EsPesos is false,
            // which gives 0 and so returns null.
            var moneda = lectura.MonedaErp > 0 ? lectura.MonedaErp : (short)(lectura.EsPesos != false ? 1 : 0);
            if (o.PrecioOc <= 0m || moneda <= 0)
                return null;
            if (o.MonedaOc == moneda)
                return o.PrecioOc;
            // Divides by the rate. A PrecioOc of 1000 at Cotizacion 800 gives 1.25.
            if (o.MonedaOc <= 1 && moneda > 1 && lectura.Cotizacion > 1m)
                return decimal.Round(o.PrecioOc / lectura.Cotizacion, 4);
            // Uses Preuni less its discount instead of PrecioOc. A Preuni of 100 with Descue 10
            // gives 90.
            if (o.MonedaOc > 1 && moneda == 1 && o.Preuni > 0m)
                return decimal.Round(o.Preuni * (1m - Bonificacion(o.Descue)), 4);
            return null;
        }

        /// <summary>
        /// Prefers the line net divided by the quantity, and otherwise uses the unit price less its
        /// discount. CantidadPapel never returns 0, so the division is safe.
        /// </summary>
        private static decimal UnitarioPapel(CargaFacturaRenglonDTO r)
        {
            var cantidad = CantidadPapel(r);
            if (r.ImporteNeto > 0m)
                return decimal.Round(r.ImporteNeto / cantidad, 4);
            return decimal.Round(r.PrecioUnitario * (1m - Bonificacion(r.DescuentoPorc)), 4);
        }

        private static decimal CantidadPapel(CargaFacturaRenglonDTO r)
            => r.Cantidad > 0m ? r.Cantidad : 1m;

        /// <summary>
        /// Percentages outside the open range 0 to 100 count as no discount, including exactly 100.
        /// </summary>
        private static decimal Bonificacion(decimal porcentaje)
            => porcentaje > 0m && porcentaje < 100m ? porcentaje / 100m : 0m;

        private static string NombrePapel(CargaFacturaRenglonDTO r)
            => string.IsNullOrWhiteSpace(r.CodigoProveedor)
                ? r.Descripcion.Trim()
                : r.Descripcion.Trim() + " (" + r.CodigoProveedor.Trim() + ")";

        private static string Fmt(decimal v) => v.ToString("N2", Cultura);

        /// <summary>
        /// NumberStyles.None rejects signs and spaces in characters 4 to 11. Short or unparsable
        /// values give 0.
        /// </summary>
        private static int NumeroDeNrocom(string nrocom)
        {
            var limpio = (nrocom ?? string.Empty).Trim();
            if (limpio.Length < 12 || !int.TryParse(limpio.Substring(4, 8), NumberStyles.None, CultureInfo.InvariantCulture, out var numero))
                return 0;
            return numero;
        }

        /// <summary>
        /// Gives "0003-00001234" for "000300001234" and drops any characters after the twelfth.
        /// Values shorter than 12 characters come back trimmed but otherwise unchanged.
        /// </summary>
        private static string NumeroLegibleCorto(string nrocom)
        {
            var limpio = (nrocom ?? string.Empty).Trim();
            if (limpio.Length < 12)
                return limpio;
            return limpio.Substring(0, 4) + "-" + limpio.Substring(4, 8);
        }

        public CargaFacturaIAService(FileProcessorService fileProcessor, ISabioAIVisionAnalysisService vision, IModelClient modelClient, IAgentOptionsResolver agentsOptions, ISabioDbContextFactory dbFactory, IMemoryCache cache, ICuentasService cuentas, ISistemaConfigService sistemaConfig, IStockReglasService stockReglas, System.IServiceProvider servicios)
        {
            _fileProcessor = fileProcessor;
            _vision = vision;
            _modelClient = modelClient;
            _dbFactory = dbFactory;
            _cache = cache;
            _cuentas = cuentas;
            // Reads Current once, so this instance keeps the options it had when it was built.
            _agents = agentsOptions.Current;
            _sistemaConfig = sistemaConfig;
            _stockReglas = stockReglas;
            _servicios = servicios;
        }

        /// <summary>
        /// Wraps the file in a one-item batch. Null content becomes an empty array and a null name
        /// becomes "adjunto".
        /// </summary>
        public async Task<CargaFacturaLecturaDTO> LeerAsync(byte[] contenido, string nombreArchivo, string? alias, string? usuario, AgentEventEmitter emitter, CancellationToken ct)
        {
            var resultados = await LeerLoteAsync(
                new[] { (contenido ?? System.Array.Empty<byte>(), nombreArchivo ?? "adjunto") },
                alias,
                usuario,
                emitter,
                ct,
                false).ConfigureAwait(false);

            // Reuses the result when it already is a List, to avoid enumerating it twice. An empty
            // batch result is turned into a failed reading.
            var resultado = resultados as List<CargaFacturaLecturaDTO> ?? resultados.ToList();
            return resultado.Count > 0
                ? resultado[0]
                : FallarLectura(new CargaFacturaLecturaDTO(), "No se pudo leer el comprobante.");
        }
    }
}
