/*
 * Loads the conversation behind one run in an automation's history. It resolves the tenant alias
 * and user, checks that the automation is visible to that user and that the chat id appears in its
 * history. It then tries the requester, the runner and the creator in that order, asking the chat
 * store for the chat under each one's login, and the first hit fills the result. Every failure
 * returns the DTO through Fallar with an error.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Comunes;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Npgsql;
using QuataTia.DTOs.Agenda;
using QuataTia.DTOs.Cubos;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.RalbeTia;

namespace SabioAPI.Services.Agenda.Automatizaciones
{
    public sealed partial class AutomatizacionesService : ServiceErrorBase, IAutomatizacionesService
    {
        /// <summary>
        ///   Detalle de una corrida del historial de una automatización: la charla de esa corrida,
        ///   buscada en RalbeTia entre los usuarios que pueden haberla trabajado.
        /// </summary>
        public async Task<AutomatizacionCorridaDTO> DetalleDeCorridaAsync(string codigo, string chatId)
        {
            var resultado = new AutomatizacionCorridaDTO();

            try
            {
                var (alias, usuarioNumero) = Contexto();
                // A null alias means there is no tenant or user context, so the call stops before
                // any database access.
                if (alias == null) return Fallar(resultado, ServiceErrorBase.CreateUnauthorizedError("No se pudo identificar la empresa o el usuario. Volvé a iniciar sesión."));

                var u = await UsuarioAsync(alias, usuarioNumero);

                var (fila, error) = await FilaVisibleAsync(alias, u, codigo);
                // FilaVisibleAsync returns a null row together with the error to report, which is
                // passed on unchanged.
                if (fila == null) return Fallar(resultado, error);

                // A null or blank id becomes empty and is rejected; otherwise the trimmed id must
                // exactly match a history entry's ChatId.
                var chat = chatId?.Trim() ?? string.Empty;
                if (chat.Length == 0 || !fila.Estado.Historial.Any(x => x.ChatId == chat))
                    return Fallar(resultado, ServiceErrorBase.CreateNotFoundError("Esa corrida no es de esta automatización, o ya salió del historial."));

                // Candidatos: quien pide el detalle, quien corre la automatización y quien la creó.
                var candidatos = new[] { u.Numero, Corredor(fila.Config), fila.Config.CreadoPor }
                    .Where(n => n > 0 && n <= short.MaxValue)
                    .Select(n => (short)n)
                    .Distinct()
                    .ToList();

                var db = _dbFactory.CreateDbContext(alias);
                try
                {
                    // Users are read in one query, but matching happens in memory per candidate,
                    // so candidate order sets priority. For example, requester 7 who also created
                    // the automation, with runner 12, gives candidates [7, 12].
                    var usuarios = await db.Usuarios
                        .AsNoTracking()
                        .Where(u => candidatos.Contains(u.Numero))
                        .Select(u => new { u.Numero, u.Login, u.Nombre })
                        .ToListAsync();

                    var numero = 0.ToString(System.Globalization.CultureInfo.InvariantCulture);

                    foreach (var cand in candidatos)
                    {
                        var per = usuarios.FirstOrDefault(x => x.Numero == cand);
                        // A candidate with no user row or a blank login cannot own a RalbeTia
                        // chat, so the search moves on.
                        if (string.IsNullOrWhiteSpace(per?.Login)) continue;

                        var ch = _chats.Obtener(alias, numero, per.Login.Trim(), chat);
                        if (ch is not null)
                        {
                            resultado.Titulo = ch.Resumen.Title;
                            resultado.Mensajes = MensajesDeLaCharla(ch.Json);
                            // EsMia is true only when the chat was found under the requester's own
                            // login.
                            resultado.EsMia = cand == u.Numero;
                            // The display name falls back to the trimmed login when Nombre is
                            // blank.
                            resultado.De = string.IsNullOrWhiteSpace(per.Nombre) ? per.Login.Trim() : per.Nombre.Trim();
                            return resultado;
                        }
                    }
                }
                finally { if (db != null) await db.DisposeAsync(); }

                // This is reached when no candidate's login holds the chat.
                return Fallar(resultado, ServiceErrorBase.CreateNotFoundError("La charla de esa corrida ya no está: la borró quien la trabajaba."));
            }
            catch (Exception ex)
            {
                Registrar(ex, "leer la corrida de una automatización", $"código {codigo}, charla {chatId}");
                return Fallar(resultado, ServiceErrorBase.CreateGenericError("No se pudo leer la corrida. Si vuelve a pasar, avisale al administrador del sistema: el detalle quedó registrado.", ex, 500));
            }
        }

    }
}
