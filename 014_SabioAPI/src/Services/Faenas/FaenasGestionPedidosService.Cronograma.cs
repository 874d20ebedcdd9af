using Comunes;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Faenas.Pedidos;
using SabioDbContext;

namespace SabioAPI.Services.Faenas;

/// <summary>
/// Gestión de pedidos por boca: la regla global del pedido semanal y el cronograma
/// de cada boca habilitada (<see cref="FaePedidosContext.Bocas"/>).
/// </summary>
public partial class FaenasGestionPedidosService : FaenasServiceBase, IFaenasGestionPedidosService
{
    // ─── Pedido global ───────────────────────────────────────────
    public async Task<PedidoAccionResponseDTO> GuardarGlobalAsync(PedidoConfigGlobalDTO request)
    {
        var response = new PedidoAccionResponseDTO { Success = true };
        if (!EsUsuarioRoot())
        {
            return FallarUnauthorized(response, "Sólo un administrador cambia la regla global.");
        }
        try
        {
            await using var db = _sabioDbContextFactory.CreateDbContext(GetAlias());
            // Mínimo y múltiplo viven en PARAMETROS.
            await UpsertParametro(db, "PEDMINMED", "Minimo medias pedido semanal",
                Math.Max(1, request.Minimo));
            await UpsertParametro(db, "PEDMULTME", "Multiplo medias (cajas frig.)",
                Math.Max(1, request.Multiplo));
            await db.SaveChangesAsync();

            await using var ped = FaePedidosContext.Desde(db);
            if (ped is null)
            {
                return FallarParametro(response, "No se pudo abrir el catálogo de pedidos.");
            }

            // Las formas que admiten este pedido y el día de cada una se reemplazan.
            ped.Disponibles.RemoveRange(await ped.Disponibles.ToListAsync());
            // DistinctBy: la planilla puede traer la misma (día, forma) dos veces y la PK lo
            // rechaza. Los días fuera de lunes..viernes y las formas inválidas se ignoran.
            var numDisp = 0;
            foreach (var d in request.Disponibles
                .Where(x => x.DiaSemana is >= 1 and <= 5 && x.Forma > 0)
                .DistinctBy(x => (x.DiaSemana, x.Forma)))
            {
                ped.Disponibles.Add(new FaeDispgloFila
                {
                    Numero = ++numDisp,
                    Diasem = d.DiaSemana,
                    Forped = d.Forma,
                });
            }
            await ped.SaveChangesAsync();
            return response;
        }
        catch (Exception ex)
        {
            Comunes.MyLogger.logger.Error(ex, "Error en FaenasGestionPedidosService.GuardarGlobalAsync");
            return FallarPorExcepcion(response, ex, "No se pudo guardar la configuración global.");
        }
    }

    // ─── Pedido X Boca ───────────────────────────────────────────
    /// <summary>
    /// La tabla de la pantalla: las calidades, las formas y las bocas habilitadas.
    /// </summary>
    public async Task<CronogramaBocasPantallaResponseDTO> ObtenerCronogramaPantallaAsync()
    {
        var response = new CronogramaBocasPantallaResponseDTO { Success = true };
        try
        {
            await using var db = _sabioDbContextFactory.CreateDbContext(GetAlias());
            await using var ped = FaePedidosContext.Desde(db);
            if (ped is null)
            {
                return FallarParametro(response, "No se pudo abrir el catálogo de pedidos.");
            }

            // Las formas se sincronizan desde los tipos de desposte; si falla se leen
            // las formas vigentes.
            try
            {
                await FaeForpedDesdeTipos.SincronizarAsync(db, ped);
            }
            catch (Exception ex)
            {
                Comunes.MyLogger.logger.Warning(ex, "No se pudieron sincronizar las formas de pedido desde tipo de desposte.");
            }

            response.Formas = await ListarFormasAsync(ped);
            response.Calidades = await ListarCalidadesAsync(ped);
            response.Bocas = await ListarBocasAsync(db, ped, false);
            response.PuedeGrabar = await PuedeGrabarModuloAsync(_sistemaConfigService);
            return response;
        }
        catch (Exception ex)
        {
            Comunes.MyLogger.logger.Error(ex, "Error en FaenasGestionPedidosService.ObtenerCronogramaPantallaAsync");
            return FallarPorExcepcion(response, ex, "No se pudo cargar el cronograma de bocas.");
        }
    }

    /// <summary>
    /// Las celdas de una boca: el cronograma PROPIO si lo hay, y si no el disponible global.
    /// </summary>
    public async Task<CronogramaBocaResponseDTO> ObtenerCronogramaBocaAsync(int cuenta)
    {
        var response = new CronogramaBocaResponseDTO { Success = true, Cuenta = cuenta };
        try
        {
            if (cuenta <= 0)
            {
                return FallarParametro(response, "Elegí una boca.");
            }

            await using var db = _sabioDbContextFactory.CreateDbContext(GetAlias());
            await using var ped = FaePedidosContext.Desde(db);
            if (ped is null)
            {
                return FallarParametro(response, "No se pudo abrir el catálogo de pedidos.");
            }

            var cfg = await ped.Bocas.AsNoTracking()
                .FirstOrDefaultAsync(b => b.Cuenta == cuenta && b.Activo == "S");
            if (cfg is null)
            {
                return FallarParametro(response, "Esa boca no está habilitada.");
            }

            response.Nombre = await db.Cuentas.AsNoTracking()
                .Where(c => c.Numint == cuenta)
                .Select(c => c.Nombre.Trim())
                .FirstOrDefaultAsync() ?? $"Cuenta {cuenta}";
            response.Calidad = cfg.Caldef > 0 ? cfg.Caldef : 1;
            // Las formas obligatorias de la boca.
            response.FormasObligatorias = await ped.MultiplosObligatorios.AsNoTracking()
                .Where(x => x.Cuenta == cuenta)
                .Select(x => x.Forped)
                .ToListAsync();

            var propias = await ped.Cronogramas.AsNoTracking()
                .Where(c => c.Cuenta == cuenta)
                .ToListAsync();
            if (propias.Count > 0)
            {
                response.EsPropio = true;
                response.Celdas = propias.Select(c => new PedidoDisponibleDTO
                {
                    DiaSemana = c.Diasem,
                    Forma = c.Forped,
                    DiaFaena = c.Diafae,
                }).ToList();
                return response;
            }

            var global = await ped.Disponibles.AsNoTracking().ToListAsync();
            response.EsPropio = false;
            response.Celdas = global.Select(g => new PedidoDisponibleDTO
            {
                DiaSemana = g.Diasem,
                Forma = g.Forped,
            }).ToList();
            return response;
        }
        catch (Exception ex)
        {
            Comunes.MyLogger.logger.Error(ex, "Error en FaenasGestionPedidosService.ObtenerCronogramaBocaAsync");
            return FallarPorExcepcion(response, ex, "No se pudo leer el cronograma de la boca.");
        }
    }

    /// <summary>
    /// Guarda el cronograma de UNA boca en cronograma, días, formas y formas obligatorias,
    /// reemplazando lo que la boca tenía antes.
    ///
    /// <para>El día de faena (<c>diafae</c>) se graba en el cronograma sólo si está entre
    /// lunes y viernes; si no, queda en blanco.</para>
    /// </summary>
    public async Task<PedidoAccionResponseDTO> GuardarCronogramaBocaAsync(
        CronogramaBocaGuardarRequestDTO request)
    {
        var response = new PedidoAccionResponseDTO { Success = true };
        try
        {
            if (request.Cuenta <= 0)
            {
                return FallarParametro(response, "Elegí una boca.");
            }

            await using var db = _sabioDbContextFactory.CreateDbContext(GetAlias());
            await using var ped = FaePedidosContext.Desde(db);
            if (ped is null)
            {
                return FallarParametro(response, "No se pudo abrir el catálogo de pedidos.");
            }

            var cfg = await ped.Bocas.FirstOrDefaultAsync(b => b.Cuenta == request.Cuenta && b.Activo == "S");
            if (cfg is null)
            {
                return FallarParametro(response, "Primero hay que dar de alta la boca en Gestión de Pedidos.");
            }

            // Calidad 0 deja la calidad del catálogo como está.
            if (request.Calidad > 0)
            {
                cfg.Caldef = request.Calidad;
            }

            // DistinctBy: la pantalla puede mandar dos celdas con la misma (día, forma),
            // y la PK lo rechaza.
            var celdas = request.Celdas
                .Where(x => x.DiaSemana is >= 1 and <= 5 && x.Forma > 0)
                .DistinctBy(x => (x.DiaSemana, x.Forma))
                .ToList();

            // Borra el cronograma, los días y las formas de esa boca y los reemplaza.
            await using var tx = await ped.Database.BeginTransactionAsync();
            ped.Cronogramas.RemoveRange(await ped.Cronogramas.Where(c => c.Cuenta == request.Cuenta).ToListAsync());
            ped.BocaDias.RemoveRange(await ped.BocaDias.Where(x => x.Cuenta == request.Cuenta).ToListAsync());
            ped.BocaFormas.RemoveRange(await ped.BocaFormas.Where(x => x.Cuenta == request.Cuenta).ToListAsync());
            // El borrado se graba antes de volver a numerar.
            await ped.SaveChangesAsync();

            var numCro = (await ped.Cronogramas.MaxAsync(c => (int?)c.Numero) ?? 0) + 1;
            foreach (var c in celdas)
            {
                ped.Cronogramas.Add(new FaeBocacroFila
                {
                    Numero = numCro++,
                    Cuenta = request.Cuenta,
                    Diasem = c.DiaSemana,
                    Forped = c.Forma,
                    Diafae = c.DiaFaena is >= 1 and <= 5 ? c.DiaFaena : null,
                });
            }

            // Días y formas salen de las mismas celdas, sin repetir.
            var numDia = (await ped.BocaDias.MaxAsync(x => (int?)x.Numero) ?? 0) + 1;
            foreach (var dia in celdas.Select(c => c.DiaSemana).Distinct())
            {
                ped.BocaDias.Add(new FaeBocadiaFila { Numero = numDia++, Cuenta = request.Cuenta, Diasem = dia });
            }

            var numFor = (await ped.BocaFormas.MaxAsync(x => (int?)x.Numero) ?? 0) + 1;
            foreach (var forma in celdas.Select(c => c.Forma).Distinct())
            {
                ped.BocaFormas.Add(new FaeBocaforFila { Numero = numFor++, Cuenta = request.Cuenta, Forped = forma });
            }

            // Las formas obligatorias se graban junto con las celdas. Sólo cuentan las
            // formas con múltiplo (usamult='S'): las demás quedan fuera aunque el DTO las mande.
            var actuales = await ped.MultiplosObligatorios.Where(x => x.Cuenta == request.Cuenta).ToListAsync();
            ped.MultiplosObligatorios.RemoveRange(actuales);
            var conMultiplo = await ped.Formas.AsNoTracking()
                .Where(f => f.Usamult == "S")
                .Select(f => f.Numero)
                .ToListAsync();
            var numMult = (await ped.MultiplosObligatorios.MaxAsync(x => (int?)x.Numero) ?? 0) + 1;
            foreach (var forma in (request.FormasObligatorias ?? []).Where(conMultiplo.Contains).Distinct())
            {
                ped.MultiplosObligatorios.Add(new FaeMuloblFila
                {
                    Numero = numMult++,
                    Cuenta = request.Cuenta,
                    Forped = forma,
                });
            }
            await ped.SaveChangesAsync();
            await tx.CommitAsync();

            response.Id = cfg.Numero;
            return response;
        }
        catch (Exception ex)
        {
            Comunes.MyLogger.logger.Error(ex, "Error en FaenasGestionPedidosService.GuardarCronogramaBocaAsync");
            return FallarPorExcepcion(response, ex, "No se pudo guardar el cronograma.");
        }
    }
}
