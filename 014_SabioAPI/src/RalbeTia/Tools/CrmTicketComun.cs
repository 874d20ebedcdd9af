using System.Globalization;
using System.Text;
using SabioAPI.Interfaces.CRM;
using QuataTia.DTOs.CRM;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Lo que comparten quienes abren tickets del CRM: el motivo por su nombre y el estado con que nace.
/// </summary>
public static class CrmTicketComun
{
    /// <summary>
    /// El motivo como lo dijo (sin mirar mayúsculas ni tildes; si no hay uno igual, el único que lo
    /// contiene) con su tipo de relación. Si no está, el motivo «Sin asignar» o el primero, y
    /// <c>Encontrado</c> en false.
    /// </summary>
    public static async Task<(int TipoRelacion, int Motivo, string NombreMotivo, bool Encontrado)> MotivoAsync(
        ICRMTicketsService tickets, string alias, string? tipo)
    {
        var motivos = await tickets.ObtenerMotivosAsync(alias);
        if (!string.IsNullOrWhiteSpace(tipo))
        {
            var buscado = Normalizar(tipo);
            var elegido = motivos.FirstOrDefault(m => Normalizar(m.Nombre) == buscado);
            if (elegido == null)
            {
                var parciales = motivos.Where(m => Normalizar(m.Nombre).Contains(buscado)).ToList();
                elegido = parciales.Count == 1 ? parciales[0] : null;
            }
            if (elegido != null)
                return (elegido.Tiporelacion ?? 0, elegido.Numero, elegido.Nombre, true);
        }

        var porDefecto = motivos.FirstOrDefault(m => Normalizar(m.Nombre) == "sin asignar") ?? motivos.FirstOrDefault();
        return porDefecto == null
            ? (0, 0, string.Empty, false)
            : (porDefecto.Tiporelacion ?? 0, porDefecto.Numero, porDefecto.Nombre, false);
    }

    /// <summary>El estado con que nace un ticket del tipo de relación: el primero de los suyos (o de todos, si el tipo no tiene).</summary>
    public static async Task<int> EstadoInicialAsync(ICRMTicketsService tickets, string alias, int tipoRelacion)
    {
        var estados = tipoRelacion > 0 ? await tickets.ObtenerEstadosAsync(alias, tipoRelacion) : [];
        if (estados.Count == 0)
            estados = await tickets.ObtenerEstadosAsync(alias);
        return estados.OrderBy(e => e.Numero).Select(e => e.Numero).FirstOrDefault();
    }

    /// <summary>Texto para comparar nombres: recortado, en minúsculas y sin tildes.</summary>
    public static string Normalizar(string? texto)
    {
        var descompuesto = (texto ?? string.Empty).Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(descompuesto.Length);
        foreach (var c in descompuesto)
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                sb.Append(c);
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }
}
