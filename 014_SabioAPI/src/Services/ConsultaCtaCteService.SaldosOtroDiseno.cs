/*
 * Builds the paged balance response of the current account query in one of two ways. When either
 * ApTodo bound is set, a database function returns the customer universe with its count and total,
 * IdsDePaginaAsync gives page ids and FilasApDeTodoTandadasAsync gives the rows. Otherwise
 * open-portfolio movements are counted and paged in LINQ and collapsed per customer. Both branches
 * walk pages 1 through NroPagina, and only the last page fills the saldos.
 */
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Cuentas;

namespace SabioAPI.Services;

// Another design of the balance query of ConsultaCtaCteService, moved here from ConsultaCtaCteService.cs
// (ConsultaCtaCteService.ConsultarSaldos holds ConsultarSaldosAsync, the same query over
// this schema); kept out of the build (see SabioAPI.csproj).
public partial class ConsultaCtaCteService
{
    // ---- Saldos ----

    private async Task<ConsultaCtaCteResponseDTO> ConsultarSaldosAsync(
        SabioDbContext.SabioDbContext db,
        ConsultaCtaCteFiltrosDTO filtros)
    {
        var response = new ConsultaCtaCteResponseDTO { VerSaldos = true };
        decimal cotiz = await _cuentasService.GetCotizAsync(filtros.Moneda, filtros.Fecha);

        bool saldoDeTodo = filtros.ApTodoMenorA != 0 || filtros.ApTodoMayorA != 0;

        var filas = new List<FilaCartera>();

        if (saldoDeTodo)
        {
            // With ApClasurarAlFinal the closing pointer is null and the tope goes to the
            // function; otherwise the pointer comes from AlctaEliminarMovPtroAsync and the tope is
            // passed as 0.
            int? ptrClausura = filtros.ApClasurarAlFinal ? (int?)null : await AlctaEliminarMovPtroAsync(db, filtros);

            var universo = db.Database.SqlQuery<CapSaldoUniverso>(
                $"SELECT * FROM cap_saldouniverso(MyLoginEmpresa(), MyLoginSucursal(), {filtros.Moneda}, {filtros.Fecha}, {filtros.MovDeCierre}, {ptrClausura}, {(filtros.ApClasurarAlFinal ? (decimal)filtros.ApClasurarAlFinalTope : 0m)}, {filtros.ApTodoMenorA}, {filtros.ApTodoMayorA}, {filtros.DesdeCliente}, {(filtros.TodosLosClientes0 ? 1 : 0)}) AS \"CodCli\", 0.00::numeric(12,2) AS \"SaldoCtaCte\"");
            var primera = await universo.FirstOrDefaultAsync();
            // The first row carries the universe size and overall balance; with no row the
            // response returns with nothing set beyond VerSaldos.
            if (primera == null) return response;
            response.Cantidad = primera.total;
            response.SaldoTotal = primera.saldoCtacte;

            for (int nropag = 1; nropag <= filtros.NroPagina; nropag++)
            {
                List<int> ctesPagina = await IdsDePaginaAsync(universo, nropag - 1, filtros);
                if (ctesPagina.Count <= 0) break;
                // Earlier pages only check that ids exist, and an empty page ends the loop, so a
                // NroPagina past the end leaves no rows. A page with a single customer gets a zero
                // row without a further query.
                if (nropag == filtros.NroPagina)
                    filas = ctesPagina.Count == 1
                        ? new List<FilaCartera> { new FilaCartera((short)ctesPagina[0], 0m, 0m) }
                        : await FilasApDeTodoTandadasAsync(db, filtros, cotiz, ctesPagina, ptrClausura);
            }
        }
        else
        {
            int? codcli = filtros.SoloUnCliente && filtros.DesdeCliente == filtros.HastaCliente && !filtros.TodosLosClientes0
                ? filtros.DesdeCliente
                : null;
            // A local function, so the count and every page query each start from a fresh
            // IQueryable over the whole past.
            IQueryable<Movimiento> ArmarPagina() => CarteraAbiertaAlAsync(
                Filtrados(db.Set<Movimiento>().AsNoTracking(), filtros, todoElPasado: true), filtros, codcli);

            int cantidad = await ArmarPagina().AsNoTracking().Select(m => m.Codcli).Distinct().CountAsync();
            response.Cantidad = cantidad;
            if (cantidad <= 0) return response;

            for (int nropag = 1; nropag <= filtros.NroPagina; nropag++)
            {
                var paginaDb = await ArmarPagina().AsNoTracking().OrderBy(m => m.Codcli)
                    .Select(m => m.Codcli).Skip(filtros.RegxPag * (nropag - 1)).Take(filtros.RegxPag).ToListAsync();
                // Skip and Take run over the movement rows' codes before Distinct, so a page can
                // hold fewer than RegxPag customers. An empty page is skipped rather than ending
                // the loop.
                List<short> ctesPagina = paginaDb.Distinct().ToList();
                if (ctesPagina.Count <= 0) continue;

                var cur = Filtrados(db.Set<Movimiento>().AsNoTracking(), filtros, todoElPasado: false)
                    .Where(m => m.Tipmov == 0 && ctesPagina.Contains(m.Codcli));
                // Vendedor and Zona of 0 mean no filter; CliDatoVto matches as a substring of any
                // of Diavto1 to Diavto5.
                if (filtros.Vendedor > 0 || filtros.Zona > 0 || !string.IsNullOrWhiteSpace(filtros.CliDatoVto))
                {
                    cur = cur.Join(db.Set<Cliente>().AsNoTracking(),
                            m => m.Codcli, c => c.Codcli,
                            (m, c) => new { m, c })
                        .Where(x => (filtros.Vendedor == 0 || x.c.Codven == filtros.Vendedor)
                                 && (filtros.Zona == 0 || x.c.Codzon == filtros.Zona)
                                 && (string.IsNullOrWhiteSpace(filtros.CliDatoVto)
                                     || x.c.Diavto1.Contains(filtros.CliDatoVto)
                                     || x.c.Diavto2.Contains(filtros.CliDatoVto)
                                     || x.c.Diavto3.Contains(filtros.CliDatoVto)
                                     || x.c.Diavto4.Contains(filtros.CliDatoVto)
                                     || x.c.Diavto5.Contains(filtros.CliDatoVto)))
                        .Select(x => x.m);
                }
                var movs = await CarteraAbiertaAlAsync(cur, filtros).AsNoTracking()
                    .OrderBy(CarteraAbiertaOrderBy(filtros).Keys)
                    .Select(m => new FilaCartera(m.Codcli, m.Saldo, m.Movcan)).ToListAsync();

                // Only the requested page is collapsed per customer, using cotiz.
                if (nropag == filtros.NroPagina)
                    filas = await ColapsarPorClienteAsync(db, movs, cotiz, filtros);
            }
        }

        foreach (var fila in filas)
        {
            response.Saldos.Add(new ConsultaCtaCteSaldoDTO
            {
                CtaCte = fila.Ctacte,
                Nombre = fila.Nombre,
                SaldoCtaCte = fila.Saldo,
                UltimoMov = fila.UltMov
            });
        }
        return response;
    }
}
