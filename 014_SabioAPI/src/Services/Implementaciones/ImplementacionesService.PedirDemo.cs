using System.Linq.Expressions;
using Comunes;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using SabioAPI.Interfaces;
using QuataTia.DTOs;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Implementaciones;
using QuataTia.DTOs.Playground;
using SabioDbContext;

namespace SabioAPI.Services.Implementaciones;

/// <summary>
/// La cartera de las implementaciones: SAB111 en su prefijo propio (<c>Impl_*</c>), con su
/// número de cliente corrido.
///
/// Es la única pieza del proceso que conoce las dos bases: la del CRM, donde están los
/// tickets y los parámetros, y la del cliente, donde vive lo que se le entrega. De ahí sale
/// todo —el primer respaldo, el checklist, el catálogo de archivos que puede bajarse— y es
/// el único lado que escribe en las dos, casi nunca al mismo tiempo y nunca de una base a
/// la otra sin pasar por la API.
/// </summary>
/// <remarks>
/// Por lo que la cartera guarda de más —el cuestionario, las respuestas y los anexos— ver
/// DEUDA-TECNICA-CRM.md. Acá está sólo lo que se sigue usando.
/// </remarks>
public sealed partial class ImplementacionesService : ServiceErrorBase, IImplementacionesService
{
    /// <summary>
    /// Necesita las dos bases, así que va por el repositorio: uno sólo conoce el alias de la
    /// que le dan.
    /// </summary>
    public async Task<int?> PedirDemoAsync(string alias, string? rubro, int cuenta, string? nombre, string? contacto,
        int ticket, string? plantilla, string? pedido, IReadOnlyDictionary<string, bool> piezas, CancellationToken ct)
    {
        // Any failure below, the first insert included, is logged and turned into null, so the
        // caller's ticket flow never sees an exception.
        try
        {
            await using SabioDbContext.SabioDbContext ctx = dbFactory.CreateDbContext(alias);

            // La vitrina desde la que se pidió, para los textos del evento.
            string vitrina = string.IsNullOrWhiteSpace(rubro) ? "la vitrina" : $"la vitrina de {rubro.Trim()}";

            // A zero or negative account is treated as no account: it skips the repeat check and
            // is stored as null on the new row.
            if (cuenta > 0)
            {
                // Only one open implementation per account is reused; the repeat request is
                // recorded on it instead of creating a second number.
                ImplementacionesModel? abierta = await AbiertaDeCuentaAsync(ctx, cuenta, ct);
                if (abierta is not null)
                {
                    // La cuenta ya tiene una abierta: no se abre otra, se le anota el pedido.
                    await AgregarEventoAsync(ctx, abierta.Numero, "PEDIDA",
                        Recortar($"Volvió a pedir una demo desde {vitrina} (ticket #{ticket}).", 400), 0, ct);

                    // El ticket de la vitrina, igual que en la primera vez: puede traer cosas
                    // que esta implementación todavía no tenía.
                    await AnotarPiezasDelClienteAsync(ctx, abierta.Numero, piezas, ct);
                    // The event and the pieces are saved together here; on a repeat request
                    // nothing else is written.
                    await ctx.SaveChangesAsync(ct);

                    // The caller gets the existing number back, so a repeat looks the same as a
                    // first request.
                    return abierta.Numero;
                }
            }

            // The number is taken before the row exists; if the insert later fails that number is
            // not returned to anyone.
            int numero = await pk.GetNextAsync<ImplementacionesModel>(ctx, ct);

            ImplementacionesModel fila = new()
            {
                Numero = numero,
                Nombre = Limpiar(nombre, 80) ?? "Pedido de la web",
                Cuenta = cuenta > 0 ? cuenta : null,
                Contacto = Limpiar(contacto, 120),
                Estado = "PEDIDA",
                Origen = "LANDING",
                Plantilla = Limpiar(plantilla, 40),
                Ticket = ticket > 0 ? ticket : null,
                Fecalta = DateTime.Now,
                Pedido = Limpiar(pedido, 1000)
            };

            // The row and its first event are written before the pieces, so a failure while noting
            // pieces cannot undo the new implementation.
            await GrabarNuevaAsync(ctx, fila, "PEDIDA", $"Pidió una demo desde {vitrina}.", 0, ct);

            // Las piezas que el cliente eligió en la vitrina antes de pedir.
            // AnotarPiezasDelClienteAsync no salva: estas dos van en un solo viaje a la base.
            try
            {
                // Runs on the same context as the insert; a failure here is caught on its own and
                // the number is still returned.
                await AnotarPiezasDelClienteAsync(ctx, numero, piezas, ct);
                await ctx.SaveChangesAsync(ct);
            }
            catch (Exception excepcion)
            {
                // No tumba el alta: es mejor tener la implementación sin estas piezas que
                // ninguna.
                MyLogger.logger.Warning(excepcion,
                    "Implementaciones: no se pudieron anotar las piezas que eligió el cliente del ticket {Ticket}", ticket);
            }

            return numero;
        }
        catch (Exception excepcion)
        {
            // Nunca traba el avance del ticket.
            MyLogger.logger.Warning(excepcion,
                "Implementaciones: no se pudo registrar el pedido de demo del ticket {Ticket}", ticket);
            // Null means nothing was recorded, not that the account had no open implementation.
            return null;
        }
    }

    /// <summary>El pedido de demo de la landing, en el orden de argumentos que usa la interfaz.</summary>
    public Task<int?> RegistrarPedidoAsync(string alias, string nombre, int cuenta, string contacto, string plantilla, string rubro, int ticket, string pedido,
        IReadOnlyDictionary<string, bool>? piezas = null, CancellationToken ct = default) =>
        PedirDemoAsync(alias, rubro, cuenta, nombre, contacto, ticket, plantilla, pedido, piezas, ct);

    /// <summary>
    /// Trae los cuestionarios libres a unos números de implementación ya abiertos con el
    /// SAB111: lo que el usuario demo les contestó, que es con lo que entran al directorio por
    /// rubro.
    /// </summary>
    /// <param name="numero">La implementación en la base del CRM; <paramref name="aliasDemo"/>, su demo allá.</param>
    /// <remarks>
    /// Lo ya confirmado de este lado viaja a la demo cuando allá no coincide; lo que la demo
    /// tiene contestado y acá no está confirmado se trae de ella.
    /// </remarks>
    public async Task TraerCuestionarioDeLaDemoAsync(string aliasDemo, SabioDbContext.SabioDbContext db, int numero, CancellationToken ct)
    {
        // If the demo's questionnaire cannot be read, nothing is changed on either side.
        PlaygroundCuestionarioResponseDTO demo = playground.Cuestionario(aliasDemo);
        if (!demo.Success)
            return;

        // Keys are trimmed and compared ignoring case, so "Rubro " and "rubro" are the same
        // question; two stored answers that collide that way make ToDictionary throw.
        Dictionary<string, Impl_RespuestasModel> deNuestra = (await db.Impl_Respuestas
            .Where(r => r.Implem == numero)
            .ToListAsync(ct))
                .ToDictionary(r => r.Pregunta.Trim(), StringComparer.OrdinalIgnoreCase);

        DateTime fecha = DateTime.Now;
        Dictionary<string, string> paraLaDemo = new(StringComparer.OrdinalIgnoreCase);

        IEnumerable<PlaygroundPreguntaDTO> preguntas = demo.Secciones.SelectMany(s => s.Preguntas);

        foreach (PlaygroundPreguntaDTO pregunta in preguntas)
        {
            // Only answers marked confirmed win; an unconfirmed answer here can still be
            // overwritten from the demo.
            bool ya = deNuestra.TryGetValue(pregunta.Id, out Impl_RespuestasModel? previa)
                      && previa.Confirmada == true;

            if (ya)
            {
                // Ya está confirmada de este lado: también pudo corregirla él, y eso manda.
                string actual = Leida(previa!.Respuesta);
                // A demo answer that matches exactly after trimming and does not come from the
                // demo's own base is left alone, so no write is sent for it.
                if (!pregunta.DeLaBase && string.Equals(pregunta.Respuesta?.Trim(), actual, StringComparison.Ordinal))
                    continue;

                // A confirmed answer goes to the demo even when the demo already shows the same
                // text, if that text was only the base's default.
                paraLaDemo[pregunta.Id] = actual;
                continue;
            }

            // Lo que la demo no tiene contestado no se trae.
            if (string.IsNullOrWhiteSpace(pregunta.Respuesta))
                continue;

            // Not saved here; the caller owns db and decides when these changes are written.
            TraerDeLaDemo(db, numero, pregunta, previa, demo.Alias, fecha);
        }

        // Skips the call to the demo entirely when every confirmed answer already matches.
        if (paraLaDemo.Count == 0)
            return;

        PlaygroundDemoResponseDTO guardadas = await playground.ResponderAsync(aliasDemo, paraLaDemo, false, ct);
        // A failed push is only logged: the CRM side stays as it is and the demo keeps its old
        // answers until the next run.
        if (!guardadas.Success)
        {
            // Es un extra, de oportunidad: si no guardó, lo que está de este lado ya está.
            MyLogger.logger.Warning(
                "Implementaciones: la demo {Demo} no recibió el relevamiento de la {Numero}: {Motivo}",
                aliasDemo, numero, guardadas.Error?.Detail);
        }
    }
}
