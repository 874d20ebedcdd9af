/*
 * Applies one or more named polish actions to the demo database chosen by alias. It loads the
 * demo's record with LeerFicha, validates the requested actions and refuses any action other than
 * the key one on a working copy. It then runs keys, prices and names in that fixed order on one
 * context, adding a message for each to Hecho.
 */
using Comunes;
using Microsoft.EntityFrameworkCore;
using RalbeTia.Sdk;
using SabioAPI.Interfaces;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Playground;
using SabioDbContext;
using System.Text.Json;

namespace SabioAPI.Services.Playground
{
    public sealed partial class PlaygroundService : ServiceErrorBase, IPlaygroundService
    {
        /// <summary>
        /// Bad input produces a DTO with Success false rather than an exception.
        /// </summary>
        public async Task<PlaygroundPulidoDTO> PulirAsync(string? alias, IReadOnlyCollection<string>? acciones, CancellationToken ct)
        {
            var ficha = LeerFicha(alias);
            if (ficha is null)
                return new PlaygroundPulidoDTO
                {
                    Success = false,
                    Error = CreateNotFoundError($"No hay una demo «{alias}».")
                };

            // A null list becomes empty, and values are trimmed, lowercased and deduplicated, so
            // [" Precios", "precios"] becomes ["precios"].
            var hacer = (acciones ?? Array.Empty<string>())
                .Select(a => a.Trim().ToLowerInvariant())
                .Distinct()
                .ToList();
            var desconocidas = hacer.Except([PulirNombres, PulirPrecios, PulirClaves]).ToList();
            // An empty list or any unknown name rejects the whole call before anything is written.
            if (desconocidas.Count > 0 || hacer.Count == 0)
                return new PlaygroundPulidoDTO
                {
                    Success = false,
                    Error = CreateParameterError("Acciones: nombres, precios o claves.")
                };

            // Una copia de trabajo del cliente NO se pule: sus nombres y precios
            // se quedan como están. Sólo se le cambian las claves.
            if (ficha.Copia && hacer.Any(a => a != PulirClaves))
                return new PlaygroundPulidoDTO
                {
                    Success = false,
                    Error = CreateParameterError("Es una copia de trabajo: sus nombres y precios son los del cliente y se quedan así.")
                };

            var r = new PlaygroundPulidoDTO { Success = true };
            await using var db = dbFactory.CreateDbContext(ficha.Alias);

            if (hacer.Contains(PulirClaves))
            {
                // Users are then matched by comparing Url with this encrypted value.
                var clave = EncriptadorWS.EncriptarCadena(ClaveDemo);
                // Todos los que no son la clave de las demos todavía — la encriptada delata cuáles
                // están sin tocar.
                var deTodos = await db.Usuarios
                    .Where(u => u.Url != clave || u.Url == null)
                    .ToListAsync(ct);
                // Clave is set to "*" for every matched user.
                foreach (var u in deTodos) { u.Url = clave; u.Clave = "*"; }
                await db.SaveChangesAsync(ct);
                r.Hecho.Add(deTodos.Count == 0
                    ? "Los usuarios ya tenían la clave de las demos."
                    : $"{deTodos.Count} usuarios pasaron a la clave {ClaveDemo}.");
            }

            if (hacer.Contains(PulirPrecios))
            {
                // Only articles with a positive price or cost are loaded, and a null field stays
                // null below.
                var arts = await db.Articulos.Where(a => a.Prelis > 0m || a.Cosrep > 0m).ToListAsync(ct);
                foreach (var a in arts)
                {
                    // Y-20% a Y+25%, distinto en cada uno: que no midan parejo.
                    var movimiento = 0.80m + (decimal)Random.Shared.NextDouble() * 0.45m;
                    a.Prelis = a.Prelis is decimal prelis ? Math.Round(prelis * movimiento, 2) : null;
                    // Cost takes the same factor times an extra 0.96–1.04 jitter, so the margin
                    // shifts slightly per article.
                    a.Cosrep = a.Cosrep is decimal cosrep ? Math.Round(cosrep * movimiento *
                        (0.96m + (decimal)Random.Shared.NextDouble() * 0.08m), 2) : null;
                }
                await db.SaveChangesAsync(ct);
                // The record is flagged and saved only after the database changes are stored.
                ficha.PreciosMovidos = true;
                GrabarFicha(ficha);
                r.Hecho.Add($"Se movieron los precios y costos de {arts.Count} artículos (entre -20 % y +25 %, distinto en cada uno).");
            }

            if (hacer.Contains(PulirNombres))
                r.Hecho.Add(await NombresAsync(db, ficha, ct));

            // Runs whichever actions were performed.
            _enVivo.Avisar("creada", ficha.Alias);
            return r;
        }
    }
}
