using Microsoft.EntityFrameworkCore;
using SabioAPI.Services.Domain;
using SabioDbContext;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// La cuenta de un cliente del CRM como la dijo el usuario: por nombre o nombre de fantasía y, con
/// <c>conNumeros</c>, también por CUIT, número de cuenta o NUMINT.
/// </summary>
public static class CrmCuentaBusqueda
{
    private const int Tope = 20;

    public static async Task<List<(int Numint, string Nombre)>> BuscarAsync(
        SabioDbContext.SabioDbContext db, string texto, bool conNumeros, CancellationToken ct)
    {
        var pista = texto.Trim();
        var digitos = new string(pista.Where(char.IsAsciiDigit).ToArray());
        List<int> ids;
        // Sólo dígitos (con guiones, puntos o espacios de un CUIT): NUMINT, número de cuenta o CUIT.
        if (conNumeros && digitos.Length > 0 && pista.All(c => char.IsAsciiDigit(c) || c is '-' or '.' or ' '))
        {
            int? numero = int.TryParse(digitos, out var n) ? n : null;
            ids = await db.Cuentas.AsNoTracking()
                .Where(c => c.Numint == numero || c.Numero == numero || c.Cuit == digitos || c.Cuit == pista)
                .OrderBy(c => c.Numint == numero ? 0 : 1)
                .Select(c => c.Numint)
                .Take(Tope)
                .ToListAsync(ct);
        }
        else
        {
            (ids, _) = await CuentasPorNombre.BuscarAsync(db.Cuentas.AsNoTracking(), pista, Tope, ct);
        }

        var nombres = await db.Cuentas.AsNoTracking().Where(c => ids.Contains(c.Numint))
            .Select(c => new { c.Numint, c.Nombre })
            .ToDictionaryAsync(c => c.Numint, c => c.Nombre, ct);
        return [.. ids.Where(nombres.ContainsKey).Select(id => (id, nombres[id] ?? string.Empty))];
    }
}
