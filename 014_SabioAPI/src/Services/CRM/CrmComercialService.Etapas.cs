using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces.CRM;
using QuataTia.DTOs.CRM;
using SabioDbContext;

namespace SabioAPI.Services.CRM;

/// <summary>
/// Las etapas (estados de relación) de un tipo, como las deja el editor del planner.
/// </summary>
public partial class CrmComercialService : ServiceErrorBase, ICrmComercialService
{
    /// <summary>
    /// En una transacción: renombra las etapas que siguen, da de alta las nuevas con el número siguiente, pasa las tareas de
    /// las borradas a la etapa elegida y las borra. Devuelve los números de las etapas en el orden del editor.
    /// </summary>
    private static async Task<List<int>> GrabarEtapasAsync(SabioDbContext.SabioDbContext db, int tipo,
        Dictionary<int, CrmEtapaDTO> antes, List<CrmPlannerEtapaEdicionDTO> edicion, List<CrmPlannerEtapaBorradaDTO> borradas,
        List<(CrmPlannerEtapaEdicionDTO Et, string Nombre, int TipoAnt)> finales, CancellationToken ct)
    {
        db.ChangeTracker.Clear();
        await using var tx = await db.Database.BeginTransactionAsync(ct);
        var numeros = new List<int>();
        short siguiente = (short)((await db.Estados_Relaciones.MaxAsync(e => (short?)e.Numero, ct) ?? 0) + 1);
        foreach (var (et, nombre, _) in finales)
        {
            if (et.Numero > 0)
            {
                short numero = (short)et.Numero;
                if (antes[et.Numero].Nombre != nombre)
                    await db.Estados_Relaciones.Where(e => e.Numero == numero)
                        .ExecuteUpdateAsync(s => s.SetProperty(e => e.Nombre, nombre), ct);
                numeros.Add(et.Numero);
            }
            else
            {
                db.Estados_Relaciones.Add(new Estados_RelacionesModel { Numero = siguiente, Nombre = nombre });
                numeros.Add(siguiente++);
            }
        }
        await db.SaveChangesAsync(ct);

        foreach (var bor in borradas)
        {
            short numero = (short)bor.Numero, destino = (short)bor.MoverA;
            if (bor.MoverA > 0)
                await db.Mov_Relaciones.Where(m => m.Estado == numero)
                    .ExecuteUpdateAsync(s => s.SetProperty(m => m.Estado, destino), ct);
            await db.Estados_Relaciones.Where(e => e.Numero == numero).ExecuteDeleteAsync(ct);
        }

        await tx.CommitAsync(ct);
        db.ChangeTracker.Clear();
        return numeros;
    }

    /// <summary>
    /// La configuración del planner después de grabar las etapas del tipo: las borradas salen, las nuevas quedan
    /// del tipo y el orden del tipo es el del editor.
    /// </summary>
    private static void AjustarConfigEtapas(CrmPlannerConfigDTO cfg, int tipo, List<int> numeros, HashSet<int> fuera)
    {
        cfg.Etapas.RemoveAll(e => fuera.Contains(e.Numero));
        foreach (var numero in numeros.Where(n => cfg.Etapas.All(e => e.Numero != n)))
            cfg.Etapas.Add(new CrmPlannerEtapaDTO { Numero = numero, Tipo = tipo });
        cfg.Ordenes.RemoveAll(o => o.Tipo == tipo);
        foreach (var orden in cfg.Ordenes)
            orden.Etapas.RemoveAll(fuera.Contains);
        cfg.Ordenes.Add(new CrmPlannerOrdenTipoDTO { Tipo = tipo, Etapas = numeros.ToList() });
    }

    /// <summary>El nombre con que se muestra un responsable; sin nombre, «Responsable n».</summary>
    private static string Etiqueta(string? nombre, int numero) => Nombre(nombre, $"Responsable {numero}");
}
