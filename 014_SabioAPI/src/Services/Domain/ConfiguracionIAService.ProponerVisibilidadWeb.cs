/*
 * Builds a proposal to hide screens from the web menu, or to show them there again, and stores it
 * as a pending preview instead of changing the database. Requested codes are normalized and
 * matched against the use-case table and the menu tree. Screen codes are taken as they are, menu
 * folders expand to every screen beneath them, and action permissions and unknown codes are only
 * reported. Screens whose web flag already matches the request are set aside, and the rest get
 * sorted, grouped and checked for cases that need a warning. The stored item holds a payload with
 * the codes and a fingerprint, and the returned text sums it up.
 */
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using SabioAPI.RalbeTia;
using QuataTia.DTOs.RalbeTia;

namespace SabioAPI.Services.Domain
{
    public sealed partial class ConfiguracionIAService : ServiceErrorBase, IConfiguracionIAService
    {
        /// <inheritdoc />
        public async Task<ConfiguracionBorradorResultDTO> ProponerVisibilidadWebAsync(string? alias, IReadOnlyList<string>? codigos, bool ocultar, ConfiguracionWriteSesion sesion, CancellationToken ct = default)
        {
            // Read permission is enough to build a proposal. The write permission is checked later
            // and only adds a warning, so a user without it still gets a preview.
            if (!await _config.TienePermisoAsync(alias, PermisoVerCasosUso))
                return Fallo(alias, sesion, SinLectura(PermisoVerCasosUso, "la configuración de casos de uso"));

            // Codes are trimmed and upper-cased before blanks and duplicates are removed, so " abc
            // " and "ABC" become a single entry. A null list becomes empty and is rejected just
            // below.
            var pedidos = (codigos ?? Array.Empty<string>())
                .Select(c => c.Trim().ToUpperInvariant())
                .Where(c => !string.IsNullOrWhiteSpace(c))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (pedidos.Count == 0)
                return Fallo(alias, sesion, "Pasá los códigos de las pantallas (o de las carpetas del menú).");

            await using var db = _db.CreateDbContext(alias);

            // Both tables are read untracked because this method writes nothing to the database.
            // The change itself is kept in the preview store.
            var pantallas = await db.Usecase
                .AsNoTracking()
                .Select(u => new { u.Codigo, u.Label, u.Descri, u.Esnodo, u.Rama, u.Oculta, u.Webmnu, u.Weburl })
                .ToListAsync(ct);

            // Tree rows with blank codes are dropped, and codes and parents are trimmed. When
            // codes repeat ignoring case, the first row wins, so building the dictionary never
            // throws on duplicates.
            var arbol = (await db.Arbol
                .AsNoTracking()
                .Select(a => new { a.Codigo, a.Label, a.Padre, a.Edicio })
                .ToListAsync(ct))
                .Select(a => (Codigo: (a.Codigo ?? "").Trim(), a.Label, Padre: (a.Padre ?? "").Trim(), a.Edicio))
                .Where(a => a.Codigo != "")
                .GroupBy(a => a.Codigo, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            // Use cases follow the same first-wins rule. The case-insensitive keys let the
            // upper-cased request codes match stored codes written in any case.
            var porCodigo = pantallas
                .GroupBy(p => p.Codigo, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            // The indexer throws for a missing key, so this is only called with codes already
            // known to be in porCodigo. Label falls back to Descri when it is blank. Edicio comes
            // from the tree node named by the trimmed Rama, or is null when that branch is not in
            // the tree.
            PantallaWeb Pantalla(string codigo)
            {
                var fila = porCodigo[codigo];
                return new PantallaWeb
                {
                    Codigo = fila.Codigo,
                    Label = string.IsNullOrWhiteSpace(fila.Label) ? fila.Descri : fila.Label,
                    Rama = (fila.Rama ?? "").Trim(),
                    Oculta = fila.Oculta == true,
                    Webmnu = fila.Webmnu,
                    Weburl = fila.Weburl,
                    Edicio = arbol.TryGetValue((fila.Rama ?? "").Trim(), out var rama) ? rama.Edicio : null,
                };
            }

            // TryAdd with case-insensitive keys counts a screen only once, even if it is requested
            // directly and again through its folder.
            var enWeb = new Dictionary<string, PantallaWeb>(StringComparer.OrdinalIgnoreCase);
            var noSonPantallas = new List<string>();
            var desconocidos = new List<string>();
            var carpetasAbiertas = new List<string>();

            foreach (var pedido in pedidos)
            {
                // Use-case codes take precedence: a code present in both tables is never expanded
                // as a folder.
                if (porCodigo.TryGetValue(pedido, out var pantalla))
                {
                    // Only rows with Esnodo true count as menu screens. Other rows are action
                    // permissions, which the web flag does not affect, so they are only noted.
                    if (pantalla.Esnodo == true)
                        enWeb.TryAdd(pedido, Pantalla(pedido));
                    else
                        noSonPantallas.Add(pedido.ToUpperInvariant());
                }
                else if (!arbol.TryGetValue(pedido, out var carpeta))
                {
                    desconocidos.Add(pedido.ToUpperInvariant());
                }
                else
                {
                    // Walks breadth-first from the folder to every descendant through Padre links.
                    // The visited set stops repeats, so a parent cycle ends the loop. For example,
                    // folder A with child B and grandchild C yields {A, B, C}.
                    var ramas = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { carpeta.Codigo };
                    var cola = new Queue<string>(new[] { carpeta.Codigo });
                    while (cola.Count > 0)
                    {
                        var padre = cola.Dequeue();
                        foreach (var hijo in arbol.Values.Where(a => string.Equals(a.Padre, padre, StringComparison.OrdinalIgnoreCase)))
                        {
                            if (ramas.Add(hijo.Codigo)) cola.Enqueue(hijo.Codigo);
                        }
                    }

                    // A screen belongs to the folder when its trimmed Rama is any collected
                    // branch. Rows with a null Rama are never included.
                    var enCarpeta = porCodigo
                        .Where(kv => kv.Value.Esnodo == true
                            && kv.Value.Rama is not null
                            && ramas.Contains(kv.Value.Rama.Trim()))
                        .Select(kv => kv.Key)
                        .ToList();

                    foreach (var cod in enCarpeta) enWeb.TryAdd(cod, Pantalla(cod));

                    // The count covers every screen found under the folder, including ones that
                    // already match the request and are left out later.
                    carpetasAbiertas.Add($"{Ruta(arbol, carpeta.Codigo)} ({enCarpeta.Count})");
                }
            }

            // Each screen's OcultaEnWeb is compared with the requested direction. Screens that
            // already match are only reported, and the rest make up the change.
            var ya = enWeb.Values.Where(p => p.OcultaEnWeb == ocultar).Select(p => p.Codigo).ToList();
            // Sorting by branch path and then by code fixes the order used for details, payload
            // and the confirmation list.
            var cambiar = enWeb.Values
                .Where(p => p.OcultaEnWeb != ocultar)
                .OrderBy(p => Ruta(arbol, p.Rama ?? ""), StringComparer.OrdinalIgnoreCase)
                .ThenBy(p => p.Codigo, StringComparer.OrdinalIgnoreCase)
                .ToList();

            var notas = new List<string>();
            if (carpetasAbiertas.Count > 0)
                notas.Add("Carpetas abiertas en sus pantallas: " + string.Join(", ", carpetasAbiertas) + ".");
            if (ya.Count > 0)
                notas.Add($"{ya.Count} ya estaban {(ocultar ? "ocultas" : "visibles")} en la web: {Nombrar(ya)}.");
            if (noSonPantallas.Count > 0)
                notas.Add(Nombrar(noSonPantallas) + ": son permisos de acción, no pantallas del menú; la marca no les cambia nada.");
            if (desconocidos.Count > 0)
                notas.Add(Nombrar(desconocidos) + ": no existen en esta base ni como pantalla ni como carpeta. Si son pantallas del portal que esta base todavía no tiene, no aparecen en el menú web hasta que exista la fila.");

            // Fails with the collected notes and stores nothing when every screen already matches
            // or no code resolved to a screen.
            if (cambiar.Count == 0)
                return Fallo(alias, sesion, "No armé nada: no queda ninguna pantalla que cambie. " + string.Join(" ", notas));

            // Warning groups are counted over the changing screens only. The document-opening,
            // already-hidden and other-WEBURL groups apply only when hiding; when showing they
            // stay empty and their warnings are skipped.
            var cambiarTienda = cambiar.Where(IncluidaLaTiendaB2b).ToList();
            var cambiarEnAperturas = ocultar ? cambiar.Where(EntraPorAperturaDeDocumento).ToList() : new List<PantallaWeb>();
            var cambiarFueraDelMenu = ocultar ? cambiar.Where(p => p.Oculta).ToList() : new List<PantallaWeb>();
            var cambiarOtroValor = ocultar ? cambiar.Where(p => TieneOtroValorDeApertura(p.Weburl)).ToList() : new List<PantallaWeb>();

            // This warning is always present and states the effect for the chosen direction.
            var advertencias = new List<string>
            {
                ocultar
                    ? "El escritorio no cambia. En la web salen del menú y de la búsqueda para todos, también el supervisor."
                    : "El escritorio no cambia. Vuelven al menú de la web para quien tenga el permiso.",
            };
            if (cambiarTienda.Count > 0)
                advertencias.Add(ocultar
                    ? $"{cambiarTienda.Count} son de la Tienda B2B: los clientes y vendedores dejan de verlas."
                    : $"{cambiarTienda.Count} son de la Tienda B2B: los clientes y vendedores las vuelven a ver.");
            if (cambiarEnAperturas.Count > 0)
                advertencias.Add($"{cambiarEnAperturas.Count} cargan comprobantes: salen del menú, pero las consultas siguen mostrando el "
                    + "comprobante. Cargarlo desde otra pantalla (facturar un pedido) sigue andando: eso se corta con permisos, que valen también en el escritorio.");
            if (cambiarFueraDelMenu.Count > 0)
                advertencias.Add($"{cambiarFueraDelMenu.Count} ya no estaban en el menú (ocultas): la marca sólo corta abrirlas desde otra pantalla.");
            if (cambiarOtroValor.Count > 0)
                advertencias.Add($"{cambiarOtroValor.Count} tenían otra cosa en WEBURL (una dirección del web viejo, que no lee nadie): queda la marca.");

            // Missing write permission does not block the proposal. It becomes a warning that says
            // what is needed to save it.
            if (!await PuedeModificarCasosUsoAsync(alias))
                advertencias.Add($"Para grabarlo hace falta modificar casos de uso ({PermisoModificarCasosUso}). Lo otorga un supervisor, o quien tenga Seguridad, en Gestión de usuarios › Seguridad.");

            var detalles = cambiar.Select(p => $"{p.Codigo} ({Ruta(arbol, p.Rama ?? "")})").ToList();
            // Groups the changing screens by folder path, largest group first. Resumen shows six
            // groups and counts the rest: with 8 folders it lists 6 and appends " y 2 carpeta(s)
            // más".
            var carpetasDetalle = cambiar
                .GroupBy(p => Ruta(arbol, p.Rama ?? ""))
                .OrderByDescending(g => g.Count())
                .Select(g => $"{g.Key} ({g.Count()})")
                .ToList();

            var titulo = ocultar
                ? $"Ocultar sólo en la web {cambiar.Count} pantalla(s)"
                : $"Volver a mostrar en la web {cambiar.Count} pantalla(s)";
            var codigosConfirmar = cambiar.Select(p => p.Codigo).ToList();

            // Huella sorts the codes case-insensitively, so the same screens and direction give
            // the same fingerprint whatever order they arrive in.
            Guardar(alias, sesion, new ConfiguracionIAPreviaStore.Item
            {
                Tipo = TipoVisibilidadWeb,
                Destino = DestinoVisibilidadWeb(ocultar),
                Accion = "editar",
                Titulo = titulo,
                Resumen = string.Join(", ", carpetasDetalle.Take(6)) + (carpetasDetalle.Count > 6 ? $" y {carpetasDetalle.Count - 6} carpeta(s) más" : ""),
                Advertencias = advertencias,
                Detalles = detalles,
                PayloadJson = ConfiguracionIAPreviaStore.Empaquetar(new VisibilidadWebPedido { Ocultar = ocultar, Codigos = codigosConfirmar }),
                Huella = Huella(new[] { TipoVisibilidadWeb, ocultar ? "ocultar" : "mostrar", string.Join(",", codigosConfirmar.Order(StringComparer.OrdinalIgnoreCase)) }),
                TurnId = sesion.TurnId,
            });

            // Text returned to the caller: the title, the destination line, the codes of the
            // Tienda B2B and document-loading screens, and finally the notes.
            var lectura = $"{titulo} en la tarjeta (renglón «{DestinoVisibilidadWeb(ocultar)}»; otra llamada lo reemplaza con la lista que pases).";
            if (cambiarTienda.Count > 0)
                lectura += $" Tienda B2B: {Nombrar(cambiarTienda.Select(p => p.Codigo).ToList())}.";
            if (cambiarEnAperturas.Count > 0)
                lectura += $" Cargan comprobantes: {Nombrar(cambiarEnAperturas.Select(p => p.Codigo).ToList())}.";
            if (notas.Count > 0) lectura += " " + string.Join(" ", notas);
            return Ok(alias, sesion, lectura);
        }

        /// <summary>Las pantallas que cuelgan de una rama de la Tienda B2B (EDICIO B2BWeb).</summary>
        private static bool IncluidaLaTiendaB2b(PantallaWeb p)
            => string.Equals((p.Edicio ?? string.Empty).Trim(), "B2BWeb", StringComparison.OrdinalIgnoreCase);

        /// <summary>Las aperturas de comprobante: se entra a ellas desde un documento.</summary>
        private static bool EntraPorAperturaDeDocumento(PantallaWeb p)
            => UseCaseVisibilidadWeb.EsAperturaDeComprobante(p.Codigo);

        /// <summary>WEBURL ya tiene otro valor, que ocultar reemplaza.</summary>
        private static bool TieneOtroValorDeApertura(string? weburl)
            => !string.IsNullOrWhiteSpace(weburl) && !UseCaseVisibilidadWeb.OcultaEnWeb(weburl);
    }
}
