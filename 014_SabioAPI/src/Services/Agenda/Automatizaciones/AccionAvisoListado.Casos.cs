using Microsoft.EntityFrameworkCore;

namespace SabioAPI.Services.Agenda.Automatizaciones;

public abstract partial class AccionAvisoListado
{
    /// <summary>
    /// Los códigos de los casos de uso que abren <see cref="Formularios"/> en la empresa: tener
    /// permiso a uno de ellos alcanza para ver el aviso. Se leen una vez por empresa.
    /// </summary>
    private async Task<List<string>> CasosAsync(string alias)
    {
        lock (_casos)
            if (_casos.TryGetValue(alias, out List<string>? guardados)) return guardados;
        using SabioDbContext.SabioDbContext db = Db(alias);
        List<string> casos = (await db.Usecase.AsNoTracking().Where(u => u.Formul != null)
                .Select(u => new { u.Codigo, u.Formul }).ToListAsync())
            .Where(u => Formularios.Contains(u.Formul.Trim(), StringComparer.OrdinalIgnoreCase))
            .Select(u => u.Codigo.Trim())
            .ToList();
        lock (_casos) _casos[alias] = casos;
        return casos;
    }
}
