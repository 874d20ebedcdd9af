/*
 * Handles opportunity state changes, closing opportunities and editing the planner stages of a
 * relationship type, all by writing directly to the tenant database picked by alias. Each method
 * checks permissions first, then opens its own context. The two opportunity methods write with
 * ExecuteUpdateAsync and then reload the opportunity. Saving stages checks the whole edit before
 * any write, runs the write under a numbering lock, then updates the planner config and publishes
 * a live event.
 */
using Comunes;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces.CRM;
using QuataTia.DTOs.CRM;
using QuataTia.DTOs.Reportes;
using SabioDbContext;
using System.Text.Json;

namespace SabioAPI.Services.CRM;

public partial class CrmComercialService : ServiceErrorBase, ICrmComercialService
{
    /// <summary>
    /// Mueve la oportunidad a otro estado. Si el estado nuevo es de cierre y no estaba
    /// cerrada, la cierra ahora; si deja de ser de cierre, la vuelve a abrir.
    /// </summary>
    public async Task<CrmOportunidadDTO> CambiarEstadoAsync(string alias, int numero, int estado, CancellationToken ct = default)
    {
        await ExigirPermisoAsync(alias, PermisoModificacion, "mover oportunidades de estado");
        await _acceso.ExigirEditarAsync(alias, numero, ct);
        await using var db = _dbFactory.CreateDbContext(alias);

        var nuevo = await ValidarEstadoAsync(db, estado, ct);

        var actual = await Base(db).FirstOrDefaultAsync(f => f.Numero == numero, ct)
            ?? throw new KeyNotFoundException($"No existe la oportunidad {numero}.");

        var debeCerrar = await EsDeCierreAsync(db, alias, nuevo, ct);
        // Fecrea null means the opportunity is open, so the close date is set only on the
        // open-to-closing transition. Moving from one closing state to another falls to the last
        // branch and keeps the original close date and time.
        if (debeCerrar && actual.Fecrea == null)
        {
            var ahora = DateTime.Now;
            await db.Mov_Relaciones.Where(m => m.Numero == numero).ExecuteUpdateAsync(s => s
                .SetProperty(m => m.Estado, nuevo)
                .SetProperty(m => m.Fecrea, ahora.Date)
                .SetProperty(m => m.Horrea, Hora(ahora)), ct);
        }
        else if (!debeCerrar && actual.Fecrea != null)
        {
            await db.Mov_Relaciones.Where(m => m.Numero == numero).ExecuteUpdateAsync(s => s
                .SetProperty(m => m.Estado, nuevo)
                .SetProperty(m => m.Fecrea, (DateTime?)null)
                .SetProperty(m => m.Horrea, (TimeSpan?)null), ct);
        }
        else
        {
            await db.Mov_Relaciones.Where(m => m.Numero == numero).ExecuteUpdateAsync(s => s
                .SetProperty(m => m.Estado, nuevo), ct);
        }

        // ExecuteUpdateAsync goes straight to the database and does not refresh the entity already
        // loaded, so the result is read again rather than built from actual.
        return await ConPermisosAsync(alias, await ObtenerInternoAsync(db, numero, ct), ct)
            ?? throw new KeyNotFoundException($"No existe la oportunidad {numero}.");
    }

    /// <summary>
    /// Cierra la oportunidad: graba la fecha y la hora en que se realizó, la solución
    /// y el estado en el que queda. El permiso de cerrar es MODIMOVREL.
    /// </summary>
    public async Task<CrmOportunidadDTO> MarcarRealizadaAsync(string alias, int numero, CrmOportunidadRealizarDTO dto, CancellationToken ct = default)
    {
        await ExigirPermisoAsync(alias, PermisoModificacion, "cerrar oportunidades");
        await _acceso.ExigirEditarAsync(alias, numero, ct);
        await using var db = _dbFactory.CreateDbContext(alias);

        var actual = await Base(db).FirstOrDefaultAsync(f => f.Numero == numero, ct)
            ?? throw new KeyNotFoundException($"No existe la oportunidad {numero}.");

        // Realizada lets the caller backdate the close; Fecrea keeps only the date part and Horrea
        // gets its time through Hora.
        var cuando = dto.Realizada ?? DateTime.Now;
        var fecrea = (DateTime?)cuando.Date;
        var horrea = Hora(cuando);
        // A blank or whitespace solution keeps the current text instead of wiping it.
        var solucion = string.IsNullOrWhiteSpace(dto.Solucion) ? actual.Solucion : Texto(dto.Solucion);
        // El estado en el que queda la oportunidad, si lo eligió; si no vino, queda como estaba.
        short estado;
        if (dto.Estado.HasValue)
        {
            var elegido = await ValidarEstadoAsync(db, dto.Estado.Value, ct);
            estado = elegido;
        }
        else
        {
            estado = actual.Estado ?? 0;
        }
        // With no state sent and a null stored state, estado becomes 0 and the call is refused
        // here, before anything is written.
        if (estado <= 0)
            throw new InvalidOperationException("Elegí el estado en el que queda la oportunidad.");

        await db.Mov_Relaciones.Where(m => m.Numero == numero).ExecuteUpdateAsync(s => s
            .SetProperty(m => m.Fecrea, fecrea)
            .SetProperty(m => m.Horrea, horrea)
            .SetProperty(m => m.Dessol, solucion)
            .SetProperty(m => m.Estado, estado), ct);

        return await ConPermisosAsync(alias, await ObtenerInternoAsync(db, numero, ct), ct)
            ?? throw new KeyNotFoundException($"No existe la oportunidad {numero}.");
    }

    /// <summary>
    /// Replaces the stage list of one relationship type: entries with Numero above 0 edit existing
    /// stages, any other Numero adds one, and Borradas removes stages, with MoverA naming where
    /// their tasks go.
    /// </summary>
    public async Task<CrmComercialCatalogosDTO> GuardarEtapasAsync(string alias, int tipo, CrmPlannerEtapasGuardarDTO pedido, CancellationToken ct = default)
    {
        await _acceso.ExigirDirigirTodoAsync(alias, "cambiar las etapas", ct);
        await using var db = _dbFactory.CreateDbContext(alias);

        var catalogos = await ArmarCatalogosAsync(db, alias, ct);
        var tipoEl = catalogos.Tipos.FirstOrDefault(t => t.Numero == tipo)
            ?? throw new InvalidOperationException("Elegí el tipo de relación.");

        var antes = CrmEtapas.DelTipo(catalogos, tipo).ToDictionary(e => e.Numero);
        var edicion = pedido.Etapas ?? new();
        var borradas = pedido.Borradas ?? new();

        if (edicion.Count == 0) throw new InvalidOperationException("Dejá al menos una etapa.");
        if (edicion.Count > 25)
            throw new InvalidOperationException($"Son muchas etapas: hasta {25} por tipo.");
        // Only existing numbers are checked for repeats, because new stages all carry a Numero of
        // 0 or below.
        if (edicion.Where(e => e.Numero > 0).GroupBy(e => e.Numero).Any(g => g.Count() > 1))
            throw new InvalidOperationException("Una etapa aparece dos veces: volvé a abrir el editor.");

        // A number the server no longer has for this type means the editor worked on an old copy,
        // so the save is refused.
        if (edicion.Any(e => e.Numero > 0 && !antes.ContainsKey(e.Numero)) || borradas.Any(b => !antes.ContainsKey(b.Numero)))
            throw new InvalidOperationException("Las etapas cambiaron mientras las editabas: volvé a abrir el editor.");

        var prefijoNuevo = CrmEtapas.Prefijo(tipoEl.Nombre);
        var finales = new List<(CrmPlannerEtapaEdicionDTO Et, string Nombre, int TipoAnt)>();
        foreach (var et in edicion)
        {
            // Any prefix the user typed is stripped, so the stored prefix comes only from the code
            // below.
            var solo = CrmEtapas.SinPrefijo(FirebirdIso88591Text.Sanear(et.Nombre ?? string.Empty).Trim());
            if (solo.Length == 0) throw new InvalidOperationException("Poné un nombre a cada etapa.");

            var prev = et.Numero > 0 ? antes[et.Numero] : null;
            // An existing stage keeps its own prefix, while a new one takes the type's prefix;
            // with no prefix the bare name is stored.
            var prefijo = prev == null ? prefijoNuevo : CrmEtapas.Prefijo(prev.Nombre);
            var final = prefijo == null ? solo : $"{prefijo}.{solo}";
            // The limit counts the prefix and the dot. With a three-letter prefix the overhead is
            // 4, so the message allows 36 letters.
            if (final.Length > 40)
                throw new InvalidOperationException($"«{solo}» es muy largo: hasta {40 - (final.Length - solo.Length)} letras.");

            // TipoAnt keeps the stage's previous type, or the current type for new stages.
            finales.Add((et, final, prev?.Tipo ?? tipo));
        }
        // Names are compared without prefix through ClaveNombre, so two stages that differ only in
        // prefix still count as duplicates.
        var duplicada = finales.GroupBy(f => ClaveNombre(CrmEtapas.SinPrefijo(f.Nombre))).FirstOrDefault(g => g.Count() > 1);
        if (duplicada != null)
            throw new InvalidOperationException($"Hay dos etapas que se llaman «{CrmEtapas.SinPrefijo(duplicada.First().Nombre)}».");

        var conservadas = edicion.Where(e => e.Numero > 0).Select(e => e.Numero).ToHashSet();
        foreach (var bor in borradas)
        {
            var et = antes[bor.Numero];
            // Tasks may only move to a stage that exists and is kept; a new or deleted stage is
            // not a valid target.
            if (et.Tareas > 0 && (bor.MoverA <= 0 || !conservadas.Contains(bor.MoverA)))
                throw new InvalidOperationException($"«{et.Etiqueta}» tiene {et.Tareas} tareas: elegí a qué etapa pasan.");
        }

        List<int> numeros;
        try
        {
            // The lock stays held for the whole write, and the execution strategy can rerun
            // GrabarEtapasAsync as one unit.
            using var _borrado = await CrmNumeracionCandado.TomarAsync(alias, ct);
            numeros = await db.Database.CreateExecutionStrategy().ExecuteAsync(
                () => GrabarEtapasAsync(db, tipo, antes, edicion, borradas, finales, ct));
        }
        catch (DbUpdateException error)
        {
            MyLogger.logger.Warning(error, "CRM Planner: no se pudieron grabar las etapas del tipo {Tipo} en {Alias}", tipo, alias);
            throw new InvalidOperationException("No se pudo borrar una etapa: otra parte del sistema la usa. Pasá sus tareas a otra y dejala sin usar.");
        }

        var fuera = borradas.Select(b => b.Numero).ToHashSet();
        // The planner config is adjusted only after the write succeeds, using the numbers it
        // returned and the set of removed stages.
        await CrmPlannerConfigStore.CambiarAsync(_dbFactory, alias, cfg => AjustarConfigEtapas(cfg, tipo, numeros, fuera), ct);

        // The user id falls back to 0 when the claim is missing or not an integer.
        var usuario = int.TryParse(_http.HttpContext?.User.FindFirst("UserId")?.Value, out var id) ? id : 0;
        // Numero 0 points at no single opportunity, so listeners get a general change notice for
        // this alias.
        _enVivo.Publicar(alias, new CrmPlannerEventoDTO { Numero = 0, Usuario = usuario });

        return await ArmarCatalogosAsync(db, alias, ct);
    }
}
