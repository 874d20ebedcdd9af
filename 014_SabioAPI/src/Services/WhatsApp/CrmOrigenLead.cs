using QuataTia.DTOs.CRM;
using QuataTia.DTOs.WhatsApp;

namespace SabioAPI.Services.WhatsApp
{
    /// <summary>
    /// Una línea del origen del lead, corta, para verla de un vistazo en la lista del CRM
    /// y para mandársela al Brain: "Anuncio · Curso Alineación MD", "Publicación · Imagenología
    /// epipolar"... Todo sale del DETALLE del anuncio o de la publicación: el tipo (anuncio,
    /// publicación) no vale nada suelto. Si no hay detalle legible no se devuelve nada, ya que
    /// un id o un `#4` no le dice nada a nadie.
    /// </summary>
    public static class CrmOrigenLead
    {
        private const int Largo = 120;

        /// <summary>La atribución de la conversación (Meta + Zernio) es la base aunque su
        /// `synced` venga en falso: con el click en cada mensaje los nombres vienen vacíos.</summary>
        public static string DeConversacion(ZernioAtribucionAnuncioDTO anuncio)
        {
            if (anuncio is null)
            {
                return null;
            }
            if (!string.IsNullOrWhiteSpace(anuncio.AdId))
            {
                // An ad id always means "Anuncio"; with no name there is no line.
                return Texto("Anuncio", anuncio.Name);
            }
            if (!string.IsNullOrWhiteSpace(anuncio.Name))
            {
                return Texto("Publicación", anuncio.Name);
            }
            // Non-null attribution with neither an id nor a name gives no readable origin.
            return null;
        }

        /// <summary>A la altura del mensaje (respuesta a historia, mención) el origen trae el
        /// ad o la publicación en `metadata.referral`.</summary>
        public static string DeMensaje(ZernioMensajeMetadataDTO metadata)
        {
            if (metadata is null)
            {
                return null;
            }
            // Message-level ad attribution takes precedence over the referral.
            string desdeAnuncio = DeConversacion(metadata.Ad);
            if (desdeAnuncio is not null)
            {
                return desdeAnuncio;
            }
            ZernioReferralDTO referral = metadata.Referral;
            if (referral is not null)
            {
                if (!string.IsNullOrWhiteSpace(referral.AdId))
                {
                    return Texto("Anuncio", referral.AdsContextData?.AdTitle);
                }
                if (string.Equals(referral.SourceType, "post", StringComparison.OrdinalIgnoreCase))
                {
                    return Texto("Publicación", referral.Headline);
                }
                // A click id or source id without an ad id is still counted as an ad; the order of
                // checks decides the label.
                if (!string.IsNullOrWhiteSpace(referral.CtwaClid) || !string.IsNullOrWhiteSpace(referral.SourceId))
                {
                    return Texto("Anuncio", referral.Headline);
                }
                if (!string.IsNullOrWhiteSpace(referral.Ref))
                {
                    return Texto("Link", referral.Ref);
                }
            }
            if (metadata.StoryReply is not null)
            {
                return "Respondió una historia";
            }
            if (metadata.IsStoryMention == true)
            {
                return "Mencionó a la cuenta en una historia";
            }
            return null;
        }

        /// <summary>El origen de un comentario: por dónde llegó la persona, cuánto de la publicación
        /// copia, para saber sobre qué está comentando.</summary>
        public static string DeComentario(ComentarioRedDTO comentario)
        {
            string detalle = comentario.PostTexto?.ReplaceLineEndings(" ").Trim();
            if (string.IsNullOrEmpty(detalle))
            {
                // Any platform other than facebook or tiktok, null included, is reported as
                // Instagram.
                string red = comentario.Plataforma switch
                {
                    "facebook" => "en Facebook",
                    "tiktok" => "en TikTok",
                    _ => "en Instagram",
                };
                return Texto("Comentario", red);
            }
            // Keeps 39 characters plus an ellipsis, so the snippet is at most 40, for example 50
            // characters become 39 + "…".
            string copia = detalle.Length <= 40 ? detalle : detalle[..39].TrimEnd() + "…";
            return Texto("Comentario", copia);
        }

        private static string Texto(string tipo, string detalle)
        {
            if (string.IsNullOrWhiteSpace(detalle))
            {
                return null;
            }
            string linea = $"{tipo} · {detalle.Trim()}";
            // The result is at most 120 characters: 119 plus the ellipsis.
            return linea.Length <= Largo ? linea : linea[..(Largo - 1)] + "…";
        }
    }
}
