using Comunes;
using QuataTia.DTOs.WhatsApp;

namespace SabioAPI.Services.WhatsApp
{
    /// <summary>
    /// El contacto llegó desde un anuncio o una publicación impulsada de Instagram/Facebook
    /// (la red los llama "Publicaciones impulsadas" / "Mensaje rápido" es otra cosa: ese es el
    /// SABIO Web Bot). Se lee de la conversación Y del mensaje, y lo que no traiga viene de la referencia.
    /// </summary>
    public sealed record ClicAnuncioLeido(
        string Tipo,
        string CtwaClid,
        string Anuncio,
        string AnuncioNombre,
        string Titulo,
        string Campana,
        string CampanaNombre,
        string Conjunto,
        string ConjuntoNombre,
        string CuentaPublicitaria,
        string Url);

    public static class CrmClicAnuncioLector
    {
        /// <summary>
        /// Returns null when neither an ad id nor a ctwa_clid can be found; every field of the
        /// result is trimmed, blank becomes null, and each is cut to a fixed length.
        /// </summary>
        public static ClicAnuncioLeido Leer(ZernioWebhookEventoDTO evento, ZernioWebhookMensajeDTO mensaje)
        {
            ZernioReferralDTO referencia = evento.Metadata?.Referral ?? mensaje.Metadata?.Referral;
            ZernioAtribucionAnuncioDTO mensajeAd = evento.Metadata?.Ad ?? mensaje.Metadata?.Ad;

            // Qué anuncio es, por nombre: el "Estimado/a {{ad_title}}" sale de esto.
            bool inicio = string.Equals(evento.Event?.Trim(), "conversation.started", StringComparison.OrdinalIgnoreCase);
            string adId = Valor(referencia?.SourceId)
                ?? Valor(referencia?.AdId)
                ?? Valor(mensajeAd?.AdId);
            ZernioAtribucionAnuncioDTO conversacionAd = evento.Conversation?.AdAttribution;
            ZernioConversacionMetadataDTO metadata = evento.Conversation?.Metadata;

            // Al iniciar la conversación, el anuncio puede venir solo en la atribución de la conversación.
            // Si el anuncio de la conversación no coincide con el de este mensaje, esa atribución no va.
            if (adId is null && inicio)
            {
                adId = Valor(conversacionAd?.AdId) ?? Valor(metadata?.CtwaSourceId);
            }
            // With no ad id, the conversation attribution is kept only on conversation start; with
            // an ad id it must match exactly (ordinal, after trimming).
            if (!Mismo(conversacionAd?.AdId, adId, inicio))
            {
                conversacionAd = null;
            }
            // Conversation metadata is also dropped when it carries neither a ctwa_clid nor a
            // source id, so an empty block never supplies the type or the URL.
            if (!Mismo(metadata?.CtwaSourceId, adId, inicio)
                || (Valor(metadata?.CtwaClid) is null && Valor(metadata?.CtwaSourceId) is null))
            {
                metadata = null;
            }
            // The message attribution is kept whenever there is no ad id, because it belongs to
            // this very message, not to an earlier capture.
            if (!Mismo(mensajeAd?.AdId, adId, true))
            {
                mensajeAd = null;
            }

            // El CTWA de la atribución es una captura vieja: Meta le da un id NUEVO a cada conversación.
            // Se lee igual, porque es lo único que sobrevive al vuelo indirecto de un comercial (el lead
            // que mandó `wa.me/{ventas}?text=lead-{id}` se le presenta al cerrador por otro número y
            // la atribución llega en blanco): el `ctwa_clid` es lo único que cruza de una línea a la otra.
            string ctwaClid = Valor(referencia?.CtwaClid) ?? Valor(metadata?.CtwaClid);
            if (adId is null && ctwaClid is null)
            {
                return null;
            }

            ZernioAtribucionAnuncioDTO ad = mensajeAd ?? conversacionAd;
            // Only an explicit false counts as unconfirmed; a null Synced still lets the ad name
            // through.
            bool sinNombreConfirmado = ad?.Synced == false;
            // Con el click en cada mensaje Zernio no copia el nombre a la atribución de una
            // conversación (la deja en falso): el nombre viene armado en el ad_context de la referencia.
            string tipo = Valor(referencia?.SourceType) ?? Valor(metadata?.CtwaSourceType)
                ?? ((Valor(referencia?.AdId) ?? Valor(mensajeAd?.AdId) ?? Valor(conversacionAd?.AdId)) is not null ? "ad" : null);

            return new ClicAnuncioLeido(
                Recortar(tipo?.ToLowerInvariant(), 10),
                Recortar(ctwaClid, 300),
                Recortar(adId, 40),
                Recortar(sinNombreConfirmado ? null : Valor(ad?.Name), 200),
                Recortar(Valor(referencia?.Headline)
                    ?? Valor(referencia?.AdsContextData?.AdTitle)
                    ?? Valor(metadata?.CtwaHeadline)
                    ?? (sinNombreConfirmado ? null : Valor(ad?.Name)), 200),
                Recortar(Valor(mensajeAd?.CampaignId) ?? Valor(conversacionAd?.CampaignId), 40),
                Recortar(Valor(mensajeAd?.CampaignName) ?? Valor(conversacionAd?.CampaignName), 200),
                Recortar(Valor(mensajeAd?.AdSetId) ?? Valor(conversacionAd?.AdSetId), 40),
                Recortar(Valor(mensajeAd?.AdSetName) ?? Valor(conversacionAd?.AdSetName), 200),
                Recortar(Valor(mensajeAd?.AdAccountId) ?? Valor(conversacionAd?.AdAccountId), 40),
                Recortar(Valor(referencia?.SourceUrl) ?? Valor(metadata?.CtwaSourceUrl), 1000));
        }

        /// <summary>
        /// A null ad id returns sinAnuncioVale, so callers choose whether an unknown ad keeps or
        /// drops the other source.
        /// </summary>
        private static bool Mismo(string otro, string anuncio, bool sinAnuncioVale)
            => anuncio is null ? sinAnuncioVale : string.Equals(Valor(otro), anuncio, StringComparison.Ordinal);

        private static string Valor(string texto)
            => string.IsNullOrWhiteSpace(texto) ? null : texto.Trim();

        /// <summary>
        /// Cuts by UTF-16 length, for example 45 characters with largo 40 keep the first 40; a
        /// surrogate pair at the cut can be split.
        /// </summary>
        private static string Recortar(string texto, int largo)
            => texto is not null && texto.Length > largo ? texto[..largo] : texto;
    }
}
