using System.Collections.Concurrent;
using System.Text.Json;
using Comunes;
using QuataTia.DTOs.CRM;

namespace SabioAPI.Services.WhatsApp
{
    /// <summary>
    /// Comentarios recibidos en Instagram/Facebook, guardados por alias en un archivo por cuenta
    /// (`crm-comentarios-{alias}.json`). A diferencia de los mensajes, el inbox de Zernio no trae
    /// los comentarios como conversación, así que los guarda el webhook y se leen de aquí.
    /// </summary>
    public class CrmComentariosStore : ICrmComentariosStore
    {
        private readonly ConcurrentDictionary<string, List<ComentarioRedDTO>> _porAlias = new(StringComparer.OrdinalIgnoreCase);
        private readonly object _lock = new();

        private const int Tope = 1000;

        private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

        public bool Agregar(string alias, ComentarioRedDTO comentario)
        {
            // One lock covers every alias, so loading, changing and saving stay atomic in this
            // process.
            lock (_lock)
            {
                List<ComentarioRedDTO> actual = Cargar(alias);
                // A duplicate Id is rejected without writing, so webhook retries do not add
                // copies.
                if (actual.Any(c => c.Id == comentario.Id))
                {
                    return false;
                }
                actual.Insert(0, comentario);
                // The sort runs after the insert, so the newest date goes first whatever the
                // arrival order; null dates go last, since Nullable.Compare puts null below any
                // value.
                actual.Sort((a, b) => Nullable.Compare(b.Fecha, a.Fecha));
                if (actual.Count > Tope)
                {
                    // Keeps the 1000 newest; anything older than the 1000th is lost from the file
                    // for good.
                    actual.RemoveRange(Tope, actual.Count - Tope);
                }
                Guardar(alias, actual);
                return true;
            }
        }

        public IReadOnlyList<ComentarioRedDTO> Listar(string alias)
        {
            lock (_lock)
            {
                // Returns a copy of the list, but the comment objects are shared with the cache.
                return Cargar(alias).ToList();
            }
        }

        public ComentarioRedDTO Obtener(string alias, string id)
        {
            lock (_lock)
            {
                return Cargar(alias).FirstOrDefault(c => c.Id == id);
            }
        }

        public ComentarioRedDTO Atender(string alias, string id, string estado, string publica, string privada, string por)
        {
            lock (_lock)
            {
                List<ComentarioRedDTO> actual = Cargar(alias);
                ComentarioRedDTO comentario = actual.FirstOrDefault(c => c.Id == id);
                if (comentario is null)
                {
                    return null;
                }
                comentario.Estado = estado;
                // If both replies are null only the state and the agent change, and any earlier
                // reply stays as it was.
                if (publica is not null || privada is not null)
                {
                    // Se registra cuál se mandó de verdad.
                    comentario.Respuesta = publica ?? privada;
                    // A public reply wins: the private text is kept apart in MensajePrivado, and
                    // RespuestaPrivada is true only when just the private one was sent.
                    comentario.RespuestaPrivada = publica is null;
                    comentario.MensajePrivado = publica is not null ? privada : null;
                }
                comentario.AtendidoPor = por;
                comentario.AtendidoEn = DateTime.Now;
                Guardar(alias, actual);
                return comentario;
            }
        }

        /// <summary>
        /// Finds a comment on the same platform that got a private reply within the last 30 days,
        /// matched by author id or by username (leading @ removed) or display name, ignoring case.
        /// </summary>
        public ComentarioRedDTO ContestadoPorPrivadoA(string alias, string plataforma, string autorId, string nombre)
        {
            if (string.IsNullOrWhiteSpace(autorId) && string.IsNullOrWhiteSpace(nombre))
            {
                return null;
            }
            DateTime desde = DateTime.Now.AddDays(-30);
            lock (_lock)
            {
                List<ComentarioRedDTO> lista;
                try
                {
                    lista = Cargar(alias);
                }
                catch (Exception)
                {
                    // Cargar already logged it; an unreadable file only leaves the chat without
                    // this origin, and the inbox refresh that asks goes on.
                    return null;
                }
                // Una respuesta pública atendida no llama: ahí la respuesta del agente salió pública.
                return lista.FirstOrDefault(c =>
                    c.Plataforma == plataforma
                    && (c.RespuestaPrivada || c.MensajePrivado is not null)
                    && c.AtendidoEn is { } atendido && atendido >= desde
                    && ((!string.IsNullOrWhiteSpace(autorId) && c.AutorId == autorId)
                        || (!string.IsNullOrWhiteSpace(nombre)
                            && (string.Equals(c.AutorUsuario, nombre.Trim().TrimStart('@'), StringComparison.OrdinalIgnoreCase)
                                || string.Equals(c.AutorNombre, nombre.Trim(), StringComparison.OrdinalIgnoreCase)))));
            }
        }

        private List<ComentarioRedDTO> Cargar(string alias)
        {
            // The cache key is the trimmed lower-case alias, so the file is read at most once per
            // alias for the process lifetime, and later edits to the file outside the process are
            // not seen.
            return _porAlias.GetOrAdd(alias.Trim().ToLowerInvariant(), a =>
            {
                try
                {
                    string ruta = Ruta(a);
                    if (!File.Exists(ruta))
                    {
                        return new List<ComentarioRedDTO>();
                    }
                    return JsonSerializer.Deserialize<List<ComentarioRedDTO>>(File.ReadAllText(ruta)) ?? new List<ComentarioRedDTO>();
                }
                catch (Exception ex)
                {
                    MyLogger.logger.Error(ex, "[CRM-Redes] No se pudieron leer los comentarios de {Alias}", a);
                    // A file that cannot be read is not cached; the error goes up so no save
                    // overwrites the stored comments, and the next call reads the file again.
                    throw;
                }
            });
        }

        private static void Guardar(string alias, List<ComentarioRedDTO> lista)
        {
            try
            {
                // Se escribe a un temporal y se mueve encima: el Brain no ve el archivo a medias
                // si escriben los dos a la vez (guardar un comentario mientras se atiende otro).
                string ruta = Ruta(alias);
                string temporal = ruta + ".tmp";
                File.WriteAllText(temporal, JsonSerializer.Serialize(lista, Json));
                File.Move(temporal, ruta, overwrite: true);
            }
            catch (Exception ex)
            {
                // A failed save is only logged: memory and the file can drift apart until the
                // process restarts.
                MyLogger.logger.Error(ex, "[CRM-Redes] No se pudieron guardar los comentarios de {Alias}", alias);
            }
        }

        private static string Ruta(string alias)
        {
            return Path.Combine(FuncionesComunes.PUBLIC_PATH, $"crm-comentarios-{alias.Trim().ToLowerInvariant()}.json");
        }
    }
}
