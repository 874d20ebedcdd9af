using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Exportaciones;
using QuataTia.DTOs.RalbeTia;
using SabioDbContext;

namespace SabioAPI.Services.Domain;

// Otro diseño (fuera del build, ver SabioAPI.csproj): BuscarInformeBaseAsync sobre columnas que EXPORTACIONES no tiene
// (movido de ReportesIAService.cs) y TryCargarRamasAsync sobre exportacionesramas (movido de ReportesIAService.Auxiliares.cs).
public sealed partial class ReportesIAService
{
    /// <summary>
    /// Busca a los informes vecinos antes de escribir uno: por parecido de nombre y de descripción y
    /// por los nombres de tabla del SQL. Devuelve los mejores candidatos con la etiqueta de su rama
    /// de menú y, si hay empate en el puntaje más alto, un aviso.
    /// </summary>
    public async Task<BuscarInformeBaseResultadoDTO> BuscarInformeBaseAsync(string alias, string pedido,
        CancellationToken ct, bool permitirLegal = false)
    {
        // A request whose words all drop out as empty returns an error before any database context
        // is opened.
        List<string> terminos = InformeBaseDetector.Terminos(pedido);
        if (terminos.Count == 0)
            return new BuscarInformeBaseResultadoDTO { Error = "El texto no tiene ningún término útil (todo eran palabras vacías o de una letra)." };

        await using SabioDbContext.SabioDbContext db = dbFactory.CreateDbContext(alias);

        var puntuados = new List<(int Puntos, InformeBaseCandidatoDTO Candidato, IReadOnlyList<string> Tablas, string Codigo)>();
        // Every report is read and scored in memory. The code and system filters below run per
        // row, not in the query.
        await foreach (ExportacionesModel? modelo in db.Exportaciones.AsNoTracking().AsAsyncEnumerable().WithCancellation(ct))
        {
            string codigo = modelo.UseCase ?? string.Empty;
            // The code check comes first. A report whose code is not allowed is never scored,
            // whatever its name.
            if (!InformeBaseDetector.CodigoPermitido(codigo)) continue;
            // Un informe del sistema no se ofrece como vecino, sea cual sea el parecido.
            if (modelo.Sistema == true) continue;
            // REPS queda afuera por cualquiera de sus tres marcas.
            if (modelo.UseCase == "01B-PROCESADOR-REPS" || modelo.NombreMenu == "Procesador REPS" || modelo.Label == "Procesador REPS") continue;

            // No vivos: no se ofrecen ni sus tablas cuentan.
            int archivosNoVivos = modelo.Archivos.Count(a => !a.EsVigente || a.Eliminado == true || ExportacionesDiferidasReleaseGate.TipoDiferidoPorRelease(a.Tipo == 3, a.Sql, permitirLegal));
            // One non-live file is enough to drop the whole report, even if its other files are
            // current. This covers a file that is not current, one marked deleted, or one of type
            // 3 held back by the release gate unless permitirLegal is set.
            if (archivosNoVivos > 0)
                continue;

            int puntos = InformeBaseDetector.PuntosPorNombre(modelo.Nombre, terminos)
                + InformeBaseDetector.PuntosPorTexto(modelo.Descri, terminos)
                + (modelo.Archivos.Count > 1 ? 4 : 0);
            // Table names come only from current, non-deleted files. Since reports with any
            // non-live file were already skipped, this takes every file of the remaining reports.
            IReadOnlyList<string> tablas = InformeBaseDetector.Tablas(modelo.Archivos.Where(a => a.EsVigente && a.Eliminado != true).Select(a => a.Sql));

            puntuados.Add((puntos, new InformeBaseCandidatoDTO
            {
                Numero = modelo.Numero,
                Nombre = modelo.Nombre ?? string.Empty,
                Descri = modelo.Descri,
                Archivos = modelo.Archivos.Count(a => a.EsVigente),
                CodigoUseCase = codigo,
                Rama = modelo.Rama,
                Tablas = tablas,
            }, tablas, codigo));
        }

        // Empate de puntos: primero los que tienen más tablas con descripción, después más tablas y
        // por último el nombre.
        List<InformeBaseCandidatoDTO> candidatos = puntuados
            .OrderByDescending(c => c.Puntos)
            .ThenByDescending(c => c.Tablas.Count(t => InformeBaseDetector.DescripcionTabla(t).Length > 0))
            .ThenByDescending(c => c.Tablas.Count)
            .ThenBy(c => c.Candidato.Nombre)
            .Take(16)
            .Select(c => c.Candidato with { Descri = c.Candidato.Descri ?? ReportesPromptTokens.DescripcionMenu(c.Codigo) })
            .ToList();

        // Keys are trimmed and matched without regard to case, so a report branch that differs
        // only in case still finds its label.
        Dictionary<string, string> rutasPorRama = await db.Arbol.AsNoTracking()
            .Where(a => a.Codigo != null && a.Codigo.Trim() != "")
            .ToDictionaryAsync(a => a.Codigo!.Trim(), a => a.Label ?? string.Empty, StringComparer.OrdinalIgnoreCase, ct);

        // A branch with no menu node gets an empty label instead of being dropped.
        candidatos = candidatos.Select(c => c with { RamaLabel = rutasPorRama.GetValueOrDefault(c.Rama, string.Empty) }).ToList();

        // Points are looked up again by report number because the ordered list no longer carries
        // them. The tie check then sees the same scores that decided the order.
        string? aviso = AvisoDeEmpate(candidatos.Select(c => (puntuados.First(p => p.Candidato.Numero == c.Numero).Puntos, c)).ToList());

        return new BuscarInformeBaseResultadoDTO { Pedido = pedido, Candidatos = candidatos, Advertencia = aviso };
    }

    /// <summary>Lee las «ramas» (la ruta de carpetas) de cada informe del resultado, con una consulta chica sólo a la
    /// columna <c>rama</c> de los IDs que quedaron. <c>null</c>: la consulta falló; en ese caso no se muestra nada y la
    /// búsqueda no se cae.</summary>
    private static async Task<Dictionary<string, string>?> TryCargarRamasAsync(SabioDbContext.SabioDbContext db, BuscarInformeBaseResultadoDTO resultado, CancellationToken ct)
    {
        try
        {
            List<(string Id, string Rama)> filas = new List<(string Id, string Rama)>();
            if (resultado.Items is { Count: > 0 })
            {
                // Blank and repeated ids are removed so the IN list stays small. With no ids, the
                // result is an empty dictionary rather than null.
                List<string> ids = resultado.Items.Select(x => x.IdExportacion).Where(id => !string.IsNullOrWhiteSpace(id)).Distinct().ToList();
                if (ids.Count > 0)
                {
                    filas = await db.exportacionesramas.AsNoTracking()
                        .Where(r => ids.Contains(r.IdExportacion))
                        .Select(r => ValueTuple.Create(r.IdExportacion, r.Rama))
                        .ToListAsync(ct);
                }
            }

            // A duplicate IdExportacion in the rows makes ToDictionary throw, and the catch then
            // returns null as for any other failure.
            return filas.ToDictionary(f => f.Id, f => f.Rama, StringComparer.OrdinalIgnoreCase);
        }
        catch
        {
            return null;
        }
    }
}
