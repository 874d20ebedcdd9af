using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces.CRM;
using QuataTia.DTOs.CRM;
using SabioDbContext;

namespace SabioAPI.Services.CRM;

public partial class CrmComercialService : ServiceErrorBase, ICrmComercialService
{
    /// <summary>
    /// Catálogos del módulo comercial: lo del compromiso (tipos, etapas,
    /// responsables) más lo del planner (estados, motivos).
    /// </summary>
    public async Task<CrmComercialCatalogosDTO> ArmarCatalogosAsync(SabioDbContext.SabioDbContext db, string? alias, CancellationToken ct)
    {
        Catalogos cats = await LeerCatalogosAsync(db, ct);

        List<CrmOpcionDTO> responsables = cats.Responsables
            .Where(x => !CrmPlannerCompromiso.EsComodin(x.Value.Nombre))
            .Select(x => new CrmOpcionDTO(x.Key, Etiqueta(x.Value.Nombre, x.Key)))
            .ToList();

        // The set is built from every responsible, wildcard entries included, so a user whose name
        // matches even a hidden wildcard is never added below.
        HashSet<string> yaEstan = [.. cats.Responsables.Values.Select(x => x.Nombre)];
        // Habili != true also keeps users whose flag is null; only Numero above zero qualifies.
        var usuarios = await db.Usuarios.AsNoTracking()
            .Where(u => u.Habili != true && u.Numero > 0)
            .Select(u => new { u.Numero, u.Nombre }).ToListAsync(ct);
        // Duplicates are detected by name, not by number, so a user already listed under another
        // key is skipped. A user not yet responsible goes with the number negated, as
        // AltaResponsableAsync takes it, so it cannot be read as a responsible's number.
        responsables.AddRange(usuarios.Where(u => !yaEstan.Contains(u.Nombre))
            .Select(u => new CrmOpcionDTO(-u.Numero, u.Nombre)));

        List<CrmOpcionDTO> estados = cats.Estados
            .Select(e => new CrmOpcionDTO(e.Key, e.Value)).ToList();

        // Conteo por estado de TODO el universo (no sólo lo visible en pantalla).
        var conteos = await db.Mov_Relaciones.AsNoTracking()
            .GroupBy(m => m.Estado)
            .Select(g => new { Estado = g.Key, Cantidad = g.Count() }).ToListAsync(ct);
        // The group for a null state is dropped; keys stay unique because each state forms one
        // group.
        Dictionary<int, int> porEstado = conteos
            .Where(x => x.Estado != null).ToDictionary(x => (int)x.Estado, x => x.Cantidad);

        CrmPlannerConfigDTO config = CrmPlannerConfigStore.Leer(_dbFactory, alias);
        // porEstado counts every record in every state, not only those shown on screen.
        List<CrmEtapaDTO> etapas = CrmEtapas.Resolver(cats.Tipos, estados, config.Etapas, porEstado);

        return new CrmComercialCatalogosDTO
        {
            Tipos = cats.Tipos,
            Estados = estados,
            Etapas = etapas,
            Ordenes = CrmEtapas.Ordenes(config.Ordenes, etapas),
            Responsables = responsables.OrderBy(r => r.Nombre, StringComparer.CurrentCultureIgnoreCase).ToList(),
            Motivos = cats.Motivos.Select(m => new CrmOpcionDTO(m.Key, m.Value)).ToList(),
            Usuarios = usuarios.Where(u => !string.IsNullOrWhiteSpace(u.Nombre))
                .Select(u => new CrmOpcionDTO(u.Numero, u.Nombre))
                .OrderBy(x => x.Nombre, StringComparer.CurrentCultureIgnoreCase).ToList()
        };
    }
}
