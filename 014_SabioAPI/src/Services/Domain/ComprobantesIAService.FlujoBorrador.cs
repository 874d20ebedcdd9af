/*
 * Builds, shows, trims, clears and applies a per-session draft of voucher types for one database
 * alias, kept in the `_previa` store keyed by session and alias. `ProponerFlujoAsync` turns a
 * requested circuit into families and gives each a code: one the caller chose, an existing one to
 * reuse, or the first free one. It then writes "alta" rows, talonarios and the circuit row into
 * the store and publishes the draft as a proposal. `AplicarAsync` later takes the pending rows
 * under a gate shared with other writers of the alias, applies them in priority order and records
 * each result. `VerBorrador`, `SacarDelBorrador` and `LimpiarBorrador` change only the store, and
 * `RetomarDraft` reloads a saved proposal into a new session.
 */
using System;
using SabioAPI.Interfaces;
using SabioAPI.RalbeTia;
using QuataTia.DTOs.RalbeTia;
using Microsoft.EntityFrameworkCore;
using SabioDbContext;
using QuataTia.DTOs.Configuration;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SabioAPI.Services.Domain
{
    /// <summary>Circuitos de comprobantes: armar, consultar y aplicar borrador.</summary>
    public sealed partial class ComprobantesIAService : ServiceErrorBase, IComprobantesIAService
    {
        /// <summary>
        /// Each early return through `Fallo` comes before the first `Upsert`, so a rejected request
        /// leaves the draft rows untouched. Codes are picked in a first pass and rows are written
        /// in a second pass, so the NCR row can already point at the FAC code picked in the same
        /// call.
        /// </summary>
        public async Task<ComprobanteBorradorResultDTO> ProponerFlujoAsync(
            string alias, ComprobanteFlujoRequestDTO pedido, ComprobanteWriteSesion sesion, CancellationToken ct)
        {
            var circuito = (pedido.Circuito ?? string.Empty).Trim();
            // Los pasos del humano mandan sobre los circuitos armados de antemano.
            string[] familias;
            // For example, steps ["rem", "fac"] yield families [REM, FAC, NCR, NDB]. `circuito`
            // becomes "REM → FAC", which is used only in the messages below.
            if (pedido.Pasos is { Count: > 0 } )
            {
                string motivo;
                (familias, motivo) = FamiliasDePasos(pedido.Pasos);
                if (familias is null) return Fallo(motivo ?? "Los pasos del circuito no valen.");
                circuito = string.Join(" → ", familias.Where(f => f != "NCR" && f != "NDB"));
            }
            else if (!TiposPorCircuito.TryGetValue(circuito, out familias))
                return Fallo("No conozco el circuito '" + circuito + "'. Los que puedo armar son: "
                    + string.Join(", ", TiposPorCircuito.Keys.OrderBy(k => k, StringComparer.Ordinal)) + ".");

            // Whether REM is present decides the default stock mover and whether "remito" is
            // allowed at all.
            var conRemito = familias.Contains("REM", StringComparer.OrdinalIgnoreCase);

            // QUIÉN mueve las existencias. Por defecto, el remito si el circuito lo tiene;
            // si no, la factura.
            var mueve = (pedido.MueveStock ?? string.Empty).Trim().ToLowerInvariant();
            // An empty value with a REM family becomes "remito", and one without REM becomes
            // "factura". " Factura " is normalized to "factura" by the trim and lowercase above.
            if (mueve.Length == 0) mueve = conRemito ? "remito" : "factura";
            // Any text other than the two words is rejected, even when the circuit could accept
            // either.
            if (mueve is not ("remito" or "factura")) return Fallo("Decime quién mueve el stock: 'remito' o 'factura'.");
            // Asking the remito to move stock in a circuit without REM is refused instead of
            // silently switched to the factura.
            if (mueve == "remito" && !conRemito)
                return Fallo("El circuito '" + circuito + "' no tiene remito, así que el stock lo mueve la factura.");

            // Sin nota de crédito ni nota de débito: no hay con qué anular ni ajustar una
            // factura.
            if (!pedido.IncluirNotas)
                familias = familias.Where(f => f is not ("NCR" or "NDB")).ToArray();

            // A non-null result from the read check is an error message and is returned as is,
            // before any database context is opened.
            if (await SinLecturaAsync(alias, false, ct).ConfigureAwait(false) is { } claims)
                return Fallo(claims);

            // The context is disposed in the `finally` below on every exit path, including the
            // `Fallo` returns inside the `try`.
            var db = _factory.CreateDbContext(alias);
            try
            {
                // Gives a map from family to the code the caller asked for, or an error text that
                // aborts the whole request.
                var (codigosPedidos, restCods) = NormalizarCodigosPedidos(pedido.Codigos, familias);
                if (restCods is not null) return Fallo(restCods);
                // Codes are trimmed and uppercased and blanks are dropped, so the ordinal set acts
                // case-insensitively against other uppercased codes.
                var existentes = await db.Comprobantes.AsNoTracking().Select(c => c.Codigo).ToListAsync(ct);
                var ocupados = existentes
                    .Select(c => (c ?? string.Empty).Trim().ToUpperInvariant())
                    .Where(c => c.Length > 0).ToHashSet(StringComparer.Ordinal);

                // El circuito ACTUAL ocupa aunque el comprobante que nombra ya no
                // exista: si un código del circuito nuevo repite uno viejo, los tramos
                // quedan mezclados.
                var cur0 = await LeerCircuitoCrudoAsync(db, ct);
                // Codes that the stored circuit still names count as taken even if no voucher with
                // that code exists.
                foreach (var viejo in CodigosDelCircuito(cur0)) ocupados.Add(viejo);

                // Y los renglones de altas que ya están EN EL BORRADOR: aplicar se
                // hace por código y un repetido ahí choca.
                var enBorrador = _previa.Items(sesion, alias)
                    .Where(i => !i.Hecho && i.Tipo == RenglonTipo && i.Accion == "alta")
                    .Select(i => i.Destino.Trim().ToUpperInvariant())
                    .ToHashSet(StringComparer.Ordinal);
                // `enBorrador` is also kept on its own because the loop below reuses a chosen code
                // that is pending in the draft, but rejects one that is only named by the circuit.
                ocupados.UnionWith(enBorrador);

                // The full list serves both the lookup of a chosen code's owner and the search for
                // a reusable voucher.
                var todos = await db.Comprobantes.AsNoTracking().ToListAsync(ct);

                // Keys are family names such as "FAC". Every family in `familias` gets exactly one
                // entry unless the call fails first.
                var asignados = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var creados = new List<string>();
                var reusados = new List<string>();
                // Maps a reused code to the mismatch warnings between the existing voucher and the
                // template. These warnings are attached later to the circuit row.
                var avisosDeReuso = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

                // The order of checks matters: an explicit code comes first, then reuse of a
                // matching voucher, then the first free code. Each new code goes into `ocupados`
                // at once, so later families cannot be given the same one.
                foreach (var familia in familias)
                {
                    var plantilla = PlantillaDe(familia, mueve);
                    // An explicit code is reused if a voucher has it or if it is a pending draft
                    // "alta". It is rejected if something else already takes it, and otherwise it
                    // is created.
                    if (codigosPedidos.TryGetValue(familia, out var elegido))
                    {
                        var dueño = todos.FirstOrDefault(c =>
                            string.Equals((c.Codigo ?? string.Empty).Trim(), elegido, StringComparison.OrdinalIgnoreCase));
                        // A code owned by an existing voucher is reused, and mismatches with the
                        // template become warnings instead of edits.
                        if (dueño is not null) { asignados[familia] = elegido; reusados.Add(elegido); avisosDeReuso[elegido] = AvisosDeReuso(dueño, plantilla); continue; }
                        if (enBorrador.Contains(elegido)) { asignados[familia] = elegido; reusados.Add(elegido); continue; }
                        if (ocupados.Contains(elegido))
                            return Fallo("El código " + elegido + " no existe como comprobante pero ya lo nombra el circuito de esta base. Elegí otro, o sacá antes esos tramos con `circuito_comprobantes`.");
                        ocupados.Add(elegido);
                        asignados[familia] = elegido;
                        creados.Add(elegido);
                        continue;
                    }

                    // With `ReusarExistentes` off, no search runs and the family always falls
                    // through to a fresh code.
                    var reutilizar = pedido.ReusarExistentes ? BuscarReusable(todos, plantilla) : null;
                    if (reutilizar is not null)
                    {
                        // The reused code is stored uppercased, matching the normalization of
                        // `ocupados`.
                        var codigo = (reutilizar.Codigo ?? string.Empty).Trim().ToUpperInvariant();
                        asignados[familia] = codigo; reusados.Add(codigo); avisosDeReuso[codigo] = AvisosDeReuso(reutilizar, plantilla); continue;
                    }

                    var libre = PrimerCodigoLibre(plantilla, ocupados);
                    // A null from `PrimerCodigoLibre` means every candidate code of the family is
                    // taken, and the request fails.
                    if (libre is null) return Fallo("No quedan códigos libres de la familia " + plantilla.Familia + ".");
                    ocupados.Add(libre);
                    asignados[familia] = libre;
                    creados.Add(libre);
                }

                // La nota de crédito se asocia a la factura del circuito.
                asignados.TryGetValue("FAC", out var facAsignada);

                // Second pass: only codes created in the first pass get an "alta" row. If no FAC
                // was assigned, `facAsignada` is null and the NCR row is built without a linked
                // factura.
                foreach (var familia in familias)
                {
                    var plantilla = PlantillaDe(familia, mueve);
                    var codigo = asignados[familia];
                    // Case-insensitive, because reused codes may come from the caller's text or
                    // from the uppercased existing code.
                    if (reusados.Contains(codigo, StringComparer.OrdinalIgnoreCase)) continue; // ya existe
                    var dto = ADto(plantilla, codigo, familia == "NCR" ? facAsignada : null);
                    // `Huella` and `PayloadJson` are both packed from the same DTO, and the row
                    // belongs to the current turn through `TurnId`.
                    var item = new ComprobantesIAPreviaStore.Item
                    {
                        Tipo = RenglonTipo, Destino = codigo, Accion = "alta",
                        TurnId = sesion.TurnId,
                        Huella = ComprobantesIAPreviaStore.Empaquetar(dto),
                        Titulo = codigo + " — " + plantilla.Descri,
                        Resumen = ResumenDe(dto), Detalles = DetallesDe(dto), PayloadJson = ComprobantesIAPreviaStore.Empaquetar(dto),
                    };
                    // Only DTOs whose `Afestk` flag is set carry the stock warning. Which family
                    // has it follows from the template chosen for `mueve`.
                    if (dto.Afestk) item.Advertencias.Add("Este comprobante mueve stock físico: al grabarlo, las existencias se ajustan solas.");
                    _previa.Upsert(sesion, alias, item);
                }

                var avisoStock = await AvisoDeStockAsync(db, mueve, ct);

                // Un talonario por tipo: el comprobante no se emite sin uno.
                var aEmitir = new List<TipoAEmitir>();
                // Every family gets a talonario request, including reused ones, since a voucher
                // cannot be issued without one. `Libiva == 1` gives the boolean flag.
                aEmitir.AddRange(familias.Select(f => { var p = PlantillaDe(f, mueve); var c = asignados[f]; return new TipoAEmitir(c, p.Libiva == 1, NombreDe(p, c)); }));
                var talonarios = await ArmarTalonariosAsync(db, sesion, alias, aEmitir, pedido.Boca, ct).ConfigureAwait(false);

                // When no segments result, the circuit row is left as it is and no duplicate or
                // overflow warnings are produced.
                var tramos = ArmarTramos(familias, asignados);
                var yaEnCircuito = new List<string>();
                if (tramos.Count > 0)
                {
                    // `cur` is the stored value and is passed as the previous state to
                    // `UpsertCircuito`, even when the merge starts from the draft circuit.
                    var cur = await LeerCircuitoCrudoAsync(db, ct);
                    // Lo que el humano armó EN ESTA CORRIDA manda: su borrador del
                    // circuito (sin aplicar) supera a la entrada de la base.
                    var circuitoBase = CircuitoDelBorrador(sesion, alias) ?? cur;
                    var yaAca = PartirCircuito(circuitoBase).ToHashSet(StringComparer.OrdinalIgnoreCase);
                    // Segments already in the base circuit are only reported. The merge is left to
                    // `FusionarCircuito`.
                    yaEnCircuito = tramos.Where(yaAca.Contains).ToList();
                    // `afuera` collects the segments that do not fit within `TopeCircuito`
                    // characters. They turn into a warning and are left out of the circuit.
                    var nuevo = FusionarCircuito(circuitoBase, tramos, out var afuera);
                    var avisos = avisosDeReuso.Values.SelectMany(a => a).ToList();
                    if (afuera.Count > 0)
                        avisos.Add($"No entran todos los tramos en los {TopeCircuito} caracteres del circuito. Quedan afuera: {string.Join(", ", afuera)}. Hay que liberar lugar antes.");
                    UpsertCircuito(sesion, alias, cur, nuevo, "Circuito: " + string.Join(" → ", CadenaVisible(familias, asignados)), avisos);
                }

                // The same alias serves as both the data alias and the claims alias for a proposal
                // built here.
                var prop = PublicarDraft(sesion, alias, alias);
                // The gaps in the message parts rest on the leading or trailing spaces each part
                // carries, so the concatenation below reads as one paragraph.
                var notas = pedido.IncluirNotas ? "" : " OJO: este circuito va sin nota de crédito ni nota de débito, así que no hay con qué anular ni ajustar una factura. Pedilas aparte si hacen falta.";
                var textoReusos = reusados.Count == 0 ? "" : "Reuso los que ya están: " + string.Join(", ", reusados) + ". ";
                var avisosReuso = avisosDeReuso.Values.Any(a => a.Count > 0) ? " Los reusados que no encajan se informan en el renglón del circuito: se corrigen con `tipo_comprobante` (editar) o se dejan así, pero no se modifican solos." : "";
                var textoYaEstaban = yaEnCircuito.Count == 0 ? "" : " Ya estaban en el circuito y no se duplican: " + string.Join(", ", yaEnCircuito) + ".";
                var msg = textoReusos
                    + $"Borrador armado: {creados.Count} comprobante(s) ({string.Join(", ", creados)}) y el circuito. "
                    + "El stock lo mueve " + (mueve == "remito" ? "el remito" : "la factura") + ". "
                    + DescribirTalonarios(talonarios) + avisosReuso + textoYaEstaban + notas
                    + (avisoStock is null ? "" : " " + avisoStock);

                return new ComprobanteBorradorResultDTO { Ok = true, Mensaje = msg, Previa = prop };
            }
            finally
            {
                // This runs after the result is built and before the caller gets it.
                if (db is not null) await db.DisposeAsync();
            }
        }

        /// <summary>Pasa los pasos del humano a familias y les suma las notas. Un
        /// paso desconocido o repetido, o un circuito sin factura, se rechaza
        /// entero.</summary>
        private static (string[]? Familias, string? Error) FamiliasDePasos(
            IReadOnlyList<string> pasos)
        {
            // Blanks are dropped and case is unified, so [" fac", "", "Rem"] becomes ["FAC",
            // "REM"].
            var normalizados = pasos.Select(p => (p ?? string.Empty).Trim().ToUpperInvariant())
                .Where(p => p.Length > 0).ToList();
            // All unknown steps are reported together, each once.
            var desconocidos = normalizados.Where(p => !FamiliasDePaso.Contains(p)).Distinct().ToList();
            if (desconocidos.Count > 0)
                return (null, $"No sé armar un circuito con {string.Join(", ", desconocidos)}: los pasos son {string.Join(", ", FamiliasDePaso)}.");
            // Duplicates are found after normalization, so "fac" and "FAC" count as the same step.
            if (normalizados.Distinct().Count() != normalizados.Count)
                return (null, "El circuito repite un paso: cada comprobante va una sola vez.");
            if (!normalizados.Contains("FAC"))
                return (null, "El circuito no pasa por la factura (FAC): sin ella no hay con qué facturar.");
            // NCR and NDB are always appended after the human's steps, in that order. The caller
            // drops them later if `IncluirNotas` is off.
            return ([.. normalizados, "NCR", "NDB"], null);
        }

        /// <summary>
        /// Read-only. `Previa` is null when the draft has no rows, and the view falls back to an
        /// empty proposal id when none has been assigned.
        /// </summary>
        public ComprobanteBorradorResultDTO VerBorrador(string alias, ComprobanteWriteSesion sesion)
        {
            var s = _previa.CargarSesion(sesion, alias);
            return new ComprobanteBorradorResultDTO
            {
                Ok = true, Mensaje = _previa.Texto(sesion, alias),
                Previa = s.Items.Count == 0 ? null : ArmarVista(sesion, alias, s.PropuestaId ?? "", s.Aplicado),
            };
        }

        /// <summary>Saca del borrador SIN guardar nada.</summary>
        public ComprobanteBorradorResultDTO SacarDelBorrador(string alias, ComprobanteWriteSesion sesion, IReadOnlyList<string> pistas)
        {
            // Nothing is removed from the database. Only draft rows matching one of the hints
            // leave the store.
            if (pistas.Count == 0) return Fallo("Decime qué sacar: el código del comprobante o un texto del renglón.");
            var sacados = _previa.Sacar(sesion, alias, pistas);
            if (sacados.Count == 0) return Fallo("No encontré ningún renglón con esas pistas. Mirá el borrador antes.");
            // Refreshes the published card so it no longer shows the removed rows.
            RepublicarTarjeta(sesion, alias);
            return new ComprobanteBorradorResultDTO
            {
                Ok = true,
                Mensaje = $"Saqué {sacados.Count} renglón(es): {string.Join(" · ", sacados)}. "
                    + "Decíselo al humano tal cual: sacar un comprobante también se lleva sus talonarios y el tramo del circuito que lo nombra."
                    + "\n" + _previa.Texto(sesion, alias),
                Previa = ArmarVista(sesion, alias, _previa.PropuestaIdDe(sesion, alias) ?? "", false),
            };
        }

        /// <summary>
        /// Empties the draft for this session and alias without asking, with no database access.
        /// </summary>
        public ComprobanteBorradorResultDTO LimpiarBorrador(string alias, ComprobanteWriteSesion sesion)
        {
            _previa.Limpiar(sesion, alias);
            return new ComprobanteBorradorResultDTO { Ok = true, Mensaje = "Borrador vacío. Empezamos de nuevo." };
        }

        /// <summary>El sí del humano: aplica los renglones del borrador en orden y
        /// ESPERA cada uno. NO es transaccional entre renglones: si uno falla a mitad
        /// de camino, NO se deshacen los que sí entraron, y los fallados quedan en el
        /// mismo borrador con su motivo para reintentar.
        /// Serializado contra cualquier otro escritor del alias: el lock vive en la
        /// PUERTA COMPARTIDA.</summary>
        public Task<ComprobanteBorradorResultDTO> AplicarAsync(string alias, ComprobanteWriteSesion sesion, CancellationToken ct)
            => AplicarAsync(alias, sesion, exigirTurnoAnterior: true, ct);

        /// <summary>
        /// The public overload always passes `exigirTurnoAnterior: true`, and skipping the gate
        /// checks is possible only through this private one.
        /// </summary>
        private async Task<ComprobanteBorradorResultDTO> AplicarAsync(
            string alias, ComprobanteWriteSesion sesion, bool exigirTurnoAnterior, CancellationToken ct)
        {
            // The `using` keeps the gate held until the method returns, so applying, recording
            // results and invalidating the cache all happen in one serialized section.
            using var puerta = await RalbeTia.PuertaDeAplicar.EntrarAsync("comprobantes", alias, sesion.Usuario, ct)
                .ConfigureAwait(false);

            // Pending rows are sorted by `PrioridadDeAplicacion`, and the captured index breaks
            // ties in draft order. For example, [circuit, alta X, talonario] is applied as alta X
            // (0), talonario (3), circuit (5).
            var items = _previa.Items(sesion, alias)
                .Where(i => !i.Hecho)
                .Select((item, orden) => (item, orden))
                .OrderBy(x => PrioridadDeAplicacion(x.item))
                .ThenBy(x => x.orden)
                .Select(x => x.item)
                .ToList();
            if (items.Count == 0) return Fallo("No hay nada pendiente en el borrador.");

            // La PUERTA: no se aplica con decisiones del plan sin responder ni lo
            // armado en este mismo mensaje.
            if (exigirTurnoAnterior)
            {
                // The claims alias stored with the draft takes precedence, and the data alias is
                // the fallback when it is blank.
                var borrador = _previa.CargarSesion(sesion, alias);
                var aliasClaims = string.IsNullOrWhiteSpace(borrador.AliasClaims) ? alias : borrador.AliasClaims;
                if (RalbeTia.PuertaDeAplicar.TieneDecisionesSinResponder(_planes, aliasClaims, sesion.Usuario, borrador.PropuestaId))
                    return Fallo("El plan tiene decisiones sin responder. Contestalas en la tarjeta antes de grabar.");
                // Refuses rows built in the current turn, which the human has not seen yet.
                if (!_previa.PuedeAplicar(sesion, alias))
                    return Fallo("No apliqué nada: hay renglones armados en este mismo mensaje que el humano todavía no vio. Mostrá la tarjeta y esperá su sí en el mensaje siguiente.");
            }

            var hechos = 0;
            var fallados = new List<string>();
            var avisos = new List<string>();
            // Rows are awaited one by one. A failure is recorded against its row and the loop
            // moves on, so rows that succeeded before or after it stay applied.
            foreach (var item in items)
            {
                var (err, aviso) = await AplicarRenglonAsync(item, ct);
                _previa.AnotarResultado(sesion, alias, item, err is null, err);
                if (err is null) hechos++; else fallados.Add(item.Destino + ": " + err);
                if (!string.IsNullOrWhiteSpace(aviso)) avisos.Add(item.Destino + ": " + aviso.Trim());
            }

            // Any single success marks the draft as applied and drops the cached configuration of
            // the alias, even when other rows failed.
            if (hechos > 0)
            {
                _previa.MarcarAplicado(sesion, alias);
                // Se aplicó: la configuración cacheada de esta base se descarta AHORA.
                await _sistema.InvalidarConfiguracionAsync(alias);
            }

            RepublicarTarjeta(sesion, alias);
            // Example: 3 rows with 1 failure give "Apliqué 2 de 3. Falló: …". `Ok` is true only
            // when no row failed.
            var msg = fallados.Count == 0 ? $"Listo: {hechos} renglón(es) aplicado(s)." : $"Apliqué {hechos} de {items.Count}. Falló: {string.Join(" · ", fallados)}";
            if (avisos.Count > 0) msg += " Avisos: " + string.Join(" · ", avisos);
            return new ComprobanteBorradorResultDTO { Ok = fallados.Count == 0, Mensaje = msg,
                Previa = ArmarVista(sesion, alias, _previa.PropuestaIdDe(sesion, alias) ?? "", hechos > 0) };
        }

        /// <summary>
        /// Returns null and stores nothing when the draft is empty. Otherwise it records the alias
        /// pair, makes sure a proposal id exists, and saves the view under the claims alias, the
        /// user and "comprobantes".
        /// </summary>
        public ComprobantePreviaPropuestaDTO? PublicarDraft(ComprobanteWriteSesion sesion, string aliasDatos, string aliasClaims)
        {
            if (_previa.Items(sesion, aliasDatos).Count == 0) return null;
            _previa.AnotarAlias(sesion, aliasDatos, aliasClaims);
            var id = _previa.AsegurarPropuestaId(sesion, aliasDatos);
            var prop = ArmarVista(sesion, aliasDatos, id, false);
            _propuestas.Guardar(aliasClaims, sesion.Usuario, "comprobantes", prop, id);
            return prop;
        }

        /// <summary>
        /// Returns null for a missing or already applied proposal. Otherwise it opens a fresh
        /// session whose first argument is the proposal id and makes that proposal current for the
        /// data alias.
        /// </summary>
        public string? RetomarDraft(string aliasClaims, string usuario, string id)
        {
            var prop = ObtenerDraft(aliasClaims, usuario, id);
            if (prop is null || prop.Aplicado) return null;
            var aliasDatos = string.IsNullOrWhiteSpace(prop.AliasDatos) ? aliasClaims : prop.AliasDatos;
            var sesion = new ComprobanteWriteSesion(id, "retomar", usuario);
            return PonerVigente(sesion, aliasDatos, aliasClaims, prop);
        }
    
        /// <summary>
        /// Orden en que se graban los renglones: primero las altas de tipos (los demás las
        /// nombran), después sus ediciones y comportamientos, los talonarios, las cajas y al final
        /// el circuito, que enlaza códigos que ya tienen que existir.
        /// </summary>
        private static int PrioridadDeAplicacion(ComprobantesIAPreviaStore.Item item) => item.Tipo switch
        {
            RenglonTipo => item.Accion == "alta" ? 0 : 1,
            RenglonComportamientos => 2,
            "talonario" => 3,
            "caja" => 4,
            RenglonCircuito => 5,
            _ => 6
        };
    }
}
