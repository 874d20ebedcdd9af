/*
 * Analyzes a tax authority's rejection message against the regenerated export file for one
 * obligation. AnalizarRechazoAsync validates the request and loads the obligation by key. It then
 * extracts a line number from the message, rebuilds the file and checks that every file used is of
 * type TipoArchivoTxt. Finally it splits the named line into fields and counts those carrying an
 * Aviso to choose the summary. CertificadosNuevosAsync separately counts retention rows in the
 * period whose certificate is not marked "Emitido".
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Comunes;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Exportaciones;
using QuataTia.DTOs.Impuestos;

namespace SabioAPI.Services.Impuestos;

public partial class ImpuestosService : ServiceErrorBase, IImpuestosService
{
    /// <summary>
    /// Vuelve a armar el archivo de la obligación, busca la línea que nombra
    /// el mensaje del organismo y marca los datos de esa línea que conviene
    /// revisar.
    /// </summary>
    public async Task<ImpuestosRechazoDTO> AnalizarRechazoAsync(ImpuestosRechazoRequestDTO pedido, CancellationToken ct = default)
    {
        // Created before the try so the catch block can still return it through Mal.
        ImpuestosRechazoDTO resultado = new ImpuestosRechazoDTO();
        try
        {
            if (string.IsNullOrWhiteSpace(pedido.Mensaje))
            {
                return Mal(resultado, "Pegá el mensaje del organismo.");
            }
            // The desde and hasta bounds parsed here feed both the file rebuild and PartirRenglon.
            if (!LeerPeriodo(pedido.Periodo, out DateTime desde, out DateTime hasta))
            {
                return Mal(resultado, "El período no es válido.");
            }

            // The context is disposed asynchronously on every exit from the try, including
            // exceptions.
            await using SabioDbContext.SabioDbContext db = dbFactory.CreateDbContext(this.Alias);
            List<ImpuestosObligacionDTO> obligaciones = await LeerObligacionesAsync(db, ct, null);
            ImpuestosObligacionDTO? obligacion = obligaciones.FirstOrDefault(x => x.Clave == pedido.Clave);
            if (obligacion == null || obligacion.Exportacion == null)
            {
                return Mal(resultado, "Esta obligación no tiene exportación asociada.");
            }

            // Case-insensitive; it matches a keyword, up to 8 non-digits, then 1 to 7 captured
            // digits. For "Error en la línea: 125" it takes "línea", skips ": " and captures 125.
            // Only the first match counts.
            Match coincidencia = Regex.Match(pedido.Mensaje, @"(?:l[ií]nea|fila|rengl[oó]n|registro)\D{0,8}(\d{1,7})", RegexOptions.IgnoreCase);
            if (!coincidencia.Success)
            {
                resultado.ParaSelrovik = true;
                resultado.Resumen = "El mensaje no nombra una línea. Selrovik lo puede cruzar con el diseño del organismo.";
                return resultado;
            }
            // The capture holds at most 7 ASCII digits, so parsing cannot overflow int.
            resultado.Linea = int.Parse(coincidencia.Groups[1].Value, CultureInfo.InvariantCulture);

            (ExportacionCombinadaResponse? combinado, ExportacionDetalleDTO? detalle, string? error) = await ArmarArchivoAsync(obligacion, desde, hasta, pedido.Filtros, pedido.Codificacion, false);
            if (error != null || combinado == null || detalle == null)
            {
                return Mal(resultado, error ?? "No se pudo volver a armar el archivo.");
            }
            List<ArchivoExportacionDTO> archivos = ArchivosUsados(detalle, obligacion);
            // Field splitting is only attempted when every file used is of type TipoArchivoTxt.
            if (archivos.Any(a => a.Tipo != TipoArchivoTxt))
            {
                resultado.ParaSelrovik = true;
                resultado.Resumen = "Este archivo no es de ancho fijo: abrilo en la línea que dice el mensaje.";
                return resultado;
            }

            // The bytes are decoded with the response's own encoding before being split into
            // lines.
            List<string> lineas = PartirLineas(ExportacionCodificacion.Leer(combinado.Content, combinado.Codificacion));
            if (resultado.Linea < 1 || resultado.Linea > lineas.Count)
            {
                resultado.ParaSelrovik = true;
                resultado.Resumen = $"El archivo tiene {lineas.Count} líneas: la {resultado.Linea} no existe. Puede ser una línea en blanco del final.";
                return resultado;
            }

            resultado.TextoLinea = lineas[resultado.Linea.Value - 1];
            List<SalidaExportacionDTO> salidas = SalidasDelRenglon(archivos, resultado.TextoLinea);
            resultado.Campos = PartirRenglon(resultado.TextoLinea, salidas, desde, hasta);
            // A field counts as flagged only when its Aviso is non-null.
            int marcados = resultado.Campos.Count(c => c.Aviso != null);
            // Selrovik is suggested only when no field was flagged, since the line alone then
            // explains nothing.
            resultado.ParaSelrovik = marcados == 0;
            resultado.Resumen = marcados switch
            {
                0 => $"Línea {resultado.Linea}: nada raro a simple vista. Selrovik lo puede cruzar con el diseño del organismo.",
                1 => $"Línea {resultado.Linea}: hay 1 dato para revisar.",
                _ => $"Línea {resultado.Linea}: hay {marcados} datos para revisar.",
            };
            return resultado;
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "ImpuestosService.AnalizarRechazoAsync");
            // Any failure yields a generic message, though fields set earlier, such as Linea, stay
            // on the result.
            return Mal(resultado, "No se pudo leer el rechazo.");
        }
    }
    /// <summary>
    /// Cuántas retenciones del período, de las obligaciones de retención con
    /// certificado F.2005, todavía no tienen el certificado emitido.
    /// </summary>
    private static async Task<int> CertificadosNuevosAsync(SabioDbContext.SabioDbContext db, List<ImpuestosObligacionDTO> obligaciones, DateTime desde, DateTime hasta, CancellationToken ct)
    {
        // Keeps "RET:" keys (ordinal match) whose certificate type is "F.2005" and strips the
        // 4-character prefix, so "RET:123" yields "123".
        List<string> compros = obligaciones
            .Where(o => o.Clave.StartsWith("RET:", StringComparison.Ordinal) && TipoCertificado(o.Via) == "F.2005")
            .Select(o => o.Clave.Substring(4))
            .ToList();
        // With no matching obligations, no query is sent.
        if (compros.Count == 0)
        {
            return 0;
        }

        // Time parts are dropped and both bounds are inclusive.
        DateTime dDesde = desde.Date;
        DateTime dHasta = hasta.Date;
        // Joins on Asient, skips annulled entries (Fecanu set) and counts the joined rows whose
        // Cerest is null or anything other than "Emitido".
        return await db.Detretenciones.AsNoTracking()
            .Join(db.Movcontables.AsNoTracking(),
                d => d.Asient,
                m => m.Asient,
                (d, m) => new { d, m })
            .Where(x => compros.Contains(x.d.Compro)
                && x.m.Fecanu == null
                && x.m.Fecha >= dDesde
                && x.m.Fecha <= dHasta
                && (x.d.Cerest == null || x.d.Cerest != "Emitido"))
            .Select(x => x.d.Numint)
            .CountAsync(ct);
    }
}
