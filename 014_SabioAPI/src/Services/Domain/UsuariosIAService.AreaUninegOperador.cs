using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;

namespace SabioAPI.Services.Domain;

public sealed partial class UsuariosIAService : ServiceErrorBase, IUsuariosIAService
{
    /// <summary>
    /// Returns (0, 0) both when no operator is signed in and when no user row matches, so callers
    /// cannot tell those cases apart.
    /// </summary>
    private async Task<(short Area, short Unineg)> AreaUninegOperadorAsync(string alias, CancellationToken ct)
    {
        // Zero means no operator, so the lookup is skipped.
        var numero = OperadorNumero();
        if (numero == 0)
        {
            return (0, 0);
        }

        // Context comes per alias and is disposed here.
        await using var db = _dbFactory.CreateDbContext(alias);
        var fila = await db.Usuarios.AsNoTracking()
            .Where(u => u.Numero == numero)
            .Select(u => new { u.Area, u.Unineg })
            .FirstOrDefaultAsync(ct);

        return fila == null ? default : (fila.Area ?? 0, fila.Unineg ?? 0);
    }
}
