/*
 * Applies Playground adjustments that switch a demo's web store, its sales reps, single use-case
 * parameters and internal menu branches on or off, and reports each change as a sentence. Each
 * public step first reads the demo's own database through the factory for the alias. Writes then
 * go through the admin use-case service, run inside operador.ComoSeldetiaAsync. OcultarRamasAsync
 * and ParametrosAsync do the writing for the other steps. They only receive rows whose value has
 * to change, and they return how many were changed, which the callers use to tell "done" from
 * "already like that".
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SabioAPI.Interfaces;
using SabioAPI.SabioIA.Services;
using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.Playground;
using SabioDbContext;

namespace SabioAPI.Services.Playground
{
    /// <summary>
    /// Los ajustes del Playground: convertir la demo de una empresa en la adecuada para
    /// vender un programa o un servicio concreto — comprobantes de más o de menos, flujos
    /// completos, stock en los precios, topes de crédito, parámetros sueltos.
    /// </summary>
    public sealed partial class PlaygroundAjustes
    {
        /// <summary>
        /// Shows or hides every menu branch whose Edicio equals EdicionTienda, depending on
        /// c.Activa, which is required.
        /// </summary>
        private async Task<string> TiendaAsync(
            string alias, PlaygroundAjusteDTO c, CancellationToken ct)
        {
            bool activa = c.Activa
                ?? throw new ArgumentException("Decí si la tienda queda prendida o apagada (`activa`).");
            await using var db = dbFactory.CreateDbContext(alias);
            List<ArbolModel> ramas = await db.Arbol
                .AsNoTracking()
                .Where(a => a.Edicio == EdicionTienda)
                .ToListAsync(ct);
            // With no store branches there is nothing to toggle, so the reply only explains why,
            // depending on the requested state.
            if (ramas.Count == 0)
            {
                return activa
                    ? "La demo no tiene el menú de la tienda (ramas B2BWeb): se arma desde una receta o un modelo que la traiga."
                    : "La demo no tiene tienda: no había nada que apagar.";
            }

            // A branch needs changing when its Oculta (null counts as false) equals activa. For
            // example, when switching on, only hidden branches (Oculta true) are passed, with
            // ocultar = false. When switching off, only visible ones are passed, with ocultar =
            // true.
            int cambiadas = await OcultarRamasAsync(
                alias, ramas.Where(r => r.Oculta.GetValueOrDefault() == activa).ToList(), !activa, ct);
            return cambiadas != 0
                ? $"Tienda {(activa ? "prendida" : "apagada")}: {cambiadas} rama(s) del menú web de clientes y vendedores {(activa ? "visibles" : "ocultas")}."
                : "La tienda ya estaba " + (activa ? "prendida" : "apagada") + ".";
        }

        private async Task<string> TiendaPedidoAsync(
            string alias, PlaygroundAjusteDTO c, CancellationToken ct)
        {
            // Codigo takes precedence over Valor. If neither is given, an empty code is resolved,
            // and when nothing resolves the first element is null and the exception fires.
            List<string> resueltos = await ResolverAsync(alias, [c.Codigo ?? c.Valor ?? ""], ct);
            string compro = resueltos.FirstOrDefault()
                ?? throw new ArgumentException("Decí el comprobante del pedido web (`codigo`: PEW, PED…).");
            // Every use case returned here gets the same Compro parameter. With none, the step
            // fails instead of reporting an empty success.
            List<string> casos = await FormulasQueColgamAsync(alias, null, ct);
            if (casos.Count == 0)
            {
                throw new InvalidOperationException("La demo no tiene casos de uso de la tienda (menú B2BWeb).");
            }

            int cambiados = await ParametrosAsync(
                alias, casos, new Dictionary<string, string> { ["Compro"] = compro }, ct);
            // A count of zero means every use case already had that Compro, because
            // ParametrosAsync only counts rows whose Parame text changed.
            return $"El pedido de la tienda genera {compro} (los {casos.Count} caso(s) de uso de la tienda{(cambiados == 0 ? "; ya estaba así" : "")}). "
                + $"Sumá {compro} a un flujo si no está.";
        }

        private static string Vista(bool semaforo)
        {
            return semaforo
                ? "el semáforo (con / sin stock, sin el número)"
                : "la cantidad";
        }

        /// <summary>
        /// Turning reps off wipes their web passwords. Turning them on restores access only for the
        /// demo rep account. Either way it then updates the Playground flag and the "who buys"
        /// answer in the demo survey.
        /// </summary>
        private async Task<string> TiendaVendedoresAsync(
            string alias, PlaygroundAjusteDTO c, CancellationToken ct)
        {
            bool activa = c.Activa
                ?? throw new ArgumentException("Decí si la tienda tiene vendedores o no (`activa`).");
            // The demo record is read up front so its previous survey answers are available after
            // the database changes.
            PlaygroundDemoDTO ficha = playground.Obtener(alias)?.Demo
                ?? throw new InvalidOperationException("No hay una demo «" + alias + "».");
            await using var db = dbFactory.CreateDbContext(alias);
            string hecho;
            if (!activa)
            {
                // Bulk update that skips rows with a null or empty password, so sinClave counts
                // only reps who actually lost a login.
                int sinClave = await db.Vendedores
                    .Where(v => v.Passwd != null && v.Passwd != "")
                    .ExecuteUpdateAsync(u => u.SetProperty(v => v.Passwd, (string?)null), ct);
                hecho = $"La tienda quedó sin vendedores: {sinClave} vendedor(es) sin clave web, así que ninguno entra al portal de vendedor "
                    + "(ni a la tienda ni a su cartera, cobranzas o Selrovik). Siguen en el sistema con sus carteras y comprobantes, "
                    + "y los clientes compran igual. Un vendedor con su mail real podría crearse otra clave con «olvidé mi clave». "
                    + "Los internos no entran a la tienda (usan el sistema).";
            }
            else
            {
                // The same encrypted demo password is written to every rep whose Mail starts with
                // the demo prefix. Activo is pushed far into the future for each of them.
                string clave = Comunes.EncriptadorWS.EncriptarCadena("<demo-password>");
                int conClave = await db.Vendedores
                    .Where(v => v.Mail != null && v.Mail.StartsWith("demo.vendedor@melvaza.test"))
                    .ExecuteUpdateAsync(u => u
                        .SetProperty(v => v.Passwd, clave)
                        .SetProperty(v => v.Activo, new DateTime(4000, 1, 1)), ct);
                hecho = conClave > 0
                    ? "La tienda vuelve a tener vendedores: el de la demo (demo.vendedor@melvaza.test) entra con la clave de las demos. "
                        + "Los demás vendedores no recuperan su clave web: se les da en Vendedores."
                    : "La tienda vuelve a tener vendedores: «entrar como vendedor» del Playground le da acceso al de la demo. "
                        + "Los demás vendedores no recuperan su clave web: se les da en Vendedores.";
            }

            // This runs after the database update, so a missing demo here leaves the password
            // changes already applied.
            if (!PlaygroundService.MarcarTiendaSinVendedores(alias, !activa))
            {
                throw new InvalidOperationException("No hay una demo «" + alias + "».");
            }

            // A missing answer is treated as empty. The options are split on ';' and trimmed, and
            // every option mentioning reps is removed before the reps option is re-added only when
            // activa.
            string antes = ficha.Respuestas.GetValueOrDefault(PreguntaQuienCompra) ?? "";
            List<string> opciones = antes
                .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Where(o => !EsOpcionVendedores(o))
                .ToList();
            if (activa)
            {
                opciones.Add(OpcionVendedores);
            }

            string ahora = string.Join(";", opciones);
            // Saving happens only when the joined text differs. For example, "A;B" with activa
            // false stays equal and is not saved. "A; B" becomes "A;B" because of the trimming, so
            // it is saved even though the same options remain.
            if (ahora != antes)
            {
                PlaygroundDemoResponseDTO respuesta = await playground.ResponderAsync(
                    alias, new Dictionary<string, string> { [PreguntaQuienCompra] = ahora }, true, ct);
                if (!respuesta.Success)
                {
                    // The message starts with what was already done, since the rep and flag
                    // changes are not undone when the survey cannot be saved.
                    throw new InvalidOperationException(hecho
                        + " Pero no se pudo anotar en el relevamiento quién compra por la tienda: "
                        + (respuesta.Error?.Detail ?? "error al grabar la ficha."));
                }
            }

            return hecho;
        }

        private static bool EsOpcionVendedores(string opcion)
        {
            // An option counts as the reps option when its Normal form contains "VENDEDOR",
            // compared ordinally.
            return Normal(opcion).Contains("VENDEDOR", StringComparison.Ordinal);
        }

        private async Task<string> ParametroAsync(
            string alias, PlaygroundAjusteDTO c, CancellationToken ct)
        {
            // The parameter name is required after trimming. The value may be null, in which case
            // an empty string is stored, while the reply prints c.Valor as given.
            string clave = (c.Clave ?? "").Trim();
            if (clave.Length == 0)
            {
                throw new ArgumentException("Falta el nombre del parámetro (`parametro`).");
            }

            string caso = await ResolverCasoAsync(alias, c.Codigo ?? "", ct);
            await ParametrosAsync(
                alias, [caso], new Dictionary<string, string> { [clave] = c.Valor ?? "" }, ct);
            return $"{caso}: {clave}={c.Valor}.";
        }

        /// <summary>
        /// Shows or hides internal (non-store) menu branches matched by exact normalized code or
        /// label. The name must be at least three characters after Normal.
        /// </summary>
        private async Task<string> ModuloAsync(
            string alias, PlaygroundAjusteDTO c, CancellationToken ct)
        {
            bool activa = c.Activa
                ?? throw new ArgumentException("Decí si el módulo queda visible o no (`activa`).");
            string buscado = Normal(c.Clave ?? c.Codigo ?? "");
            if (buscado.Length < 3)
            {
                throw new ArgumentException("Decí qué módulo (`nombre`: el nombre de la rama del menú).");
            }

            await using var db = dbFactory.CreateDbContext(alias);
            // Branches with a null Edicio are included explicitly, so internal branches without an
            // edition still match.
            List<ArbolModel> internas = await db.Arbol
                .AsNoTracking()
                .Where(a => a.Edicio == null || a.Edicio != EdicionTienda)
                .ToListAsync(ct);
            List<ArbolModel> ramas = internas
                .Where(a => Normal(a.Codigo ?? "") == buscado || Normal(a.Label ?? "") == buscado)
                .ToList();
            // When nothing matches, up to 10 suggestions are taken from all branches, store ones
            // included, whose normalized label contains the search text.
            if (ramas.Count == 0)
            {
                List<ArbolModel> todas = await db.Arbol.AsNoTracking().ToListAsync(ct);
                List<string> parecidas = todas
                    .Where(a => Normal(a.Label ?? "").Contains(buscado, StringComparison.Ordinal))
                    .Select(a => a.Label + " (" + a.Codigo.Trim() + ")")
                    .Take(10)
                    .ToList();
                throw new InvalidOperationException(parecidas.Count > 0
                    ? $"No hay una rama «{c.Clave}». Parecidas: {string.Join(", ", parecidas)}."
                    : "No hay una rama del menú «" + c.Clave + "».");
            }

            int cambiadas = await OcultarRamasAsync(
                alias, ramas.Where(r => r.Oculta.GetValueOrDefault() == activa).ToList(), !activa, ct);
            // The reply names every matched branch, including ones that were already in the
            // requested state.
            string nombres = string.Join(", ", ramas.Select(r => r.Label?.Trim()));
            return cambiadas == 0
                ? nombres + " ya estaba " + (activa ? "visible" : "oculto") + "."
                : nombres + ": " + (activa ? "visible" : "oculto") + " en el menú.";
        }

        /// <summary>
        /// Sends one branch change per row through ICasosUsoAdminService and returns how many
        /// succeeded. An empty list returns 0 without opening the operator scope.
        /// </summary>
        private async Task<int> OcultarRamasAsync(
            string alias, List<ArbolModel> ramas, bool ocultar, CancellationToken ct)
        {
            if (ramas.Count == 0)
            {
                return 0;
            }

            return await operador.ComoSeldetiaAsync<int>(alias, async sp =>
            {
                ICasosUsoAdminService casos = sp.GetRequiredService<ICasosUsoAdminService>();
                int n = 0;
                foreach (ArbolModel rama in ramas)
                {
                    // The snapshot of the current row is passed as Original next to a copy that
                    // differs only in Oculta.
                    RamaMenuDTO original = new RamaMenuDTO
                    {
                        Codigo = rama.Codigo.Trim(),
                        Label = rama.Label,
                        Padre = rama.Padre,
                        Orden = rama.Orden,
                        Edicio = rama.Edicio,
                        Image1 = rama.Image1,
                        Oculta = rama.Oculta
                    };
                    ConfiguracionOpResultDTO resultado = await casos.ModificarRamaAsync(new RamaMenuCambioDTO
                    {
                        Codigo = original.Codigo,
                        Label = rama.Label,
                        Padre = rama.Padre,
                        Orden = rama.Orden,
                        Edicio = rama.Edicio,
                        Image1 = rama.Image1,
                        Oculta = ocultar,
                        Original = original
                    }, ct);
                    // The first failure stops the loop and throws. Branches handled before it have
                    // already been sent and stay changed.
                    if (!resultado.Success)
                    {
                        throw new InvalidOperationException(original.Codigo + ": " + resultado.Error);
                    }

                    n++;
                }

                return n;
            }, ct);
        }

        /// <summary>
        /// Merges the given keys into the Parame text of each listed use case. It returns the
        /// number of cases whose text actually changed; an unknown code throws.
        /// </summary>
        private async Task<int> ParametrosAsync(
            string alias, List<string> codigos, Dictionary<string, string> cambios, CancellationToken ct)
        {
            return await operador.ComoSeldetiaAsync<int>(alias, async sp =>
            {
                ICasosUsoAdminService servicio = sp.GetRequiredService<ICasosUsoAdminService>();
                ISabioDbContextFactory fabrica = sp.GetRequiredService<ISabioDbContextFactory>();
                await using var db = fabrica.CreateDbContext(alias);
                int n = 0;
                foreach (string codigo in codigos)
                {
                    UsecaseModel caso = await db.Usecase
                        .AsNoTracking()
                        .FirstOrDefaultAsync(u => u.Codigo == codigo, ct)
                        ?? throw new InvalidOperationException("No existe el caso de uso " + codigo + ".");
                    // Keys containing '.' go to the nested map and the rest are plain. The maps
                    // are rebuilt for each code, so a CamposAIgnorar written for one case never
                    // carries over to the next.
                    Dictionary<string, string> sueltos = cambios
                        .Where(kv => !kv.Key.Contains('.'))
                        .ToDictionary(kv => kv.Key, kv => kv.Value);
                    Dictionary<string, string> anidados = cambios
                        .Where(kv => kv.Key.Contains('.'))
                        .ToDictionary(kv => kv.Key, kv => kv.Value);
                    // When MostrarStock is set to exactly "true", STKDIS is removed from the
                    // case's CamposAIgnorar list, which may be separated by ';' or ','. For
                    // example, "STKDIS, PRECIO" becomes "PRECIO". If STKDIS was not present, the
                    // field is left alone.
                    if (cambios.TryGetValue("MostrarStock", out string? mostrar) && mostrar == "true")
                    {
                        string ignorar = ParameParser.Parse(caso.Parame).UseCaseParams
                            .TryGetValue("CamposAIgnorar", out string? valor) ? valor : "";
                        List<string> campos = ignorar
                            .Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                            .ToList();
                        if (campos.RemoveAll(x => x.Equals("STKDIS", StringComparison.OrdinalIgnoreCase)) > 0)
                        {
                            sueltos["CamposAIgnorar"] = string.Join(";", campos);
                        }
                    }

                    CasoUsoDTO actual = CasosUsoAdminService.DesdeFila(caso);
                    string parame = ParameParser.Merge(caso.Parame, sueltos, anidados.Count > 0 ? anidados : null);
                    // A null Parame is compared as empty. An unchanged result skips the service
                    // call and is not counted.
                    if (parame != (caso.Parame ?? ""))
                    {
                        // Every field is copied from the current row, with actual as Original, so
                        // only Parame differs in the change.
                        ConfiguracionOpResultDTO resultado = await servicio.ModificarAsync(new CasoUsoCambioDTO
                        {
                            Codigo = actual.Codigo,
                            Descri = actual.Descri,
                            Label = actual.Label,
                            EsNodo = actual.EsNodo,
                            Formul = actual.Formul,
                            Parame = parame,
                            Rama = actual.Rama,
                            Nodo = actual.Nodo,
                            Bloque = actual.Bloque,
                            Oculta = actual.Oculta,
                            Image1 = actual.Image1,
                            Image2 = actual.Image2,
                            Webmnu = actual.Webmnu,
                            Weburl = actual.Weburl,
                            Config = actual.Config,
                            Original = actual
                        }, ct);
                        if (!resultado.Success)
                        {
                            throw new InvalidOperationException(codigo + ": " + resultado.Error);
                        }

                        n++;
                    }
                }

                return n;
            }, ct);
        }

        private static readonly decimal[] EscalonesCredito = [300000m, 750000m, 1500000m, 3000000m];

        // --- Los pasos por tipo de ajuste ------------------------------------------------------

        /// <summary>
        /// Los tipos que acepta «ajustar_playground».
        /// </summary>
        public static readonly IReadOnlyList<string> Tipos = ["flujo", "tramo", "stock", "copiar_comprobante", "tienda", "tienda_pedido", "tienda_stock", "tienda_vendedores", "credito", "parametro", "modulo", "fechas_al_dia", "config", "config_ia", "config_front", "cache"];

        /// <summary>
        /// Los nombres «Formul» de las pantallas de la tienda: el Catálogo y el pedido con panel.
        /// </summary>
        private static readonly HashSet<string> FormulasCatalogo =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                { "Catalogo", "PedidoFarmaPanel" };

        /// <summary>
        /// Busca un ciclo en las salidas a partir de <paramref name="n"/>: devuelve el tramo
        /// que lo cierra («origen->destino») o null si no hay.
        /// </summary>
        private static string? ElCiclo(
            string n, Dictionary<string, int> estado, Dictionary<string, List<string>> salidas)
        {
            // Depth-first search with three states: 0 (or absent) is unvisited, 1 is on the
            // current path, 2 is finished. An edge into a state-1 node closes a cycle. For
            // example, with edges A->B and B->A, starting at A gives "B->A".
            estado[n] = 1;
            foreach (string s in salidas.GetValueOrDefault(n)
                ?? new List<string>())
            {
                if (estado.GetValueOrDefault(s) == 1)
                {
                    return n + "->" + s;
                }

                if (estado.GetValueOrDefault(s) == 0)
                {
                    string? hallado = ElCiclo(s, estado, salidas);
                    if (hallado != null)
                    {
                        return hallado;
                    }
                }
            }

            // Marking a node finished stops later searches from walking into it again.
            estado[n] = 2;
            return null;
        }

        /// <summary>
        /// A missing key returns porDefecto. A present key is decided by ParameParser.EsVerdadero,
        /// even when its value is empty.
        /// </summary>
        private static bool TieneBandera(
            string clave, bool porDefecto, Dictionary<string, string> valores)
        {
            if (!valores.TryGetValue(clave, out string? v))
            {
                return porDefecto;
            }

            return ParameParser.EsVerdadero(v);
        }
    }
}
