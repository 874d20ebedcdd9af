/*
 * Builds the tax reports from the accounting data: perceptions charged on sales, retentions
 * suffered, and suppliers with their checks against ARCA. It also reconciles a tax-authority file
 * against the retentions suffered in the ERP. Helper methods match tax obligations to export
 * packages and ARCA deliverables. Most text comparisons go through Normal, which lowercases text
 * and removes accents so that spelling variants match. Every public method catches any exception,
 * logs it and returns its DTO through Mal with a Spanish message. The methods that query the
 * database open their own context from dbFactory with Alias and dispose it on exit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using RalbeTia.Sdk;
using QuataTia.DTOs.Contabilidad;
using QuataTia.DTOs.Impuestos;
using SabioDbContext;

using static Comunes.MyLogger;

namespace SabioAPI.Services.Impuestos;

public partial class ImpuestosService : ServiceErrorBase, IImpuestosService
{
    // Para conciliar pre-calculamos dónde cae cada obligación dentro del paquete.
    // Así cada botón baja solo la carpeta que le corresponde, no el paquete entero.
    private static ValueTuple<int?, int?, string?> BuscarExportacion(
        ImpuestosObligacionDTO o,
        List<Exportacion> exportes,
        List<ArchivoExportado> archivos)
    {
        // Via and name are normalized so the switch labels and the substring checks below compare
        // lowercase text without accents; for example, "Córdoba" becomes "cordoba".
        string via = Normal(o.Via);
        string nombre = Normal(o.Nombre);
        bool esRetencion = o.Tipo == "Retencion";
        // Any Tipo other than exactly "Retencion", including null, is handled as a perception and
        // searches for "percep".
        string sufijo = esRetencion ? "reten" : "percep";

        string[] provincias =
        {
            "san luis", "tucuman", "salta", "misiones", "cordoba",
            "mendoza", "jujuy", "santa fe"
        };
        // Takes the first province in array order whose name appears in the normalized obligation
        // name. It is only used when Via matches none of the named cases.
        string? provincia = provincias.FirstOrDefault(nombre.Contains);

        // Where two searches are concatenated, packages from the first search come first and win
        // at FirstOrDefault below. For provinces, OrderByDescending on a bool puts names
        // containing "nueva" first. The sort is stable, so ties keep the order of the export list.
        IEnumerable<Exportacion> candidatas = via switch
        {
            "sicore" => Cuales(exportes, "sicore"),
            "a-122r" => Cuales(exportes, "122r").Concat(Cuales(exportes, "arweb", sufijo)),
            "arweb" => Cuales(exportes, "arweb", sufijo).Concat(Cuales(exportes, "arba", sufijo)),
            "sircar" => Cuales(exportes, "sircar"),
            "sifere" => Cuales(exportes, "sifere", "percep"),
            "portal iva f.2051" => Cuales(exportes, "libro iva digital", "ventas"),
            _ when provincia is not null => Cuales(exportes, provincia, sufijo)
                .OrderByDescending(e => Normal(e.Nombre).Contains("nueva")),
            _ => [],
        };

        // Only the first candidate is used; with no candidate, all three parts of the tuple are
        // null.
        Exportacion? elegida = candidatas.FirstOrDefault();
        if (elegida is null) return (null, null, null);

        // A specific file is only chosen for sicore packages holding more than one file. Otherwise
        // the file number stays null.
        int? archivoElegido = null;
        var opciones = archivos.Where(a => a.Numexp == elegida.Numero).ToList();
        if (via == "sicore" && opciones.Count > 1)
        {
            // Picks the first file whose name contains "iva" when the obligation is an IVA one,
            // and "pago" otherwise. If no file name contains the hint, the file number stays null.
            string pista = EsIva(o.Nombre) ? "iva" : "pago";
            archivoElegido = opciones.FirstOrDefault(a => Normal(a.Nombre).Contains(pista))?.Numero;
        }

        // Returns the package number, the file number or null, and the package name.
        return (elegida.Numero, archivoElegido, elegida.Nombre);
    }

    /// <summary>Las exportaciones cuyo nombre normalizado contiene todas las palabras, en su orden.</summary>
    private static IEnumerable<Exportacion> Cuales(List<Exportacion> exportes, params string[] palabras) =>
        exportes.Where(e => palabras.All(Normal(e.Nombre).Contains));

    /// <summary>
    /// Preselecciona el entregable de ARCA que responde a la obligación.
    /// </summary>
    private static bool CoincideConArca(ImpuestosObligacionDTO o, IReadOnlyCollection<string> arca)
    {
        // The DJ keys below are checked before the name is used, so those obligations never reach
        // the retention and perception matching.
        string nombre = Normal(o.Nombre);

        // Declaración jurada de IVA: basta con que ARCA liste un entregable de IVA.
        if (o.Clave == "DJ:IVA")
            return arca.Any(l => System.Text.RegularExpressions.Regex.IsMatch(Normal(l), @"\biva\b"));

        // Convenio multilateral: basta con que ARCA liste el convenio.
        if (o.Clave == "DJ:CM")
            return arca.Any(l => Normal(l).Contains("convenio"));

        // Every ARCA line that matches must contain both the tax fragment and this suffix. For
        // example, a Retencion whose name contains "Ganancias" needs a line containing "gananc"
        // and "ret".
        string sufijo = o.Tipo == "Retencion" ? "ret" : "perc";
        // Checks run in priority order: ganancias first, then IVA, then SUSS, which maps to the
        // fragment "seg".
        string? impuesto = nombre.Contains("gananc") ? "gananc" :
                           EsIva(nombre) ? "iva" :
                           nombre.Contains("suss") ? "seg" : null;
        // An obligation whose name matches none of the three taxes never matches ARCA, even if
        // ARCA lists deliverables.
        return impuesto is not null &&
               arca.Any(l => Normal(l) is var n && n.Contains(impuesto) && n.Contains(sufijo));
    }

    /// <summary>
    /// Whitespace is trimmed. A null name, or one that is empty after trimming, yields porDefecto.
    /// </summary>
    private static string LimpiarNombre(string? nombre, string porDefecto)
    {
        string n = (nombre ?? string.Empty).Trim();
        return n.Length > 0 ? n : porDefecto;
    }

    /// <summary>
    /// Null or empty input returns an empty string, so callers can call Contains on the result
    /// without null checks.
    /// </summary>
    private static string Normal(string? texto)
    {
        if (string.IsNullOrEmpty(texto)) return string.Empty;
        // FormD splits an accented letter into its base letter plus a combining mark. The loop
        // then drops the marks, so "Percepción" becomes "percepcion" and "ñ" becomes "n".
        string sinTildes = texto.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(sinTildes.Length);
        foreach (char c in sinTildes)
        {
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
                sb.Append(char.ToLowerInvariant(c));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Splitting on both CR and LF leaves an empty piece between them in CRLF text.
    /// RemoveEmptyEntries together with TrimEntries drops that piece and any line that is only
    /// whitespace.
    /// </summary>
    private static IEnumerable<string> Lineas(string? texto) =>
        (texto ?? string.Empty).Split(['\n', '\r'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    #region Comunes
    /// <summary>
    /// Invariant culture keeps the output as a four-digit year, a hyphen and a two-digit month,
    /// whatever the server culture is.
    /// </summary>
    private static string Periodo(DateTime fecha)
        => fecha.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Reads Memo1 of the first parameter row with this code and deserializes it with the shared
    /// Json options. Missing text, whitespace-only text and invalid JSON all yield null, so callers
    /// cannot tell them apart. Only invalid JSON is logged, as a warning.
    /// </summary>
    private static async Task<T?> LeerParametroAsync<T>(SabioDbContext.SabioDbContext db, string codigo,
                                                    CancellationToken ct) where T : class
    {
        var memo = await db.Parametros.AsNoTracking()
            .Where(p => p.Codigo == codigo).Select(p => p.Memo1)
            .FirstOrDefaultAsync(ct);
        if (string.IsNullOrWhiteSpace(memo)) return null;
        try { return System.Text.Json.JsonSerializer.Deserialize<T>(memo, Json); }
        catch (System.Text.Json.JsonException ex)
        {
            logger.Warning(ex, "PARAMETROS {Codigo} no tiene un JSON válido", codigo);
            return null;
        }
    }

    private static async Task GuardarParametroAsync(SabioDbContext.SabioDbContext db, string codigo,
                                                 string descripcion, string memo, CancellationToken ct)
    {
        // The row is loaded with tracking so that setting Memo1 below is picked up by
        // SaveChangesAsync.
        var fila = await db.Parametros.FirstOrDefaultAsync(p => p.Codigo == codigo, ct);
        if (fila is null)
        {
            // A new row takes the company number read from Empresas. The description is only set
            // when the row is created, so later saves change Memo1 only.
            short empresa = await db.Empresas.AsNoTracking().Select(e => e.Numero)
                .FirstOrDefaultAsync(ct) is short e ? e : (short)1;
            fila = new SabioDbContext.ParametrosModel { Empres = empresa, Codigo = codigo, Descri = descripcion };
            db.Parametros.Add(fila);
        }
        fila.Memo1 = memo;
        await db.SaveChangesAsync(ct);
    }
    #endregion

    #region Retenciones

    #endregion

    #region Certificados

    /// <summary>
    /// The match is exact and case-sensitive, unlike the Normal-based matching elsewhere. Any other
    /// value, including the null that callers can pass, yields "Propio".
    /// </summary>
    private static string? TipoCertificado(string via) => via switch
    {
        "SIRE" => "F.2005",
        "A-122R" => "A-122R",
        _ => "Propio",
    };

    /// <summary>
    /// Las retenciones hechas del rango cuya vía pide el certificado del organismo (F.2005) y que
    /// no lo tienen emitido en Detretenciones.
    /// </summary>
    private static async Task<int> ContarSinCertificadoAsync(SabioDbContext.SabioDbContext db,
        List<ImpuestosObligacionDTO> obligaciones, DateTime desde, DateTime hasta, CancellationToken ct)
    {
        // Selects retention details whose comprobante is of type TipoRetencionHecha and joins them
        // by asiento to movements that are not voided. Both ends of the range are compared at
        // midnight, so both days are included.
        var hechas = await db.Detretenciones.AsNoTracking()
            .Where(d => db.Comprobantes.Any(c => c.Codigo == d.Compro && c.Tipo == TipoRetencionHecha))
            .Join(db.Movcontables.AsNoTracking().Where(m => m.Fecanu == null && m.Fecha >= desde.Date && m.Fecha <= hasta.Date),
                d => d.Asient, m => m.Asient, (d, m) => new { d.Compro, d.Cerest })
            .ToListAsync(ct);
        // This filter runs in memory after ToListAsync. Each row looks up the obligation keyed
        // "RET:" plus the trimmed comprobante code. A row with no such obligation gets a null Via,
        // maps to "Propio" and is not counted.
        return hechas.Count(h =>
            TipoCertificado(obligaciones.FirstOrDefault(o => o.Clave == "RET:" + h.Compro.Trim())?.Via) == "F.2005"
            && h.Cerest != "Emitido");
    }

    /// <summary>
    /// Los clientes percibidos en el rango que no figuran en el padrón cargado del impuesto; sólo
    /// cuentan los impuestos que tienen padrón.
    /// </summary>
    private async Task<int> ContarNoFiguranAsync(SabioDbContext.SabioDbContext db, DateTime desde, DateTime hasta, CancellationToken ct)
    {
        // Collects distinct pairs of tax number and client CUIT from the perception details of
        // sales movements in the range that are not voided.
        var percibidos = await db.Detimpuestos.AsNoTracking()
            .Join(db.Movcontables.AsNoTracking().Where(m => m.Fecanu == null && m.Fecha >= desde.Date && m.Fecha <= hasta.Date
                    && db.Comprobantes.Any(c => c.Codigo == m.Compro && c.Tipo == TipoVenta)),
                d => d.Asiento, m => m.Asient, (d, m) => new { d.Numimp, m.Ctacte })
            .Join(db.Cuentas.AsNoTracking(), x => x.Ctacte, c => c.Numero, (x, c) => new { x.Numimp, c.Cuit })
            .Distinct()
            .ToListAsync(ct);
        // Only taxes that have at least one row in Alicuotasper take part. Perceptions of any
        // other tax never count as missing.
        var conPadron = await JurisdiccionesConPadronAsync(db, percibidos.Select(p => p.Numimp).Distinct().ToList(), ct);
        // CUITs are held in a set after passing through Solo, so a client missing from several
        // padrones is counted once.
        var noFiguran = new HashSet<string>();
        foreach (var p in percibidos.Where(p => conPadron.Contains(p.Numimp)))
        {
            string cuit = Solo(p.Cuit);
            // Each pair is checked with its own query, filtered by jurisdiction and by the CUIT as
            // returned by Solo.
            if (!await db.Alicuotasper.AsNoTracking().AnyAsync(a => a.Jurisd == p.Numimp && a.Cuit == cuit, ct))
                noFiguran.Add(cuit);
        }
        return noFiguran.Count;
    }

    private static async Task<HashSet<int>> JurisdiccionesConPadronAsync(SabioDbContext.SabioDbContext db,
        List<int> jurisds, CancellationToken ct)
    {
        // Runs one existence query per jurisdiction. An empty list yields an empty set without
        // touching the database.
        var con = new HashSet<int>();
        foreach (int j in jurisds)
        {
            if (await db.Alicuotasper.AsNoTracking().AnyAsync(a => a.Jurisd == j, ct))
                con.Add(j);
        }
        return con;
    }

    #endregion

    #region Percepciones

    /// <summary>
    /// Las percepciones de los comprobantes de venta no anulados del período, hasta inclusive, con
    /// sus totales por impuesto.
    /// </summary>
    public async Task<ImpuestosPercepcionesDTO> PercepcionesAsync(DateTime desde, DateTime hasta,
                                                           CancellationToken ct = default)
    {
        var respuesta = new ImpuestosPercepcionesDTO();
        try
        {
            await using var db = dbFactory.CreateDbContext(Alias);
            // Inner joins drop details whose movement, account or tax row is missing. Rows come
            // newest first, with ties broken by asiento in descending order, and null base, rate
            // or amount are read as 0.
            respuesta.Filas = await (
                from d in db.Detimpuestos.AsNoTracking()
                join m in db.Movcontables.AsNoTracking() on d.Asiento equals m.Asient
                join c in db.Cuentas.AsNoTracking() on m.Ctacte equals c.Numero
                join i in db.Impuestos.AsNoTracking() on d.Numimp equals i.Numero
                where m.Fecanu == null && m.Fecha >= desde.Date && m.Fecha <= hasta.Date
                      && db.Comprobantes.Any(x => x.Codigo == m.Compro && x.Tipo == TipoVenta)
                orderby m.Fecha descending, m.Asient descending
                select new ImpuestosPercepcionFilaDTO
                {
                    Asiento = m.Asient,
                    Fecha = m.Fecha,
                    Compro = m.Compro,
                    Nrocom = m.Nrocom,
                    Cuit = c.Cuit,
                    Cliente = c.Nombre,
                    Impuesto = d.Numimp,
                    ImpuestoNombre = i.Nombre ?? "",
                    Base = d.Baseim ?? 0,
                    Alicuota = d.Alicuo ?? 0,
                    Percibido = d.Monto ?? 0,
                }).ToListAsync(ct);

            // Totals are grouped by tax number, keyed "PER:" plus that number, named after the
            // first row of the group, and sorted by amount, largest first.
            respuesta.Totales = respuesta.Filas
                .GroupBy(f => f.Impuesto)
                .Select(g => new ImpuestosRegimenTotalDTO
                {
                    Clave = "PER:" + g.Key,
                    Nombre = g.First().ImpuestoNombre,
                    Cantidad = g.Count(),
                    Importe = g.Sum(x => x.Percibido),
                })
                .OrderByDescending(t => t.Importe)
                .ToList();
            // Runs on the same context and range. An exception here falls into the same catch as
            // the main query.
            respuesta.ClientesNoFiguran = await ContarNoFiguranAsync(db, desde, hasta, ct);
        }
        catch (Exception ex)
        {
            logger.Error(ex, "ImpuestosService.PercepcionesAsync");
            return Mal(respuesta, "No se pudieron leer las percepciones.");
        }
        return respuesta;
    }
    #endregion

    #region Sufridas

    /// <summary>
    /// Reads suffered retentions through the retentions service instead of opening a context of its
    /// own.
    /// </summary>
    public async Task<ImpuestosSufridasDTO> SufridasAsync(DateTime desde, DateTime hasta,
                                                       CancellationToken ct = default)
    {
        var respuesta = new ImpuestosSufridasDTO();
        try
        {
            var filas = await LeerSufridasAsync(desde, hasta);
            respuesta.Filas = filas;
            // Total sums all rows. The per-tax totals below use the tax text as both key and name,
            // with no prefix, unlike the "PER:" keys for perceptions.
            respuesta.Total = filas.Sum(f => f.Importe);
            respuesta.Totales = filas
                .GroupBy(f => f.Impuesto)
                .Select(g => new ImpuestosRegimenTotalDTO
                {
                    Clave = g.Key,
                    Nombre = g.Key,
                    Cantidad = g.Count(),
                    Importe = g.Sum(x => x.Importe),
                })
                .OrderByDescending(t => t.Importe)
                .ToList();
            return respuesta;
        }
        catch (Exception ex)
        {
            logger.Error(ex, "ImpuestosService.SufridasAsync");
            return Mal(respuesta, "No se pudieron leer las retenciones sufridas.");
        }
    }

    /// <summary>
    /// The cancellation token is not passed on, so this read cannot be cancelled. Type 8 is sent
    /// exactly as written to the retentions query.
    /// </summary>
    private async Task<List<ImpuestosSufridaFilaDTO>> LeerSufridasAsync(DateTime desde, DateTime hasta)
    {
        var consulta = await retenciones.ConsultarAsync(new RetencionesFiltrosDTO
        {
            Tipo = 8,
            FechaDesde = desde.Date,
            FechaHasta = hasta.Date,
        });
        // Rows are sorted newest first, then by Numint in descending order. The tax label uses the
        // retention name and falls back to the comprobante code.
        return consulta.Filas
            .OrderByDescending(f => f.Fecha)
            .ThenByDescending(f => f.Numint)
            .Select(f => new ImpuestosSufridaFilaDTO
            {
                Numint = f.Numint,
                Asiento = f.Asiento,
                Fecha = f.Fecha,
                Compro = f.Compro,
                Nrocom = f.Nrocom,
                Agente = f.Titular,
                Cuit = f.Cuit,
                Impuesto = (f.NombreRetencion ?? f.ComproRetencion).Trim(),
                Constancia = f.NumeroConstancia,
                Importe = f.Total,
            })
            .ToList();
    }

    /// <summary>
    /// Each row of the authority's file is paired with at most one ERP retention. It then lands in
    /// one of four lists: missing in the ERP, matching, differing, or, for ERP rows left over,
    /// missing in the file.
    /// </summary>
    public async Task<ImpuestosConciliacionDTO> ConciliarAsync(ImpuestosConciliarRequestDTO pedido,
                                                           CancellationToken ct = default)
    {
        var respuesta = new ImpuestosConciliacionDTO();
        try
        {
            // A parse error stops the method before the ERP is read. Malformed rows are only
            // counted, in FilasMalas.
            var (fisco, malas, error) = ImpuestosArchivoFisco.Leer(pedido.Contenido);
            if (error != null)
                return Mal(respuesta, error);
            respuesta.FilasLeidas = fisco.Count;
            respuesta.FilasMalas = malas;

            // The working list is mutable: every paired ERP row is removed, so it cannot be
            // claimed by a second file row.
            var pendientes = (await LeerSufridasAsync(pedido.Desde, pedido.Hasta)).ToList();
            foreach (var f in fisco)
            {
                string cuit = Solo(f.Cuit);
                string certificado = Solo(f.Certificado);
                // The certificate match is tried first, only when the file row has a certificate
                // and both CUITs agree. Otherwise the first ERP row with the same CUIT and an
                // amount within 0.01 is taken.
                var erp = pendientes.FirstOrDefault(e => Solo(e.Cuit) == cuit && certificado.Length > 0 &&
                                                         CertificadoIgual(Solo(e.Constancia), certificado))
                          ?? pendientes.FirstOrDefault(e => Solo(e.Cuit) == cuit &&
                                                            Math.Abs(e.Importe - f.Importe) <= 0.01m);
                // An unpaired file row keeps the file's data only. The agent falls back to the
                // CUIT, then to an empty string.
                if (erp is null)
                {
                    respuesta.FaltaEnErp.Add(new ImpuestosConciliadaFilaDTO
                    {
                        Fecha = f.Fecha,
                        Agente = f.Agente ?? f.Cuit ?? string.Empty,
                        Cuit = f.Cuit,
                        Impuesto = f.Impuesto,
                        Certificado = f.Certificado,
                        ImporteFisco = f.Importe,
                    });
                    continue;
                }

                pendientes.Remove(erp);
                var fila = new ImpuestosConciliadaFilaDTO
                {
                    Fecha = erp.Fecha,
                    Agente = erp.Agente,
                    Cuit = erp.Cuit,
                    Impuesto = erp.Impuesto,
                    Certificado = f.Certificado ?? erp.Constancia,
                    ImporteErp = erp.Importe,
                    ImporteFisco = f.Importe,
                    Asiento = erp.Asiento,
                };
                // A row paired by certificate can still differ in amount. For example, 100.00
                // against 100.01 counts as matching, while 100.00 against 100.02 counts as
                // differing.
                if (Math.Abs(erp.Importe - f.Importe) <= 0.01m)
                    respuesta.Coincide.Add(fila);
                else
                    respuesta.Difiere.Add(fila);
            }

            // ERP rows still unpaired after the whole file has been read are the ones missing from
            // the file.
            respuesta.FaltaEnFisco = pendientes.Select(e => new ImpuestosConciliadaFilaDTO
            {
                Fecha = e.Fecha,
                Agente = e.Agente,
                Cuit = e.Cuit,
                Impuesto = e.Impuesto,
                Certificado = e.Constancia,
                ImporteErp = e.Importe,
                Asiento = e.Asiento,
            }).ToList();
            return respuesta;
        }
        catch (Exception ex)
        {
            logger.Error(ex, "ImpuestosService.ConciliarAsync");
            return Mal(respuesta, "No se pudo leer el archivo.");
        }
    }

    /// <summary>
    /// Leading zeros are ignored, and either certificate may be a suffix of the other. For example,
    /// "000123456" and "3456" match because "123456" ends with "3456". An empty argument never
    /// matches.
    /// </summary>
    private static bool CertificadoIgual(string a, string b) =>
        a.Length > 0 && b.Length > 0 &&
        (a.TrimStart('0').EndsWith(b.TrimStart('0'), StringComparison.Ordinal) ||
         b.TrimStart('0').EndsWith(a.TrimStart('0'), StringComparison.Ordinal));
    #endregion

    #region Proveedores

    /// <summary>
    /// Los proveedores con comprobantes de compra no anulados en el período, hasta TopeProveedores.
    /// </summary>
    public async Task<ImpuestosProveedoresDTO> ProveedoresAsync(DateTime desde, DateTime hasta, CancellationToken ct = default)
    {
        // Purchase movements that are not voided are grouped per account, name and CUIT, counted
        // and summed. Only the TopeProveedores groups with the largest totals are returned.
        var r = new ImpuestosProveedoresDTO();
        try
        {
            await using var db = dbFactory.CreateDbContext(Alias);
            r.Filas = await db.Movcontables.AsNoTracking()
                .Where(m => m.Fecanu == null && m.Fecha >= desde.Date && m.Fecha <= hasta.Date
                            && db.Comprobantes.Any(c => c.Codigo == m.Compro && c.Tipo == TipoCompra))
                .Join(db.Cuentas.AsNoTracking(), m => m.Ctacte, c => c.Numero, (m, c) => new { m.Ctacte, c.Nombre, c.Cuit, m.Total })
                .GroupBy(x => new { x.Ctacte, x.Nombre, x.Cuit })
                .Select(g => new ImpuestosProveedorFilaDTO
                {
                    CtaCte = g.Key.Ctacte, Nombre = g.Key.Nombre, Cuit = g.Key.Cuit,
                    Comprobantes = g.Count(), Total = g.Sum(x => x.Total)
                })
                .OrderByDescending(f => f.Total)
                .Take(TopeProveedores)
                .ToListAsync(ct);
        }
        catch (Exception ex)
        {
            logger.Error(ex, "ImpuestosService.ProveedoresAsync");
            return Mal(r, "No se pudieron leer los proveedores.");
        }
        return r;
    }

    /// <summary>
    /// Controla el proveedor de la cuenta: CUIT válido, nombre igual al de la inscripción en ARCA y
    /// base de apócrifos.
    /// </summary>
    public async Task<ImpuestosProveedorControlDTO> ControlarProveedorAsync(int ctaCte, CancellationToken ct = default)
    {
        var r = new ImpuestosProveedorControlDTO();
        try
        {
            await using var db = dbFactory.CreateDbContext(Alias);
            var cuenta = await db.Cuentas.AsNoTracking().Where(c => c.Numero == ctaCte)
                .Select(c => new { c.Nombre, c.Cuit }).FirstOrDefaultAsync(ct);
            // A missing account returns through Mal. An invalid CUIT, below, is instead reported
            // as a difference in a normal response.
            if (cuenta is null) return Mal(r, "No existe la cuenta.");
            r.Cuit = Solo(cuenta.Cuit);
            // Returns early, so neither ARCA nor the apócrifos base is consulted for a CUIT that
            // fails CuitValido.
            if (!CuitValido(r.Cuit))
            {
                r.Diferencias.Add("El CUIT de la cuenta no es válido.");
                return r;
            }
            // When the lookup fails, the message used is the error detail, then Mensaje, then a
            // fixed text.
            var inscripcion = await constancia.ConsultarPersonaAsync(r.Cuit, ct);
            if (!inscripcion.Success)
                r.Diferencias.Add(inscripcion.Error?.Detail ?? inscripcion.Mensaje ?? "ARCA no respondió.");
            else if (Normal(inscripcion.RazonSocial) != Normal(cuenta.Nombre))
                r.Diferencias.Add($"ARCA lo inscribe como {inscripcion.RazonSocial}.");
            // Runs even when the ARCA lookup failed, so the apócrifos result is always filled
            // after a valid CUIT.
            await SumarApocrifoAsync(db, r, ct);
        }
        catch (Exception ex)
        {
            logger.Error(ex, "ImpuestosService.ControlarProveedorAsync");
            return Mal(r, "No se pudo controlar el proveedor.");
        }
        return r;
    }

    private async Task SumarApocrifoAsync(SabioDbContext.SabioDbContext db, ImpuestosProveedorControlDTO r,
                                          CancellationToken ct)
    {
        // The result is a nullable bool. Only true adds a difference, and inserting at index 0
        // puts it at the top of the list; null or false leaves the list unchanged.
        var (apocrifo, detalle) = await fiscales.ConsultarApocrifoAsync(db, Alias, r.Cuit, ct);
        r.Apocrifo = apocrifo;
        r.DetalleApocrifo = detalle;
        if (apocrifo == true)
            r.Diferencias.Insert(0, "Figura en la base de apócrifos de ARCA.");
    }

    /// <summary>
    /// Hands the whole check to fiscales with a fresh context. Any exception becomes an empty
    /// constatation DTO returned through Mal.
    /// </summary>
    public async Task<ImpuestosConstatacionDTO> ConstatarAsync(ImpuestosConstatarRequestDTO pedido,
                                                           CancellationToken ct = default)
    {
        try
        {
            await using var db = dbFactory.CreateDbContext(Alias);
            return await fiscales.ConstatarAsync(db, Alias, pedido, ct);
        }
        catch (Exception ex)
        {
            logger.Error(ex, "ImpuestosService.ConstatarAsync");
            return Mal(new ImpuestosConstatacionDTO(), "No se pudo constatar la factura.");
        }
    }
    #endregion
}
