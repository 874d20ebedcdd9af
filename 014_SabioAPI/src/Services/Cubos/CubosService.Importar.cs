using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Cubos;
using QuataTia.DTOs.DTOModels;
using SabioDbContext;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace SabioAPI.Services.Cubos;

public sealed partial class CubosService : ServiceErrorBase, ICubosService
{
    // Importar: leer un archivo .cubodef y dejarlo listo como cubo nuevo, avisando si
    // en la empresa ya hay otro con la misma consulta.

    public async Task<CuboImportadoDTO> ImportarCuboAsync(CuboImportarRequestDTO request)
    {
        CuboImportadoDTO model = new();

        try
        {
            var (contexto, falla) = await ContextoAdminAsync();
            if (contexto == null) return Fallar(model, falla);

            // El archivo viene en base64. No debería pesar más que un cubo grande, pero
            // igual se pone un tope.
            ArchivoCubo? archivo;
            try
            {
                byte[] bytes = Convert.FromBase64String(request?.ContenidoBase64 ?? string.Empty);
                // The 1000000 limit applies to decoded bytes, so the base64 text itself can be
                // about a third larger; oversized files are rejected before any JSON parsing.
                if (bytes.Length > 1000000)
                    return Fallar(model, ServiceErrorBase.CreateParameterError("El archivo es demasiado grande para ser un cubo exportado."));

                archivo = JsonSerializer.Deserialize<ArchivoCubo>(Encoding.UTF8.GetString(bytes), JsonMeta);
            }
            catch (Exception ex) when (ex is FormatException or JsonException or NotSupportedException)
            {
                // Bad base64, malformed JSON or unsupported content all fall through to the same
                // "not a cubo exportado" message below instead of the generic error.
                archivo = null;
            }

            // A file is accepted only with the expected format marker, a cubo, and non-blank SQL;
            // a null request ends here too, since empty base64 decodes to zero bytes and
            // deserializing them throws.
            if (archivo?.Formato != FormatoArchivo || archivo.Cubo == null || string.IsNullOrWhiteSpace(archivo.Cubo.Sql))
                return Fallar(model, ServiceErrorBase.CreateParameterError("Ese archivo no es un cubo exportado desde MelvaZa (.cubodef)."));

            // Se le quitan el código, el historial y los datos de modificación para que
            // quede como un cubo nuevo.
            CuboConfigDTO cubo = archivo.Cubo;
            // An empty code marks the cubo as new, so saving it later cannot overwrite an existing
            // one.
            cubo.Codigo = string.Empty;
            cubo.Historial = new List<CuboVersionDTO>();
            cubo.DisenoPorDefecto = null;
            cubo.Modificado = null;
            cubo.ModificadoPor = null;
            cubo.Nombre = Recortar((cubo.Nombre ?? string.Empty).Trim(), MaxDescri);
            model.Cubo = cubo;

            using SabioDbContext.SabioDbContext context = contextFactory.CreateDbContext(contexto.Alias);

            // ¿Ya hay un cubo con la misma consulta en esta empresa? Solo se avisa, no se impide.
            string clave = ClaveSql(cubo.Sql);
            var candidatos = await context.Parametros
                .AsNoTracking()
                .Where(p => p.Codigo.StartsWith(PrefijoCubo))
                .Select(p => new { p.Codigo, p.Descri, p.Memo1 })
                .ToListAsync();

            // Every cubo's stored Memo1 (its SQL) is compared in memory; only the first match by
            // normalized SQL key is reported.
            var igual = candidatos.FirstOrDefault(c =>
                c.Memo1 != null
                && ClaveSql(c.Memo1) == clave);

            // Shown as "Descri (Codigo)", falling back to the code when there is no description.
            if (igual != null)
                model.YaExisteEn = $"{(igual.Descri ?? igual.Codigo).Trim()} ({igual.Codigo.Trim()})";

            return model;
        }
        catch (Exception ex)
        {
            Registrar(ex, "configurar cubos", "importar un cubo");
            return Fallar(model, ServiceErrorBase.CreateGenericError(
                "No se pudo leer el archivo. Si vuelve a pasar, avisale al administrador del sistema: el detalle quedó registrado.", ex, MaxFilasPrueba));
        }
    }
}
