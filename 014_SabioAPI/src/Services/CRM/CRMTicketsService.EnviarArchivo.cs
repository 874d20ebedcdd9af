/*
 * Records a file sent from a CRM ticket in its history, then tries to deliver it over WhatsApp
 * unless it is an internal note. A movement row and a detail row are numbered and saved under a
 * per-alias lock, and the bytes go to media storage keyed by the detail number; `nextDet` carries
 * that number out of the execution-strategy delegate to the later storage calls. Delivery tries,
 * in order: media to an open conversation, a document template by phone (documents only), and
 * finally a plain-text description, so any failure after the save still leaves the history intact.
 */
using System.Security.Cryptography;
using Comunes;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SabioAPI.Extensions;
using SabioAPI.Interfaces.CRM;
using SabioAPI.Services.WhatsApp;
using QuataTia.DTOs.CRM;
using SabioDbContext;

namespace SabioAPI.Services.CRM;

/// <summary>
/// Escritura de los tickets del CRM.
///
/// <para>Una nota interna se guarda en el histórico, pero no se envía por
/// WhatsApp ni abre la atención del ticket.</para>
/// </summary>
public partial class CRMTicketsService : ICRMTicketsService
{
    public async Task<CrmEnvioMensajeResultado> EnviarArchivoAsync(
        int ticketNumero,
        int agenteNumero,
        byte[] mediaBytes,
        string fileName,
        string? texto,
        string? tipomediaNombre,
        bool notaInterna,
        string? aliasForzado = null,
        string? replyToPlatformMessageId = null)
    {
        // An explicit alias takes precedence over the one read from the current request's user;
        // with neither, the method throws before touching any database.
        string? alias = aliasForzado ??
            _httpContextAccessor.HttpContext?.User?.GetAlias();
        if (string.IsNullOrEmpty(alias))
        {
            throw new InvalidOperationException("No se pudo obtener el alias del usuario");
        }
        using var db = _dbContextFactory.CreateDbContext(alias);

        // Only the fields used later are projected; a missing ticket throws rather than returning
        // a result.
        var relacion = await db.Crm_Relaciones
            .AsNoTracking()
            .Where(r => r.Numero == ticketNumero)
            .Select(r => new { r.Estado, r.Cuenta, r.Agente, r.Canal, r.Titulo })
            .FirstOrDefaultAsync()
            ?? throw new InvalidOperationException($"Ticket #{ticketNumero} no encontrado");

        // The closed check runs before any write, so nothing is recorded on a closed ticket.
        bool estaCerrado = await EsEstadoCierreAsync(db, relacion.Estado);
        if (estaCerrado)
        {
            throw new InvalidOperationException("Este ticket está cerrado. No se puede escribir.");
        }

        // Una nota no responde nada y no cuenta como atenderlo.
        if (!notaInterna)
        {
            await AsegurarAtencionAsync(db, ticketNumero, relacion.Agente, agenteNumero, alias);
        }

        // `texto` is reassigned here, so the stored detail text, the outgoing caption and the text
        // fallback all use this cleaned value.
        texto = TextoSinCitaCosmetica(texto, replyToPlatformMessageId);

        // El sidecar se separa del texto y se guarda aparte, con la cita.
        (string? textoFb, string? sidecar) = FirebirdIso88591Text.SepararSidecar(texto);

        // ── La ficha del contacto, como en EnviarMensajeAsync ──────────────
        (int pcuent, int ppcont) = await ResolverContactoAsync(db, relacion.Cuenta);
        int tipomediaId = await ResolverTipomediaAsync(db, tipomediaNombre);

        // Gives the bare extension, e.g. "informe.pdf" gives "pdf" and a name without a dot gives
        // an empty string; it selects both the storage extension and the MIME type.
        string extension = Path.GetExtension(fileName).TrimStart('.');

        // La detalle se graba antes del envío: su rastro en el historial no
        // depende del canal.
        int nextDet = 0;

        // An execution strategy may re-run the whole delegate after a transient failure, which is
        // why the MAX+1 reads sit inside it and are recomputed on each attempt.
        Microsoft.EntityFrameworkCore.Storage.IExecutionStrategy strategy =
            db.Database.CreateExecutionStrategy();

        // The per-alias lock spans both MAX reads and inserts, so two concurrent sends for the
        // same alias cannot read the same maximum; with a highest movement of 41, this one becomes
        // 42.
        using (await CrmNumeracionCandado.TomarAsync(alias))
        await strategy.ExecuteAsync(async () =>
        {
            // Movement and detail numbers are MAX+1 under the per-alias lock, as
            // RegistrarMensajeHistoricoAsync numbers them; the file is stored under the detail number.
            int nextMov = (await db.Crm_Mov_Relaciones.MaxAsync(m => (int?)m.Numero) ?? 0) + 1;
            db.Crm_Mov_Relaciones.Add(new SabioDbContext.Crm_Mov_RelacionesModel
            {
                Numero = nextMov,
                Relacion = ticketNumero,
                Fechahora = DateTime.Now,
                Estado = relacion.Estado,
                Cuenta = pcuent,
                Contacto = ppcont,
                Agente = agenteNumero,
                Origen = nextMov,
                Interno = (short)(notaInterna ? 1 : 0) // una nota no alimenta la autonomía de la IA
            });
            // The movement is saved before the detail is numbered and added, so the detail row
            // that points to `nextMov` is written only after its movement exists.
            await db.SaveChangesAsync();
            nextDet = (await db.Crm_Det_Mov_Relaciones.MaxAsync(d => (int?)d.Numero) ?? 0) + 1;
            db.Crm_Det_Mov_Relaciones.Add(new SabioDbContext.Crm_Det_Mov_RelacionesModel
            {
                Numero = nextDet,
                Movrelacion = nextMov,
                Tipomedia = tipomediaId,
                Texto = textoFb,
                Archivo = NombreDeArchivo(fileName)
            });
            await db.SaveChangesAsync();
            // This is outside the later try/catch, so a storage failure reaches the caller even
            // though both rows are already saved.
            await _mediaStorage.GuardarArchivoAsync(alias, nextDet, mediaBytes, extension);
        });

        if (nextDet > 0)
        {
            // The quote sidecar is stored first without a platform message id; a successful media
            // send stores it again with the id.
            await _mediaStorage.GuardarCitaWhatsAppAsync(alias, nextDet, null, replyToPlatformMessageId, sidecar);
        }

        // Una nota no habla con nadie: no se manda a WhatsApp.
        AvisarTicket(alias, ticketNumero);
        if (notaInterna)
        {
            // Only the note path returns the detail number; the delivery paths return `Ok` or
            // `NoEntregado` without it.
            return new CrmEnvioMensajeResultado(true, null, nextDet);
        }

        try
        {
            // A missing client registration and a disabled channel are treated the same: the file
            // stays recorded and the caller is told it was not delivered.
            var zernio = _serviceProvider.GetService<Services.WhatsApp.IZernioApiClient>()?.ParaAlias(alias);
            if (zernio is null || !zernio.Habilitado)
            {
                return CrmEnvioMensajeResultado.NoEntregado("El canal de WhatsApp está apagado.");
            }

            var destino = await ResolverDestinoWhatsAppAsync(db, alias, relacion.Cuenta);

            if (destino.AccountId is null && destino.Telefono is null)
            {
                return CrmEnvioMensajeResultado.NoEntregado(
                    "El contacto no tiene una conversación ni un teléfono de WhatsApp.");
            }

            string mimeType = ResolverMimeType(extension);

            string? aliasConEmpresa = await ConstruirMensajeConPrefijoAsync(
                db, agenteNumero, texto, CrmCanalClave.DeTicket(relacion.Canal, relacion.Titulo));

            // Un audio sin texto se manda sin pie.
            string? textoSalida = tipomediaNombre == "audio" && string.IsNullOrWhiteSpace(texto)
                ? null
                : aliasConEmpresa;

            EnvioWhatsAppResultado resultado;
            // Media is sent only to a conversation account; a phone-only destination gets a
            // synthetic failure so that it falls through to the template and text fallbacks below.
            if (destino.AccountId is not null)
            {
                resultado = await zernio.EnviarMediaAsync(
                    destino.AccountId, mediaBytes, fileName, mimeType,
                    texto: textoSalida, replyTo: replyToPlatformMessageId);
            }
            else
            {
                resultado = new EnvioWhatsAppResultado(false,
                    "El contacto no tiene una conversación de WhatsApp abierta.",
                    null, null);
            }

            if (resultado.Ok)
            {
                // Message ids and the sidecar are linked only when the channel returned a
                // non-blank id.
                if (nextDet > 0 && !string.IsNullOrWhiteSpace(resultado.MessageId))
                {
                    _mediaStorage.RegistrarIdsMensaje(alias, nextDet, resultado.MessageId);
                    await _mediaStorage.GuardarCitaWhatsAppAsync(
                        alias, nextDet, resultado.MessageId, replyToPlatformMessageId, sidecar);
                }
                return CrmEnvioMensajeResultado.Ok;
            }

            // Un documento rechazado se prueba antes por plantilla, con el
            // nombre de la cuenta y una descripción breve del archivo.
            if (tipomediaNombre == "documento" && destino.Telefono is not null)
            {
                // The account name feeds the template; it is trimmed and may be null when no
                // account matches.
                string? empresa = await db.Cuentas
                    .AsNoTracking()
                    .Where(c => c.Numint == relacion.Cuenta)
                    .Select(c => c.Nombre)
                    .FirstOrDefaultAsync();

                EnvioWhatsAppResultado porPlantilla = await zernio.EnviarDocumentoPorPlantillaAsync(
                    destino.Telefono, empresa?.Trim(), QueEsElDocumento(fileName),
                    mediaBytes, fileName, mimeType);

                if (porPlantilla.Ok)
                {
                    // The template path registers the message id but does not store the quote
                    // sidecar again.
                    if (nextDet > 0 && !string.IsNullOrWhiteSpace(porPlantilla.MessageId))
                    {
                        _mediaStorage.RegistrarIdsMensaje(alias, nextDet, porPlantilla.MessageId);
                    }
                    return CrmEnvioMensajeResultado.Ok;
                }

                MyLogger.logger.Warning(
                    "CRM: tampoco salió por plantilla el archivo {Archivo}: {Error}",
                    fileName, porPlantilla.Error);
            }

            // Sólo queda el texto: el archivo no se pierde, llega su descripción.
            MyLogger.logger.Warning(
                "CRM: falló el envío del archivo {Archivo} ({Error}), se envía como texto",
                fileName, resultado.Error);

            // Without user text the description is appended to the prefixed message, e.g.
            // "[documento: contrato.pdf]"; with user text the prefixed message is sent as is.
            string? textoAlternativo = string.IsNullOrWhiteSpace(texto)
                ? $"{aliasConEmpresa}\n[{tipomediaNombre}: {fileName}]"
                : aliasConEmpresa;

            // Both the account id and the phone are passed, and either may be null here.
            EnvioWhatsAppResultado respaldo = await zernio.EnviarTextoAsync(
                destino.AccountId, destino.Telefono, textoAlternativo,
                replyTo: replyToPlatformMessageId);

            // Even a successful text fallback reports not delivered; only the wording changes, and
            // on a second failure the original media error is returned.
            return CrmEnvioMensajeResultado.NoEntregado(
                respaldo.Ok
                    ? $"WhatsApp no aceptó el archivo ({resultado.Error}). " +
                        "Al cliente le llegó sólo el texto."
                    : resultado.Error);
        }
        catch (Exception ex)
        {
            // This catch covers only the delivery phase, so by the time it runs the rows and the
            // file are already stored.
            MyLogger.logger.Error(ex,
                "CRM: el archivo del ticket #{Ticket} se guardó pero no se pudo enviar por WhatsApp",
                ticketNumero);
            return CrmEnvioMensajeResultado.NoEntregado("No se pudo conectar con WhatsApp.");
        }
    }
}
