using System.Collections.Concurrent;
using System.Text.Json;
using Comunes;
using Microsoft.EntityFrameworkCore;
using SabioDbContext;

namespace SabioAPI.Services.MercadoLibre;

/// <summary>
/// Asegura que la entrada de Mercado Libre exista en el menú (USECASE) de cada cuenta.
///
/// Si queda una entrada con el formulario anterior, se RENOMBRA en lugar de crear
/// otra: es la misma fila, así que se conservan su código, su orden y sus permisos.
/// </summary>
public static class MercadoLibreMenu
{
    /// <summary>El caso de uso de Mercado Libre.</summary>
    public const string CasoUso = "MERCADOLIB";

    /// <summary>El formulario que abre esa entrada del menú.</summary>
    public const string Formulario = "MercadoLibre";

    /// <summary>El nombre anterior del formulario.</summary>
    public const string FormularioAnterior = "ABMPublicacionesMELI";

    private static readonly ConcurrentDictionary<string, List<string>> Codigos = new(StringComparer.OrdinalIgnoreCase);
    private static readonly ConcurrentDictionary<string, bool> Revisadas = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Verifica que la cuenta tenga su entrada en el menú. Si falta la INSERTA y, si
    /// quedan filas con el formulario anterior, las RENOMBRA y las vuelve a colgar;
    /// no guarda nada si ya está bien. Cachea por alias, así no consulta la base en
    /// cada llamada. Un error al guardar se registra y no se propaga.
    ///
    /// Devuelve si cambió algo.
    /// </summary>
    public static async Task<bool> AsegurarAsync(SabioDbContext.SabioDbContext db, string alias)
    {
        // An alias is checked once per process; a failed save also marks it, so the next attempt
        // only happens after a restart.
        if (Revisadas.ContainsKey(alias)) return false;

        try
        {
            // Both queries run against the account's database, so the result reflects the current
            // menu rather than a cached copy.
            var existe = await db.Usecase.AnyAsync(u => u.Formul == Formulario);
            var anterior = await db.Usecase.Where(u => u.Formul == FormularioAnterior).ToListAsync();

            // Ya tiene su entrada y no quedan filas viejas: nada que hacer.
            if (existe && anterior.Count == 0) { Revisadas[alias] = true; return false; }

            // Branch codes are loaded once so the Ventas and Gestion lookups run in memory; the
            // ordered fallback queries only when neither exists.
            var ramas = await db.Arbol.AsNoTracking().Select(a => a.Codigo).ToListAsync();

            // Se cuelga de Ventas; si no existe, de Gestion; si no, de la primera rama por orden.
            string? rama = ramas.FirstOrDefault(r => r == "Ventas")
                        ?? ramas.FirstOrDefault(r => r == "Gestion")
                        ?? await db.Arbol.AsNoTracking().OrderBy(a => a.Orden).Select(a => a.Codigo).FirstOrDefaultAsync();
            // An account without any ARBOL row is marked as checked, so it is not retried on later
            // calls.
            if (rama is null)
            {
                MyLogger.logger.Warning("Mercado Libre: {Alias} no tiene ramas de menú (ARBOL) donde colgar la app", alias);
                Revisadas[alias] = true;
                return false;
            }

            // Renaming keeps the row's code, order and permissions; when the new entry already
            // exists, the renamed rows are hidden so the menu does not show it twice.
            if (anterior.Count > 0)
            {
                // Renombrar, no duplicar. Si la entrada nueva ya existía, las
                // renombradas quedan ocultas.
                foreach (var u in anterior)
                {
                    u.Formul = Formulario;
                    u.Label = "Mercado Libre";
                    u.Descri = "Mercado Libre: ventas y publicaciones";
                    u.Image1 = "mercadolibre-color";
                    u.Rama = rama;
                    u.Esnodo = true;
                    // Each renamed row becomes its own node, keyed by its existing code rather
                    // than by CasoUso.
                    u.Nodo = u.Codigo;
                    u.Oculta = existe;
                }
                await db.SaveChangesAsync();
                Revisadas[alias] = true;
                // The code list was built before the change, so it is dropped and rebuilt on the
                // next CodigosAsync call.
                Codigos.TryRemove(alias, out _);
                return true;
            }

            // A new row is inserted only when there are no old rows, so CasoUso is never added
            // beside renamed entries.
            db.Usecase.Add(new UsecaseModel
            {
                Codigo = CasoUso,
                Descri = "Mercado Libre: ventas y publicaciones",
                Label = "Mercado Libre",
                Bloque = false,
                Rama = rama,
                Esnodo = true,
                Nodo = CasoUso,
                Formul = Formulario,
                Image1 = "mercadolibre-color",
                Oculta = false
            });

            await db.SaveChangesAsync();
            Revisadas[alias] = true;
            Codigos.TryRemove(alias, out _);
            return true;
        }
        catch (DbUpdateException ex)
        {
            // Se limpia el tracker para que el siguiente SaveChangesAsync no
            // reintente la misma carga.
            MyLogger.logger.Warning(ex, "Mercado Libre: no se creó la entrada del menú de {Alias} (¿ya existía?)", alias);
            // Without clearing, the failed entity stays tracked and any later SaveChangesAsync on
            // this context would try it again.
            db.ChangeTracker.Clear();
            Revisadas[alias] = true;
        }

        return false;
    }

    /// <summary>
    /// Los códigos de caso de uso que abren el formulario de Mercado Libre (el
    /// actual o el anterior), más el propio. Cacheado por alias.
    /// </summary>
    public static async Task<List<string>> CodigosAsync(SabioDbContext.SabioDbContext db, string alias)
    {
        // The cached list is returned as is and shared between callers, so it must not be
        // modified.
        if (Codigos.TryGetValue(alias, out var ya)) return ya;

        var codigos = await db.Usecase.AsNoTracking()
            .Where(u => u.Formul == Formulario || u.Formul == FormularioAnterior)
            .Select(u => u.Codigo)
            .ToListAsync();

        // El caso de uso propio va siempre.
        if (!codigos.Contains(CasoUso)) codigos.Add(CasoUso);
        // A concurrent first call may build and store its own list; the last write wins, and both
        // lists hold the same codes.
        Codigos[alias] = codigos;
        return codigos;
    }
}
