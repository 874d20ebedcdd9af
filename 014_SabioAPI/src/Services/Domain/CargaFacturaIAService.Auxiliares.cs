/*
 * Helpers for the AI invoice-loading service, used while turning model readings into purchase
 * vouchers. ArmarDraftAsync builds the VenCom draft from one reading and its imputations. It asks
 * CuentasImputablesPorArticuloAsync for each article's account and uses the text and number
 * helpers for prices, IVA and provider data. Readings are cached per alias and user as a list,
 * which LeerLecturasCache also reads back from the older single-reading entry. The rest of the
 * helpers unpack zip uploads, announce progress steps, call the model once, and build the messages
 * and provider account records that follow a reading.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.EntityFrameworkCore;
using RalbeTia.Sdk.Configuration;
using RalbeTia.Sdk.Events;
using RalbeTia.Sdk.Providers;
using SabioAPI.Interfaces;
using SabioAPI.RalbeTia;
using QuataTia.DTOs.ComprobantesCon;
using QuataTia.DTOs.ComprobantesNoCon;
using QuataTia.DTOs.Cuentas.ABM;
using QuataTia.DTOs.RalbeTia;

namespace SabioAPI.Services.Domain;

/// <summary>
/// Carga de facturas por IA: lee los archivos con el modelo y arma un borrador
/// de comprobante por cada uno.
/// </summary>
public sealed partial class CargaFacturaIAService : ServiceErrorBase, ICargaFacturaIAService
{
    /// <summary>Parecido entre dos descripciones ya normalizadas, de 0 a 100.</summary>
    private static int ScoreDescripcion(string izquierda, string derecha)
    {
        // The empty check comes before the equality check, so two empty descriptions score 0, not
        // 100.
        if (izquierda.Length == 0 || derecha.Length == 0)
        {
            return 0;
        }
        if (izquierda == derecha)
        {
            return 100;
        }
        // Containment scores 80; for example "TORNILLO" inside "TORNILLO 10MM".
        if (izquierda.Contains(derecha) || derecha.Contains(izquierda))
        {
            return 80;
        }

        // Word overlap is measured against the left side only, so the score is not symmetric.
        string[] palabras = izquierda.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        HashSet<string> otras = derecha.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.Ordinal);
        // Guards the division below when the left text holds only spaces.
        if (palabras.Length == 0)
        {
            return 0;
        }

        // Words shorter than 3 characters never count as shared, but they still count in the
        // denominator. For example, "CAJA DE CARTON" against "CARTON CAJA GRANDE" shares 2 of 3
        // words, giving 200 / 3 = 66 after integer division.
        int comunes = palabras.Count(t => t.Length >= 3 && otras.Contains(t));
        return comunes * 100 / palabras.Length;
    }

    /// <summary>Código en mayúsculas, solo letras y dígitos.</summary>
    private static string NormalizarCodigo(string s)
    {
        if (String.IsNullOrWhiteSpace(s))
        {
            return String.Empty;
        }
        string limpio = s.Trim().ToUpperInvariant();
        // Drops everything that is not A-Z or 0-9, including spaces and accented letters. For
        // example, " ab-12/c " becomes "AB12C".
        return Regex.Replace(limpio, "[^A-Z0-9]+", "");
    }

    /// <summary>Texto en mayúsculas, sin acentos ni signos.</summary>
    private static string NormalizarTexto(string s)
    {
        if (String.IsNullOrWhiteSpace(s))
        {
            return String.Empty;
        }
        string limpio = s.Trim().ToUpperInvariant();
        // Only the acute vowels are mapped. Other non-ASCII letters such as Ñ are turned into a
        // space by the next line, so "Cañería" ends as "CA ERIA".
        limpio = limpio.Replace('Á', 'A').Replace('É', 'E').Replace('Í', 'I').Replace('Ó', 'O').Replace('Ú', 'U');
        return Regex.Replace(limpio, "[^A-Z0-9 ]+", " ").Trim();
    }

    /// <summary>
    /// Uses the code normalization, so spaces and signs are removed, not turned into spaces.
    /// </summary>
    private static string Normalizar(string s)
    {
        return NormalizarCodigo(s);
    }

    /// <summary>
    /// Arma el borrador de VenCom con la lectura y sus imputaciones: un renglón por
    /// imputación, moneda y cotización, CAE en obsolmedornes y la aplicación al
    /// asiento asociado.
    /// </summary>
    private static async System.Threading.Tasks.Task<QuataTia.DTOs.ComprobantesCon.VenComDraftSnapshot>
        ArmarDraftAsync(
            SabioDbContext.SabioDbContext db,
            QuataTia.DTOs.RalbeTia.CargaFacturaLecturaDTO lectura,
            System.Collections.Generic.List<QuataTia.DTOs.RalbeTia.CargaFacturaImputacionDTO> imputaciones,
            CancellationToken ct)
    {
        // Resolves the accounts for every imputation's article in one batch before the loop. Blank
        // article codes are filtered out inside the lookup.
        System.Collections.Generic.Dictionary<string, (string codigo, string descripcion, string tipo)>
            cuentas = await CuentasImputablesPorArticuloAsync(
                db,
                lectura.CodigoComprobante,
                System.Linq.Enumerable.ToList(
                    System.Linq.Enumerable.Select(imputaciones, (Func<QuataTia.DTOs.RalbeTia.CargaFacturaImputacionDTO, string>)(i => i.Codart))),
                ct);

        // The currency is read only after ResolverCotizacionAsync has run, so whatever that call
        // leaves in MonedaErp is used below.
        if (lectura.MonedaErp <= 0)
        {
            await ResolverCotizacionAsync(lectura, db, ct);
        }

        // A currency that is still unresolved falls back to 1. The rate is 1 for currency 1 or
        // lower, 0 when the reading is marked as having no rate, and the read Cotizacion
        // otherwise.
        short moneda = lectura.MonedaErp > 0 ? lectura.MonedaErp : (short)1;
        decimal tasa = moneda <= 1
            ? decimal.One
            : lectura.SinCotizacion ? decimal.Zero : lectura.Cotizacion;

        System.Collections.Generic.List<QuataTia.DTOs.ComprobantesNoCon.LineaCarritoConArticuloDTO>
            lineas = new System.Collections.Generic.List<QuataTia.DTOs.ComprobantesNoCon.LineaCarritoConArticuloDTO>();

        foreach (QuataTia.DTOs.RalbeTia.CargaFacturaImputacionDTO imp in imputaciones)
        {
            // Example with Neto 1000, Alicuota 21 and Cantidad 4: ivaMonto is 210, unitario is
            // 250, PrecioFinal is 250 + 52.50 = 302.50 and Subtotal is 1210. Line IVA is rounded
            // on the whole net, while unit IVA is rounded per unit.
            decimal ivaMonto = decimal.Round(imp.Neto * imp.Alicuota / 100m, 2);
            // A zero or negative quantity is taken as 1, so the division below is safe and the
            // line carries the whole net.
            decimal cantidad = imp.Cantidad > decimal.Zero ? imp.Cantidad : decimal.One;
            decimal unitario = decimal.Round(imp.Neto / cantidad, 4);

            // An article with no resolved account yields the default tuple with null parts, which
            // become empty strings below.
            cuentas.TryGetValue(imp.Codart ?? String.Empty, out (string codigo, string descripcion, string tipo)
                cuenta);

            lineas.Add(new QuataTia.DTOs.ComprobantesNoCon.LineaCarritoConArticuloDTO
            {
                Articulo = new QuataTia.DTOs.ComprobantesNoCon.LineaArticuloDTO
                {
                    CodigoArticulo = imp.Codart,
                    Descripcion = imp.Descripcion,
                    PrecioUnitario = unitario,
                    PrecioFinal = unitario + decimal.Round(unitario * imp.Alicuota / 100m, 2),
                    PorcentajeIVA = imp.Alicuota,
                    MontoNeto = unitario,
                    ImpIvaUnitario = decimal.Round(unitario * imp.Alicuota / 100m, 2),
                    DiscriminaIVA = true,
                    MueveStock = imp.MueveStock,
                    UnidadesPresentacion = decimal.One,
                    CuentaContable = cuenta.codigo ?? string.Empty,
                    CuentaContableDescri = cuenta.descripcion ?? string.Empty,
                    TipoCuentaNombre = cuenta.tipo ?? string.Empty
                },
                Cantidad = cantidad,
                Subtotal = imp.Neto + ivaMonto,
                Fecha = lectura.FechaEmision ?? System.DateTime.Today,
                NumintOrigen = imp.NumintOrigen
            });
        }

        // The observations field gets "CAE " plus the number only when a CAE was read; otherwise
        // it is empty.
        StringBuilder partes = new StringBuilder();
        if (!String.IsNullOrWhiteSpace(lectura.Cae))
        {
            partes.Append("CAE ").Append(lectura.Cae);
        }

        System.Collections.Generic.List<QuataTia.DTOs.ComprobantesCon.VenComAplicacionDTO>
            aplicaciones = new System.Collections.Generic.List<QuataTia.DTOs.ComprobantesCon.VenComAplicacionDTO>();

        // A single application covers the whole total and goes to the associated entry, only when
        // both values are positive.
        if (lectura.AsientoAsociado > 0 && lectura.Total > decimal.Zero)
        {
            aplicaciones.Add(new QuataTia.DTOs.ComprobantesCon.VenComAplicacionDTO
            {
                AsientoDestino = lectura.AsientoAsociado,
                Monto = lectura.Total
            });
        }

        // A reading marked as foreign that still ended in currency 1 means its currency was not
        // matched. The warning goes into the reading itself, so the caller sees it.
        if (lectura.EsExtranjera && moneda == 1)
        {
            lectura.Advertencias.Add("No encontré la moneda " + lectura.Moneda + " en MONEDAS: revisá moneda y cotización en VenCom.");
        }

        // Fecha falls back to today, but FecVenc keeps the raw emission date and may stay null.
        return new QuataTia.DTOs.ComprobantesCon.VenComDraftSnapshot
        {
            Version = 2,
            CodigoComprobante = lectura.CodigoComprobante,
            CuentaSeleccionada = lectura.CuentaProveedor,
            Fecha = lectura.FechaEmision ?? System.DateTime.Today,
            FecVenc = lectura.FechaEmision,
            MonedaSeleccionada = moneda,
            Tasa = tasa,
            Obsolmedornes = partes.ToString(),
            NroComprobanteManual = lectura.NroComprobanteManual,
            Letra = lectura.Letra,
            Lineas = lineas,
            Aplicaciones = aplicaciones,
            OrigenIa = true
        };
    }

    /// <summary>Guarda una sola lectura en caché.</summary>
    // La cuenta a imputar de cada artículo: la fija del autoasiento de compras del comprobante o, sin ella, la de su
    // tipo de movimiento (egreso antes que ingreso), con su descripción y tipo del plan de cuentas.
    private static async Task<Dictionary<string, (string codigo, string descripcion, string tipo)>> CuentasImputablesPorArticuloAsync(
        SabioDbContext.SabioDbContext db, string compro, List<string> codarts, CancellationToken ct)
    {
        // Keys are trimmed codes compared without case, so the caller's TryGetValue with an
        // untrimmed or differently cased code can miss.
        var cuentas = new Dictionary<string, (string codigo, string descripcion, string tipo)>(StringComparer.OrdinalIgnoreCase);
        // Blank codes are dropped and duplicates differing only in case collapse to one key.
        var lista = codarts.Where(c => !string.IsNullOrWhiteSpace(c)).Select(c => c.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (lista.Count == 0) return cuentas;
        // The fixed account of the voucher's purchase autoasiento is looked up once. When it
        // exists, it wins for every article.
        var fija = await ObtenerCuentaPlanAsync(await CuentaFijaAutoasientoAsync(db, compro, esCompras: true, ct), db, ct);
        // One query loads every listed article together with its movement type's expense and
        // income accounts.
        var rows = await (from a in db.Articulos.AsNoTracking()
                          join t in db.Tipomov.AsNoTracking() on a.Tipmov equals t.Numero
                          where lista.Contains(a.Codigo)
                          select new { a.Codigo, t.Ctaegr, t.Ctaing }).ToListAsync(ct);
        foreach (var c in lista)
        {
            // Database codes are matched trimmed and without case against the cleaned list.
            var r = rows.FirstOrDefault(x => string.Equals((x.Codigo ?? string.Empty).Trim(), c, StringComparison.OrdinalIgnoreCase));
            // Without a fixed account, an article missing from the query gets no account and is
            // left out of the result.
            var cuenta = fija ?? (r is null ? null : await ObtenerCuentaPlanAsync(PrimeroImputable(r.Ctaegr, r.Ctaing), db, ct));
            if (cuenta is not null)
                cuentas[c] = cuenta.Value;
        }
        return cuentas;
    }

    /// <summary>
    /// A single reading is stored as a one-item list, so the cache only ever receives the list
    /// format from here.
    /// </summary>
    private void GuardarLectura(string alias, string usuario, CargaFacturaLecturaDTO lectura)
    {
        GuardarLecturas(alias, usuario, new List<CargaFacturaLecturaDTO> { lectura });
    }

    private void GuardarLecturas(string alias, string usuario, List<CargaFacturaLecturaDTO> lecturas)
    {
        // Each save replaces the whole list for that alias and user, and it expires 7 days after
        // being written. Size is set because a size-limited MemoryCache rejects entries without
        // one, so each list counts as one unit whatever its length.
        _cache.Set(
            CacheKey(alias, usuario),
            lecturas,
            new MemoryCacheEntryOptions { AbsoluteExpirationRelativeToNow = TimeSpan.FromDays(7), Size = 1 });
    }

    /// <summary>Recupera las lecturas; acepta también el formato viejo (una sola).</summary>
    private List<CargaFacturaLecturaDTO> LeerLecturasCache(string alias, string usuario)
    {
        // An empty list is treated as absent and falls through to the single-reading check.
        if (_cache.TryGetValue(CacheKey(alias, usuario), out List<CargaFacturaLecturaDTO> varios) &&
            varios != null && varios.Count > 0)
        {
            return varios;
        }

        // The same key is tried with the older single-reading type. The typed TryGetValue returns
        // false when the stored value is of the other type.
        if (_cache.TryGetValue(CacheKey(alias, usuario), out CargaFacturaLecturaDTO una) && una != null)
        {
            return new List<CargaFacturaLecturaDTO> { una };
        }

        // The result is never null; no entry gives an empty list.
        return new List<CargaFacturaLecturaDTO>();
    }

    private static string CacheKey(string alias, string usuario)
    {
        // Example: prefix + "empresa1" + ":" + "juan".
        return CachePrefix + alias + ":" + usuario;
    }

    /// <summary>
    /// Saca de un .zip los archivos que nos sirven (los documentos), ignorando la
    /// basura que meten los sistemas en los zips (archivos ocultos, carpetas __MACOSX).
    /// Tope de tamaño por archivo: uno vacío o enorme se saltea.
    /// </summary>
    private static List<(string nombre, byte[] bytes)> ExtraerPiezasZip(byte[] bytes)
    {
        // Pieces are returned as entry name and raw bytes, in archive order.
        List<(string nombre, byte[] bytes)> piezas = new List<(string nombre, byte[] bytes)>();
        try
        {
            // A corrupt archive throws InvalidDataException, which is caught below. Pieces already
            // collected are then discarded along with the rest.
            using (MemoryStream ms = new MemoryStream(bytes))
            using (ZipArchive zip = new ZipArchive(ms, ZipArchiveMode.Read))
            {
                foreach (ZipArchiveEntry entrada in zip.Entries)
                {
                    // At most 100 documents are taken; later entries are ignored.
                    if (piezas.Count >= 100)
                    {
                        break;
                    }
                    // Directory entries have an empty Name. Names starting with a dot and anything
                    // under a __MACOSX folder are skipped.
                    if (String.IsNullOrEmpty(entrada.Name) || entrada.Name.StartsWith('.') ||
                        entrada.FullName.Contains("__MACOSX", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    // Length is the uncompressed size. Empty entries and entries over 8,000,000
                    // bytes are skipped before anything is read.
                    if (entrada.Length <= 0 || entrada.Length > 8000000)
                    {
                        continue;
                    }

                    // Only PDF and the listed image extensions pass, compared in lower case;
                    // anything else moves to the next entry.
                    switch (Path.GetExtension(entrada.Name).ToLowerInvariant())
                    {
                        case ".pdf":
                        case ".jpg":
                        case ".jpeg":
                        case ".png":
                        case ".webp":
                        case ".gif":
                        case ".bmp":
                            break;
                        default:
                            continue;
                    }

                    using (Stream s = entrada.Open())
                    using (MemoryStream mem = new MemoryStream())
                    {
                        s.CopyTo(mem);
                        // Only the entry name is kept, without its folder, so files with the same
                        // name in different folders come out with identical names.
                        piezas.Add((entrada.Name, mem.ToArray()));
                    }
                }
            }
        }
        catch (InvalidDataException)
        {
            // Está roto o no es un zip de verdad: lo decide quien llamó.
            return new List<(string nombre, byte[] bytes)>();
        }
        // A valid zip with nothing usable also returns an empty list, just like a broken one.
        return piezas;
    }

    /// <summary>
    /// Abre un paso de la cadena: lo anuncia con su número y, al cerrar el
    /// disposable, emite el FIN. El usuario ve el avance en vivo.
    /// </summary>
    private static async System.Threading.Tasks.Task<System.IAsyncDisposable>
        PasoAsync(AgentEventEmitter emitter, string id, string descripcion, CancellationToken ct)
    {
        // The call id is the step id plus 6 hex characters of a new GUID, for example
        // "leer-3f9a2c", so repeated steps can be told apart.
        string llamada = id + "-" + Guid.NewGuid().ToString("N").Substring(0, 6);
        // With no emitter, nothing is announced. A closer is still returned, so callers can always
        // dispose it.
        if (emitter is not null)
        {
            await emitter.EmitFactAsync(AgentEventType.ToolCallStarted, new Dictionary<string, object>
            {
                ["tool"] = id, ["llamada"] = llamada, ["descripcion"] = descripcion
            }, ct);
        }
        // The closer receives the same emitter, step id and call id used for the start event.
        return new PasoCierre(emitter, id, llamada, ct);
    }

    /// <summary>
    /// Llamada única al modelo: el texto se recorta a 24K caracteres, con esfuerzo
    /// bajo y semilla fija para que la misma consulta dé la misma lectura.
    /// </summary>
    private async System.Threading.Tasks.Task<string> InvocarIAAsync(string modelo, string system, string user, CancellationToken ct)
    {
        // Only the user text is cut, keeping its first 24,000 characters; the system prompt goes
        // whole. The output limit is at least 8000 tokens even when the configured value is lower.
        ModelOneShotResult analisis = await ModelOneShot.CompleteAsync(_modelClient, new ModelRequest
        {
            Model = modelo,
            System = system,
            Messages = new[] { ModelMessage.UserText(user.Length > 24000 ? user.Substring(0, 24000) : user) },
            MaxOutputTokens = Math.Max(8000, _agents.Modelos.MaxOutputTokens),
            ThinkingEffort = "low",
            Seed = Semilla
        }, ct);
        // The raw model text is returned without parsing.
        return analisis.Text;
    }

    private static string LimpiarJson(string respuesta)
    {
        string limpio = (respuesta ?? String.Empty).Trim();
        // Only text that opens with a code fence is changed. For example, "```json\n{...}\n```"
        // becomes "{...}".
        if (limpio.StartsWith("```"))
        {
            int primera = limpio.IndexOf('\n');
            // Without a newline the fence line cannot be split off, and it stays in the text.
            if (primera > 0)
            {
                limpio = limpio.Substring(primera + 1);
            }
            if (limpio.EndsWith("```"))
            {
                limpio = limpio.Substring(0, limpio.Length - 3);
            }
            limpio = limpio.Trim();
        }
        return limpio;
    }
    
    /// <summary>Etiqueta legible de uno de los comprobantes del lote.</summary>
    private static string EtiquetaLectura(CargaFacturaLecturaDTO l)
    {
        // Picks the first non-blank of emitter name, provider name and file name, falling back to
        // "Comprobante".
        string quien = !String.IsNullOrWhiteSpace(l.RazonEmisor) ? l.RazonEmisor
            : !String.IsNullOrWhiteSpace(l.NombreProveedor) ? l.NombreProveedor
            : !String.IsNullOrWhiteSpace(l.NombreArchivo) ? l.NombreArchivo
            : "Comprobante";
        // The voucher code, letter and number are appended only when a number was read, for
        // example "ACME FA A 0001-00001234".
        return String.IsNullOrWhiteSpace(l.NroComprobanteManual)
            ? quien
            : (quien + " " + l.CodigoComprobante + " " + l.Letra + " " + l.NroComprobanteManual).Trim();
    }
    
    /// <summary>Por qué se saltea uno que no anda: lo que se le dice a quien eligió el lote.</summary>
    private static string MotivoOmision(CargaFacturaLecturaDTO l)
    {
        // Checks run in a fixed order and the first match wins. They mirror the conditions in
        // RecalcularPuedeContinuar, with the reading's own error first.
        if (!String.IsNullOrWhiteSpace(l.Error))
        {
            return l.Error;
        }
        // Out of scope without a reason text falls through to the later checks, and possibly to
        // the generic message.
        if (l.FueraDeAlcance && !String.IsNullOrWhiteSpace(l.MotivoAlcance))
        {
            return l.MotivoAlcance;
        }
        if (!l.EsComprobante && !l.EsRemito)
        {
            return !String.IsNullOrWhiteSpace(l.MotivoComprobante)
                ? l.MotivoComprobante
                : "El archivo no parece un comprobante fiscal.";
        }
        if (l.YaCargado)
        {
            return l.AsientoExistente > 0 ? "Ya está cargado (asiento " + l.AsientoExistente + ")." : "Ya está cargado.";
        }
        if (!l.EmitidoALaEmpresa)
        {
            return !String.IsNullOrWhiteSpace(l.MotivoDestinatario) ? l.MotivoDestinatario : "No está emitido a la empresa.";
        }
        // A provider marked new or without an account number gives the same message.
        if (l.ProveedorNuevo || l.CuentaProveedor <= 0)
        {
            return "El proveedor no está en CUENTAS; hay que darlo de alta.";
        }
        return "No se puede cargar.";
    }
    
    /// <summary>Nombre corto de archivo para mostrar.</summary>
    private static string AcortarNombre(string nombre)
    {
        string corto = Path.GetFileName(nombre ?? String.Empty);
        if (String.IsNullOrWhiteSpace(corto))
        {
            return "el archivo";
        }
        // Names over 40 characters keep their first 18 and last 14 characters around an ellipsis,
        // 33 in all, so the extension stays visible.
        return corto.Length <= 40 ? corto : corto.Substring(0, 18) + "…" + corto.Substring(corto.Length - 14);
    }
    
    /// <summary>
    /// Marks the same instance as failed and not continuable, and returns it so callers can return
    /// it in one step.
    /// </summary>
    private static CargaFacturaLecturaDTO FallarLectura(CargaFacturaLecturaDTO lectura, string error)
    {
        lectura.Success = false;
        lectura.Error = error;
        lectura.PuedeContinuar = false;
        return lectura;
    }
    
    /// <summary>
    /// Mensaje legible de un error de base: el detalle de Firebird si lo hay; si
    /// no, el de la excepción de fondo.
    /// </summary>
    private static string Causa(System.Exception ex)
    {
        // Prefers the helper's user message. When there is none and the helper cannot analyze the
        // exception, the innermost exception's message is used; otherwise the helper's
        // description.
        string mensaje = SabioAPI.Helpers.FirebirdErrorHelper.MensajeParaUsuario(ex);
        if (mensaje == null)
        {
            if (SabioAPI.Helpers.FirebirdErrorHelper.Analizar(ex) == null)
            {
                return ex.GetBaseException().Message;
            }
            mensaje = SabioAPI.Helpers.FirebirdErrorHelper.Describir(ex);
        }
        return mensaje;
    }
    
    /// <summary>
    /// Sets failure on the same preview instance and returns it.
    /// </summary>
    private static CargaFacturaPreviewDTO FallarPreview(CargaFacturaPreviewDTO p, string error)
    {
        p.Success = false;
        p.Error = error;
        return p;
    }
    
    private static bool EsImagen(string ext)
    {
        // Expects the extension already lower-cased and with its dot, as Path.GetExtension and
        // ToLowerInvariant give.
        return ext == ".jpg" || ext == ".jpeg" || ext == ".png" || ext == ".webp" || ext == ".gif" || ext == ".bmp";
    }
    
    private static string MimeDeImagen(string ext)
    {
        // Only png and webp get their own type; every other extension, gif and bmp included, maps
        // to image/jpeg.
        return ext switch
        {
            ".png" => "image/png",
            ".webp" => "image/webp",
            _ => "image/jpeg"
        };
    }

    private static bool EsCuentaImputable(string cuenta)
    {
        string valor = cuenta?.Trim();
        // Imputable means exactly 12 characters after trimming and not ending in "0000". For
        // example, "510101000012" passes and "510100000000" does not.
        return !string.IsNullOrEmpty(valor) && valor.Length == 12 && !valor.EndsWith("0000", StringComparison.Ordinal);
    }

    private static string PrimeroImputable(string ctaegr, string ctaing)
    {
        // The expense account is preferred over the income account when both are imputable.
        string egreso = ctaegr?.Trim();
        if (EsCuentaImputable(egreso))
        {
            return egreso;
        }

        string ingreso = ctaing?.Trim();
        if (EsCuentaImputable(ingreso))
        {
            return ingreso;
        }

        // When neither is imputable, the trimmed expense account is returned if present, otherwise
        // the income one, which may be null or non-imputable.
        return !string.IsNullOrEmpty(egreso) ? egreso : ingreso;
    }
    
    /// <summary>Dígitos de un texto; null-safe (el CUIT de la IA viene a veces null).</summary>
    private static string Digitos(string s)
    {
        // Null or blank input returns empty without touching the regex field.
        return string.IsNullOrWhiteSpace(s) ? string.Empty : SoloDigitos.Replace(s, string.Empty);
    }
    
    /// <summary>Armado clásico 20-12345678-3.</summary>
    private static string FormatearCuit(string d)
    {
        // Eleven digits are grouped 2-8-1, so "20123456783" becomes "20-12345678-3". Any other
        // length is returned unchanged.
        return d.Length == 11 ? d.Substring(0, 2) + "-" + d.Substring(2, 8) + "-" + d[10] : d;
    }
    
    /// <summary>Usable si es un comprobante a cargar y el proveedor ya está resuelto.</summary>
    private static void RecalcularPuedeContinuar(CargaFacturaLecturaDTO lectura)
    {
        // Every condition must hold. The checks in MotivoOmision explain which one failed.
        lectura.PuedeContinuar = (lectura.EsComprobante || lectura.EsRemito) && !lectura.FueraDeAlcance && !lectura.YaCargado
            && lectura.EmitidoALaEmpresa && lectura.CuentaProveedor > 0;
    }

    /// <summary>Completa las lecturas que nacieron sin proveedor con la cuenta que ya existe.</summary>
    private static void AplicarProveedorALecturas(IEnumerable<CargaFacturaLecturaDTO> lecturas, int numint, string nombre)
    {
        // Every reading passed in is overwritten, including ones that already had a provider. Each
        // call adds one more warning per reading.
        foreach (CargaFacturaLecturaDTO l in lecturas)
        {
            l.CuentaProveedor = numint;
            l.NombreProveedor = nombre;
            l.ProveedorNuevo = false;
            if (String.IsNullOrWhiteSpace(l.RazonEmisor))
            {
                l.RazonEmisor = nombre;
            }
            // The warning shows the account number and the emitter CUIT, grouped when it has 11
            // digits.
            l.Advertencias.Add("Proveedor " + numint + " (" + FormatearCuit(Digitos(l.CuitEmisor)) + ").");
        }
    }

    /// <summary>Alta mínima de una cuenta de proveedor con el encabezado de la factura.</summary>
    private static CuentaABMDetalleDTO ArmarAltaProveedor(
        string cuit, string nombre, string letra, int locali, string codpos,
        CargaFacturaLecturaDTO lectura)
    {
        // New provider accounts are type 2, start disabled with today's date, and take fixed
        // defaults of 1 for the classification fields. A missing locality falls back to 1.
        return new CuentaABMDetalleDTO
        {
            TIPO = 2,
            NOMBRE = nombre,
            CUIT = cuit,
            IDENTI = 1,
            REGIVA = RegivaDesdeLetra(letra),
            LOCALI = locali > 0 ? locali : 1,
            CODPOS = codpos,
            // Domicilio y teléfono tal como vienen en la factura.
            DOMICI = RecortarCampo(lectura.DomicilioEmisor, 100),
            TELEFO = RecortarCampo(lectura.TelefonoEmisor, 40),
            // Datos de contacto leídos de la factura; lo que no sirve queda en blanco.
            MOVIL = RecortarCampo(lectura.MovilEmisor, 40),
            MAIL = MailParaCuenta(lectura.MailEmisor),
            WWW = RecortarWww(lectura.WwwEmisor),
            INGBRU = RecortarCampo(lectura.IngbruEmisor, 20),
            CBU = CbuParaCuenta(lectura.CbuEmisor),
            ZONA = 1,
            ACTIVI = 1,
            CATEGO = 1,
            REGIBR = 1,
            ALIIBR = 1,
            CONGAN = 1,
            REGGAN = 1,
            VENDED = 1,
            PERMISO = -101,
            MONEDA = 1,
            CUENTA = "100000000000",
            HABILI = false,
            FECALT = DateTime.Today,
        };
    }

    /// <summary>
    /// Completa el domicilio fiscal de una cuenta existente si la IA lo leyó.
    /// </summary>
    private async System.Threading.Tasks.Task IntentarGrabarDomicilioEmisorAsync(
        int numint, CargaFacturaLecturaDTO lectura, int locali, string codpos)
    {
        // Nothing is written when no address was read; the phone alone is not enough.
        if (String.IsNullOrWhiteSpace(lectura.DomicilioEmisor))
        {
            return;
        }

        // The address is saved under the name "Fiscal", cut to the same widths as in a new
        // account.
        await _cuentas.GrabarDomicilioCuentaABMAsync(numint, new CuentaABMDomicilioItemDTO
        {
            NOMBRE = "Fiscal",
            DOMICI = RecortarCampo(lectura.DomicilioEmisor, 100),
            LOCALI = locali > 0 ? locali : 1,
            CODPOS = codpos,
            TELEFO = RecortarCampo(lectura.TelefonoEmisor, 40),
        });
    }
    
    /// <summary>Recorta un texto a la longitud del campo del ERP.</summary>
    private static string RecortarCampo(string valor, int max)
    {
        // Null becomes empty and the text is trimmed before cutting, so max applies to the trimmed
        // text.
        string limpio = (valor ?? String.Empty).Trim();
        if (limpio.Length == 0)
        {
            return String.Empty;
        }
        return limpio.Length > max ? limpio.Substring(0, max) : limpio;
    }

    /// <summary>Web sin scheme ni barra final, recortada al ancho del campo.</summary>
    private static string RecortarWww(string valor)
    {
        string limpio = (valor ?? String.Empty).Trim().TrimEnd('/');
        if (limpio.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            limpio = limpio.Substring(8);
        }
        else if (limpio.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
        {
            limpio = limpio.Substring(7);
        }
        return RecortarCampo(limpio, 40);
    }

    /// <summary>Mail válido del OCR, o vacío si no parece un mail (no se guarda basura).</summary>
    private static string MailParaCuenta(string mail)
    {
        // The mail is cut to 250 characters before validation, and one that fails validation is
        // stored as empty.
        string limpio = RecortarCampo(mail, 250);
        if (limpio.Length == 0)
        {
            return String.Empty;
        }
        return Comunes.FuncionesComunes.SonMailsValidos(limpio) ? limpio : String.Empty;
    }

    /// <summary>CBU argentino de 22 dígitos; cualquier otra cosa se descarta.</summary>
    private static string CbuParaCuenta(string cbu)
    {
        string n = Digitos(cbu);
        // Only exactly 22 digits are kept, after removing separators; the 25 limit never cuts a
        // 22-digit value.
        return n.Length == 22 ? RecortarCampo(n, 25) : String.Empty;
    }
    
    /// <summary>Letra de comprobante → condición de IVA del proveedor.</summary>
    private static short RegivaDesdeLetra(string letra)
    {
        // A blank letter gives the null character and so falls to 1. Only 'C', in either case,
        // gives 6.
        char l = Char.ToUpperInvariant((letra ?? String.Empty).Trim().FirstOrDefault());
        return l == 'C' ? (short)6 : (short)1;
    }
    
    /// <summary>
    /// Si la cuenta tiene un nombre provisorio ("Proveedor &lt;cuit&gt;") y el papel
    /// trae un nombre útil, lo reemplaza y completa los datos de contacto vacíos.
    /// Nunca pisa un nombre real.
    /// </summary>
    private async System.Threading.Tasks.Task<string> CompletarNombreSiEsProvisorioAsync(
        int numint, string nombreActual, string nombrePapel, CargaFacturaLecturaDTO muestra)
    {
        string actual = (nombreActual ?? String.Empty).Trim();
        // Exits when the account already has a real name, the paper name is not useful, or the
        // paper name is itself provisional. The current name is returned unless it is blank.
        if (!EsNombreProvisorio(actual) || !EsNombreEmisorUtil(nombrePapel) || EsNombreProvisorio(nombrePapel))
        {
            return String.IsNullOrWhiteSpace(actual) ? nombrePapel : actual;
        }

        // The full record is loaded so the save writes it back whole, changing only the name and
        // the blank contact fields.
        CuentaABMDetalleDTO det = await _cuentas.ObtenerDetalleABMAsync(numint);
        if (det is null)
        {
            return actual;
        }

        // The name is cut to 100 characters, the same width used by RecortarNombreCuenta.
        det.NOMBRE = RecortarNombreCuenta(nombrePapel);
        if (String.IsNullOrWhiteSpace(det.DOMICI))
        {
            det.DOMICI = RecortarCampo(muestra.DomicilioEmisor, 100);
        }
        if (String.IsNullOrWhiteSpace(det.TELEFO))
        {
            det.TELEFO = RecortarCampo(muestra.TelefonoEmisor, 40);
        }
        if (String.IsNullOrWhiteSpace(det.MOVIL))
        {
            det.MOVIL = RecortarCampo(muestra.MovilEmisor, 40);
        }
        if (String.IsNullOrWhiteSpace(det.MAIL))
        {
            det.MAIL = MailParaCuenta(muestra.MailEmisor);
        }
        if (String.IsNullOrWhiteSpace(det.WWW))
        {
            det.WWW = RecortarWww(muestra.WwwEmisor);
        }
        if (String.IsNullOrWhiteSpace(det.INGBRU))
        {
            det.INGBRU = RecortarCampo(muestra.IngbruEmisor, 20);
        }
        if (String.IsNullOrWhiteSpace(det.CBU))
        {
            det.CBU = CbuParaCuenta(muestra.CbuEmisor);
        }

        // Saved as a modification ("M") under the resolved use-case code, or "IACARGAFAC" when
        // none resolves.
        CuentaABMResponseDTO rg = await _cuentas.GrabarABMAsync(new CuentaABMGrabarRequestDTO
        {
            Estado = "M",
            UseCaseCodigo = RalbeTiaCapabilityCodes.Resolver("agent.carga.facturas")?.Codigo ?? "IACARGAFAC",
            Cuenta = det,
        });
        // The new name is reported only if the save succeeded; otherwise the caller keeps the
        // provisional one.
        return rg.Success ? det.NOMBRE : actual;
    }

    private static bool EsNombreProvisorio(string nombre)
    {
        string limpio = (nombre ?? String.Empty).Trim();
        // Provisional means the "Proveedor " prefix and exactly 11 digits in the whole name, as in
        // "Proveedor 20-12345678-3".
        return limpio.StartsWith("Proveedor ", StringComparison.OrdinalIgnoreCase)
            && Digitos(limpio).Length == 11;
    }

    private static string RecortarNombreCuenta(string nombre)
    {
        string limpio = (nombre ?? String.Empty).Trim();
        // Cuts a trimmed name to 100 characters; null becomes empty.
        return limpio.Length <= 100 ? limpio : limpio.Substring(0, 100);
    }
}
