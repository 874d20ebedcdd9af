/*
 * Copies one boca's weekly order schedule onto another boca, and holds helpers the rest of the
 * partial service uses to rewrite a boca's child rows, read one week's order and run the media
 * calculator. CopiarCronogramaBocaAsync checks both accounts and reads the source schedule,
 * falling back to the availability table when the source has no rows, plus the source's mandatory
 * forms. It then passes everything to GuardarCronogramaBocaAsync for the destination.
 * AplicarCalculo turns a screen response into calculator inputs and writes the results back onto
 * that same response.
 */
using Comunes;
using Microsoft.EntityFrameworkCore;
using QuataTia.Calculators.Faenas;
using QuataTia.DTOs.Faenas.Pedidos;
using SabioDbContext;

namespace SabioAPI.Services.Faenas;

// ProcesamientoPedidos (ped/*.p 01431):
// semana de trabajo Lun-Vie (qpeds/qpedh); pedido por boca y semana
public partial class FaenasGestionPedidosService : FaenasServiceBase, IFaenasGestionPedidosService
{
    // tab de encargado del DP11 copiar cronograma
    public async Task<PedidoAccionResponseDTO> CopiarCronogramaBocaAsync(CronogramaBocaCopiarRequestDTO request)
    {
        var response = new PedidoAccionResponseDTO { Success = true };

        // Zero or negative accounts mean no boca was chosen, and this is rejected before any
        // database work is done.
        if (request.CuentaOrigen <= 0 || request.CuentaDestino <= 0)
        {
            return FallarParametro(response, "Elegí la boca origen y la boca destino.");
        }

        // Copying a boca onto itself is refused.
        if (request.CuentaOrigen == request.CuentaDestino)
        {
            return FallarParametro(response, "La boca destino tiene que ser distinta de la origen.");
        }

        try
        {
            // The context and its wrapper are both disposed asynchronously when the try block
            // ends, on success or on exception.
            await using var db = _sabioDbContextFactory.CreateDbContext(this.GetAlias());
            await using var ped = FaePedidosContext.Desde(db);

            if (ped is null)
            {
                return FallarParametro(response, "No se pudo abrir el catálogo de pedidos.");
            }

            // origen: el cron exacto; si está vacío, el genérico del grupo
            var origen = await ped.Bocas.AsNoTracking()
                .FirstOrDefaultAsync(b => b.Cuenta == request.CuentaOrigen && b.Activo == "S");
            var destino = await ped.Bocas.AsNoTracking()
                .FirstOrDefaultAsync(b => b.Cuenta == request.CuentaDestino && b.Activo == "S");

            // Both bocas must exist with Activo "S". The source row is also needed later for the
            // destination's quality, which is Caldef when it is positive and otherwise 1; for
            // example, a Caldef of 0 gives 1.
            if (origen is null || destino is null)
            {
                return FallarParametro(response, "Las dos bocas tienen que estar habilitadas.");
            }

            // Source schedule rows are matched only by the source account.
            var cronOrigen = await ped.Cronogramas.AsNoTracking()
                .Where(c => c.Cuenta == request.CuentaOrigen).ToListAsync();
            var celdas = new List<PedidoDisponibleDTO>();
            // With source rows, each cell keeps its day, form and slaughter day. With none, every
            // row of Disponibles is loaded and DiaFaena is left unset.
            if (cronOrigen.Count > 0)
            {
                celdas = cronOrigen.Select(c => new PedidoDisponibleDTO
                {
                    DiaSemana = c.Diasem,
                    Forma = c.Forped,
                    DiaFaena = c.Diafae
                }).ToList();
            }
            else
            {
                var gen = await ped.Disponibles.AsNoTracking().ToListAsync();
                celdas = gen.Select(g => new PedidoDisponibleDTO
                {
                    DiaSemana = g.Diasem,
                    Forma = g.Forped
                }).ToList();
            }

            // multiplos obligatorios del origen
            var formasObligatorias = await ped.MultiplosObligatorios.AsNoTracking()
                .Where(x => x.Cuenta == request.CuentaOrigen)
                .Select(x => x.Forped).ToListAsync();

            // delegar al guardado cron del DP11
            return await this.GuardarCronogramaBocaAsync(new CronogramaBocaGuardarRequestDTO
            {
                Cuenta = request.CuentaDestino,
                Celdas = celdas,
                Calidad = origen.Caldef > 0 ? origen.Caldef : 1,
                FormasObligatorias = formasObligatorias
            });
        }
        catch (Exception ex)
        {
            // Any exception while reading or delegating is logged and turned into a failure
            // response, so the caller does not receive the exception.
            MyLogger.logger.Error(ex, "Error en FaenasGestionPedidosService.CopiarCronogramaBocaAsync");
            return FallarPorExcepcion(response, ex, "No se pudo copiar el cronograma.");
        }
    }

    // replace-all de los hijos en el mismo contexto
    private static async Task ReemplazarHijos(FaePedidosContext ped, PedidoBocaGuardarRequestDTO request)
    {
        int cuenta = request.Cuenta;

        // These removals are only queued. The inserts below are added to the same context, and the
        // single SaveChanges at the end stores deletes and inserts together.
        ped.BocaDias.RemoveRange(await ped.BocaDias.Where(x => x.Cuenta == cuenta).ToListAsync());
        ped.BocaFormas.RemoveRange(await ped.BocaFormas.Where(x => x.Cuenta == cuenta).ToListAsync());
        ped.BocaCalidades.RemoveRange(await ped.BocaCalidades.Where(x => x.Cuenta == cuenta).ToListAsync());
        ped.Bloqueos.RemoveRange(await ped.Bloqueos.Where(x => x.Cuenta == cuenta).ToListAsync());

        // Numero is assigned by hand from the table-wide maximum, read from the database, so rows
        // queued for removal still count. For example, a maximum of 40 makes the new rows 41 and
        // 42, and an empty table starts at 1.
        int numero = await ped.BocaDias.MaxAsync(x => (int?)x.Numero) ?? 0;
        // Days are de-duplicated and limited to 1–5 (Monday to Friday); [1, 1, 3, 7] inserts days
        // 1 and 3.
        foreach (short dia in request.Dias.Distinct().Where(d => d >= 1 && d <= 5))
        {
            ped.BocaDias.Add(new FaeBocadiaFila { Numero = ++numero, Cuenta = cuenta, Diasem = dia });
        }

        numero = await ped.BocaFormas.MaxAsync(x => (int?)x.Numero) ?? 0;
        // Forms are de-duplicated, and zero or negative values are dropped.
        foreach (int forma in request.Formas.Distinct().Where(f => f > 0))
        {
            ped.BocaFormas.Add(new FaeBocaforFila { Numero = ++numero, Cuenta = cuenta, Forped = forma });
        }

        numero = await ped.BocaCalidades.MaxAsync(x => (int?)x.Numero) ?? 0;
        // Qualities follow the same rule as forms: distinct and positive only.
        foreach (int calidad in request.Calidades.Distinct().Where(c => c > 0))
        {
            ped.BocaCalidades.Add(new FaeBocacalFila { Numero = ++numero, Cuenta = cuenta, Calmed = calidad });
        }

        numero = await ped.Bloqueos.MaxAsync(x => (int?)x.Numero) ?? 0;
        // Blocks are filtered only by day. They are not de-duplicated, and their form is not
        // checked.
        foreach (var bloqueo in request.Bloqueos.Where(x => x.DiaSemana >= 1 && x.DiaSemana <= 5))
        {
            ped.Bloqueos.Add(new FaeBocablqFila
            {
                Numero = ++numero,
                Cuenta = cuenta,
                Diasem = bloqueo.DiaSemana,
                Forped = bloqueo.Forma
            });
        }

        await ped.SaveChangesAsync();
    }

    private static async Task<PedidoSemanaDTO> LeerPedidoAsync(FaePedidosContext ped, DateTime lunes, int cuenta)
    {
        // Semana must match lunes exactly. With no header, the DTO carries only the week and the
        // account.
        var dto = new PedidoSemanaDTO { Semana = lunes, Cuenta = cuenta };
        var cab = await ped.Cabeceras.AsNoTracking()
            .FirstOrDefaultAsync(c => c.Semana == lunes && c.Cuenta == cuenta);
        if (cab is null)
        {
            return dto;
        }

        // Lines belong to the header through Pedcab, which holds the header's Numero.
        var lineas = await ped.Lineas.AsNoTracking()
            .Where(l => l.Pedcab == cab.Numero).ToListAsync();
        dto.Lineas = lineas.Select(l => new PedidoLineaDTO
        {
            DiaSemana = l.Diasem,
            Forma = l.Forped,
            Calidad = l.Calmed,
            Cantidad = l.Cantid
        }).ToList();
        return dto;
    }

    // calculadora con datos del catálogo
    private static void AplicarCalculo(
        PedidoPantallaResponseDTO response,
        List<FaeForcompFila> comps,
        int? minimo = null,
        int? multiplo = null,
        IReadOnlyCollection<int>? obligatorias = null)
    {
        // A null collection of mandatory forms becomes an empty set, so no form is marked
        // mandatory.
        var oblig = obligatorias != null
            ? obligatorias.ToHashSet()
            : [];
        // día de faena de origen por día y forma
        var origen = (response.Origenes ?? new List<PedidoDisponibleDTO>())
            .Where(o => o.DiaSemana >= 1 && o.DiaSemana <= 5 && o.Forma > 0)
            .GroupBy(o => (o.DiaSemana, o.Forma))
            .ToDictionary(g => g.Key, g => g.First().DiaFaena);
        // The dictionary above keeps the first DiaFaena for each (day, form) pair among valid
        // origins. A line with no match, or with a null DiaFaena, gets 0; for example, a line for
        // day 2 and form 5 takes 3 if an origin with day 2 and form 5 has DiaFaena 3.
        var cantidades = new List<PedidoCantidadDia>();
        cantidades.AddRange(response.Pedido.Lineas.Select(l => new PedidoCantidadDia
        {
            DiaSemana = l.DiaSemana,
            Forma = l.Forma,
            Calidad = l.Calidad,
            Cantidad = l.Cantidad,
            DiaFaena = origen.TryGetValue((l.DiaSemana, l.Forma), out var dia) ? dia.GetValueOrDefault() : (short)0
        }));

        var reglas = new List<PedidoFormaRegla>();
        // A form rule is flagged mandatory when its Id is in the mandatory set.
        reglas.AddRange(response.Formas.Select(f => MapFormaRegla(f, oblig.Contains(f.Id))));

        var complementos = new List<PedidoComplementoRegla>();
        complementos.AddRange(comps.Select(c => new PedidoComplementoRegla
        {
            FormaOrigen = c.Forori,
            Grupo = c.Grupo,
            FormaAlternativa = c.Foralt
        }));

        // A non-null minimo or multiplo argument overrides the response's own value; null falls
        // back to response.Minimo or response.Multiplo.
        var resultado = PedidoMediasCalculator.Calcular(
            cantidades,
            reglas,
            complementos,
            minimo ?? response.Minimo,
            multiplo ?? response.Multiplo,
            response.MediasPedidas);

        // Results replace the response's previous errors, warnings and totals instead of being
        // added to them.
        response.Errores = resultado.Errores;
        response.Advertencias = resultado.Advertencias;
        response.FormasError = resultado.FormasError;
        response.MediasPorDia = resultado.MediasPorDia;
        response.TotalMedias = resultado.TotalMedias;
    }
}
