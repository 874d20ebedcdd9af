/*
 * Finds articles with no linked image, asks the terminos callback for search terms per distinct
 * description, and then, for each article, queries the image bank, downloads the first hit and
 * stores it as an image row plus an article link, reporting progress through avance.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;

namespace SabioAPI.Services.Playground;

/// <summary>
/// Las fotos de producto que le faltan a los artículos de una demo. Salen de un banco de
/// imágenes libres (Openverse), buscadas con los términos que da la IA; nunca se generan.
/// </summary>
public sealed class PlaygroundImagenes(ISabioDbContextFactory dbFactory, IPkSequenceService secuencias, IHttpClientFactory http)
{
    private const short TipoImagen = 3;
    private const string Banco = "https://api.openverse.org/v1/images/?page_size=1&q=";

    public async Task<string> CompletarAsync(string alias, Func<IReadOnlyList<string>, CancellationToken, Task<Dictionary<string, string>>> terminos,
        PlaygroundTrabajos.Avance avance, CancellationToken ct)
    {
        await using var db = dbFactory.CreateDbContext(alias);
        // Kept as an IQueryable, so the not-in filter below runs in the database as a subquery
        // instead of loading every code.
        var conFoto = db.Img_Art.Select(i => i.Codart);
        var sinFoto = await db.Articulos.AsNoTracking().Where(a => !conFoto.Contains(a.Codigo) && a.Descri != null)
            .OrderBy(a => a.Codigo).Select(a => new { a.Codigo, a.Descri }).ToListAsync(ct);
        if (sinFoto.Count == 0) return "Todos los artículos tienen foto.";
        avance.Paso("Buscando términos para " + sinFoto.Count + " fotos");
        // Duplicate descriptions are sent once; a description missing from the returned map falls
        // back to the description itself when searching.
        var busquedas = await terminos(sinFoto.Select(a => a.Descri!).Distinct().ToList(), ct);
        var cliente = http.CreateClient();
        int puestas = 0;
        foreach (var a in sinFoto)
        {
            // The percent is taken before this photo: with 40 articles and 10 placed it shows 25,
            // and skipped articles don't advance it.
            avance.Paso($"Foto {puestas + 1}: {a.Descri}", 100 * puestas / sinFoto.Count);
            try
            {
                using var respuesta = JsonDocument.Parse(await cliente.GetStringAsync(Banco + Uri.EscapeDataString(busquedas.GetValueOrDefault(a.Descri!) ?? a.Descri!), ct));
                // An empty results array yields a default JsonElement whose kind is Undefined, so
                // the pattern fails and the article is skipped without logging.
                if (respuesta.RootElement.GetProperty("results").EnumerateArray().FirstOrDefault() is not { ValueKind: JsonValueKind.Object } foto) continue;
                var url = foto.GetProperty("url").GetString()!;
                var imagen = new SabioDbContext.ImagenesModel
                {
                    Numero = await secuencias.GetNextAsync<SabioDbContext.ImagenesModel>(db, ct), Tipo = TipoImagen,
                    Nombre = "Artículo " + a.Codigo!.Trim(), Patori = string.Empty, Url = url, Imagen = await cliente.GetByteArrayAsync(url, ct),
                };
                db.Imagenes.Add(imagen);
                db.Img_Art.Add(new SabioDbContext.Img_ArtModel { Codart = a.Codigo, Imagen = imagen.Numero });
                // Saving per article commits each photo at once, so a later failure leaves the
                // earlier photos in place.
                await db.SaveChangesAsync(ct);
                puestas++;
            }
            catch (Exception ex) when (ex is HttpRequestException or JsonException or KeyNotFoundException)
            {
                Comunes.MyLogger.logger.Warning(ex, "Playground: no se pudo traer la foto de {Articulo}", a.Codigo);
            }
        }
        return $"Fotos de producto: {puestas} de {sinFoto.Count} artículos que no tenían.";
    }
}
