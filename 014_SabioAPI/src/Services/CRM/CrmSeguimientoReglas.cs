using QuataTia.DTOs.CRM;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SabioAPI.Services.CRM
{
    /// <summary>
    /// El seguimiento automático de una conversación de WhatsApp.
    ///
    /// Por qué es un cálculo que no se guarda
    /// --------------------------------------
    /// El estado surge de los mensajes que ya están guardados, así que uno que llegue desde el
    /// celular se refleja en la próxima lectura sin que nadie tenga que acordarse de marcar nada.
    ///
    /// Cuándo decimos que una conversación necesita a nuestro mostrador se decide mirando *quién
    /// fue el último* y *cuánto hace*:
    ///
    ///   • El último mensaje es del cliente → si agradece después de una respuesta nuestra, se da
    ///     por *Cerrado* pasado el plazo; si no, vencido el plazo de primera respuesta de la
    ///     prioridad, el mostrador debería responder.
    ///   • El último es nuestro → si el cliente ya nos había agradecido, o reaccionó a nuestro
    ///     mensaje con un emoji de cierre, se da por *Cerrado*; si no, pasado el plazo se espera
    ///     al cliente y se cuentan los intentos.
    ///
    /// Los mensajes del cliente que acompañan a una plantilla automática no cuentan.
    /// </summary>
    public static class CrmSeguimientoReglas
    {
        /// <summary>Tipo de media de un mensaje de WhatsApp que es solamente texto.</summary>
        public const int TipomediaTexto = 1;

        /// <summary>
        /// Plazo de primera respuesta, en minutos, cuando la prioridad no tiene uno propio.
        /// </summary>
        private const int MinutosRespuestaSinTope = 240;

        /// <summary>
        /// Un mensaje de más de esto no puede ser un cierre: un "gracias" es corto.
        /// </summary>
        private const int LargoMaximoCierre = 160;

        /// <summary>Largo al que se recorta un texto antes de mandarlo al sitio.</summary>
        private const int LargoTexto = 140;

        /// <summary>
        /// La ventana entre un mensaje del cliente y la marca de una plantilla dentro de la cual
        /// el mensaje se considera parte de la plantilla.
        /// </summary>
        private static readonly TimeSpan VentanaPlantilla = TimeSpan.FromMinutes(2);

        /// <summary>
        /// Los mensajes nuestros sin respuesta que están más cerca que esto cuentan como un solo
        /// intento; los que vienen separados por más cuentan como intentos distintos.
        /// </summary>
        private static readonly TimeSpan SeparacionIntentos = TimeSpan.FromHours(6);

        /// <summary>
        /// Palabras y frases que indican que el cliente da la conversación por cerrada.
        /// </summary>
        private static readonly string[] FrasesDeCierre =
        {
            "gracias", "graciass", "grax", "gracia",
            "genial", "perfecto", "perfecta", "excelente", "buenisimo", "buenisima", "barbaro", "barbara", "joya",
            "listo", "lista",
            "ya esta", "ya anda", "ya funciona", "ya funciono",
            "ya me anda", "ya me funciona", "ya me salio", "ya salio", "ya pude", "ya lo pude",
            "ahi anda", "ahora anda", "ahora funciona", "anduvo", "funciono",
            "solucionado", "solucionada", "resuelto", "resuelta",
            "solucionaste", "lo solucione",
            "ok", "oka", "okey", "okay", "okis",
            "dale", "de una", "impecable", "todo bien", "todo ok", "todo joya", "espectacular",
            "re bien", "un abrazo", "abrazo", "saludos", "mil gracias", "muchas gracias", "buenisimo gracias",
        };

        /// <summary>
        /// Todo lo que avisa que el cliente sigue esperando una respuesta, una prueba o un plazo.
        /// Manda sobre <see cref="FrasesDeCierre"/>.
        /// </summary>
        private static readonly string[] FrasesPendientes =
        {
            "pero", "sigue", "siguen", "sigo", "todavia", "aun",
            "no anda", "no funciona", "no me", "no puedo", "no pude", "no sale", "no se", "no lo",
            "no hay", "error", "falla", "problema", "otra", "otro", "ademas", "tambien",
            "necesito", "necesitaria", "quisiera", "queria", "podes", "podrias", "pueden", "podrian",
            "cuando", "como", "donde", "por que", "porque",
            "espero", "aguardo", "quedo atento", "quedo atenta", "te aviso", "les aviso", "aviso",
            "pruebo", "probamos", "probar", "pruebe", "reviso", "revisamos", "me fijo", "nos fijamos",
            "voy a", "vamos a", "manana", "despues", "luego",
            "una consulta", "una pregunta", "una duda", "otra cosa",
        };

        /// <summary>
        /// Emojis que indican que un mensaje o una reacción dice *está bien*.
        /// </summary>
        private static readonly string[] EmojisDeCierre =
        {
            "👍", "🙏", "👌", "🙌", "✅", "❤", "♥", "😊", "🥰", "😍", "👏", "💪", "🤝", "💯",
            "😀", "😁", "😃", "☺", "🤗",
        };

        /// <summary>
        /// Matches a letter followed by the same letter two or more times, so runs of three or more
        /// collapse to one: "graciaaas" becomes "gracias". Doubled letters are kept, which is why
        /// "graciass" has its own entry in the closing list.
        /// </summary>
        private static readonly Regex Enfasis = new("(\\p{L})\\1{2,}", RegexOptions.Compiled);

        /// <summary>
        /// Quién escribió un mensaje de la conversación.
        /// </summary>
        public enum Autor
        {
            /// <summary>El cliente.</summary>
            Contacto = 0,

            /// <summary>Nuestro mostrador.</summary>
            Nuestro = 1,

            /// <summary>Una nota interna.</summary>
            Nota = 2,
        }

        /// <summary>
        /// Un mensaje guardado de la conversación.
        /// </summary>
        /// <param name="Fecha">Cuándo se mandó.</param>
        /// <param name="Quien">El <see cref="Autor"/>.</param>
        /// <param name="Texto">El texto del mensaje.</param>
        /// <param name="Crudo">El contenido tal como se guardó.</param>
        /// <param name="Reaccion">La reacción del cliente al mensaje.</param>
        /// <param name="Leido">Si el mensaje fue leído.</param>
        public sealed record Paso(DateTime Fecha, Autor Quien, string Texto, string Crudo, string Reaccion, bool Leido);

        /// <summary>
        /// Clasifica la conversación. Devuelve <c>null</c> si todavía no necesita nada.
        /// </summary>
        /// <param name="pasos">El conjunto de <see cref="Paso"/>.</param>
        /// <param name="ahora">El <see cref="DateTime"/> actual.</param>
        /// <param name="prioridad">La <see cref="CrmPrioridadDTO"/> de la conversación.</param>
        /// <param name="config">El llamado <see cref="CrmServicioConfigDTO"/>.</param>
        /// <param name="huboRespuesta">Si ya le respondimos al cliente.</param>
        /// <returns>
        /// El <see cref="CrmSeguimientoDTO"/>, o <c>null</c>.
        /// </returns>
        public static CrmSeguimientoDTO? Evaluar(
                        IReadOnlyList<Paso> pasos,
                        DateTime ahora,
                        CrmPrioridadDTO prioridad,
                        CrmServicioConfigDTO config,
                        bool huboRespuesta)
        {
            // Antes de decidir, las plantillas salen de la lista. Ver <c>SinPlantillas</c>.
            var pasos2 = SinPlantillas(pasos);
            // If every step was a note or sat next to a template, there is nothing to judge.
            if (pasos2.Count == 0)
            {
                return null;
            }

            var ultimo = pasos2[pasos2.Count - 1];
            var espera = TimeSpan.FromHours(config.SeguimientoHorasParaCerrar);

            // ── El último mensaje es del cliente ──
            if (ultimo.Quien == Autor.Contacto)
            {
                // Los mensajes del cliente desde nuestro último mensaje.
                var primero = pasos2.FindLastIndex(p => p.Quien == Autor.Nuestro) + 1;
                // With none of our messages, FindLastIndex gives -1, so the start is 0 and every
                // customer message counts. Because the last step is the customer's, this list
                // always has at least one item, so respuestas[0] below is always present.
                var respuestas = pasos2.Skip(primero).ToList();

                // Un agradecimiento corto después de nuestra respuesta cierra la conversación
                // una vez pasado el plazo.
                if (huboRespuesta && EsCierre(ultimo.Texto) && respuestas.Count <= 3)
                {
                    // A zero close period turns off closing by thanks. It still returns null
                    // instead of falling through, so a short thanks never flags the conversation
                    // for staff to answer.
                    if (config.SeguimientoHorasParaCerrar <= 0 || ahora - ultimo.Fecha < espera)
                    {
                        return null;
                    }

                    return new CrmSeguimientoDTO
                    {
                        Motivo = CrmSeguimientoMotivo.ParaCerrar,
                        Desde = ultimo.Fecha,
                        UltimoTexto = Recortar(ultimo.Texto),
                        Cantidad = respuestas.Count,
                    };
                }

                // A priority target of zero or less falls back to 240 minutes.
                var minutosObjetivo = prioridad.PrimeraRespuestaMinutos > 0
                    ? prioridad.PrimeraRespuestaMinutos
                    : MinutosRespuestaSinTope;
                // The clock runs from the first unanswered customer message, not the last. Three
                // messages at 10:00, 10:30 and 11:00 with a 60-minute target become due at 11:00.
                var desde = respuestas[0].Fecha;
                if (ahora - desde < TimeSpan.FromMinutes(minutosObjetivo))
                {
                    return null;
                }

                return new CrmSeguimientoDTO
                {
                    Motivo = CrmSeguimientoMotivo.TeEspera,
                    Desde = desde,
                    UltimoTexto = Recortar(ultimo.Texto),
                    Cantidad = respuestas.Count,
                    MinutosObjetivo = minutosObjetivo,
                };
            }

            // ── El último mensaje es nuestro ──
            // Si el cliente ya nos había agradecido, se cierra pasado el plazo.
            var delCliente = pasos2.LastOrDefault(p => p.Quien == Autor.Contacto);
            // Here the last step is ours. delCliente is the latest customer message before it, and
            // it can be several of our messages back.
            if (config.SeguimientoHorasParaCerrar > 0 && delCliente != null && EsCierre(delCliente.Texto))
            {
                // The length limit applies to our last message, not the customer's. If our last
                // text is null, the thanks branch cannot close the conversation.
                if (ultimo.Texto != null
                    && ultimo.Texto.Length <= LargoMaximoCierre
                    && ahora - ultimo.Fecha >= espera)
                {
                    return new CrmSeguimientoDTO
                    {
                        Motivo = CrmSeguimientoMotivo.ParaCerrar,
                        Desde = ultimo.Fecha,
                        UltimoTexto = Recortar(delCliente.Texto),
                        Cantidad = 1,
                    };
                }
            }

            // Reaccionó a nuestro mensaje con un emoji de cierre: es un "anduvo" mudo y se
            // cierra igual.
            if (config.SeguimientoHorasParaCerrar > 0 && EsReaccionDeCierre(ultimo.Reaccion) && ahora - ultimo.Fecha >= espera)
            {
                return new CrmSeguimientoDTO
                {
                    Motivo = CrmSeguimientoMotivo.ParaCerrar,
                    Desde = ultimo.Fecha,
                    UltimoTexto = Recortar(ultimo.Texto),
                    UltimoEsNuestro = true,
                    Reaccion = ultimo.Reaccion,
                    Leido = true,
                    Cantidad = 1,
                };
            }

            // Zero hours turns off the waiting-on-customer state completely.
            if (config.SeguimientoHorasSinRespuesta <= 0
                || ahora - ultimo.Fecha < TimeSpan.FromHours(config.SeguimientoHorasSinRespuesta))
            {
                return null;
            }

            // Los mensajes nuestros sin respuesta, agrupados en intentos.
            var tandaNuestra = pasos2.FindLastIndex(p => p.Quien == Autor.Contacto) + 1;
            // After notes are removed, the last step is ours, so this run is never empty and the
            // count starts at 1.
            var sinRespuesta = pasos2.Skip(tandaNuestra).ToList();
            var intentos = 1;
            for (var n = 1; n < sinRespuesta.Count; n++)
            {
                // A new attempt starts only when the gap is strictly more than 6 hours. Messages
                // at 10:00, 12:00 and 20:00 count as 2 attempts, because only the 8-hour gap
                // qualifies.
                if (sinRespuesta[n].Fecha - sinRespuesta[n - 1].Fecha > SeparacionIntentos)
                {
                    intentos++;
                }
            }

            return new CrmSeguimientoDTO
            {
                Motivo = CrmSeguimientoMotivo.SinRespuesta,
                Desde = ultimo.Fecha,
                UltimoTexto = Recortar(ultimo.Texto),
                UltimoEsNuestro = true,
                Leido = ultimo.Leido,
                Cantidad = intentos,
            };
        }

        /// <summary>
        /// Saca las notas y los mensajes del cliente que quedaron junto a una plantilla
        /// automática: los que tienen una nota con la marca de plantilla dentro de la
        /// <see cref="VentanaPlantilla"/> siguiente.
        /// </summary>
        private static List<Paso> SinPlantillas(IReadOnlyList<Paso> pasos)
        {
            // A mark is a note whose raw content holds "[[PLT:". A null Crudo is treated as empty.
            var marcas = (from p in pasos
                          where p.Quien == Autor.Nota && (p.Crudo ?? string.Empty).Contains("[[PLT:", StringComparison.Ordinal)
                          select p.Fecha).ToList();

            // A customer message is dropped when a mark falls at or after it, within 2 minutes. A
            // message at 10:00 goes with a mark at 10:01:30, but not with one at 9:59. Our own
            // messages are always kept.
            return pasos
                .Where(p => p.Quien != Autor.Nota)
                .Where(p => p.Quien != Autor.Contacto
                    || !marcas.Any(f => f >= p.Fecha && f - p.Fecha <= VentanaPlantilla))
                .ToList();
        }

        /// <summary>
        /// Si el mensaje es un cierre: un "gracias", un "ya anda" o sólo un emoji de cierre, sin
        /// preguntas ni nada que quede pendiente.
        /// </summary>
        /// <param name="texto">El <see cref="string"/>.</param>
        /// <returns>
        /// <c>true</c> si el mensaje cierra la conversación.
        /// </returns>
        public static bool EsCierre(string? texto)
        {
            if (string.IsNullOrWhiteSpace(texto))
            {
                return false;
            }

            var crudo = texto.Trim();
            // The length check uses the trimmed raw text, before normalising. Any question mark
            // rules out a close, whatever words surround it.
            if (crudo.Length > LargoMaximoCierre || crudo.Contains('?') || crudo.Contains('¿'))
            {
                return false;
            }

            // Padding with spaces makes every phrase match as whole words at the edges too, so
            // "ok" matches "ok" but not "okupa".
            var normal = " " + Normalizar(crudo) + " ";

            // "cualquier cosa" es una despedida: cuenta como cierre y lo que viene después
            // no se mira.
            var ruido = normal.IndexOf(" cualquier cosa ", StringComparison.Ordinal);
            if (ruido >= 0)
            {
                // The padding space is added back so phrases ending right before the cut still
                // match.
                normal = normal.Substring(0, ruido) + " ";
            }

            // Lo pendiente manda: "gracias, pero sigue con el problema" no es un cierre.
            if (FrasesPendientes.Any(f => normal.Contains(" " + f + " ", StringComparison.Ordinal)))
            {
                // Pending phrases are checked before closing phrases, so one pending word
                // outweighs any number of thanks.
                return false;
            }

            // "cualquier cosa" closes even without a closing word. Emojis count only when the
            // normalised text is blank, meaning the message has no letters or digits.
            return ruido >= 0
                || FrasesDeCierre.Any(f => normal.Contains(" " + f + " ", StringComparison.Ordinal))
                || (string.IsNullOrWhiteSpace(normal)
                    && EmojisDeCierre.Any(e => crudo.Contains(e, StringComparison.Ordinal)));
        }

        /// <summary>
        /// Si la reacción a un mensaje es de cierre, por ejemplo un 👍 o un 🙏.
        /// </summary>
        /// <param name="reaccion">El <see cref="string"/>.</param>
        /// <returns>
        /// <c>true</c> si la reacción contiene un emoji de cierre.
        /// </returns>
        public static bool EsReaccionDeCierre(string? reaccion)
        {
            return !string.IsNullOrWhiteSpace(reaccion)
                && EmojisDeCierre.Any(e => reaccion.Contains(e, StringComparison.Ordinal));
        }

        /// <summary>
        /// Pasa el texto a minúsculas, sin tildes ni signos, con las letras repetidas reducidas
        /// y los espacios simples.
        /// </summary>
        /// <param name="texto">El <see cref="string"/>.</param>
        /// <returns>
        /// El <see cref="string"/> normalizado.
        /// </returns>
        private static string Normalizar(string texto)
        {
            // FormD splits accented letters into a base letter plus a combining mark, and the
            // marks are then dropped. This makes "ñ" into "n", which is why the lists spell
            // "manana".
            var sinTildes = texto.ToLowerInvariant().Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder(sinTildes.Length);
            foreach (var c in sinTildes)
            {
                if (char.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
                {
                    // Punctuation and emojis turn into spaces, so "gracias!!" still matches as a
                    // whole word.
                    sb.Append(char.IsLetterOrDigit(c) ? c : ' ');
                }
            }

            // "graciaaas" y "gracias" son el mismo saludo
            var pasadas = Enfasis.Replace(sb.ToString(), "$1");
            return string.Join(' ', pasadas.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        }

        /// <summary>
        /// Junta los espacios del texto y lo recorta a <see cref="LargoTexto"/> caracteres.
        /// </summary>
        /// <param name="texto">El <see cref="string"/>.</param>
        /// <returns>
        /// El texto recortado, o <c>null</c> si estaba vacío.
        /// </returns>
        private static string? Recortar(string? texto)
        {
            if (string.IsNullOrWhiteSpace(texto))
            {
                return null;
            }

            // A null separator splits on any whitespace, so line breaks and tabs become single
            // spaces.
            var chico = string.Join(' ', texto.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
            // A 200-character text keeps its first 140 characters, trailing spaces trimmed, plus
            // "…".
            return chico.Length <= LargoTexto ? chico : chico.Substring(0, LargoTexto).TrimEnd() + "…";
        }
    }
}
