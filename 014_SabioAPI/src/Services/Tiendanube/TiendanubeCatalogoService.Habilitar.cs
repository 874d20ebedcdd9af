using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Tiendanube;
using QuataTia.DTOs.DTOModels;
using SabioDbContext;
using System.Data;
using System.Data.Common;
using System.Text.Json.Nodes;
using Comunes;

namespace SabioAPI.Services.Tiendanube;

/// <summary>
/// El lado del ERP de Tiendanube: habilita los artículos para la tienda (con la etiqueta
/// <see cref="TiendanubeErp"/> o con «Venta web» en su ficha) y lee sus fotos desde Img_Art.
/// </summary>
public sealed partial class TiendanubeCatalogoService : TiendanubeServicioBase, ITiendanubeCatalogoService
{
    /// <inheritdoc />
    public async Task<TiendanubeResultadoDTO> HabilitarAsync(TiendanubeHabilitarRequestDTO pedido, CancellationToken ct = default)
    {
        TiendanubeResultadoDTO respuesta = new();
        (string? alias, TiendanubeConexion? _, ErrorModelDTO? error) = await TiendaAsync(ct);
        if (error is not null)
        {
            return Fallar(respuesta, error);
        }

        // Por si algún registro trajera un código con espacios al lado: se recortan y se sacan los repetidos
        // y los que quedan vacíos.
        IEnumerable<string> recortados = pedido.Codigos.Select(c => c.Trim());
        List<string> codigos = recortados
            .Where(c => c.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (codigos.Count == 0)
        {
            return Fallar(respuesta, ServiceErrorBase.CreateParameterError("Elegí al menos un artículo."));
        }

        TiendanubeReglasDTO reglas = await Conexiones.LeerReglasAsync(alias!, ct);

        SabioDbContext.SabioDbContext db = dbFactory.CreateDbContext(alias!);
        try
        {
            Armado armado = await ArmarAsync(alias!, db, reglas, mapa.Leer(alias!), ct);
            // Each requested code is resolved through the assembled catalogue into the keys
            // actually recorded, so one code can expand to several keys and different codes can
            // meet on the same key. Keys already in the store (Indice) are dropped, and repeats are removed
            // again after that expansion.
            List<string> aGrabar = codigos
                .SelectMany(c => ResolverClavesAccion(armado, c))
                .Where(clave => !armado.Indice.ContainsKey(clave))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            string forma;
            // Sin tocar la etiqueta lo único que se hace es grabar el estado; no se levanta
            // el proceso pesado de poner etiquetas.
            if (string.IsNullOrWhiteSpace(reglas.Etiqueta))
            {
                // In this branch each row sets «Venta web» in the article's record to pedido.Habilitar.
                LoteEstado estado = new();
                // Codes are saved in batches of 200, all sharing one LoteEstado. If any batch
                // reports an Error, the method returns at once. Batches saved before it stay
                // saved, and Hechos only counts the rows from those earlier batches.
                foreach (string[] tanda in aGrabar.Chunk(200))
                {
                    LoteResultado resultado = await articulosAbm.GrabarTandaAsync(
                        tanda.Select(codigo => new ArticuloLoteFila(codigo, null, ficha => ficha.Vtaweb = pedido.Habilitar)).ToList(),
                        estado,
                        ct);
                    if (resultado.Error is not null)
                    {
                        return Fallar(respuesta, ServiceErrorBase.CreateParameterError(resultado.Error));
                    }
                    respuesta.Hechos += resultado.Grabados.Count;
                    respuesta.Fallidos.AddRange(resultado.Fallas);
                }

                forma = "«Venta web» en su ficha";
            }
            else
            {
                string? mensaje;
                try
                {
                    (respuesta.Hechos, mensaje) = await TiendanubeErp.PonerEtiquetaAsync(
                        db, reglas.Etiqueta, aGrabar, pedido.Habilitar, ct);
                }
                catch (Exception ex) when (ex is DbUpdateException or DbException)
                {
                    MyLogger.logger.Error(ex, "Tiendanube: no se pudo cambiar la etiqueta {Etiqueta} de los artículos de {Alias}", reglas.Etiqueta, alias);
                    return Fallar(respuesta, ServiceErrorBase.CreateGenericError(
                        "No se pudo grabar. Probá de nuevo; si sigue, avisá a soporte.", ex, 500));
                }
                // A non-null message is a rule violation reported by PonerEtiquetaAsync, not a
                // crash. It is returned as a parameter error and the article cache is not
                // invalidated.
                if (mensaje is not null)
                {
                    return Fallar(respuesta, ServiceErrorBase.CreateParameterError(mensaje));
                }

                await InvalidarArticulosAsync(alias!);  // pasaron a mostrar u ocultar en la tienda
                forma = $"la etiqueta «{reglas.Etiqueta}»";
            }

            string hechos = respuesta.Hechos == 1
                ? "1 artículo"
                : $"{respuesta.Hechos:#,0} artículos";
            // When Hechos is zero nothing changed, so the message says the articles were already
            // in the requested state. The text also picks singular or plural from Hechos, so 1
            // gives "1 artículo" and 1500 gives "1,500 artículos" under an en-US culture.
            respuesta.Mensaje = respuesta.Hechos == 0
                ? pedido.Habilitar
                    ? "Esos artículos ya estaban habilitados para la tienda."
                    : "Esos artículos no estaban habilitados."
                : !pedido.Habilitar
                    ? $"Listo: {hechos} {(respuesta.Hechos == 1 ? "dejó" : "dejaron")} de estar {(respuesta.Hechos == 1 ? "habilitado" : "habilitados")} para la tienda (sin {forma})."
                    : $"Listo: {hechos} {(respuesta.Hechos == 1 ? "quedó habilitado" : "quedaron habilitados")} para la tienda (con {forma}). Todavía no se subió nada a Tiendanube.";
            return respuesta;
        }
        finally
        {
            // The context is disposed even after the early returns inside the try.
            if (db is not null)
            {
                await db.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Las fotos del artículo, en el orden en que se cargaron; las vacías se dejan afuera.
    /// </summary>
    private static async Task<List<byte[]>> LeerFotosAsync(string codigo, SabioDbContext.SabioDbContext db, CancellationToken ct)
    {
        List<byte[]> imagenes = await (
            from ia in db.Img_Art.AsNoTracking()
            join i in db.Imagenes.AsNoTracking() on ia.Imagen equals i.Numero
            where ia.Codart == codigo && i.Imagen != null
            orderby i.Orden, i.Numero
            select i.Imagen).ToListAsync(ct);
        // The query already skips null images, but an image can still be an empty array, so those
        // are removed here. Ordering by Numero after Orden keeps photos with the same Orden in a
        // stable order.
        return imagenes.OfType<byte[]>().Where(b => b.Length != 0).ToList();
    }
}
