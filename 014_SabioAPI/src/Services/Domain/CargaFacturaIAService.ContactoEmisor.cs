using System.Linq.Expressions;
using CsvHelper;
using CsvHelper.Configuration;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using SabioAPI.SabioIA;
using SabioAPI.SabioIA.Services.Multimodal;
using QuataTia.DTOs.RalbeTia;
using SabioDbContext;
using SkiaSharp;

namespace SabioAPI.Services.Domain;

public sealed partial class CargaFacturaIAService : ServiceErrorBase, ICargaFacturaIAService
{
    // Devuelve los códigos de comprobante que la carga de facturas ignora: siempre "OCO" y, entre los
    // comprobantes que desembocan en `comproDestino` según parametros["REGLACOMPR"] (reglas "origen->destino"
    // separadas por ';'), los que por su descripción son órdenes de compra.
    public static async Task<List<string>> CargaFacturaIAComprobantesIgnorados(
        SabioDbContext.SabioDbContext db,
        string? comproDestino = null,
        CancellationToken ct = default)
    {
        // Missing parameter or null Texto1 becomes an empty rule string, so no chain is built and
        // only "OCO" is returned.
        var reglaTxt = await db.Parametros.AsNoTracking()
            .Where(p => p.Codigo == "REGLACOMPR")
            .Select(p => p.Texto1)
            .FirstOrDefaultAsync(ct) ?? string.Empty;

        // Example: "FAC->FCP; REM->FAC" gives (FAC,FCP) and (REM,FAC); entries without "->", or
        // with an empty side, are dropped.
        var partes = reglaTxt
            .Split(';', StringSplitOptions.RemoveEmptyEntries)
            .Select(r => r.Split("->", StringSplitOptions.TrimEntries))
            .Where(r => r.Length == 2 && r[0].Length > 0 && r[1].Length > 0)
            .Select(r => (patron: r[0].ToUpperInvariant(), reemplazo: r[1].ToUpperInvariant()))
            .ToList();

        // A null or blank destination becomes "", which no parsed rule can match because empty
        // sides are filtered out, so the result is just "OCO".
        var dest = (comproDestino ?? string.Empty).Trim().ToUpperInvariant();

        // Nivel 1: orígenes que pasan directamente al comprobante destino.
        var nivel1 = partes.Where(r => r.reemplazo == dest)
                           .Select(r => r.patron).ToHashSet();

        // Nivel 2: orígenes que pasan a alguno de nivel 1; junto con los de nivel 1 forman la cadena.
        var cadena = partes
            .Where(r => nivel1.Contains(r.reemplazo))
            .Select(r => r.patron)
            .Concat(nivel1)
            .Distinct()
            .ToList();

        // "OCO" is always ignored, even when no rule reaches the destination or the table lookup
        // finds nothing.
        var ignorados = new List<string> { "OCO" };
        if (cadena.Count == 0)
        {
            return ignorados;
        }

        var candidatos = await db.Comprobantes.AsNoTracking()
            .Where(c => cadena.Contains(c.Codigo))
            .Select(c => new { c.Codigo, c.Descri })
            .ToListAsync(ct);

        foreach (var c in candidatos)
        {
            var sinAcentos = NormalizarTexto(c.Descri);
            // Codes are compared trimmed and uppercased so the same voucher is not added twice
            // under different spacing or case.
            var codigoUpper = c.Codigo.Trim().ToUpperInvariant();
            // Both words must appear in the normalised description; the comparison is ordinal, so
            // it relies on NormalizarTexto producing the uppercase, accent-free form these
            // literals use.
            if (sinAcentos.Contains("ORDEN", StringComparison.Ordinal)
                && sinAcentos.Contains("COMPRA", StringComparison.Ordinal)
                && !ignorados.Contains(codigoUpper))
            {
                ignorados.Add(codigoUpper);
            }
        }

        return ignorados;
    }

    // Completa en `lectura` la razón social y los datos de contacto del emisor. Primero manda el PDF entero
    // (con hasta 4 figuras como imágenes adicionales); si falla, la primera figura con el resto como adicionales;
    // si tampoco, el texto del papel al modelo auxiliar. Como último recurso lee el nombre desde el logo.
    public async Task DetectarContactoEmisorAsync(
        SabioDbContext.SabioDbContext db,
        byte[] contenido,
        string nombreArchivo,
        QuataTia.DTOs.RalbeTia.CargaFacturaLecturaDTO lectura,
        CancellationToken ct = default)
    {
        // The extension is lowercased so ".PDF" and ".pdf" take the same path below.
        var figs = ExtraerFiguras(contenido, Path.GetExtension(nombreArchivo).ToLowerInvariant());
        var papelTexto = TextoDelEmisorEnPapel(lectura.TextoExtraido);
        // A PDF goes on even without figures or issuer text, because the whole file can still be
        // sent to the image analysis.
        if (figs.Count == 0 && string.IsNullOrWhiteSpace(papelTexto)
            && Path.GetExtension(nombreArchivo).ToLowerInvariant() != ".pdf") { return; }

        var prompt = ArmarPromptDatosProveedor(papelTexto);
        // At most four figures are sent, whatever the extraction returned.
        var figsParaAnalizar = figs.Take(4)
            .Select(f => new SabioAIImagePart { Bytes = f.figBytes, MimeType = f.figMime })
            .ToList();

        SabioAPI.SabioIA.Services.Multimodal.SabioAIImageAnalysisResult? analisis = null;
        // Only PDFs larger than 500 bytes are sent whole; smaller ones go straight to the figure
        // or text fallbacks.
        if (Path.GetExtension(nombreArchivo).ToLowerInvariant() == ".pdf" && contenido.Length > 500)
        {
            analisis = await _vision.AnalyzeImageAsync(new SabioAIImageAnalysisRequest
            {
                ImageBytes = contenido,
                MimeType = "application/pdf",
                FileName = string.IsNullOrWhiteSpace(nombreArchivo) ? "factura.pdf" : nombreArchivo,
                RoleContext = "Carga de facturas de compra",
                TaskContext = "comprobante_fiscal",
                UserPrompt = prompt,
                MaxTokens = 400,
                ModeloRespaldo = _agents.Modelos.Auxiliar,
                RespuestaLibre = true,
                EsquemaJson = EsquemaContactoEmisor,
                AdditionalImages = figsParaAnalizar,
            }, ct);
        }
        // The second attempt uses the first figure as the main image, so it is skipped from the
        // additional list to avoid sending it twice.
        if ((analisis is null || !analisis.Success) && figs.Count > 0)
        {
            analisis = await _vision.AnalyzeImageAsync(new SabioAIImageAnalysisRequest
            {
                ImageBytes = figs[0].figBytes,
                MimeType = figs[0].figMime,
                FileName = figs[0].figMime == "image/jpeg" ? "factura.jpg" : "factura.png",
                RoleContext = "Carga de facturas de compra",
                TaskContext = "comprobante_fiscal",
                UserPrompt = prompt,
                MaxTokens = 400,
                ModeloRespaldo = _agents.Modelos.Auxiliar,
                RespuestaLibre = true,
                EsquemaJson = EsquemaContactoEmisor,
                AdditionalImages = figsParaAnalizar.Skip(1).ToList()
            }, ct);
        }

        if (analisis is null || !analisis.Success)
        {
            if (!string.IsNullOrWhiteSpace(papelTexto))
            {
                // The text fallback is wrapped as a successful analysis result so the parsing
                // below handles all three sources the same way.
                var txt = await InvocarIAAsync(_agents.Modelos.Auxiliar, "Devolvé SOLO el JSON pedido. No inventes.", prompt, ct);
                analisis = new SabioAIImageAnalysisResult { Success = true, AnalysisText = txt };
            }
        }

        // An empty answer counts as failure, even when the call itself succeeded.
        if (analisis is null || !analisis.Success || string.IsNullOrWhiteSpace(analisis.AnalysisText)) { return; }

        // When the answer is not the expected JSON, the whole text is taken as a bare name and
        // kept only if it looks like a usable issuer name.
        if (!TryParseContactoEmisor(analisis.AnalysisText, out var r) || r is null)
        {
            var soloNombre = RecortarNombreCuenta(LimpiarNombrePapel(analisis.AnalysisText));
            if (EsNombreEmisorUtil(soloNombre)) { r = new ContactoEmisorRaw { RazonEmisor = soloNombre }; }
            else { return; }
        }

        // Un RazonEmisor que coincide con la empresa propia (la IA a veces toma al receptor como emisor)
        // no se propaga.
        var empresas = await db.Empresas.AsNoTracking().OrderBy(e => e.Numero)
            .Select(e => new { e.Nombre, e.Denomi })
            .FirstOrDefaultAsync(ct);
        // Only an empty RazonEmisor in the reading is filled in; a name already detected always
        // wins.
        var razonLimpia = RecortarNombreCuenta(r.RazonEmisor);
        if (EsNombreEmisorUtil(razonLimpia)
            && !TextoContieneRazon(razonLimpia, empresas?.Nombre, empresas?.Denomi)
            && string.IsNullOrWhiteSpace(lectura.RazonEmisor))
        {
            lectura.RazonEmisor = razonLimpia;
        }

        // Contact details are copied even when the name was rejected as the company's own.
        CopiarContactoSiVacio(lectura, r);

        // Último recurso, si sigue sin razón social: leer el nombre desde la primera figura (el logo).
        if (string.IsNullOrWhiteSpace(lectura.RazonEmisor) && figs.Count > 0)
        {
            // Runs only while the name is still empty, which also covers the case where the
            // detected name was the company's own.
            await CompletarNombreDesdeLogoAsync(db, lectura, figs[0], ct);
        }
    }

    // Las figuras del papel: las imágenes que trae un PDF, o la imagen misma; otro archivo no tiene figuras.
    private static List<(byte[] figBytes, string figMime)> ExtraerFiguras(byte[] contenido, string ext) =>
        ext == ".pdf" ? ExtraerImagenesDelPdf(contenido).Select(i => (i.Bytes, i.Mime)).ToList()
        : EsImagen(ext) ? [(contenido, MimeDeImagen(ext))] : [];

    private async System.Threading.Tasks.Task CompletarNombreDesdeLogoAsync(SabioDbContext.SabioDbContext db, QuataTia.DTOs.RalbeTia.CargaFacturaLecturaDTO lectura, (byte[] figBytes, string figMime) figura, CancellationToken ct)
    {
        var analisis = await _vision.AnalyzeImageAsync(new SabioAIImageAnalysisRequest
        {
            ImageBytes = figura.figBytes,
            MimeType = figura.figMime,
            FileName = figura.figMime == "image/jpeg" ? "logo.jpg" : "logo.png",
            RoleContext = "Carga de facturas de compra",
            TaskContext = "comprobante_fiscal",
            UserPrompt = "Esta imagen es el logo o el encabezado de una factura. ¿Cuál es el nombre comercial o la razón social de QUIEN FACTURA (el emisor)? Está escrito en el logo, no en Señores ni en el cliente. Devolvé SOLO el nombre, una línea. Si no se lee, vacío. No inventes.",
            MaxTokens = 80,
            ModeloRespaldo = _agents.Modelos.Auxiliar,
            RespuestaLibre = true
        }, ct);

        if (analisis is not null && analisis.Success && !string.IsNullOrWhiteSpace(analisis.AnalysisText))
        {
            var sola = RecortarNombreCuenta(LimpiarNombrePapel(analisis.AnalysisText));
            // Provisional-looking names are rejected here as well, since a logo reading is easily
            // just a generic word.
            if (EsNombreEmisorUtil(sola) && !EsNombreProvisorio(sola))
            {
                // The first company by Numero is taken as the own company; if there is none, the
                // check runs with null names.
                var empresas = await db.Empresas.AsNoTracking().OrderBy(e => e.Numero).Select(e => new { e.Nombre, e.Denomi }).FirstOrDefaultAsync(ct);
                if (!TextoContieneRazon(sola, empresas?.Nombre, empresas?.Denomi))
                {
                    // This overwrites RazonEmisor without checking it, which is sound only because
                    // the only caller in this file runs this step when the name is empty.
                    lectura.RazonEmisor = sola;
                }
            }
        }
    }
}
