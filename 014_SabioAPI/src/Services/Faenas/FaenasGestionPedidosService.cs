/*
 * Handles weekly half-carcass orders per boca through three operations: saving an order, saving a
 * boca's configuration and reading the global order configuration. Each operation opens its own
 * SabioDbContext for the current alias and derives a FaePedidosContext from it; if that context
 * cannot be built, the operation fails with a parameter error. GuardarPedidoAsync checks the week,
 * the boca, each line's day, form and quality, and the slaughter-day origins before it writes
 * anything. It then runs the shared calculation, rewrites the header and lines, records the boca's
 * quota and stores the origins. Failures come back inside the response DTO rather than as thrown
 * exceptions.
 */
using Comunes;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Http;
using QuataTia.DTOs.Faenas.Pedidos;
using QuataTia.Calculators.Faenas;
using SabioDbContext;
using Serilog;

namespace SabioAPI.Services.Faenas
{
    /// <summary>Pedidos de medias por boca y semana.</summary>
    public partial class FaenasGestionPedidosService : FaenasServiceBase, IFaenasGestionPedidosService
    {
        /// <summary>
        /// Builds a new context per call from the request's alias, so no context is held between
        /// calls.
        /// </summary>
        private ISabioDbContextFactory _sabioDbContextFactory;
        /// <summary>
        /// Kept from the constructor but not read by any method below.
        /// </summary>
        private ISistemaConfigService _sistemaConfigService;

        public FaenasGestionPedidosService(
            IHttpContextAccessor httpContextAccessor,
            ISabioDbContextFactory sabioDbContextFactory,
            ISistemaConfigService sistemaConfigService)
            : base(httpContextAccessor)
        {
            _sabioDbContextFactory = sabioDbContextFactory;
            _sistemaConfigService = sistemaConfigService;
        }

        /// <summary>Guarda el pedido de una boca para la semana.</summary>
        public async Task<PedidoAccionResponseDTO> GuardarPedidoAsync(PedidoGuardarRequestDTO request)
        {
            // Starts as success; each FallarParametro or FallarPorExcepcion return below turns it
            // into a failure.
            PedidoAccionResponseDTO response = new PedidoAccionResponseDTO { Success = true };
            try
            {
                DateTime semanaAnterior = request.Semana.Date;

                await using SabioDbContext.SabioDbContext db = _sabioDbContextFactory.CreateDbContext(GetAlias());
                // The request date is reduced to its date part before the week lookup; no matching
                // week means no order can be stored.
                Fae_SemanasModel? semanaOp = await BuscarSemanaAsync(db, semanaAnterior);
                if (semanaOp == null)
                {
                    return FallarParametro<PedidoAccionResponseDTO>(
                        response, "La semana no está dada de alta.");
                }

                // Only a week whose Estado is "A" accepts changes; any other state rejects the
                // save.
                if (semanaOp.Estado != "A")
                {
                    return FallarParametro<PedidoAccionResponseDTO>(
                        response, "La semana está cerrada: no se puede modificar el pedido.");
                }

                // The order header is keyed by the week's Fecdes date, not by the date in the
                // request.
                DateTime inicio = semanaOp.Fecdes.Date;

                await using FaePedidosContext? ped = FaePedidosContext.Desde(db);
                if (ped == null)
                {
                    return FallarParametro<PedidoAccionResponseDTO>(
                        response, "No se pudo abrir el catálogo de pedidos.");
                }

                /* la boca tiene que estar habilitada */
                List<PedidoBocaDTO> bocasHabilitadas = await ListarBocasAsync(db, ped, true);
                // Only bocas returned as enabled qualify, so a configured but disabled boca is
                // rejected here.
                PedidoBocaDTO? boca = bocasHabilitadas.FirstOrDefault(b => b.Cuenta == request.Cuenta);
                if (boca == null)
                {
                    return FallarParametro<PedidoAccionResponseDTO>(
                        response, "La boca no está habilitada.");
                }

                /* se fija que el día, la forma y la calidad de cada línea se puedan pedir en esta boca */
                Dictionary<short, List<int>> formasDia = await FormasPorDiaAsync(boca, ped);
                // Lines with zero or negative quantity skip every check and are never stored.
                foreach (PedidoLineaDTO linea in request.Lineas.Where(l => l.Cantidad > 0))
                {
                    if (!formasDia.TryGetValue(linea.DiaSemana, out List<int>? formasHabilitas) || formasHabilitas.Count == 0)
                    {
                        return FallarParametro<PedidoAccionResponseDTO>(response,
                            PedidoMediasCalculator.NombreDia(linea.DiaSemana) + " no está habilitado en esta boca.");
                    }

                    if (!formasHabilitas.Contains(linea.Forma))
                    {
                        return FallarParametro<PedidoAccionResponseDTO>(response,
                            $"Esa forma no se puede recibir el {PedidoMediasCalculator.NombreDia(linea.DiaSemana)}.");
                    }

                    // An empty quality list on the boca means every quality is accepted.
                    if (boca.Calidades.Count > 0 && !boca.Calidades.Contains(linea.Calidad))
                    {
                        return FallarParametro<PedidoAccionResponseDTO>(
                            response, "La calidad no está habilitada en esta boca.");
                    }
                }

                /* solo los días en que se faena esta semana; si no se pueden leer, los días 1 a 3 */
                List<short> diasFaena;
                // If the week's slaughter days cannot be read, the code falls back to days 1, 2
                // and 3 and carries on instead of failing the order.
                try
                {
                    diasFaena = await FaeOrigenFaenaHelper.LeerDiasFaenaAsync(ped, semanaOp.Numero);
                }
                catch (Exception ex)
                {
                    MyLogger.logger.Warning(ex, "No se pudo leer FAE_SEMFAE (¿falta Patch10?).");
                    diasFaena = new List<short> { 1, 2, 3 };
                }

                // Only days 1 to 5 count. For example, read days {1, 3, 7} leave {1, 3}.
                HashSet<short> diasFaenaValidos = diasFaena.Where(d => d >= 1 && d <= 5).ToHashSet();
                // DistinctBy keeps the first origin for each (day, form) pair; without it, a
                // repeated pair would make ToDictionary throw.
                Dictionary<(short Dia, int Forma), PedidoDisponibleDTO> origenPorFormaDia = (request.Origenes ?? new List<PedidoDisponibleDTO>())
                    .Where(o => o.DiaSemana >= 1 && o.DiaSemana <= 5 && o.Forma > 0)
                    .DistinctBy(o => (o.DiaSemana, o.Forma))
                    .ToDictionary(o => (o.DiaSemana, o.Forma), o => o);
                foreach (PedidoLineaDTO linea in request.Lineas.Where(l => l.Cantidad > 0))
                {
                    // Each stored line needs an origin for its day and form whose DiaFaena is one
                    // of this week's valid days. With valid days {1, 3}, a Tuesday line for form 7
                    // whose origin says day 2 is rejected.
                    if (!origenPorFormaDia.TryGetValue((linea.DiaSemana, linea.Forma), out PedidoDisponibleDTO? origenForma)
                        || origenForma.DiaFaena is null || origenForma.DiaFaena < 1 || origenForma.DiaFaena > 5
                        || !diasFaenaValidos.Contains(origenForma.DiaFaena.Value))
                    {
                        return FallarParametro<PedidoAccionResponseDTO>(response,
                            $"Falta el día de faena de la forma {linea.Forma} el {PedidoMediasCalculator.NombreDia(linea.DiaSemana)}.");
                    }
                }

                // Builds the same screen DTO the calculation works on, filled from the request
                // instead of from the database.
                PedidoPantallaResponseDTO pantalla = new PedidoPantallaResponseDTO
                {
                    Formas = await ListarFormasAsync(ped),
                    Pedido = new PedidoSemanaDTO { Lineas = request.Lineas },
                    Origenes = request.Origenes ?? new List<PedidoDisponibleDTO>(),
                    MediasPedidas = request.MediasPedidas
                };
                (int minimo, int multiplo) = await CargarMinimoMultiploAsync(db);
                // Complements and the boca's forms with mandatory multiples feed the minimum and
                // multiple rules of the calculation.
                List<FaeForcompFila> comps = await ped.Complementos.AsNoTracking().ToListAsync();
                List<int> formasOblig = await ped.MultiplosObligatorios.AsNoTracking()
                    .Where(x => x.Cuenta == request.Cuenta)
                    .Select(x => x.Forped)
                    .ToListAsync();
                AplicarCalculo(pantalla, comps, minimo, multiplo, formasOblig);
                // Any messages the calculation leaves in Errores are joined with spaces and
                // returned, and nothing is written.
                if (pantalla.Errores.Count > 0)
                {
                    return FallarParametro<PedidoAccionResponseDTO>(response, string.Join(" ", pantalla.Errores));
                }

                /* cabecera del pedido: se crea si no existe; si existe se marca la modificación */
                FaePedcabFila? cab = await ped.Cabeceras
                    .FirstOrDefaultAsync(c => c.Semana == inicio && c.Cuenta == request.Cuenta);
                // Stored in the creator fields for a new header, or in the modifier fields for an
                // existing one.
                short usuario = GetUsuario();
                if (cab == null)
                {
                    // A new header gets the highest existing number plus one, or 1 when the table
                    // is empty.
                    cab = new FaePedcabFila
                    {
                        Numero = (await ped.Cabeceras.MaxAsync(c => (int?)c.Numero) ?? 0) + 1,
                        Semana = inicio,
                        Cuenta = request.Cuenta,
                        Usucar = usuario,
                        Feccar = DateTime.Now
                    };
                    ped.Cabeceras.Add(cab);
                }
                else
                {
                    cab.Usumod = usuario;
                    cab.Fecmod = DateTime.Now;
                }
                // Saving the header first means the lines written next point to a stored header.
                await ped.SaveChangesAsync();

                // The lines are fully replaced: every existing line of this header is removed
                // before the new set is added.
                List<FaePedlinFila> actuales = await ped.Lineas
                    .Where(l => l.Pedcab == cab.Numero)
                    .ToListAsync();
                ped.Lineas.RemoveRange(actuales);
                // The maximum is queried from the database while the removed rows are still
                // stored, so new numbers start above the old ones. With a current maximum of 40,
                // the new lines get 41, 42 and so on.
                int linDesde = (await ped.Lineas.MaxAsync(l => (int?)l.Numero) ?? 0) + 1;
                foreach (PedidoLineaDTO linea in request.Lineas.Where(l => l.Cantidad > 0))
                {
                    ped.Lineas.Add(new FaePedlinFila
                    {
                        Numero = linDesde++,
                        Pedcab = cab.Numero,
                        Diasem = linea.DiaSemana,
                        Forped = linea.Forma,
                        Calmed = linea.Calidad <= 0 ? (short)1 : linea.Calidad,
                        Cantid = linea.Cantidad
                    });
                }
                // The deletions and insertions are written in one save.
                await ped.SaveChangesAsync();

                /* cupo usado por la boca en esa semana */
                await UpsertCupoBocaAsync(ped, semanaOp.Numero, request.Cuenta, request.MediasPedidas, request.Calidad);

                /* día de faena por forma */
                try
                {
                    // Origins are written only when the request sends some. An error message
                    // returned here fails the response even though the lines are already saved.
                    if ((request.Origenes ?? new List<PedidoDisponibleDTO>()).Count > 0)
                    {
                        string? error = await FaeOrigenFaenaHelper.GuardarOrigenesBocaAsync(
                            ped, semanaOp.Numero, request.Cuenta, diasFaena, request.Origenes);
                        if (!string.IsNullOrEmpty(error))
                        {
                            return FallarParametro<PedidoAccionResponseDTO>(response, error);
                        }
                    }
                }
                catch (Exception exOrigen)
                {
                    /* las líneas ya se guardaron: un fallo del origen no anula el pedido */
                    MyLogger.logger.Warning(exOrigen, "No se pudo guardar FAE_ORIFAE (¿falta Patch11?). El pedido sí se grabó.");
                }

                // The response identifies the order by its header number.
                response.Id = cab.Numero;
                return response;
            }
            catch (Exception ex)
            {
                // Any failure not handled above, including one in the quota update, ends here with
                // a generic message.
                MyLogger.logger.Error(ex, "Error en FaenasGestionPedidosService.GuardarPedidoAsync");
                return FallarPorExcepcion<PedidoAccionResponseDTO>(response, ex, "No se pudo guardar el pedido.");
            }
        }

        /// <summary>Guarda la configuración de una boca.</summary>
        public async Task<PedidoAccionResponseDTO> GuardarBocaAsync(PedidoBocaGuardarRequestDTO request)
        {
            // The role check comes first, so a non-root user is rejected before any database work.
            PedidoAccionResponseDTO response = new PedidoAccionResponseDTO { Success = true };

            /* guardar una boca la configura el admin; un gestor lo rebota */
            if (!EsUsuarioRoot())
            {
                // Returns an unauthorized failure instead of a parameter failure.
                return FallarUnauthorized<PedidoAccionResponseDTO>(response, "Sólo un administrador configura bocas.");
            }

            try
            {
                await using SabioDbContext.SabioDbContext db = _sabioDbContextFactory.CreateDbContext(GetAlias());

                /* una boca es el enganche de un cliente: si la cuenta no es cliente no se guarda */
                int tipoCuenta = await db.Cuentas.AsNoTracking()
                    .Where(c => c.Numint == request.Cuenta && c.Tipo == 1)
                    .Select(c => c.Numint)
                    .FirstOrDefaultAsync();
                // FirstOrDefaultAsync yields 0 when no type 1 account has this Numint, so a
                // missing account and a non-client account both fail here.
                if (tipoCuenta == 0)
                {
                    return FallarParametro<PedidoAccionResponseDTO>(response, "La boca tiene que ser una cuenta tipo cliente.");
                }

                await using FaePedidosContext? ped = FaePedidosContext.Desde(db);
                if (ped == null)
                {
                    return FallarParametro<PedidoAccionResponseDTO>(response, "No se pudo abrir el catálogo de pedidos.");
                }

                /* busca la configuración de la boca; si no existe la crea activa */
                FaeBocacfgFila? cfg = await ped.Bocas.FirstOrDefaultAsync(b => b.Cuenta == request.Cuenta);
                // A boca without configuration gets a new row, numbered as the highest number plus
                // one, and is created active.
                if (cfg == null)
                {
                    cfg = new FaeBocacfgFila
                    {
                        Numero = (await ped.Bocas.MaxAsync(b => (int?)b.Numero) ?? 0) + 1,
                        Cuenta = request.Cuenta,
                        Activo = "S"
                    };
                    ped.Bocas.Add(cfg);
                }

                // Any initial day outside 1 to 5 becomes 2. For example, 0 is stored as 2 and 4
                // stays 4.
                cfg.Diaini = request.DiaInicial >= 1 && request.DiaInicial <= 5 ? request.DiaInicial : (short)2;
                // A zero or negative user clears the assigned user by storing null.
                cfg.Usuenc = request.UsuEncargado > 0 ? request.UsuEncargado : null;

                // The configuration row is saved before ReemplazarHijos runs, so it is already
                // stored and numbered at that point.
                await ped.SaveChangesAsync();

                await ReemplazarHijos(ped, request);

                // The response Id is the configuration row's number, not the account number.
                response.Id = cfg.Numero;
                return response;
            }
            catch (Exception ex)
            {
                // Errors from ReemplazarHijos also land here, even though the configuration row
                // itself may already be saved.
                MyLogger.logger.Error(ex, "Error en FaenasGestionPedidosService.GuardarBocaAsync");
                return FallarPorExcepcion<PedidoAccionResponseDTO>(response, ex, "No se pudo guardar la boca.");
            }
        }

        /// <summary>Devuelve la configuración global del pedido: reglas, disponibles y clientes.</summary>
        public async Task<PedidoConfigGlobalResponseDTO> ObtenerGlobalAsync()
        {
            // Read-only operation: every query uses AsNoTracking and nothing is saved.
            PedidoConfigGlobalResponseDTO response = new PedidoConfigGlobalResponseDTO { Success = true };
            try
            {
                await using SabioDbContext.SabioDbContext db = _sabioDbContextFactory.CreateDbContext(GetAlias());
                await using FaePedidosContext? ped = FaePedidosContext.Desde(db);
                if (ped == null)
                {
                    return FallarParametro<PedidoConfigGlobalResponseDTO>(response, "No se pudo abrir el catálogo de pedidos.");
                }

                (int minimo, int multiplo) = await CargarMinimoMultiploAsync(db);
                // Global availability rows are returned as day and form pairs only.
                List<FaeDispgloFila> global = await ped.Disponibles.AsNoTracking().ToListAsync();

                response.Config.Minimo = minimo;
                response.Config.Multiplo = multiplo;
                response.Config.Disponibles = global
                    .Select(d => new PedidoDisponibleDTO { DiaSemana = d.Diasem, Forma = d.Forped })
                    .ToList();
                // Only type 1 accounts are listed as clients, ordered by name, with the name
                // trimmed.
                response.Clientes = await db.Cuentas.AsNoTracking()
                    .Where(c => c.Tipo == 1)
                    .OrderBy(c => c.Nombre)
                    .Select(c => new PedidoClienteDTO { Cuenta = c.Numint, Numero = c.Numero, Nombre = c.Nombre.Trim() })
                    .ToListAsync();
            }
            catch (Exception ex)
            {
                // Logs the exception and replaces the success response with a failure carrying a
                // fixed message.
                MyLogger.logger.Error(ex, "Error en FaenasGestionPedidosService.ObtenerGlobalAsync");
                return FallarPorExcepcion<PedidoConfigGlobalResponseDTO>(response, ex, "No se pudo leer la configuración global.");
            }

            // Reached only when every read above succeeded.
            return response;
        }
    }
}
