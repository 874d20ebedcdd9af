/*
 * Builds the order-management screen for one week and one boca. It resolves the week, opens a
 * context from the factory and wraps it for the orders catalog. It then loads forms, qualities,
 * complements and bocas, picks the boca, and reads its stored order, week figures and origins.
 * AplicarCalculo fills the derived values last. Order-form sync and origin reads only log a
 * warning when they fail, while any other exception is logged and handed to FallarPorExcepcion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using QuataTia.Calculators.Faenas;
using QuataTia.DTOs.Faenas.Pedidos;
using SabioDbContext;

namespace SabioAPI.Services.Faenas
{
    public partial class FaenasGestionPedidosService : FaenasServiceBase, IFaenasGestionPedidosService
    {
        public async Task<PedidoPantallaResponseDTO> ObtenerPantallaAsync(DateTime? semana, int? cuenta)
        {
            var response = new PedidoPantallaResponseDTO { Success = true };
            try
            {
                // A null week means today, and the time part is dropped either way.
                var semanaTarget = semana?.Date ?? DateTime.Today.Date;
                await using (var afp = _sabioDbContextFactory.CreateDbContext(GetAlias()))
                {
                    var semanaOp = await BuscarSemanaAsync(afp, semanaTarget);
                    // With no matching operating week, the requested date itself is returned
                    // instead of a week start.
                    response.Semana =
                        semanaOp?.Fecdes.Date ?? semanaTarget;
                    response.EsAdmin = EsUsuarioRoot();
                    response.PuedeGrabar =
                        await PuedeGrabarModuloAsync(_sistemaConfigService);

                    await using var d = FaePedidosContext.Desde(afp);
                    if (d == null)
                    {
                        return FallarParametro(response, "No se pudo abrir el catálogo de pedidos.");
                    }

                    // These global values are the defaults. A multiple-based form further down can
                    // override them.
                    var (minimo, multiplo) = await CargarMinimoMultiploAsync(afp);
                    response.Minimo = minimo;
                    response.Multiplo = multiplo;

                    try
                    {
                        // The sync runs before ListarFormasAsync so that the list reflects it. If
                        // it fails, the screen still loads with the forms that already exist.
                        await FaeForpedDesdeTipos.SincronizarAsync(afp, d);
                    }
                    catch (Exception ex)
                    {
                        Comunes.MyLogger.logger.Warning(ex,
                            "No se pudieron sincronizar las formas de pedido desde tipo de desposte.");
                    }

                    response.Formas = await ListarFormasAsync(d);
                    response.Calidades = await ListarCalidadesAsync(d);
                    response.Complementos = await ListarComplementosAsync(d);
                    response.Bocas = await ListarBocasAsync(afp, d, incluirBocaId: true);
                    // This return leaves Success at true and adds a message to Errores, unlike the
                    // FallarParametro paths.
                    if (response.Bocas.Count == 0)
                    {
                        response.Errores.Add(
                            "No hay bocas configuradas. Un administrador tiene que dar de alta la boca (cliente).");
                        return response;
                    }
                    // A null or non-positive cuenta picks the first boca. For example, cuenta 0
                    // gives Bocas[0]. A cuenta missing from the list gives null and the request
                    // fails.
                    var boca = cuenta.HasValue && cuenta.Value > 0
                        ? response.Bocas.FirstOrDefault(x => x.Cuenta == cuenta.Value)
                        : response.Bocas[0];
                    if (boca == null)
                    {
                        return FallarParametro(response, "Esa boca no está habilitada para este usuario.");
                    }

                    response.Boca = boca;
                    response.FormasPorDia = await FormasPorDiaAsync(boca, d);
                    // Only calendar days starting from DiaInicial that have forms in FormasPorDia
                    // are kept.
                    response.Calendario = PedidoMediasCalculator.CalendarioDesde(boca.DiaInicial)
                        .Where(dia => response.FormasPorDia.ContainsKey(dia)).ToList();

                    var pedido = await LeerPedidoAsync(d, response.Semana, boca.Cuenta);
                    response.Pedido = pedido;
                    // A week with no operating record counts as open. Otherwise it is open only
                    // when Estado is "A".
                    response.SemanaAbierta = semanaOp == null || semanaOp.Estado == "A";

                    if (semanaOp != null)
                    {
                        var mediaSemana = await d.SemMedias.AsNoTracking().FirstOrDefaultAsync(m =>
                            m.Semana == semanaOp.Numero && m.Cuenta == boca.Cuenta);
                        // With no row for this week and account, both values fall back to 0.
                        response.MediasPedidas = mediaSemana?.Medped ?? 0;
                        response.Calidad = mediaSemana?.Calmed ?? 0;

                        try
                        {
                            response.DiasFaena = await FaeOrigenFaenaHelper.LeerDiasFaenaAsync(d, semanaOp.Numero);
                            response.Origenes = await FaeOrigenFaenaHelper.LeerOrigenesBocaAsync(
                                d, semanaOp.Numero, boca.Cuenta, response.DiasFaena, response.FormasPorDia);
                        }
                        catch (Exception exOrigen)
                        {
                            Comunes.MyLogger.logger.Warning(exOrigen,
                                "No se pudo leer FAE_ORIFAE / FAE_SEMFAE (¿falta Patch10/11?).");
                            // Origenes keeps whatever it held before, and the days fall back to 1,
                            // 2 and 3.
                            response.DiasFaena = new List<short> { 1, 2, 3 };
                        }
                    }

                    var comp = await d.Complementos.AsNoTracking().ToListAsync();
                    // The lowest-Id form with UsaMultiplo and Multiplo above 1 wins. For example,
                    // global 10/2 and a form with minimum 0 and multiple 5 give minimum 10 and
                    // multiple 5.
                    var forma = response.Formas.Where(f => f.UsaMultiplo && f.Multiplo > 1).OrderBy(f => f.Id)
                        .FirstOrDefault();
                    if (forma != null)
                    {
                        response.Minimo = forma.Minimo > 0 ? forma.Minimo : response.Minimo;
                        response.Multiplo = forma.Multiplo;
                    }

                    // The raw complement rows are passed here, while the two optional inputs stay
                    // null.
                    AplicarCalculo(response, comp, null, null, boca.FormasMultiploObligatorio);
                    return response;
                }
            }
            catch (Exception ex)
            {
                Comunes.MyLogger.logger.Error(ex, "Error en FaenasGestionPedidosService.ObtenerPantallaAsync");
                return FallarPorExcepcion(response, ex, "No se pudo cargar Gestión de Pedidos.");
            }
        }
    }
}
