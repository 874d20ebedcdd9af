namespace QuataTia.DTOs.CRM
{
    /// <summary>
    /// DTO que representa un mensaje del chat (nzNovedades o CrmMensajes)
    /// </summary>
    public class MensajeChatDTO
    {
        /// <summary>
        /// A chat message. AgenteNumero, OrigenTipo and EsNotaInterna together decide its author
        /// and its signature.
        /// </summary>
        public int Numero { get; set; }
        public string? Texto { get; set; }
        public int Tipomedia { get; set; } // 0=Texto, 1=Imagen, 2=Video, 3=Audio, 4=Documento
        public string? TipomediaNombre { get; set; }
        public string? MediaUrl { get; set; }
        public string? NombreArchivo { get; set; }
        /// <summary>El adjunto (imagen, audio, pdf, documento) en base64, para el front.</summary>
        public string? Imagenbase64 { get; set; }
        public DateTime? FechaHora { get; set; }
        public int AgenteNumero { get; set; } // 0 = cliente, >0 = operador humano, -1 = agente IA
        public string AgenteNombre { get; set; } = string.Empty;
        public string? ClienteNombre { get; set; }
        public string OrigenTipo { get; set; } = string.Empty; // "cliente", "operador", "autobot"
        public bool EsAgenteIA { get; set; }
        /// <summary>True = nota interna (privada); no se envía a Infobip/WhatsApp. Mostrar a todos los agentes.</summary>
        public bool EsNotaInterna { get; set; }
        /// <summary>Id de mensaje en la plataforma (Infobip), para citar.</summary>
        public string? PlatformMessageId { get; set; }
        /// <summary>Id de mensaje en la plataforma al que este responde (si es una cita).</summary>
        public string? ReplyToPlatformMessageId { get; set; }
        /// <summary>None/Delivered/Seen/Failed.</summary>
        public string? EstadoEntrega { get; set; }
        /// <summary>
        /// Set when delivery fails.
        /// </summary>
        public string? ErrorEntrega { get; set; }
        /// <summary>Reacción con emoji.</summary>
        public string? Reaccion { get; set; }
        /// <summary>Si este mensaje respondía a otro, el autor del original — para la cita local.</summary>
        public string? CitaAutor { get; set; }
        /// <summary>
        /// Text of the original message as shown in the quote. It is at most 90 characters plus
        /// "…".
        /// </summary>
        public string? CitaSnippet { get; set; }
        /// <summary>Fecha de edición del mensaje.</summary>
        public DateTime? EditadoEn { get; set; }
        /// <summary>Lo que decía antes de la edición.</summary>
        public string? TextoAnterior { get; set; }
        /// <summary>Apertura de ticket. Null en mensajes ajenos a la apertura.</summary>
        public CrmAperturaTicketDTO? Apertura { get; set; }
    }

    /// <summary>Autor y texto de la cita de un mensaje: el cliente, su nombre;
    /// el operador, el de la firma o el del agente.</summary>
    public static class MensajeChatCita
    {
        /// <summary>
        /// A body is treated as carrying a quote only when it starts with exactly "&gt; ", a
        /// greater-than sign and a space.
        /// </summary>
        public const string Prefijo = "> ";

        /// <summary>
        /// Internal notes come first, because a note has no client and may carry no signature.
        /// </summary>
        public static string Autor(MensajeChatDTO m)
        {
            if (m.EsNotaInterna) return string.IsNullOrWhiteSpace(m.AgenteNombre) ? "Nota interna" : m.AgenteNombre;
            if (m.OrigenTipo == "cliente") return m.ClienteNombre ?? "Cliente";
            // An operator message takes the name from its "*Name*:" signature. Without one it
            // falls back to AgenteNombre.
            return TrySepararFirma(m.Texto, out var firma, out _) ? firma : m.AgenteNombre;
        }

        /// <summary>Separa la firma "*Nombre*:" de la primera línea del cuerpo.</summary>
        public static bool TrySepararFirma(string? texto, out string firma, out string cuerpo)
        {
            // When this returns false, cuerpo holds the original text, or "" for null.
            firma = "";
            cuerpo = texto ?? "";
            // A signature must start at the very first character.
            if (string.IsNullOrEmpty(texto) || texto[0] != '*') return false;

            // The search starts at 1 so the opening '*' can't be taken as part of the closing
            // "*:".
            int cierre = texto.IndexOf("*:", 1, StringComparison.Ordinal);
            // 1 means an empty name ("**:"). Names longer than 79 characters are rejected.
            if (cierre <= 1 || cierre > 80) return false;

            string candidata = texto[1..cierre];
            // The name must be a single line with no inner '*', so bold text that is not a
            // signature is left alone.
            if (candidata.Contains('*') || candidata.Contains('\n') || string.IsNullOrWhiteSpace(candidata)) return false;

            string resto = texto[(cierre + 2)..];
            int fin = resto.IndexOf('\n');
            // The rest of the signature line must be blank. "*Ana*: hola" is not a signature, so
            // the body stays whole.
            if (!string.IsNullOrWhiteSpace(fin < 0 ? resto : resto[..fin])) return false;

            firma = candidata.Trim();
            // "*Ana*:\nHola" gives firma "Ana" and cuerpo "Hola". A signature with no newline
            // leaves cuerpo "".
            cuerpo = fin < 0 ? "" : resto[(fin + 1)..];
            return true;
        }

        /// <summary>
        /// Returns the text unchanged when no signature is found.
        /// </summary>
        public static string SinFirma(string? texto)
        {
            TrySepararFirma(texto, out _, out var cuerpo);
            return cuerpo;
        }

        /// <summary>
        /// Client text keeps any leading "*...*:", because only operator messages are signed.
        /// </summary>
        public static string Snippet(MensajeChatDTO m)
        {
            string cuerpo = Recortar(CuerpoSinPrefijo(m.OrigenTipo == "cliente" ? m.Texto : SinFirma(m.Texto)));
            // An empty body or a bare media label falls back to the media type name.
            if (!string.IsNullOrWhiteSpace(cuerpo) && !EsEtiquetaMedia(cuerpo)) return cuerpo;

            // "Sticker" is shown as "Imagen". An unknown or null type gives "Mensaje".
            return ((m.TipomediaNombre ?? "texto").ToLowerInvariant()) switch
            {
                "imagen" or "sticker" => "Imagen",
                "video" => "Video",
                "audio" => "Audio",
                "documento" => m.NombreArchivo ?? "Documento",
                _ => "Mensaje"
            };
        }

        /// <summary>Hidrata la cita de cada mensaje leyendo el original del propio lote, si no
        /// viene ya resuelta, y quita el prefijo de cita del cuerpo de los mensajes que citan.</summary>
        public static void HidratarDesdeReplyTo(IReadOnlyList<MensajeChatDTO> mensajes)
        {
            // Duplicate platform ids keep the first message, because TryAdd never overwrites.
            var porPlatformId = new Dictionary<string, MensajeChatDTO>(StringComparer.Ordinal);
            foreach (var m in mensajes)
                if (!string.IsNullOrWhiteSpace(m.PlatformMessageId))
                    porPlatformId.TryAdd(m.PlatformMessageId, m);

            foreach (var m in mensajes)
            {
                // The quote is filled only when it is not already set and the original is in this
                // same list. Otherwise it stays empty.
                if (!string.IsNullOrWhiteSpace(m.ReplyToPlatformMessageId)
                    && string.IsNullOrWhiteSpace(m.CitaSnippet)
                    && porPlatformId.TryGetValue(m.ReplyToPlatformMessageId, out var original))
                {
                    m.CitaAutor = Autor(original);
                    m.CitaSnippet = Snippet(original);
                }
                // The prefix is removed whenever the message quotes something, even if the
                // original was not found. The messages are changed in place.
                if (!string.IsNullOrWhiteSpace(m.CitaSnippet) || !string.IsNullOrWhiteSpace(m.ReplyToPlatformMessageId))
                    m.Texto = CuerpoSinPrefijo(m.Texto);
            }
        }

        /// <summary>Separa el prefijo de cita del cuerpo. El prefijo termina en la primera línea vacía;
        /// un cuerpo con párrafos conserva sus demás líneas vacías.</summary>
        public static bool TrySepararPrefijo(string? texto, out string? cita, out string cuerpo)
        {
            // When this returns false, cuerpo holds the original text, or "" for null.
            cita = null;
            cuerpo = texto ?? "";
            if (string.IsNullOrEmpty(texto) || !texto.StartsWith(Prefijo, StringComparison.Ordinal)) return false;

            // Only "\n\n" ends the prefix. "\r\n\r\n" is not matched, so such a text is treated as
            // all quote.
            int fin = texto.IndexOf("\n\n", StringComparison.Ordinal);
            if (fin < 0)
            {
                // With no blank line, all of the text is quote and the body is empty.
                cita = texto[Prefijo.Length..].Trim();
                cuerpo = "";
                return true;
            }

            // "> Hola\n\nBien" gives cita "Hola" and cuerpo "Bien". Later blank lines stay in the
            // body.
            cita = texto[Prefijo.Length..fin].Trim();
            cuerpo = texto[(fin + 2)..];
            return true;
        }

        public static string CuerpoSinPrefijo(string? texto) => TrySepararPrefijo(texto, out _, out var cuerpo) ? cuerpo : texto ?? "";

        /// <summary>Etiquetas de medio sin leyenda: el snippet de la cita las evita
        /// para caer al tipo de medio.</summary>
        public static bool EsEtiquetaMedia(string? texto)
        {
            // The check is case-insensitive and ignores surrounding whitespace. Any "[Imagen:"
            // prefix counts, whatever follows.
            if (string.IsNullOrWhiteSpace(texto)) return false;
            string t = texto.Trim();
            return t.Equals("[Imagen]", StringComparison.OrdinalIgnoreCase)
                || t.Equals("[Audio]", StringComparison.OrdinalIgnoreCase)
                || t.Equals("[Video]", StringComparison.OrdinalIgnoreCase)
                || t.Equals("[Documento]", StringComparison.OrdinalIgnoreCase)
                || t.Equals("[Video recibido]", StringComparison.OrdinalIgnoreCase)
                || t.StartsWith("[Imagen:", StringComparison.OrdinalIgnoreCase);
        }

        public static string Recortar(string? snippet)
        {
            // Line breaks become spaces before the length is checked.
            string s = (snippet ?? "").Replace("\r\n", " ").Replace('\n', ' ').Trim();
            // Cuts at 90 characters and adds "…". A 100-character text becomes 90 characters plus
            // the ellipsis.
            return s.Length > 90 ? s[..90] + "…" : s;
        }
    }
}
