/*
 * Fills in missing screen data for a company database, chosen by alias. One method grants the ABM
 * screen permissions a user asked for when those screens exist in USECASE, and remembers the codes
 * that have no screen. Another seeds the API's own screens into USECASE under a matching ARBOL
 * branch, then clears the tree, node and permission caches. A third creates a new voucher form
 * configuration and stores its five parameters. Both seeding paths keep per-alias memory in shared
 * dictionaries, so repeated calls skip codes already settled.
 */
using Comunes;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Configuration;
using QuataTia.DTOs;
using QuataTia.DTOs.Configuration;
using SabioDbContext;
using System.Collections.Concurrent;

namespace SabioAPI.Services
{
    public partial class SistemaConfigService : ISistemaConfigService
    {
        // ✅ 🔵 Métodos principales 🔵 //
        /// <summary>
        /// Da de alta los permisos de las pantallas de ABM que faltan entre los códigos pedidos.
        /// Devuelve true si agregó alguno.
        /// </summary>
        private async Task<bool> AutorizarPantallasDeAbmAsync(PermisosDelUsuario propios, string? alias, IEnumerable<string> codigos)
        {
            // Without an alias there is no database to open and no cache key, so nothing is
            // granted.
            if (string.IsNullOrEmpty(alias)) return false;

            // Per-alias set of codes already known to have no screen, compared without case, so
            // those lookups are skipped on later calls.
            var ausentes = _sinPantalla.GetOrAdd(alias, _ => new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase));
            // Codes are normalized first, and those that normalize to null are dropped. Duplicates
            // that differ only in case collapse into one entry.
            var pendientes = codigos
                .Select(ApiUseCaseAuthorization.NormalizeCodigoUseCase10)
                .Where(c => c is not null && !ausentes.ContainsKey(c))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (pendientes.Count == 0) return false;

            bool seAgrego = false;
            try
            {
                List<(string Codigo, string Descri, string Rama)> catalogo;
                // A separate context is opened for this alias and disposed once the catalogue is
                // read, before any permission is inserted.
                using (var db = _sabioDbContextFactory.CreateDbContext(alias))
                {
                    var formularios = await db.Usecase.AsNoTracking()
                        .Where(u => u.Formul != null && u.Formul != "")
                        .Select(u => new { u.Codigo, u.Formul, u.Label, u.Descri, u.Rama })
                        .ToListAsync();

                    // The ABM form filter runs in memory after loading. The label wins over the
                    // description when it has text, and every field is trimmed.
                    catalogo = formularios
                        .Where(u => FormulariosDeAbm.Contains((u.Formul ?? string.Empty).Trim()))
                        .Select(u => (Codigo: (u.Codigo ?? string.Empty).Trim(),
                                      Descri: string.IsNullOrWhiteSpace(u.Label) ? (u.Descri ?? string.Empty).Trim() : u.Label.Trim(),
                                      Rama: (u.Rama ?? string.Empty).Trim()))
                        .ToList();
                }

                foreach (string codigo in pendientes)
                {
                    // The first permission definition whose prefix starts the code sets the prefix
                    // and the button text. If none matches, First throws, and the catch below
                    // returns false.
                    var visible = PermisosDeAbm.First(p => codigo.StartsWith(p.Prefijo, StringComparison.OrdinalIgnoreCase));
                    string prefijo = visible.Prefijo;
                    string botones = visible.Botones;

                    // A screen matches when the code derived from its prefix and its USECASE code
                    // equals the requested code. With no match the tuple is default, so its Codigo
                    // is null.
                    var pantalla = catalogo.FirstOrDefault(p => ObjAbmPermisos.DerivarCodigo(prefijo, p.Codigo).Equals(codigo, StringComparison.OrdinalIgnoreCase));
                    if (pantalla.Codigo is null)
                    {
                        // Stored as absent so later calls filter this code out at the start.
                        ausentes[codigo] = 0; // no está la pantalla: nada que agregar
                        continue;
                    }

                    // The permission text is the button list, a space, then the screen
                    // description.
                    await AltaDePermisoAsync(alias, codigo.ToUpperInvariant(), $"{botones} {pantalla.Descri}", pantalla.Rama);
                    seAgrego = true;
                }
            }
            catch (Exception ex)
            {
                // Any failure returns false, even if some permissions were added before it.
                MyLogger.logger.Warning(ex, "No se pudieron dar de alta los permisos de ABM que faltan en {Alias}", alias);
                return false;
            }

            return seAgrego;
        }

        /// <summary>
        /// Da de alta en USECASE las pantallas de la API que le falten a la empresa, colgadas de la primera rama de ARBOL
        /// que les corresponda. No pisa las que la empresa ya tiene armadas, y una empresa a la que ya se preparó una vez
        /// no se toca más. Las de la tienda B2B solo van si la empresa tiene esa edición en su árbol.
        /// </summary>
        public async Task SembrarPantallasDeApiAsync(string? alias, SabioDbContext.SabioDbContext db)
        {
            // Keys are alias, "|", code. Screens already seeded for this alias in this process are
            // skipped.
            var pantallas = PantallasDeLaApi.Todas.Where(p => !_pantallasAseguradas.ContainsKey(alias + "|" + p.Codigo)).ToList();
            if (pantallas.Count == 0) return;

            try
            {
                // Here the flag only records whether any screen needs the B2B store. It is then
                // set true when no node USECASE hangs from an ARBOL branch of the B2BWeb edition.
                bool sinTiendaB2B = pantallas.Any(p => p.ConTiendaB2B);
                if (sinTiendaB2B)
                {
                    sinTiendaB2B = !await (from u in db.Usecase.AsNoTracking()
                                           join a in db.Arbol.AsNoTracking() on u.Rama equals a.Codigo
                                           where (u.Esnodo ?? false) == true && a.Edicio == "B2BWeb"
                                           select u.Codigo).AnyAsync();
                }
                // B2B screens dropped here are not marked as seeded, so they are checked again on
                // a later call.
                if (sinTiendaB2B) pantallas = pantallas.Where(p => !p.ConTiendaB2B).ToList();
                if (pantallas.Count == 0) return;

                var codigos = pantallas.Select(p => p.Codigo).ToList();
                // Loaded with tracking so edits to existing rows are saved. Keys are trimmed
                // codes, compared without case.
                var existentes = (await db.Usecase.Where(u => codigos.Contains(u.Codigo)).ToListAsync())
                    .ToDictionary(u => u.Codigo.Trim(), StringComparer.OrdinalIgnoreCase);

                // Branches come in ARBOL order. For each prefix in the screen's own order, the
                // first branch that starts with it is taken. If no prefix matches, the first
                // branch overall is used. Example: prefixes [VEN, CLI] against [ADM01, CLI02,
                // VEN05] give VEN05.
                var ramas = (await db.Arbol.AsNoTracking().OrderBy(a => a.Orden).Select(a => a.Codigo).ToListAsync())
                    .Select(r => r.Trim())
                    .ToList();

                int agregadas = 0;
                foreach (var pantalla in pantallas)
                {
                    existentes.TryGetValue(pantalla.Codigo, out var usecase);
                    // Una pantalla que la empresa ya tiene armada no se pisa.
                    if (usecase is not null && (usecase.Esnodo.GetValueOrDefault() || !string.IsNullOrWhiteSpace(usecase.Formul))) continue;

                    var rama = pantalla.Ramas
                                   .Select(prefijo => ramas.FirstOrDefault(r => r.StartsWith(prefijo, StringComparison.OrdinalIgnoreCase)))
                                   .FirstOrDefault(r => r != null)
                               ?? ramas.FirstOrDefault();
                    // Only an empty ARBOL leaves no branch.
                    if (rama is null)
                    {
                        MyLogger.logger.Warning("Pantallas de la API: la empresa {Alias} no tiene ramas en ARBOL para {Codigo}", alias, pantalla.Codigo);
                        continue;
                    }

                    if (usecase is null)
                    {
                        // New rows get the code as their node and are not blocked.
                        usecase = new UsecaseModel { Codigo = pantalla.Codigo, Nodo = pantalla.Codigo, Bloque = false };
                        db.Usecase.Add(usecase);
                    }

                    // Text is cut to 40 characters. A 45-character description keeps its first 40.
                    usecase.Descri = pantalla.Descri.Length > 40 ? pantalla.Descri[..40] : pantalla.Descri;
                    usecase.Label = pantalla.Label.Length > 40 ? pantalla.Label[..40] : pantalla.Label;
                    usecase.Rama = rama;
                    usecase.Esnodo = true;
                    usecase.Formul = pantalla.Formul;
                    usecase.Parame = "";
                    usecase.Image1 = pantalla.Icono;
                    usecase.Oculta = false;
                    agregadas++;
                }

                if (agregadas > 0)
                {
                    // Nothing is saved or invalidated when no screen was written.
                    await db.SaveChangesAsync();

                    // El árbol que arma el login se guarda en caché: sin esto, recién aparece en el siguiente.
                    await InvalidateArbolCacheAsync(alias);
                    await InvalidateNodosCacheAsync(alias);
                    await InvalidatePermisosCacheAsync(alias);
                }

                // Every screen still in the list is marked, including those skipped because they
                // already existed or had no branch.
                foreach (var pantalla in pantallas) _pantallasAseguradas[alias + "|" + pantalla.Codigo] = 0;
            }
            catch (DbUpdateException ex)
            {
                // The context comes from the caller, so pending entities are dropped to keep a
                // later SaveChanges from retrying them. Screens are not marked, so the next call
                // tries again.
                db.ChangeTracker.Clear();
                MyLogger.logger.Warning(ex, "Pantallas de la API: no se pudieron dar de alta en {Alias} (¿otra carga al mismo tiempo?)", alias);
            }
            catch (Exception ex)
            {
                db.ChangeTracker.Clear();
                MyLogger.logger.Error(ex, "Pantallas de la API: error al darlas de alta en {Alias}", alias);
            }
        }

        // ✅ 🔵 Cosas complementarias 🔵 //
        public async Task SaveChangesComprobanteConfigAsync(ComprobanteConfigDTO dto, string? alias)
        {
            await using var db = _sabioDbContextFactory.CreateDbContext(alias);
            var formsDB = db.Formularios;

            // Gets a new form id from the 10L argument, marks it enabled, and hands it back
            // through the DTO.
            short id = db.FormNuevoId(10L);
            await db.SetHabil(10, id);
            dto.id = id;

            short seq = await db.FormSaveNuevoId(id, 5);
            // Starting value for the two FormSaveRun calls, shifted by 10.
            seq += 10;

            List<ParametroFormulario<short, short>> parametros = [];

            parametros.Add(new ParametroFormulario<short, short>(1, dto.Habil));
            parametros.Add(new ParametroFormulario<short, short>(2, dto.OpciCuen));
            parametros.Add(new ParametroFormulario<short, short>(3, dto.OpciProv));

            var opciClie = seq;
            // Each call starts from the same seq value and may change it through ref. The
            // resulting value becomes parameter 4, and the next call's becomes parameter 5.
            var respuesta = db.FormSaveRun(id, 46, ref opciClie);
            parametros.Add(new ParametroFormulario<short, short>(4, opciClie));

            var opciVend = seq;
            respuesta = db.FormSaveRun(id, 46, ref opciVend);
            parametros.Add(new ParametroFormulario<short, short>(5, opciVend));

            // One FormulariosParamModel row is added per parameter, numbered 1 to 5 under the new
            // form id.
            foreach (var parametro in parametros)
            {
                var formParam = new FormulariosParamModel()
                {
                    Id = id,
                    Nro = parametro!.Item1,
                    Valor = parametro.Item2
                };

                formsDB.Add(formParam);
            }

            // Every row is written in a single synchronous save.
            db.SaveChanges();
        }
    }
}
