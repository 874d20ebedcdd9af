/*
 * Maps a relation's funnel stage to "escribio", "calificado" or "compro", using stages only when
 * the relation has the sales type.
 */
using QuataTia.DTOs.CRM;

namespace SabioAPI.Services.CRM;

public static class CrmAnunciosEtapas
{
    public static string Estado(int tipoVentas, IReadOnlyList<CrmEmbudoEtapaDTO> etapas, int tipoRelacion, int estado)
    {
        if (tipoVentas <= 0 || tipoRelacion != tipoVentas)
            return "escribio";

        var actual = -1;
        // Keeps the last matching stage, so a duplicated Numero resolves to the later index.
        for (int i = 0; i < etapas.Count; i++)
            if (etapas[i].Numero == estado)
                actual = i;
        if (actual < 0)
            return "escribio";

        var etapa = etapas[actual];
        if (CrmVenta.Cobrada(etapa.Nombre))
            return "compro";

        var calificada = -1;
        for (int i = 0; i < etapas.Count && calificada < 0; i++)
            if (etapas[i].Nombre.Contains("Calificad", StringComparison.OrdinalIgnoreCase))
                calificada = i;
        // Without a stage named like "Calificad", index 1 becomes the threshold.
        if (calificada < 0)
            calificada = 1;

        // With the threshold 1, a relation at index 0 gives "escribio".
        return actual < calificada || CrmVenta.Perdida(etapa.Nombre)
            ? "escribio"
            : "calificado";
    }
}
