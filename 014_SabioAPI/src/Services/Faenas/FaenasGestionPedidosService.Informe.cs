/*
 * Builds the weekly order report from one week's order headers and lines. It resolves the
 * requested date to a stored week start and loads the form, complement, quota and origin data for
 * that week. For each outlet it computes halves per weekday with PedidoMediasCalculator, pivots
 * those rows by day, and sums the raw ordered quantities per form, by outlet and by weekday. A
 * second, separately guarded block maps lines to slaughter days and asks PedidoPlantaCalculator
 * for the production program. It also groups the halves by quality and by outlet. A failure in
 * that block is only logged, so the earlier tables still come back; any other exception is logged
 * and handed to FallarPorExcepcion.
 */
using Comunes;
using Microsoft.EntityFrameworkCore;
using QuataTia.Calculators.Faenas;
using QuataTia.DTOs.Faenas.Pedidos;
using SabioDbContext;
using DbQuery = Microsoft.EntityFrameworkCore.Query;

namespace SabioAPI.Services.Faenas
{
    public partial class FaenasGestionPedidosService : FaenasServiceBase, IFaenasGestionPedidosService
    {
        /// <summary>
        /// A null semana means today. The response starts with Success set to true and each table
        /// is added to it in turn, so later tables read rows built by earlier ones.
        /// </summary>
        public async Task<PedidoInformeResponseDTO> ObtenerInformeAsync(DateTime? semana)
        {
            PedidoInformeResponseDTO response = new() { Success = true };
            try
            {
                // The time of day is dropped so the value can serve as a week start date in the
                // header filter.
                DateTime inicio = (semana ?? DateTime.Today).Date;
                await using SabioDbContext.SabioDbContext ctx = _sabioDbContextFactory.CreateDbContext(GetAlias());
                Fae_SemanasModel? semanaRow = await BuscarSemanaAsync(ctx, inicio);
                // When BuscarSemanaAsync returns a row, its Fecdes date replaces the input;
                // otherwise the input date itself is used as the week start that headers must
                // match exactly.
                inicio = semanaRow?.Fecdes.Date ?? inicio;
                response.Semana = inicio;
                await using FaePedidosContext? pc = FaePedidosContext.Desde(ctx);
                // Without the order catalogue nothing else can be built, so the response is
                // returned through FallarParametro with only Semana set.
                if (pc == null) return FallarParametro(response, "No se pudo abrir el catálogo de pedidos.");

                List<PedidoBocaDTO> bocas = await ListarBocasAsync(ctx, pc, true);
                // Medias por boca, uniendo cab + líneas.
                List<FaePedcabFila> cabeceras = await pc.Cabeceras.AsNoTracking().Where(c => c.Semana == inicio).ToListAsync();
                List<int> ids = cabeceras.Select(c => c.Numero).ToList();
                // Lines are fetched only for this week's header numbers, so every loaded line
                // belongs to a header in cabeceras.
                List<FaePedlinFila> lineas = await pc.Lineas.AsNoTracking().Where(l => ids.Contains(l.Pedcab)).ToListAsync();
                List<PedidoFormaDTO> formas = await ListarFormasAsync(pc);
                List<FaeForcompFila> complementos = await pc.Complementos.AsNoTracking().ToListAsync();
                (int diaInicio, int diaOriginalPost) = await CargarMinimoMultiploAsync(ctx);

                int nroSemana = semanaRow?.Numero ?? 0;
                // Without a stored week the week number is 0, the quota list stays empty so every
                // Cupo below is 0, and LeerOrigenInformeAsync is still called with 0.
                List<FaeSemmedFila> medias = nroSemana == 0
                    ? new List<FaeSemmedFila>()
                    : await pc.SemMedias.AsNoTracking().Where(m => m.Semana == nroSemana).ToListAsync();
                OrigenInforme origenInforme = await LeerOrigenInformeAsync(pc, nroSemana);

                // Reused by ArmarFormasPorDiaFaena and by the per-outlet grouping in the plant
                // section.
                List<PedidoFormaRegla> reglasInforme = formas
                    .Select(f => MapFormaRegla(f, false))
                    .ToList();

                // boca → pedido + lista de líneas.
                foreach (PedidoBocaDTO boca in bocas)
                {
                    // Only the first header for the outlet's account is used; an outlet without a
                    // header gets an empty line list, and the calculator then sees no quantities.
                    FaePedcabFila? cab = cabeceras.FirstOrDefault(c => c.Cuenta == boca.Cuenta);
                    List<FaePedlinFila> lin = cab == null ? new List<FaePedlinFila>() : lineas.Where(l => l.Pedcab == cab.Numero).ToList();
                    // Each line's slaughter day comes from DiaFaenaPlanta, falling back to the
                    // order weekday when that returns null.
                    IReadOnlyList<PedidoCantidadDia> fCants =
                        [.. lin.Select(l => new PedidoCantidadDia { DiaSemana = l.Diasem, Forma = l.Forped, Cantidad = l.Cantid,
                            DiaFaena = DiaFaenaPlanta(origenInforme.Origenes, origenInforme.Cronograma, origenInforme.Validos, boca.Cuenta, l.Diasem, l.Forped) ?? l.Diasem })];
                    IReadOnlyList<PedidoFormaRegla> fReglasInforme = [.. formas.Select(f => MapFormaRegla(f, false))];
                    IReadOnlyList<PedidoComplementoRegla> fComplementos =
                        [.. complementos.Select(c => new PedidoComplementoRegla { FormaOrigen = c.Forori, Grupo = c.Grupo, FormaAlternativa = c.Foralt })];
                    PedidoMediasResultado resultado =
                        PedidoMediasCalculator.Calcular(fCants, fReglasInforme, fComplementos, diaInicio, diaOriginalPost);
                    PedidoInformeFilaDTO fila = new()
                    {
                        Titulo = boca.Nombre,
                        Sigla = SiglaBoca(boca.Nombre),
                        Cuenta = boca.Cuenta,
                        Total = resultado.TotalMedias,
                        Cupo = medias.FirstOrDefault(m => m.Cuenta == boca.Cuenta)?.Medped ?? 0,
                    };
                    // Every report day is written, even when MediasPorDia has no entry for it (0
                    // then), and the keys are day names from NombreDia, which the transposition
                    // below looks up.
                    foreach (short d in DiasInforme)
                    {
                        fila.Cantidades[PedidoMediasCalculator.NombreDia(d)] = resultado.MediasPorDia.GetValueOrDefault(d);
                    }
                    response.PorBoca.Add(fila);
                }

                // transpuesta por día
                foreach (short d in DiasInforme)
                {
                    // Transposes PorBoca: one row per day, with one cell per outlet keyed by its
                    // Sigla.
                    PedidoInformeFilaDTO fila = new() { Titulo = PedidoMediasCalculator.NombreDia(d), DiaSemana = d };
                    foreach (PedidoInformeFilaDTO b in response.PorBoca)
                    {
                        string nombreDia = PedidoMediasCalculator.NombreDia(d);
                        decimal cantidad = b.Cantidades.GetValueOrDefault(nombreDia);
                        // Zero cells are left out of the dictionary, but the total is still
                        // accumulated (adding 0).
                        if (cantidad > 0) fila.Cantidades[b.Sigla] = cantidad;
                        fila.Total += cantidad;
                    }
                    response.PorDia.Add(fila);
                }

                // forma por boca: lo pedido crudo por (forma, día)
                foreach (PedidoFormaDTO forma in formas.OrderBy(f => OrdenFormaInforme(f.Id)))
                {
                    PedidoInformeFilaDTO fila = new() { Titulo = $"{forma.Id} · {forma.Nombre}", Detalle = FamiliaForma(forma.Familia) };
                    foreach (PedidoInformeFilaDTO b in response.PorBoca)
                    {
                        FaePedcabFila? cab = cabeceras.FirstOrDefault(c => c.Cuenta == b.Cuenta);
                        // Raw ordered units of this form for the outlet's header, across all
                        // weekdays and without any slaughter-day mapping; lines of 10 on Monday
                        // and 5 on Thursday give 15.
                        int cantidad = cab == null ? 0 : lineas.Where(l => l.Pedcab == cab.Numero && l.Forped == forma.Id).Sum(l => l.Cantid);
                        if (cantidad > 0) fila.Cantidades[b.Sigla] = cantidad;
                        fila.Total += cantidad;
                    }
                    response.PorForma.Add(fila);
                }

                // forma por DÍA (lo pedido crudo, sin faena).
                foreach (PedidoFormaDTO forma in formas.OrderBy(f => OrdenFormaInforme(f.Id)))
                {
                    PedidoInformeFilaDTO fila = new() { Titulo = $"{forma.Id} · {forma.Nombre}", Detalle = FamiliaForma(forma.Familia) };
                    foreach (short d in DiasInforme)
                    {
                        // Sums over every loaded line of the week, whatever outlet its header
                        // belongs to, filtered only by form and order weekday.
                        int cantidad = lineas.Where(l => l.Forped == forma.Id && l.Diasem == d).Sum(l => l.Cantid);
                        if (cantidad > 0) fila.Cantidades[PedidoMediasCalculator.NombreDia(d)] = cantidad;
                        fila.Total += cantidad;
                    }
                    response.PorFormaDia.Add(fila);
                }

                // forma por día de faena: lo que se PROCESA.
                response.PorFormaFaena = ArmarFormasPorDiaFaena(response.PorBoca, cabeceras, lineas, formas, origenInforme, reglasInforme);
                response.DiasFaena = origenInforme.Dias;

                // ── planta de faena (la varianza): el pedido + la producción diaria.
                try
                {
                    List<FaePlazoFila> plazos = await pc.Plazos.AsNoTracking().ToListAsync();
                    // With no configured lead times the calculator's defaults are used; otherwise
                    // Famili and Etapa are trimmed, with null read as an empty string.
                    PedidoPlazoRegla[] reglasPlazo = plazos.Count == 0
                        ? PedidoPlantaCalculator.PlazosPorDefecto   // bodega aún sin configurar → los de siempre
                        : plazos.Select(p => new PedidoPlazoRegla
                        {
                            Familia = (p.Famili ?? string.Empty).Trim(),
                            Etapa = (p.Etapa ?? string.Empty).Trim(),
                            DiasOf = p.Diasof,
                        }).ToArray();
                    Dictionary<int, PedidoFormaDTO> formaPorId = formas.ToDictionary(f => f.Id);
                    // ToDictionary throws on a repeated form id or header number, which lands in
                    // the catch below and skips the plant tables.
                    Dictionary<int, FaePedcabFila> cabPorNumero = cabeceras.ToDictionary(c => c.Numero);
                    var origenValido = origenInforme.Validos;
                    var origenes = origenInforme.Origenes;
                    var cronograma = origenInforme.Cronograma;
                    // Los huecos de origen pendientes (se despiezaron y no se usaron) — varianza (Patch11).
                    if (nroSemana > 0)
                    {
                        // Pending origin gaps are read only for a known week; a failure is logged
                        // as a warning and the rest of the plant section continues.
                        try
                        {
                            response.OrigenesPendientes = await FaeOrigenFaenaHelper.ListarHuecosAsync(pc, ctx, nroSemana);
                        }
                        catch (Exception ex)
                        {
                            // Sin Patch11 (FAE_ORIFAE) la tabla no existe — el informe sigue, sin estos datos.
                            MyLogger.logger.Warning(ex, "No se pudo leer los huecos de FAE_ORIFAE (¿falta Patch11?).");
                        }
                    }
                    List<PedidoPlantaLinea> lineasPlanta = new();
                    List<(int Cuenta, PedidoCantidadDia Cant)> cantPlanta = new();
                    Dictionary<int, Dictionary<short, decimal>> faenaBoca = new();   // por boca → día faena → medias
                    // Lines with no quantity are skipped, and so are lines whose form or header is
                    // not among the loaded ones.
                    foreach (FaePedlinFila l in lineas.Where(l => l.Cantid > 0))
                    {
                        if (!formaPorId.TryGetValue(l.Forped, out PedidoFormaDTO? forma)) continue;
                        if (!cabPorNumero.TryGetValue(l.Pedcab, out FaePedcabFila? cabPedido)) continue;
                        // The same slaughter-day rule as the per-outlet table: DiaFaenaPlanta,
                        // else the order weekday.
                        short? diaFaena = DiaFaenaPlanta(origenes, cronograma, origenValido, cabPedido.Cuenta, l.Diasem, l.Forped) ?? l.Diasem;
                        // Feriado/error sin día de faena válido → queda fuera.
                        if (diaFaena < 1) continue;
                        string familia = (forma.Familia ?? string.Empty).Trim();
                        // Only families M, Q, D and C count their quantity as halves; other
                        // families still enter the program with 0 halves.
                        int mediasLinea = familia is "M" or "Q" or "D" or "C" ? l.Cantid : 0;
                        // A quality of 0 or less becomes 1, and a cutting type is set only for
                        // family D, defaulting to 0 when the form has none.
                        lineasPlanta.Add(new PedidoPlantaLinea { DiaFaena = diaFaena.Value, Familia = familia, Medias = mediasLinea,
                            Calidad = l.Calmed > 0 ? l.Calmed : 1,
                            TipoDesposte = familia == "D" ? forma.TipoDesposte.GetValueOrDefault() : 0, Forma = forma.Id,
                            Nombre = forma.Nombre });
                        cantPlanta.Add((cabPedido.Cuenta, new PedidoCantidadDia { DiaSemana = l.Diasem, Forma = l.Forped, Cantidad = l.Cantid,
                            Calidad = l.Calmed > 0 ? l.Calmed : 1, DiaFaena = diaFaena.Value }));
                    }
                    // la faena de cada boca, por día — para el cupo y la cuenta diaria.
                    List<(int Cuenta, PedidoFaenaMedias Faena)> faenaPorBoca = cantPlanta
                        .GroupBy(x => x.Cuenta)
                        .SelectMany(g => PedidoPlantaCalculator.AgruparPorDiaFaena(g.Select(x => x.Cant).ToList(), reglasInforme)
                            .Select(f => (g.Key, f)))
                        .ToList();
                    foreach ((int cuenta, PedidoFaenaMedias f) in faenaPorBoca)
                    {
                        // Adds halves per account and slaughter day; two entries for day 2 with 3
                        // and 4 halves give 7.
                        if (!faenaBoca.TryGetValue(cuenta, out Dictionary<short, decimal>? porDia)) faenaBoca[cuenta] = porDia = new();
                        porDia[f.DiaFaena] = porDia.GetValueOrDefault(f.DiaFaena) + f.Medias;
                    }

                    // The program is computed from every kept line, not per outlet;
                    // AplicarMediasCuarteo then receives the per-outlet grouping before the
                    // program is read.
                    PedidoPlantaPrograma programa = PedidoPlantaCalculator.CalcularPrograma(lineasPlanta, reglasPlazo,
                        response.DiasFaena, null);
                    AplicarMediasCuarteo(programa, faenaPorBoca);
                    response.PlantaColumnasFaena = response.DiasFaena.Select(PedidoPlantaCalculator.EtiquetaColumnaFaena).ToList();

                    List<PedidoCalidadDTO> calidades = await ListarCalidadesAsync(pc);
                    HashSet<int> idsCal = calidades.Select(c => c.Id).ToHashSet();
                    // Qualities present in the program but missing from the catalogue are appended
                    // with the name "Calidad" plus the id, in ascending id order.
                    foreach (int cal in programa.FaenaPorCalidad.Keys.Where(id => !idsCal.Contains(id)).OrderBy(id => id))
                        calidades.Add(new PedidoCalidadDTO { Id = cal, Nombre = $"Calidad {cal}" });
                    foreach (PedidoCalidadDTO calidad in calidades.OrderBy(c => c.Id))
                    {
                        Dictionary<short, decimal>? porDia = programa.FaenaPorCalidad.GetValueOrDefault(calidad.Id);
                        // In these rows Cuenta holds the quality id, and cells use the long column
                        // label.
                        PedidoInformeFilaDTO fila = new() { Titulo = calidad.Nombre, Cuenta = calidad.Id };
                        foreach (short d in response.DiasFaena)
                        {
                            string titulo = PedidoPlantaCalculator.EtiquetaColumnaFaena(d);
                            decimal cantidadMedias = porDia?.GetValueOrDefault(d) ?? 0;
                            if (cantidadMedias > 0) fila.Cantidades[titulo] = cantidadMedias;
                            fila.Total += cantidadMedias;
                        }
                        response.PlantaPorCalidad.Add(fila);
                    }
                    foreach (PedidoBocaDTO boca in bocas)
                    {
                        // Every outlet gets a row even without slaughter data, and its cells use
                        // the short label, unlike the quality table.
                        Dictionary<short, decimal>? porDia = faenaBoca.GetValueOrDefault(boca.Cuenta);
                        PedidoInformeFilaDTO fila = new()
                        {
                            Titulo = boca.Nombre,
                            Sigla = SiglaBoca(boca.Nombre),
                            Cuenta = boca.Cuenta,
                        };
                        foreach (short d in response.DiasFaena)
                        {
                            string titulo = PedidoPlantaCalculator.EtiquetaCortaFaena(d);
                            decimal cantidadMedias = porDia?.GetValueOrDefault(d) ?? 0;
                            if (cantidadMedias > 0) fila.Cantidades[titulo] = cantidadMedias;
                            fila.Total += cantidadMedias;
                        }
                        response.PorBocaFaena.Add(fila);
                    }
                    // Each program task is copied with names for both its slaughter day and its
                    // work day.
                    foreach (PedidoPlantaTarea tarea in programa.Tareas)
                    {
                        response.PlantaProduccion.Add(new PedidoInformeProduccionDTO
                        {
                            DiaFaena = tarea.DiaFaena,
                            NombreFaena = PedidoMediasCalculator.NombreDia(tarea.DiaFaena),
                            DiaTrabajo = tarea.DiaTrabajo,
                            NombreTrabajo = PedidoMediasCalculator.NombreDia(tarea.DiaTrabajo),
                            Tarea = tarea.Tarea, Cantidad = tarea.Cantidad,
                        });
                    }
                }
                catch (Exception ex)
                {
                    // El informe no debe caerse si la varianza falla (ej. falta el patch de plazos).
                    MyLogger.logger.Warning(ex, "No se pudo armar el informe de planta (¿falta Patch10/11?).");
                }
            }
            catch (Exception ex)
            {
                // Any exception outside the plant section ends the whole report here.
                MyLogger.logger.Error(ex, "Error en FaenasGestionPedidosService.ObtenerInformeAsync");
                return FallarPorExcepcion(response, ex, "No se pudo armar el informe.");
            }

            // Reached when only the plant section failed or nothing failed; the response keeps
            // Success as set at the start.
            return response;
        }
    }
}
