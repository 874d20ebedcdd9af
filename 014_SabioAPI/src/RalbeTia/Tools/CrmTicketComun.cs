using System.Globalization;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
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

    /// <summary>El agente del CRM del usuario que pide (por su UserId); (0, "") si no tiene.</summary>
    public static async Task<(int Numero, string Nombre)> AgenteDeQuienPideAsync(
        SabioDbContext.SabioDbContext db, HttpContext? http, CancellationToken ct)
    {
        if (!short.TryParse(http?.User?.Claims.FirstOrDefault(c => c.Type == "UserId")?.Value, out var usuario))
            return (0, string.Empty);
        var agente = await db.Crm_Agentes.AsNoTracking().Where(a => a.Usuario == usuario)
            .Select(a => new { a.Numero, a.Nombre }).FirstOrDefaultAsync(ct);
        return agente == null ? (0, string.Empty) : (agente.Numero, (agente.Nombre ?? string.Empty).Trim());
    }

    /// <summary>
    /// El agente por su nombre (igual sin mirar mayúsculas ni tildes; si no, el único que lo contiene).
    /// Si no hay uno solo, el error dice por qué.
    /// </summary>
    public static async Task<(int Numero, string Nombre, string? Error)> AgentePorNombreAsync(
        SabioDbContext.SabioDbContext db, string nombre, CancellationToken ct)
    {
        var agentes = await db.Crm_Agentes.AsNoTracking().Select(a => new { a.Numero, a.Nombre }).ToListAsync(ct);
        var buscado = Normalizar(nombre);
        var elegidos = agentes.Where(a => Normalizar(a.Nombre) == buscado).ToList();
        if (elegidos.Count == 0)
            elegidos = agentes.Where(a => Normalizar(a.Nombre).Contains(buscado)).ToList();
        if (elegidos.Count == 1)
            return (elegidos[0].Numero, (elegidos[0].Nombre ?? string.Empty).Trim(), null);
        return elegidos.Count == 0
            ? (0, string.Empty, $"no encontré al agente «{nombre}»")
            : (0, string.Empty, $"«{nombre}» puede ser {string.Join(", ", elegidos.Select(a => (a.Nombre ?? string.Empty).Trim()))}: decime cuál");
    }

    /// <summary>«Juan Pérez 351 555-1234» → («Juan Pérez», «3515551234»); sin 8 dígitos, sin teléfono.</summary>
    public static (string Nombre, string? Telefono) ParsearContacto(string texto)
    {
        var digitos = new string(texto.Where(char.IsAsciiDigit).ToArray());
        var nombre = new string(texto.Where(c => !char.IsAsciiDigit(c)).ToArray()).Trim(' ', '-', ',', '(', ')', '+', '/');
        return digitos.Length >= 8
            ? (string.IsNullOrWhiteSpace(nombre) ? digitos : nombre, digitos)
            : (texto.Trim(), null);
    }

    /// <summary>Si los dos teléfonos son el mismo: coinciden sus últimos 8 dígitos (sin prefijos de país ni de larga distancia).</summary>
    public static bool MismoTelefono(string? guardado, string? texto)
    {
        var a = new string((guardado ?? string.Empty).Where(char.IsAsciiDigit).ToArray());
        var b = new string((texto ?? string.Empty).Where(char.IsAsciiDigit).ToArray());
        return a.Length >= 8 && b.Length >= 8 && a[^8..] == b[^8..];
    }
}
