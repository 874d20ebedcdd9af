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
        string via = Normal(o.Via);
        string nombre = Normal(o.Nombre);
        bool esRetencion = o.Tipo == "Retencion";
        string sufijo = esRetencion ? "reten" : "percep";

        string[] provincias =
        {
            "san luis", "tucuman", "salta", "misiones", "cordoba",
            "mendoza", "jujuy", "santa fe"
        };
        // Takes the first province whose name is a substring of the normalized obligation name, in
        // array order. An obligation naming two provinces is mapped to whichever is listed first.
        string? provincia = provincias.FirstOrDefault(nombre.Contains);

        // Only the first candidate is used, so the order of each Concat is a priority. For
        // "a-122r" a "122r" export wins over an "arweb" one, and for "arweb" an "arweb" export
        // wins over an "arba" one. Unknown vias with no province give no candidates.
        IEnumerable<Exportacion> candidatas = via switch
        {
            "sicore" => exportes.Cuales("sicore"),
            "a-122r" => exportes.Cuales("122r").Concat(exportes.Cuales("arweb", sufijo)),
            "arweb" => exportes.Cuales("arweb", sufijo).Concat(exportes.Cuales("arba", sufijo)),
            "sircar" => exportes.Cuales("sircar"),
            "sifere" => exportes.Cuales("sifere", "percep"),
            "portal iva f.2051" => exportes.Cuales("libro iva digital", "ventas"),
            _ when provincia is not null => exportes
                .Cuales(provincia, sufijo)
                .OrderByDescending(e => Normal(e.Nombre).Contains("nueva")),
            _ => [],
        };

        Exportacion? elegida = candidatas.FirstOrDefault();
        // No matching export returns all three values null. Callers get no folder, no file and no
        // name.
        if (elegida is null) return (null, null, null);

        int? archivoElegido = null;
        var opciones = archivos.Where(a => a.Exporte == elegida.Numero).ToList();
        // A file is picked only for SICORE exports that hold more than one file. Every other via
        // returns a null file number and means the whole export.
        if (via == "sicore" && opciones.Count > 1)
        {
            string pista = EsIva(o.Nombre) ? "iva" : "pago";
            // If no file name contains the hint, this stays null rather than falling back to some
            // other file.
            archivoElegido = opciones.FirstOrDefault(a => Normal(a.Nombre).Contains(pista))?.Numero;
        }

        return (elegida.Numero, archivoElegido, elegida.Nombre);
    }

    /// <summary>
    /// Preselecciona el entregable de ARCA que responde a la obligación.
    /// </summary>
    private static bool CoincideConArca(ImpuestosObligacionDTO o, IReadOnlyCollection<string> arca)
    {
        string nombre = Normal(o.Nombre);

        // Declaración jurada de IVA: basta con que ARCA liste un entregable de IVA.
        if (o.Clave == "DJ:IVA")
            return arca.Any(l => System.Text.RegularExpressions.Regex.IsMatch(Normal(l), @"\biva\b"));

        // Convenio multilateral: basta con que ARCA liste el convenio.
        if (o.Clave == "DJ:CM")
            return arca.Any(l => Normal(l).Contains("convenio"));

        // A retention obligation needs a line containing "ret", and any other type needs "perc".
        // Both the tax fragment and this suffix must appear in the same ARCA line.
        string sufijo = o.Tipo == "Retencion" ? "ret" : "perc";
        // The checks run in order, so a name mentioning both "gananc" and IVA is treated as
        // ganancias. Names matching none of the three return false without looking at ARCA.
        string? impuesto = nombre.Contains("gananc") ? "gananc" :
                           EsIva(nombre) ? "iva" :
                           nombre.Contains("suss") ? "seg" : null;
        return impuesto is not null &&
               arca.Any(l => Normal(l) is var n && n.Contains(impuesto) && n.Contains(sufijo));
    }

    /// <summary>
    /// Returns porDefecto when nombre is null, empty or only whitespace; otherwise returns the
    /// trimmed text.
    /// </summary>
    private static string LimpiarNombre(string? nombre, string porDefecto)
    {
        string n = (nombre ?? string.Empty).Trim();
        return n.Length > 0 ? n : porDefecto;
    }

    /// <summary>
    /// Decomposes the text to FormD and drops non-spacing marks, so accented letters lose their
    /// accent, and lowercases with the invariant culture. For example "Córdoba" becomes "cordoba",
    /// which is what the lowercase, unaccented keys in BuscarExportacion and CoincideConArca
    /// compare against. Null or empty input gives an empty string.
    /// </summary>
    private static string Normal(string? texto)
    {
        if (string.IsNullOrEmpty(texto)) return string.Empty;
        string sinTildes = texto.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(sinTildes.Length);
        foreach (char c in sinTildes)
        {
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
                sb.Append(char.ToLowerInvariant(c));
        }
        return sb.ToString();
    }

    private static IEnumerable<string> Lineas(string? texto) =>
        (texto ?? string.Empty).Split(['\n', '\r'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    #region Comunes
    /// <summary>
    /// Formats a date as a "yyyy-MM" period with the invariant culture, for example 2024-03-15
    /// becomes "2024-03".
    /// </summary>
    private static string Periodo(DateTime fecha)
        => fecha.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Returns null when the parameter row is missing, its Memo1 is blank, or the JSON does not
    /// deserialize. Bad JSON is logged as a warning and is not thrown.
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

    /// <summary>
    /// Updates Memo1 of the row with this code, or creates the row first. The descripcion argument
    /// is only used when a new row is created.
    /// </summary>
    private static async Task GuardarParametroAsync(SabioDbContext.SabioDbContext db, string codigo,
                                                 string descripcion, string memo, CancellationToken ct)
    {
        var fila = await db.Parametros.FirstOrDefaultAsync(p => p.Codigo == codigo, ct);
        if (fila is null)
        {
            // A new row takes the first company number in the table, or 1 when there are no
            // companies.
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

    /// <summary>
    /// Las retenciones sufridas salen del padrón de la empresa.
    /// A la derecha de SUSS sigue el IIBB, porque es a lo que afecta cada aplicativo.
    /// </summary>
    public async Task<ImpuestosRetencionesDTO> RetencionesAsync(DateTime desde, DateTime hasta,
                                                         CancellationToken ct = default)
    {
        var respuesta = new ImpuestosRetencionesDTO();
        try
        {
            var programas = await LeerProgramasAsync(ct);
            var no = ImpuestosSets.ProgramasNoSoportados(programas);

            var filas = (await Db.Retenciones.AsNoTracking()
                .Where(r => r.Fecha >= DateOnly.FromDateTime(desde) &&
                            r.Fecha <= DateOnly.FromDateTime(hasta))
                .Select(r => new RetencionFila
                {
                    Id = r.Id,
                    Asiento = r.Numeroa,
                    Fecha = r.Fecha,
                    Cliente = r.Titular,
                    Cuit = r.Cuit,
                    Certificado = r.Nrodoc,
                    Monto = r.Monto,
                    Tipo = r.Codigo,
                    Descri = r.Descri,
                    Codnorma = r.Codnorma,
                }).ToListAsync(ct)).AsEnumerable();
            // The extra row filter from ImpuestosSets runs in memory, after the date-range query.
            if (ImpuestosSets.TipoRetencion != null)
                filas = filas.Where(ImpuestosSets.TipoRetencion);

            var grupos = ImpuestosCore.AgruparSufridas(filas, programas);

            respuesta.Obligaciones = grupos.Select(g => ImpuestosSets.Traducir(ImpuestosCore.AFila(g, "Retencion"), programas)).ToList();

            // Los nombres de Codnorma viven en VALORES. Se piden sólo los usados.
            var codigos = grupos.Where(g => g.Norma.Valor != 0)
                .Select(g => ImpuestosCore.Codigo(g.Norma)).Distinct().ToList();
            if (codigos.Count > 0)
            {
                var nombres = await Db.Valores.AsNoTracking()
                    .Where(v => v.Tabla == DiccionarioValores.TablaPorGrupo("C") &&
                                codigos.Contains(v.Codigo!))
                    .Select(v => new { v.Codigo, v.Descri })
                    .ToDictionaryAsync(v => v.Codigo!, v => v.Descri, ct);
                // This is built from every group, not only the looked-up codes, and ToDictionary
                // throws on a duplicate key. That relies on each group producing a distinct
                // Codigo.
                respuesta.Codigos = grupos.ToDictionary(g => ImpuestosCore.Codigo(g.Norma),
                    g => nombres.TryGetValue(ImpuestosCore.Codigo(g.Norma), out var n) ? Nullear(n) : null);
            }

            respuesta.PortalCba = await Db.Parametros.AsNoTracking()
                .AnyAsync(p => p.Codigo == Parametros.PortalCba, ct);

            respuesta.SinSoporte = no.Count == 0 ? null : new ImpuestosSinSoporteDTO
            {
                Cantidad = filas.Count(f => ImpuestosSets.Sin(f, programas, false)),
                Programas = no,
            };
            respuesta.Certificados = new Dictionary<int, string?>();

            await CertificadosEmitidosAsync(respuesta, grupos, desde, hasta, ct);

            // Una norma puede serlo de varios impuestos, y cada uno certifica aparte. El
            // certificado del propio —el IIBB no lo admite por radicación, el resto sí— no
            // es de ARCA y no vuelve mal: es lo único que puede entregar.
            foreach (var o in respuesta.Obligaciones)
            {
                // Certificates already filled in by CertificadosEmitidosAsync are kept. Only
                // obligations without one get the default type here.
                if (respuesta.Certificados!.ContainsKey(o.Numint)) continue;
                string via = o.Nombre is null ? "" : Traducir.ViaDocorigen(o.Nombre.Trim());
                // El CRP 6086 lista al calce; el certificado que le falta es el nuestro.
                string? tipo = "6086".Equals(o.Nombre, StringComparison.Ordinal) ? o.Via : TipoCertificado(via);
                if (tipo != null) respuesta.Certificados[o.Numint] = tipo;
            }

            // Lo que no vuelve mal no es un retenido sin constancia: casi todo es ganancias
            // de bienes, de producto, y MRP lo trae con el padrón vacío. El 122-R no lo
            // recibe. Se cuenta sólo lo que se enviaría.
            var pedibles = await PedidaMalRetenidaAsync(respuesta.Obligaciones, desde, hasta, ct);
            // Zero sendable rows is reported as null, not 0.
            respuesta.SinCertificado = pedibles.Count == 0 ? null : pedibles.Count;

            // Lo que falta traer de MRP sin entrar al registro (recibos de terceros,
            // REXUE del IIBB).
            respuesta.NoFiguran = await ContarNoFiguranAsync(Db, desde, hasta, ct);

            // Los entregables de ARCA. Si MRP falla, no se corta: se ofrecen igual.
            await EntregablesAsync(respuesta, desde, hasta, ct);
        }
        catch (Exception ex)
        {
            logger.Error(ex, "ImpuestosService.RetencionesAsync");
            // Any failure while building the response is logged and returned through Mal with a
            // generic message, and partial data stays on the response.
            return Mal(respuesta, "No se pudieron leer las retenciones.");
        }
        return respuesta;
    }
    #endregion

    #region Certificados

    /// <summary>
    /// SIRE maps to "F.2005" and A-122R to itself. Every other via, including an empty one, maps to
    /// "Propio", so this never returns null.
    /// </summary>
    private static string? TipoCertificado(string via) => via switch
    {
        "SIRE" => "F.2005",
        "A-122R" => "A-122R",
        _ => "Propio",
    };

    /// <summary>
    /// La constancia es numérica. Los códigos A-…, B-…, A-122R-…, C-… que vienen de idéntico
    /// CRP y documento cada uno son un emitido propio; contarlo como una constancia
    /// duplicada tapa la falta real del padrón.
    /// </summary>
    private static async Task<int> ContarSinCertificadoAsync(SabioDbContext.SabioDbContext db,
        List<ImpuestosObligacionDTO> obligaciones, DateTime desde, DateTime hasta, CancellationToken ct)
    {
        // With no obligations the method returns 0 without querying the database.
        if (obligaciones.Count == 0) return 0;
        var crps = obligaciones.Select(o => o.Crp).Distinct().ToList();
        var d = DateOnly.FromDateTime(desde.Date);
        var h = DateOnly.FromDateTime(hasta.Date);
        // Keeps only the part of Destino before the first '-', once per distinct value. For
        // example "A-123" becomes "A".
        var crpsConSufijo = await db.Retenciones.AsNoTracking()
            .Where(r => crps.Contains(r.Numeroa) && r.Fecha >= d && r.Fecha <= h)
            .Select(r => r.Destino)
            .Where(dest => dest != null && dest.Contains("-"))
            .Select(dest => dest!.Substring(0, dest.IndexOf('-')))
            .Distinct()
            .ToListAsync(ct);
        // Si el código que se rompe existe en MRP es de pago aparte, no un emitido.
        return crpsConSufijo.Count(sub => !crps.Contains(sub));
    }
    /// <summary>
    /// Emite el certificado propio de una retención, para mandárselo a la persona.
    /// Afecta el contador de MRP: `CERTIFRETADQ` es consecutivo propiedad de MRP, y
    /// dos sistemas emitiendo sobre el mismo equilibran siempre ganando los dos.
    /// </summary>
    public async Task<ImpuestosCertificadoDTO> EmitirCertificadoAsync(int numint,
                     ImpuestosCertificadoPedidoDTO? pedido, CancellationToken ct = default)
    {
        var respuesta = new ImpuestosCertificadoDTO();
        try
        {
            var r = await Db.Retenciones.AsNoTracking()
                .FirstOrDefaultAsync(x => x.Id == numint, ct);
            // A retention that no longer exists stops the issue before anything is sent to MRP.
            if (r is null || r.Id != numint)
                return Mal(respuesta, "La retención ya no está en el padrón.");

            var p = pedido ?? new ImpuestosCertificadoPedidoDTO();
            string? tipo = Traducir.ViaDocorigen(r.Descri);

            // The certified amount is Monto plus Igv, not Monto alone.
            decimal importe = r.Monto + r.Igv;

            var empresa = await Db.Empresas.AsNoTracking()
                .Where(e => e.Id == r.IdEmpresa)
                .Select(e => new { e.Cuit, e.Ciudad })
                .FirstOrDefaultAsync(ct);
            string cuitAgente = Solo(empresa?.Cuit);

            // El número no es local. 5043 aplica regla/numerador/sucursal y devuelve
            // el archivo generado. La modificación aparte le sube el consecutivo
            // por su cuenta, así que se lo vuelve a leer antes de grabar.
            var modificaciones = await RequerirAsync("FCIMODIF", ct);
            // Without the FCIMODIF agent the method returns early with the message in Retenciones.
            // Exitoso stays at its default value.
            if (modificaciones is null)
            {
                respuesta.Retenciones = ["no está dado de alta en MRP, no se puede asignar el número de certificado."];
                return respuesta;
            }

            var datos = new FcimodifDatos
            {
                Operacion = "5043",     // proceso ALTACERTRET
                Numint = numint,
                Crp = r.Numeroa ?? 0,
                Leitem = r.Leitem,      // líneas: Numeroa+Leitem en MRP, draft#/linea acá
                Cuitcli = Solo(p.Cuit),
                Nombre = p.Nombre,
                Monto = importe,
                // Fecha de la operación, no la de hoy: el certificado lleva la
                // fecha en que se retuvo, no cuándo se emite (es el mismo
                // criterio que de alta en MRP).
                Fecha = r.Fecha,
            };
            var diccionario = await Db.CampoImpresion.AsNoTracking()
                .Select(c => new { c.Base, c.Descripcion })
                .ToDictionaryAsync(c => c.Base, c => Nullear(c.Descripcion), ct);
            // Every [code] placeholder in Destino that has a non-null description in
            // CampoImpresion becomes [code:description]. Placeholders without one are left as they
            // were.
            if (diccionario.Count > 0)
                datos = datos with { Destino = CampoEditable().Replace(datos.Destino, m =>
                    diccionario.TryGetValue(m.Groups[1].Value, out var t) && t != null
                        ? $"[{m.Groups[1].Value}:{t}]" : m.Value) };

            FcimodifSerializer.AutoNegar(datos);
            var resultado = await modificaciones.EjecutarDatasetAsync(datos, ct);

            // El número se busca después de grabar.
            string? nuevo = null;
            if (resultado.Ok)
            {
                // The number is read back from the parameter rows after MRP confirms. The first
                // value that parses as a long is used, and if none does, nuevo stays null.
                var memo = await Db.Parametros.AsNoTracking()
                    .Where(x => x.Codigo == "MFCERRC-1" || x.Codigo == "CERTIFRETADQ-4")
                    .Select(x => x.Memo2)
                    .ToListAsync(ct);
                nuevo = memo.Select(m => NumeroDeCertificado(m, cuitAgente))
                    .FirstOrDefault(n => n != null && long.TryParse(n, out _));
            }
            // El archivo lo sube 5062 a una carpeta compartida de MRP, abierta
            // sólo a él: no hay camino desde acá. El episodio real 1283858
            // quedó así y la constancia del padrón sigue siendo 5043.
            var archivo = ArchivoAsignado(resultado.Error);
            // El aviso no admite párrafos; los encabezados que manda MRP se descartan.
            var avisos = resultado.Avisos
                .Where(a => a.Trim() is { Length: > 0 } l && !l.EndsWith(':'))
                .ToList();

            // Exitoso needs all four conditions: MRP says Ok, a CONSTANCIA in the "salida" output,
            // a numeric certificate number, and an archivo that is not empty text. A null archivo
            // does not block success.
            respuesta = new ImpuestosCertificadoDTO
            {
                Tipo = tipo,
                Numint = numint,
                Numero = nuevo,
                Exitoso = resultado.Ok &&
                    // El asiento y la constancia los trae el ALTACERTRET; el archivo,
                    // un 5062 aparte; y el número, el contador del certificado: el
                    // rechazo de EXRARCHIROT venía con los tres en blanco.
                    resultado.Salida.ToList("salida").Any(s => s.Get("CONSTANCIA") != null) &&
                    nuevo is not null &&
                    // ArchivoAsignado devuelve en blanco cuando el aviso viene a la
                    // inversa, así que "era blanco" no distingue "no asignado" de
                    // "el 5062 falló". El aviso muestra el valor.
                    archivo is not "",
                // 5043 + 5062 no pueden ser una operación atómica. Si MRP asignó el
                // certificado y falla el archivo o la nota, pueden quedar constancias
                // sin PDF o sin aviso. No se limpia: las carpetas del 5062 son compartidas.
                // Registro de Mrp: el número asignado va al padrón y el nombre del
                // archivo, al Memo1; lo que el aviso dice de ellos no tiene lugar.
                Resultado = resultado.Ok ? new ImpuestosCertificadoResult(nuevo, archivo) : null,
                Retenciones = avisos.Count == 0 ? new[] { resultado.Error ?? "MRP no confirmó la modificación." } : avisos,
                El = new ImpuestosCertificadoEl(numint, r.Descri, r.Destino, r.Titular,
                        Solo(r.Cuit), r.Fecha, importe),
            };
        }
        catch (Exception ex)
        {
            logger.Error(ex, "ImpuestosService.EmitirCertificadoAsync");
            return Mal(respuesta, "No se pudo emitir el certificado.");
        }
        return respuesta;
    }

    private static async Task<HashSet<int>> JurisdiccionesConPadronAsync(SabioDbContext.SabioDbContext db,
        List<int> jurisds, CancellationToken ct)
    {
        // Runs one query per jurisdiction, in sequence.
        var con = new HashSet<int>();
        foreach (int j in jurisds)
        {
            if (await db.Alicuotasper.AsNoTracking().AnyAsync(a => a.Jurisd == j, ct))
                con.Add(j);
        }
        return con;
    }

    private async Task<int> ContarNoFiguranAsync(SabioDbContext.SabioDbContext db, DateTime desde, DateTime hasta, CancellationToken ct)
    {
        var d = DateOnly.FromDateTime(desde.Date);
        var h = DateOnly.FromDateTime(hasta.Date);
        var filas = await db.Retenciones.AsNoTracking()
            .Where(r => r.Fecha >= d && r.Fecha <= h && r.Origen == "RETENCIO")
            .Select(r => new RetentorRef(
                r.Locagent != null ? "L" : "A", r.Locagent, r.Numeroa, r.Cliproov))
            .ToListAsync(ct);
        // Counts only rows whose Locagent is not 0.
        return filas.Count(f => f.Locagent != 0);
    }
    #endregion

    #region Sufridas

    public async Task<ImpuestosSufridasDTO> SufridasAsync(DateTime desde, DateTime hasta,
                                                       CancellationToken ct = default)
    {
        var respuesta = new ImpuestosSufridasDTO();
        try
        {
            var filas = await LeerSufridasAsync(desde, hasta);
            respuesta.Filas = filas;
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

    private async Task<List<ImpuestosSufridaFilaDTO>> LeerSufridasAsync(DateTime desde, DateTime hasta)
    {
        // The query is fixed to type 8 and to whole days between the two dates.
        var consulta = await retenciones.ConsultarAsync(new RetencionesFiltrosDTO
        {
            Tipo = 8,
            FechaDesde = desde.Date,
            FechaHasta = hasta.Date,
        });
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

    public async Task<ImpuestosConciliacionDTO> ConciliarAsync(ImpuestosConciliarRequestDTO pedido,
                                                           CancellationToken ct = default)
    {
        var respuesta = new ImpuestosConciliacionDTO();
        try
        {
            // A file-level error ends the reconciliation with no matching done. Rows that can't be
            // read are counted in FilasMalas and are not matched.
            var (fisco, malas, error) = ImpuestosArchivoFisco.Leer(pedido.Contenido);
            if (error != null)
                return Mal(respuesta, error);
            respuesta.FilasLeidas = fisco.Count;
            respuesta.FilasMalas = malas;

            var pendientes = (await LeerSufridasAsync(pedido.Desde, pedido.Hasta)).ToList();
            foreach (var f in fisco)
            {
                string cuit = Solo(f.Cuit);
                string certificado = Solo(f.Certificado);
                // Matching first tries same CUIT plus a matching certificate number, then same
                // CUIT with an amount within 0.01. Each ERP row is removed once it is matched, so
                // it can pair with only one authority row.
                var erp = pendientes.FirstOrDefault(e => Solo(e.Cuit) == cuit && certificado.Length > 0 &&
                                                         CertificadoIgual(Solo(e.Constancia), certificado))
                          ?? pendientes.FirstOrDefault(e => Solo(e.Cuit) == cuit &&
                                                            Math.Abs(e.Importe - f.Importe) <= 0.01m);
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
                // A pair matched by certificate can still have different amounts. It goes to
                // Difiere when the difference is more than 0.01.
                if (Math.Abs(erp.Importe - f.Importe) <= 0.01m)
                    respuesta.Coincide.Add(fila);
                else
                    respuesta.Difiere.Add(fila);
            }

            // Whatever stays unmatched after the loop is in the ERP but not in the authority's
            // file.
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
    /// Equal after removing leading zeros and allowing one number to be the ending of the other.
    /// For example "000123" matches "45000123". Empty values never match.
    /// </summary>
    private static bool CertificadoIgual(string a, string b) =>
        a.Length > 0 && b.Length > 0 &&
        (a.TrimStart('0').EndsWith(b.TrimStart('0'), StringComparison.Ordinal) ||
         b.TrimStart('0').EndsWith(a.TrimStart('0'), StringComparison.Ordinal));
    #endregion

    #region Proveedores

    private async Task SumarApocrifoAsync(SabioDbContext.SabioDbContext db, ImpuestosProveedorControlDTO r,
                                          CancellationToken ct)
    {
        var (apocrifo, detalle) = await fiscales.ConsultarApocrifoAsync(db, Alias, r.Cuit, ct);
        r.Apocrifo = apocrifo;
        r.DetalleApocrifo = detalle;
        // The apocryphal-supplier notice is inserted first in the list of differences. A null
        // result, which is neither yes nor no, adds nothing.
        if (apocrifo == true)
            r.Diferencias.Insert(0, "Figura en la base de apócrifos de ARCA.");
    }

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
