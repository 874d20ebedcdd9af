namespace SabioAPI.Services.CRM;

/// <summary>
/// A quién se compromete una tarea del planner: los responsables comodín («Todos», «Sin asignar», los que
/// empiezan con «*») no son una persona y no se ofrecen para asignar.
/// </summary>
public static class CrmPlannerCompromiso
{
    /// <summary>Si el nombre del responsable es un comodín y no una persona.</summary>
    public static bool EsComodin(string? nombre)
    {
        var clave = CrmComercialService.ClaveNombre(nombre ?? string.Empty);
        return clave.Length == 0 || clave.StartsWith('*')
            || clave is "TODOS" or "NADIE" or "SIN ASIGNAR" or "SIN RESPONSABLE" or "(SIN RESPONSABLE)";
    }
}
