/*
 * Cleans up expired playground demos and builds the voucher-flow view of a demo. Expiry cleanup
 * first retries database deletions recorded in a pending text file. It then deletes each expired
 * demo that has no listed job, logging each failure. The pending file holds one database path per
 * line: AnotarParaBorrarAsync appends to it, and BorrarPendientesAsync rewrites it with only the
 * paths that still fail. FlujosAsync reads the REGLACOMPR rule from the demo's database and turns
 * it into origin/destination pairs. Caminos expands those pairs into paths, and each step is
 * labelled with its voucher description and usage count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Comunes;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Playground;
using SabioAPI.Interfaces;
using SabioAPI.Services.Playground.Fabrica;

namespace SabioAPI.Services.Playground
{
    public sealed partial class PlaygroundService : ServiceErrorBase, IPlaygroundService
    {
        /// <summary>Borra las demos vencidas que no tienen un trabajo en curso y devuelve
        /// los alias de las que se borraron.</summary>
        public async Task<List<string>> BorrarVencidasAsync(CancellationToken ct)
        {
            // Pending deletions run before the expiry pass, so bases that failed in an earlier
            // cleanup get another attempt on every run.
            await BorrarPendientesAsync();

            // A negative DiasGracia counts as zero. For example, with Vence on day 10 and 3 grace
            // days, the demo qualifies once the clock passes day 13.
            var gracia = Math.Max(0, Config().DiasGracia);
            var borradas = new List<string>();

            // A demo is expired once its Vence plus the grace days has passed.
            foreach (var ficha in Fichas().Where(f => f.Vence.AddDays(gracia) < DateTime.Now))
            {
                // A demo whose alias matches a listed job, ignoring case, is skipped without being
                // recorded. It is checked again on the next run.
                if (_trabajos.Listar().Any(t => t.Alias?.Equals(ficha.Alias, StringComparison.OrdinalIgnoreCase) == true))
                    continue;

                // Only aliases whose deletion reported success are returned. Failures are just
                // logged.
                var resultado = await BorrarAsync(ficha.Alias, ct);
                if (resultado.Success)
                    borradas.Add(ficha.Alias);
                else
                    MyLogger.logger.Warning("Playground: no se pudo borrar la demo vencida {Alias}: {Error}",
                        ficha.Alias, resultado.Error?.Detail);
            }

            return borradas;
        }

        private const string ArchivoParaBorrar = "borrar.txt";

        /// <summary>Anota una base que no se pudo borrar, para que la borre la próxima limpieza
        /// (<see cref="BorrarPendientesAsync"/>).</summary>
        internal static async Task AnotarParaBorrarAsync(string archivo)
        {
            // The list lives in CarpetaClientes under the directory that holds the base file. The
            // base's path itself is the line written.
            var lista = Path.Combine(Path.GetDirectoryName(archivo)!, PlaygroundFabricaService.CarpetaClientes, ArchivoParaBorrar);
            // The folder is created first so that the append does not fail on a missing directory.
            Directory.CreateDirectory(Path.GetDirectoryName(lista)!);
            // Appending keeps earlier entries. A path written twice is harmless because the reader
            // applies Distinct.
            await File.AppendAllLinesAsync(lista, [archivo]);
        }

        /// <summary>Borra las bases anotadas para borrar; las que siguen sin poder borrarse quedan anotadas.</summary>
        private async Task BorrarPendientesAsync()
        {
            var carpeta = Carpeta(out _);
            var servidor = PlaygroundRutas.Servidor(configuracion, empresas, out _);
            var lista = carpeta is null ? null : Path.Combine(carpeta, PlaygroundFabricaService.CarpetaClientes, ArchivoParaBorrar);
            // Returns without doing anything when the folder or server cannot be resolved or
            // nothing has been recorded.
            if (servidor is null || lista is null || !File.Exists(lista)) return;
            var quedan = new List<string>();
            // Blank lines are skipped, and repeated paths are tried only once.
            foreach (var archivo in (await File.ReadAllLinesAsync(lista)).Where(l => l.Trim().Length > 0).Distinct())
            {
                try { await PlaygroundFabricaService.BorrarBaseAsync(servidor, archivo); }
                catch (Exception ex)
                {
                    MyLogger.logger.Warning(ex, "Playground: sigue sin poder borrarse la base anotada {Archivo}", archivo);
                    quedan.Add(archivo);
                }
            }
            // When every deletion succeeded, the file is removed. Otherwise it is rewritten with
            // only the failures, so paths already deleted are not retried.
            if (quedan.Count == 0) File.Delete(lista);
            else await File.WriteAllLinesAsync(lista, quedan);
        }

        /// <summary>Los caminos de la regla: desde cada comprobante al que no lleva ningún par,
        /// siguiendo los pares hasta el último paso, sin volver a pasar por uno.</summary>
        private static List<List<string>> Caminos(List<(string, string)> pares)
        {
            var caminos = new List<List<string>>();
            // Extends the path with each successor not already on it. A path is recorded when no
            // successor is left, so a cycle ends just before the repeated code.
            void Seguir(List<string> camino)
            {
                var siguientes = pares.Where(p => p.Item1 == camino[^1] && !camino.Contains(p.Item2)).Select(p => p.Item2).ToList();
                if (siguientes.Count == 0) caminos.Add(camino);
                // Each branch gets a new list, so sibling branches never share later steps.
                foreach (var siguiente in siguientes) Seguir([.. camino, siguiente]);
            }
            // Starts are origins that are never a destination. For example, A->B, B->C, A->D gives
            // [A,B,C] and [A,D]. A rule that is only a cycle, such as A->B, B->A, yields no paths.
            foreach (var inicio in pares.Select(p => p.Item1).Where(a => !pares.Any(p => p.Item2 == a)).Distinct())
                Seguir([inicio]);
            return caminos;
        }

        /// <summary>Los flujos de comprobantes de una demo, armados con la regla REGLACOMPR,
        /// y los comprobantes más usados que no forman parte de ningún flujo.</summary>
        public async Task<PlaygroundFlujosResponseDTO> FlujosAsync(string alias, CancellationToken ct)
        {
            var ficha = LeerFicha(alias);
            if (ficha == null)
                return new PlaygroundFlujosResponseDTO
                {
                    Success = false,
                    Error = CreateNotFoundError("No hay una demo «" + alias + "»."),
                };

            try
            {
                await using var db = dbFactory.CreateDbContext(ficha.Alias);

                // A missing parameter or a null Texto1 becomes an empty rule, which gives no
                // flows.
                var regla = await db.Parametros.AsNoTracking()
                    .Where(p => p.Codigo == "REGLACOMPR")
                    .Select(p => p.Texto1)
                    .FirstOrDefaultAsync(ct) ?? "";

                // For example, "fa -> rem;rem->fc;x" gives (FA,REM) and (REM,FC). "x" is dropped,
                // and so is a chained "A->B->C", because it splits into three parts.
                var pares = regla.Split(';', StringSplitOptions.RemoveEmptyEntries)
                    .Select(t => t.Split("->", StringSplitOptions.None))
                    .Where(p => p.Length == 2 && p[0].Trim().Length > 0 && p[1].Trim().Length > 0)
                    .Select(p => (p[0].Trim().ToUpperInvariant(), p[1].Trim().ToUpperInvariant()))
                    .Distinct()
                    .ToList();

                var lista = await db.Comprobantes.AsNoTracking()
                    .Select(c => new { c.Codigo, c.Descri, c.Libiva, c.Tipo })
                    .ToListAsync(ct);
                // Codes are trimmed and uppercased to match the pair keys. When a code repeats,
                // the first row is kept.
                var comprobantes = lista
                    .GroupBy(c => c.Codigo.Trim().ToUpperInvariant())
                    .ToDictionary(g => g.Key, g => g.First());

                var usos = await DictionarioConceptosFrecuentesAsync(db, ct);

                // A code missing from the table falls back to the code itself as its description,
                // and to 0 uses when it has no usage entry.
                PlaygroundFlujoPasoDTO Paso(string codigo) => new PlaygroundFlujoPasoDTO
                {
                    Codigo = codigo,
                    Descripcion = comprobantes.TryGetValue(codigo, out var c) ? c.Descri?.Trim() ?? codigo : codigo,
                    Usos = usos.TryGetValue(codigo, out var n) ? n : 0,
                };

                // Libiva 1 maps to Ventas and 2 to Compras. Any other value, or an unknown code,
                // maps to Otros.
                string Grupo(string codigo) => comprobantes.TryGetValue(codigo, out var c)
                    ? c.Libiva switch { 1 => "Ventas", 2 => "Compras", _ => "Otros" }
                    : "Otros";

                // A flow's group comes from its first step. Flows are ordered Ventas, Compras,
                // Otros, then by total uses, highest first.
                var flujos = Caminos(pares)
                    .Select(camino => new PlaygroundFlujoDTO
                    {
                        Grupo = Grupo(camino[0]),
                        Pasos = camino.Select(Paso).ToList(),
                    })
                    .OrderBy(f => f.Grupo switch { "Ventas" => 0, "Compras" => 1, _ => 2 })
                    .ThenByDescending(f => f.Pasos.Sum(p => p.Usos))
                    .ToList();

                // This set includes codes that only appear in cycles producing no path, so those
                // codes are also excluded from the loose list.
                var enFlujos = pares
                    .SelectMany(t => new[] { t.Item1, t.Item2 })
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);

                // Loose vouchers are the MaxSueltos most used codes that appear in no pair.
                var sueltos = usos
                    .Where(u => !enFlujos.Contains(u.Key))
                    .OrderByDescending(u => u.Value)
                    .Take(MaxSueltos)
                    .Select(u => Paso(u.Key))
                    .ToList();

                return new PlaygroundFlujosResponseDTO
                {
                    Success = true,
                    Alias = ficha.Alias,
                    Flujos = flujos,
                    Sueltos = sueltos,
                };
            }
            catch (Exception ex)
            {
                // Any database or parsing failure is logged and returned as a 500 error rather
                // than thrown.
                MyLogger.logger.Warning(ex, "Playground: no se pudieron leer los flujos de {Alias}", alias);
                return new PlaygroundFlujosResponseDTO
                {
                    Success = false,
                    Error = CreateGenericError("No se pudieron leer los flujos de la demo.", ex, 500),
                };
            }
        }
    }
}
