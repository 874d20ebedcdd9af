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

// Another design of ImpuestosService.RetencionesAsync, EmitirCertificadoAsync, ContarSinCertificadoAsync and
// ContarNoFiguranAsync (over the Retenciones entity and MRP), moved here from ImpuestosService.Consultas.cs;
// kept out of the build (see SabioAPI.csproj).
public partial class ImpuestosService
{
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
}
