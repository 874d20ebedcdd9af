/*
 * Works out which users an agenda event goes to, and a user's display name and email.
 * PersonasAsync expands each group into its member users, adds the listed people after checking
 * them, removes duplicates, falls back to the caller, caps the list at 60 and puts the caller
 * first. Errors come back as an empty list plus a Spanish message rather than as exceptions.
 * DatosContactoAsync opens its own context for the alias, while the list methods use the caller's
 * context.
 */
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Agenda;
using SabioDbContext;

namespace SabioAPI.Services.Agenda;

public sealed partial class AgendaService : ServiceErrorBase, IAgendaService
{
    private async Task<(string nombre, string? email)> DatosContactoAsync(
        short usuario,
        string alias)
    {
        using (SabioDbContext.SabioDbContext db = this.dbFactory.CreateDbContext(alias))
        {
            var yo = await db.Usuarios.AsNoTracking()
                .Where(x => x.Numero == usuario)
                .Select(x => new { x.Nombre, x.Email })
                .FirstOrDefaultAsync();

            // A missing user or a blank name gives a fallback, e.g. Nombre "  " for user 7 yields
            // "Usuario 7".
            string nombre = yo?.Nombre?.Trim() is string n && n.Length > 0 ? n : $"Usuario {usuario}";

            return (nombre, MailValido(yo?.Email));
        }
    }

    private async Task<(List<short> personas, string? error)> PersonasAsync(
        int usuario,
        IReadOnlyList<int> grupos,
        IReadOnlyList<int> personas,
        SabioDbContext.SabioDbContext db)
    {
        List<short> personasFinal = new List<short>();

        foreach (int c in grupos)
        {
            short grupo = (short)c;

            List<short> deEseGrupo = await (
                from ug in db.Usuxgru.AsNoTracking()
                join us in db.Usuarios.AsNoTracking() on ug.Usuari equals us.Numero
                where ug.Grupo == grupo && us.Habili != true
                select ug.Usuari).Distinct().ToListAsync();

            // An empty group fails early only when it is the sole input; otherwise it is skipped
            // and the total-empty check below catches it.
            if (deEseGrupo.Count == 0 && grupos.Count == 1 && personas.Count == 0)
            {
                return (new List<short>(), "Ese grupo no tiene usuarios habilitados.");
            }

            personasFinal.AddRange(deEseGrupo);
        }

        if (personas.Count > 0)
        {
            List<short> cortos = personas.Select((int x) => (short)x).ToList();
            List<short> habilitados = await db.Usuarios.AsNoTracking()
                .Where(x => cortos.Contains(x.Numero) && x.Habili != true)
                .Select(x => x.Numero)
                .ToListAsync();

            // One rejected person fails the whole request rather than being dropped.
            if (cortos.Any((short n) => !habilitados.Contains(n)))
            {
                return (new List<short>(), "Una de las personas no existe o está deshabilitada. Sacala y volvé a guardar.");
            }

            personasFinal.AddRange(cortos);
        }

        // Deduplicating before the limit check means someone in two groups counts once toward 60.
        personasFinal = personasFinal.Distinct().ToList();

        if (personasFinal.Count == 0)
        {
            if (grupos.Count > 0)
            {
                return (new List<short>(), "Esos grupos no tienen usuarios habilitados.");
            }
            // With no groups and no people, the event goes to the caller alone.
            personasFinal.Add((short)usuario);
        }

        if (personasFinal.Count > 60)
        {
            return (new List<short>(), $"Un mismo evento puede ir a {60} personas como máximo (sumando los grupos).");
        }

        // OrderBy is stable, so for caller 5 the list [3,5,9] becomes [5,3,9].
        return (personasFinal.OrderBy((short x) => x == usuario ? 0 : 1).ToList(), null);
    }

    private Task<(List<short> personas, string? error)> DestinosAsync(SabioDbContext.SabioDbContext db, IReadOnlyList<int> grupos, IReadOnlyList<int> personas, int usuario) =>
        PersonasAsync(usuario, grupos, personas, db);
}
