using QuataTia.DTOs.CRM;
using SabioDbContext;

namespace SabioAPI.Contracts.CRM;

/// <summary>
/// Cuenta (en el sentido de relaciones) ↔ entidad de <c>Cuentas</c> por nombre,
/// que es como las escriben LrelCreation/LrelModification.
/// </summary>
internal static class CrmCuentaMap
{
    /// <summary>
    /// Returns null for a blank name, an unknown name or a non-positive key; when several accounts
    /// share the name, which one is returned is not fixed.
    /// </summary>
    internal static int? Numint(SabioDbContext.SabioDbContext db, string? nombre)
    {
        if (string.IsNullOrWhiteSpace(nombre))
        {
            return null;
        }

        int numint = db.Cuentas
            .Where(c => c.Nombre == nombre)
            .Select(c => c.Numint)
            .FirstOrDefault();

        // FirstOrDefault gives 0 when no row matches, so 0 and negatives both mean "no account".
        return numint <= 0 ? null : numint;
    }

    internal static string? Nombre(SabioDbContext.SabioDbContext db, int numint)
    => db.Cuentas.Where(c => c.Numint == numint).Select(c => c.Nombre).FirstOrDefault();

    /// <summary>Unifica las cuentas procedentes de su entidad, su formulario y su email.</summary>
    internal static IReadOnlyList<CrmCuenta> Combinar(
        IEnumerable<CrmCuenta> primarias, IEnumerable<CrmCuenta> secundarias)
    {
        // Keys compare ordinally, so ids differing only in case stay separate entries.
        var porClave = new Dictionary<string, CrmCuenta>(StringComparer.Ordinal);

        // Primaries come first, so on equal footing the primary entry wins and a later one only
        // replaces it while it lacks Numint.
        foreach (CrmCuenta cuenta in primarias.Concat(secundarias))
        {
            if (string.IsNullOrWhiteSpace(cuenta.Id))
            {
                continue;
            }

            // Prefiere referenciar a Cuentas; si no hay, la que traiga algo.
            if (!porClave.TryGetValue(cuenta.Id, out CrmCuenta actual) || actual.Numint is null)
            {
                porClave[cuenta.Id] = cuenta;
            }
        }

        return [.. porClave.Values];
    }
}
