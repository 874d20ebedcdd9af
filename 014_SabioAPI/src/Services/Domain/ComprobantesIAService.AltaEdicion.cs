/*
 * Creates new document types and edits existing ones as rows in a per-session draft held by
 * `_previa`, then publishes that draft back to the caller. `AltaTipoAsync` builds a type from a
 * family template, applies the requested field changes through `CamposEditables` and, for types 1
 * and 2, also drafts one talonario per letter through `ArmarTalonariosAsync`. `EditarTipoAsync`
 * takes one of two paths. For a type still pending as an alta, it rewrites that alta in place
 * through `RetocarAlta`. Otherwise it merges the new changes with any pending edit, keeps only the
 * fields that really differ from the database and drafts that edit. `AlinearNumeracionAsync`
 * reuses the talonario builder under a fixed system session and applies the result straight away,
 * while `UpsertCircuito` keeps a single circuit row that reflects the added and removed tramos.
 */
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using SabioAPI.RalbeTia;
using QuataTia.DTOs;
using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.RalbeTia;
using SabioDbContext;
using SabioAPI.Interfaces;

namespace SabioAPI.Services.Domain
{
    public sealed partial class ComprobantesIAService : ServiceErrorBase, IComprobantesIAService
    {
        /// <summary>
        /// Nothing is written to the draft until every check has passed and every change has been
        /// applied to a local DTO. A failure at any step therefore leaves the draft exactly as it
        /// was.
        /// </summary>
        private async Task<ComprobanteBorradorResultDTO> AltaTipoAsync(SabioDbContext.SabioDbContext db, string alias, ComprobanteWriteSesion sesion, string codigo,
            ComprobanteTipoRequestDTO pedido, Dictionary<string, string> cambios, CancellationToken ct)
        {
            // The read is AsNoTracking because nothing here is saved; an existing code must go
            // through the edit action instead.
            if (await db.Comprobantes.AsNoTracking().AnyAsync(c => c.Codigo == codigo, ct).ConfigureAwait(false))
            {
                return Fallo($"{codigo} ya existe en esta base. Para cambiarle campos, la acción es editar.");
            }

            // The draft is checked as well as the database, so the same alta cannot be queued
            // twice in one session.
            if (AltaPendiente(sesion, alias, codigo) != null)
            {
                return Fallo($"{codigo} ya está en el borrador como alta. Para cambiarle campos, la acción es editar.");
            }

            // A null family becomes an empty string. It is then matched case-insensitively against
            // the flattened family list, and that same list is shown back to the user when nothing
            // matches.
            var familia = (pedido.Familia ?? string.Empty).Trim().ToUpperInvariant();
            var familias = TiposPorCircuito.Values.SelectMany(f => f).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (!familias.Contains(familia, StringComparer.OrdinalIgnoreCase))
            {
                return Fallo($"Decime la familia de la plantilla: {string.Join(", ", familias)}.");
            }

            // An empty answer is only accepted when both templates of the family are the same
            // object, so defaulting to "remito" then cannot change the result.
            var quienMueveStock = (pedido.MueveStock ?? string.Empty).Trim().ToLowerInvariant();
            if (quienMueveStock.Length == 0)
            {
                // Solo hace falta preguntar cuando las dos plantillas difieren.
                if (PlantillaDe(familia, "remito") != PlantillaDe(familia, "factura"))
                {
                    return Fallo("Decime quién mueve el stock en este circuito: 'remito' o 'factura'. Cambia cómo nace este tipo.");
                }

                quienMueveStock = "remito";
            }
            else if (quienMueveStock is not ("remito" or "factura"))
            {
                return Fallo("Quién mueve el stock es 'remito' o 'factura'.");
            }

            var dto = ADto(PlantillaDe(familia, quienMueveStock), codigo, null);
            // Changes are applied in dictionary order and the first error ends the alta, with the
            // field's display name as prefix.
            foreach (var (clave, valor) in cambios)
            {
                var aplicado = CamposEditables[clave].Escribir(dto, valor);
                if (aplicado != null)
                {
                    return Fallo($"{CamposEditables[clave].Nombre}: {aplicado}");
                }
            }

            // The contra check runs after the changes, so a contracomprobante set through the
            // changes is validated too. Other pending altas count as known types.
            var tipos = await TiposConocidosAsync(db, sesion, alias, ct).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(dto.Contra) && !tipos.ContainsKey(dto.Contra))
            {
                return Fallo($"El contracomprobante {dto.Contra} no existe ni en la base ni en el borrador.");
            }

            var advertencias = new List<string>();
            if (dto.Afestk)
            {
                advertencias.Add("Este comprobante mueve stock físico: al grabarlo, las existencias se ajustan solas.");
            }

            // Si el circuito ya nombra este código, sus tramos empiezan a enlazar apenas exista.
            var circuito = await LeerCircuitoCrudoAsync(db, ct).ConfigureAwait(false);
            // The raw circuit from the database is scanned case-insensitively for the new code.
            if (CodigosDelCircuito(circuito).Contains(codigo, StringComparer.OrdinalIgnoreCase))
            {
                advertencias.Add($"El circuito ya nombra {codigo}: al crearlo, esos tramos empiezan a enlazar.");
            }

            // The packed DTO is stored both as Huella and as the payload that is applied later.
            _previa.Upsert(sesion, alias, new RalbeTia.ComprobantesIAPreviaStore.Item
            {
                Tipo = RenglonTipo, Destino = codigo, Accion = "alta", TurnId = sesion.TurnId, Huella = RalbeTia.ComprobantesIAPreviaStore.Empaquetar(dto),
                Titulo = $"{codigo} — {dto.Descri}", Resumen = ResumenDe(dto), Detalles = DetallesDe(dto), Advertencias = advertencias,
                PayloadJson = RalbeTia.ComprobantesIAPreviaStore.Empaquetar(dto),
            });

            var mensaje = $"Alta de {codigo} en el borrador: {ResumenDe(dto)}";
            // Only types 1 and 2 get talonarios, and they count as fiscal when Libiva is 1. A Boca
            // of 0 or less in the request lets `ArmarTalonariosAsync` choose the default boca.
            if (dto.Tipo is 1 or 2)
            {
                // Un tipo de venta o compra se presenta con sus talonarios ya armados.
                var armados = await ArmarTalonariosAsync(db, sesion, alias,
                    [new TipoAEmitir(codigo, dto.Libiva == 1, dto.Descri)],
                    pedido.Boca, ct).ConfigureAwait(false);
                mensaje += $" {DescribirTalonarios(armados)}";
            }

            mensaje += " Para que continúe o lo continúen, sumá los tramos con `circuito_comprobantes`.";
            return new ComprobanteBorradorResultDTO { Ok = true, Mensaje = mensaje, Previa = PublicarDraft(sesion, alias, alias) };
        }

        /// <summary>
        /// Drafts one talonario item for each type and letter pair that the boca does not already
        /// emit. The counts and lists it gathers are returned for `DescribirTalonarios`. Fiscal
        /// types use every letter from `LetrasNecesariasAsync`, while non-fiscal types only use
        /// "X".
        /// </summary>
        private async Task<TalonariosArmados> ArmarTalonariosAsync(SabioDbContext.SabioDbContext db,
            ComprobanteWriteSesion sesion, string alias, IReadOnlyList<TipoAEmitir> tipos, short bocaPedida, CancellationToken ct)
        {
            // Any positive boca is taken as asked; otherwise the boca comes from
            // `BocaPorDefectoAsync` for the codes being built.
            var bocaPedidaPresente = bocaPedida > 0;
            var boca = bocaPedidaPresente
                ? bocaPedida
                : await BocaPorDefectoAsync(db, tipos.Select(t => t.Codigo).ToList(), ct).ConfigureAwait(false);
            var tipoCae = await TipoCaeDeBocaAsync(db, boca, ct).ConfigureAwait(false);
            var letras = await LetrasNecesariasAsync(db, ct).ConfigureAwait(false);
            var (estilo, tipimp) = await ImpresionPorDefectoAsync(db, ct).ConfigureAwait(false);
            // Existing pairs come back as "code|letter" strings, which is how the inner loop looks
            // them up.
            var yaEmiten = await TalonariosDeLaBocaAsync(db, boca, !bocaPedidaPresente, ct).ConfigureAwait(false);
            // Una boca que no asoma en TALONARIOS no es un talonario repetido sino un punto de venta
            // que hay que dar de alta en AFIP antes de que el cliente emita una factura: se le avisa.
            var bocaNueva = bocaPedidaPresente && !await db.Talonarios.AnyAsync(t => t.Boca == boca, ct).ConfigureAwait(false);
            // With an empty TALONARIOS table the maximum is null and counting starts at 0.
            var ultimo = await db.Talonarios.MaxAsync(t => (int?)t.Numero, ct).ConfigureAwait(false) ?? 0;
            // Numerators are read for the `LargoDescripcion` numbers that follow the current
            // maximum. For example, a maximum of 7 reads the numerators from 8 onward.
            var numeradores = await _admin.LeerNumeradoresAsync(Enumerable.Range(ultimo + 1, LargoDescripcion).Select(n => (short)n), ct).ConfigureAwait(false);

            // The lists inside the record are filled in as the loop runs, and the two counters are
            // copied in at the end with `with`.
            var totales = new TalonariosArmados(boca, bocaPedidaPresente, bocaNueva, 0, 0, [], [], letras);
            var cantidad = 0;
            var heredan = 0;
            foreach (var tipo in tipos)
            {
                var letrasDelTipo = tipo.Fiscal ? letras.Select(l => l.Letra).ToList() : ["X"];
                // A fiscal type with no resolved letter gets no talonario and is only listed in
                // SinLetra.
                if (letrasDelTipo.Count == 0)
                {
                    totales.SinLetra.Add(tipo.Codigo);
                    continue;
                }

                foreach (var letra in letrasDelTipo)
                {
                    // An existing pair is reported and left untouched, so running this again does
                    // not duplicate talonarios.
                    if (yaEmiten.Contains(tipo.Codigo + "|" + letra))
                    {
                        totales.YaTenian.Add($"{tipo.Codigo} {letra}");
                        continue;
                    }

                    var nombre = Recortar((tipo.Nombre + " " + letra).Trim());
                    // CAE is only requested when the type is fiscal and the boca has a CAE type;
                    // otherwise TipCae stays null.
                    var conCae = tipo.Fiscal && tipoCae != null;
                    var guardar = new TalonarioSaveDTO
                    {
                        Compro = tipo.Codigo, Numero = 0, Nombre = nombre, Boca = boca, Letra = letra,
                        Activo = true, Concae = conCae, TipCae = conCae ? tipoCae : null, Escaea = false, Imprim = true,
                        Copias = 1, Tipimp = tipimp, Estilo = estilo, Unineg = 0, Diacai = 0, Ultnum = 0, Nrorep = 0,
                    };
                    var item = new RalbeTia.ComprobantesIAPreviaStore.Item
                    {
                        Tipo = "talonario", Destino = $"{tipo.Codigo}:{letra}", Accion = "alta", TurnId = sesion.TurnId,
                        Huella = RalbeTia.ComprobantesIAPreviaStore.Empaquetar(guardar),
                        Titulo = $"Talonario {nombre} — boca {boca:0000}",
                        Resumen = $"Habilita a {tipo.Codigo} a emitir con letra {letra}{(conCae ? " pidiendo CAE." : " sin CAE.")}",
                        Detalles = [$"Comprobante {tipo.Codigo} · letra {letra} · boca {boca:0000}",
                                    conCae ? $"Pide CAE por {tipoCae}" : "Sin CAE",
                                    "Numeración arranca en 0"],
                        PayloadJson = RalbeTia.ComprobantesIAPreviaStore.Empaquetar(guardar),
                    };

                    // Un numerador que el usuario no reseteó hace que la primera emisión no salga con 1.
                    // Se lo avisa en el mismo paso, no después.
                    ultimo++;
                    // Each new talonario takes the next number after the previous maximum. If that
                    // numerator already holds 42, for example, the warning says the first emission
                    // would be 43.
                    if (numeradores.TryGetValue((short)ultimo, out var usado) && usado is > 0)
                    {
                        item.Advertencias.Add($"El numerador GEN_TAL{ultimo} viene de un talonario anterior: la primera " +
                                              $"emisión saldría con el {usado + 1}. Reseteálo si esta base arranca de cero.");
                        heredan++;
                    }

                    if (tipo.Fiscal && tipoCae == null)
                    {
                        item.Advertencias.Add($"La boca {boca:0000} no tiene configurado el tipo de CAE, así que el talonario queda " +
                                              "sin CAE. Definilo antes de facturar.");
                    }

                    // Each pair is its own draft row, keyed "code:letter", so it can be removed or
                    // applied on its own.
                    _previa.Upsert(sesion, alias, item);
                    cantidad++;
                }
            }

            // Cantidad counts only the talonarios that were drafted, not those skipped as existing
            // or as having no letter.
            return totales with { Cantidad = cantidad, HeredanNumero = heredan };
        }

        /// <summary>
        /// Después de cambiar la condición frente al IVA de la empresa: arma y graba los talonarios
        /// que les faltan a los comprobantes fiscales de venta para las letras que la empresa emite
        /// ahora (<see cref="ArmarTalonariosAsync"/>, en la boca por defecto). Devuelve cómo sale cada
        /// comprobante nuevo («FAC A»), o el motivo si no se pudo grabar.
        /// </summary>
        public async Task<(List<string> Ejemplos, string? Error)> AlinearNumeracionAsync(string alias, CancellationToken ct)
        {
            // Uses a context of its own for the given alias, which is disposed when the method
            // ends.
            await using var db = _factory.CreateDbContext(alias);
            // Selects the type 1 codes that have Libiva 1, in code order.
            var tipos = await db.Comprobantes.AsNoTracking().Where(c => c.Tipo == 1 && c.Libiva == 1)
                .OrderBy(c => c.Codigo).Select(c => new { c.Codigo, c.Descri }).ToListAsync(ct).ConfigureAwait(false);
            // The session is fixed and belongs to the system.
            var sesion = new ComprobanteWriteSesion("alinear-numeracion", "alinear-numeracion", "sistema");
            // The fixed session's draft is cleared first, so the apply below only writes the
            // talonarios built in this call.
            LimpiarBorrador(alias, sesion);
            // Passing boca 0 makes `ArmarTalonariosAsync` use the default boca, and every type is
            // marked fiscal.
            var armados = await ArmarTalonariosAsync(db, sesion, alias,
                [.. tipos.Select(t => new TipoAEmitir(t.Codigo.Trim(), true, (t.Descri ?? t.Codigo).Trim()))], 0, ct).ConfigureAwait(false);
            // Applying is skipped when nothing new was drafted. The turn check is turned off
            // because this session has no previous turn.
            if (armados.Cantidad > 0)
            {
                var aplicado = await AplicarAsync(alias, sesion, exigirTurnoAnterior: false, ct).ConfigureAwait(false);
                if (!aplicado.Ok) return ([], aplicado.Mensaje);
            }
            // The examples pair every selected code with every letter, including pairs that
            // already had a talonario.
            return ([.. tipos.SelectMany(t => armados.Letras.Select(l => t.Codigo.Trim() + " " + l.Letra))], null);
        }

        /// <summary>
        /// Joins the sentences with spaces. The first two always appear, and the warnings only
        /// appear when they apply.
        /// </summary>
        private static string DescribirTalonarios(TalonariosArmados t)
        {
            var partes = new List<string>
            {
                $"{t.Cantidad} talonario(s) en la boca {t.Boca:0000}.",
                t.Letras.Count == 0
                    ? "No pude resolver ninguna letra: la matriz LETRAS está vacía o la empresa no tiene categoría de IVA."
                    : "Letras que puede emitir esta empresa: " +
                      string.Join(", ", t.Letras.Select(l => $"{l.Letra} ({l.Clientes} cliente(s) hoy)")) + ".",
            };
            if (t.YaTenian.Count > 0)
            {
                // The boca is only named in this sentence when it was asked for explicitly.
                partes.Add($"{(t.BocaPedida ? $"Ya tenían talonario en la boca {t.Boca:0000} y los dejo como están: " : "Ya tenían talonario y los dejo como están: ") + string.Join(", ", t.YaTenian)}.");
            }
            if (t.BocaNueva)
            {
                partes.Add($"OJO: la boca {t.Boca:0000} no tiene ningún talonario todavía: es un punto de venta nuevo. " +
                           "Confirmá que esté dado de alta en AFIP antes de emitir.");
            }
            if (t.HeredanNumero > 0)
            {
                partes.Add($"OJO: {t.HeredanNumero} talonario(s) heredan el numerador de un talonario anterior de esta " +
                           "base y no empezarían en 1. Cada renglón dice con cuál arrancaría.");
            }
            if (t.SinLetra.Count > 0)
            {
                partes.Add($"OJO: {string.Join(", ", t.SinLetra)} queda(n) sin talonario y no puede(n) emitir hasta que la matriz " +
                           "LETRAS y la categoría de IVA de la empresa estén cargadas.");
            }

            return string.Join(" ", partes);
        }

        /// <summary>El campo <c>circuito</c> del renglón del borrador o <c>null</c> si todavía no lo hay.</summary>
        private string? CircuitoDelBorrador(ComprobanteWriteSesion sesion, string alias)
        {
            // Only a circuit row that is not done yet counts as pending.
            var renglon = _previa.Items(sesion, alias).FirstOrDefault(i => !i.Hecho && i.Tipo == RenglonCircuito);
            return RalbeTia.ComprobantesIAPreviaStore.Desempaquetar<ComprobanteReglaPayload>(renglon?.PayloadJson)?.Circuito;
        }

        /// <summary>
        /// Deja <paramref name="nuevo"/> como el circuito pendiente en el borrador. Si no difiere del
        /// de la base, saca el renglón.
        /// </summary>
        private void UpsertCircuito(QuataTia.DTOs.RalbeTia.ComprobanteWriteSesion sesion, string alias,
            string enBase, string nuevo, string titulo, List<string> advertencias)
        {
            // Both sides go through `PartirCircuito`, so tramos are compared with spaces removed
            // and in upper case.
            var antes = PartirCircuito(enBase).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var despues = PartirCircuito(nuevo);
            // Added tramos keep the order in which they appear in the new circuit.
            var agregados = despues.Where(t => !antes.Contains(t)).ToList();
            var quitados = antes.Where(t => !despues.Contains(t, StringComparer.OrdinalIgnoreCase)).ToList();

            var renglon = _previa.Items(sesion, alias).FirstOrDefault(i => !i.Hecho && i.Tipo == RenglonCircuito);
            // A circuit equal to the database version leaves nothing to apply, so any pending
            // circuit row is removed.
            if (agregados.Count == 0 && quitados.Count == 0)
            {
                if (renglon != null)
                {
                    _previa.Sacar(sesion, alias, [renglon.Destino]);
                }

                return;
            }

            // Warnings already on the row are kept and merged with the new ones, with duplicates
            // removed by ordinal comparison.
            var avisos = (renglon?.Advertencias ?? []).Concat(advertencias).Distinct(StringComparer.Ordinal).ToList();
            // Huella holds the raw new circuit text, while the payload wraps that text in
            // `ComprobanteReglaPayload`.
            _previa.Upsert(sesion, alias, new RalbeTia.ComprobantesIAPreviaStore.Item
            {
                Tipo = RenglonCircuito, Destino = ParametroCircuito, Accion = "editar", TurnId = sesion.TurnId, Huella = nuevo,
                Titulo = titulo,
                Resumen = quitados.Count == 0
                    ? $"Agrega {agregados.Count} tramo(s) al circuito de la empresa."
                    : $"Agrega {agregados.Count} y saca {quitados.Count} tramo(s) del circuito de la empresa.",
                Detalles = [.. agregados.Select(t => "+ " + t), .. quitados.Select(t => "− " + t)],
                Advertencias = avisos,
                PayloadJson = RalbeTia.ComprobantesIAPreviaStore.Empaquetar(new ComprobanteReglaPayload(nuevo)),
            });
        }

        /// <summary>
        /// Splits on ';', drops empty parts, removes inner spaces and upper-cases each part. For
        /// example, "a b; C ;;" gives ["AB", "C"].
        /// </summary>
        private static List<string> PartirCircuito(string circuito)
            => circuito.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(t => t.Replace(" ", string.Empty).ToUpperInvariant()).Where(t => t.Length > 0).ToList();

        private async Task<ComprobanteBorradorResultDTO> EditarTipoAsync(SabioDbContext.SabioDbContext db, string alias,
            ComprobanteWriteSesion sesion, string codigo, Dictionary<string, string> cambios, CancellationToken ct)
        {
            // An edit with no changes is rejected before anything is read.
            if (cambios.Count == 0)
            {
                return Fallo("Decime qué campos cambiar y a qué valor.");
            }

            var tipos = await TiposConocidosAsync(db, sesion, alias, ct).ConfigureAwait(false);
            // An empty contracomprobante passes without a check. Any other value is looked up in
            // upper case among the database and draft types.
            if (cambios.TryGetValue("contracomprobante", out var contra) && contra.Length > 0 && !tipos.ContainsKey(contra.ToUpperInvariant()))
            {
                return Fallo($"El contracomprobante {contra} no existe ni en la base ni en el borrador.");
            }

            // A type still pending as an alta only exists in the draft, so its stored DTO is
            // edited there.
            var pendiente = AltaPendiente(sesion, alias, codigo);
            if (pendiente != null)
            {
                // Todavía no existe en la base: los talonarios que ya armó nacieron de la plantilla
                // sin los cambios.
                if (cambios.ContainsKey("libro_iva"))
                {
                    return Fallo($"{codigo} todavía no existe y sus talonarios se armaron según el Libro IVA de la plantilla. " +
                                 "Sacalo del borrador y pedí el alta de nuevo con libro_iva en los cambios.");
                }

                // The error from inside the lambda is captured here, because `RetocarAlta` only
                // reports success or failure.
                string? error = null;
                _previa.Retocar(sesion, alias, items => RetocarAlta(items, codigo, dto =>
                {
                    foreach (var (clave, valor) in cambios)
                    {
                        var aplicado = CamposEditables[clave].Escribir(dto, valor);
                        if (aplicado != null)
                        {
                            error = aplicado;
                            return aplicado;
                        }
                    }

                    return null;
                }));
                return error is null
                    ? new ComprobanteBorradorResultDTO { Ok = true, Mensaje = $"Retoqué el alta de {codigo} en el borrador.", Previa = PublicarDraft(sesion, alias, alias) }
                    : Fallo(error);
            }

            // From here on the code must exist in the database.
            var actual = await _admin.ObtenerAsync(codigo, ct).ConfigureAwait(false);
            if (actual is null)
            {
                return Fallo($"{codigo} no existe en esta base. Para crearlo, la acción es alta.");
            }

            // Lo que ya hay pendiente de este comprobante manda: si ya me habían pedido cambiar
            // afecta_stock y ahora acotan la descripción, no se puede perder lo primero.
            var existente = _previa.Items(sesion, alias).FirstOrDefault(i =>
                !i.Hecho && i.Destino == codigo && i.Accion is "alta" or "editar" && i.PayloadJson != null);
            // Earlier changes are loaded case-insensitively, and any new change to the same field
            // replaces the old value.
            var acumulado = existente != null
                ? new Dictionary<string, string>(RalbeTia.ComprobantesIAPreviaStore.Desempaquetar<ComprobanteEdicionPayload>(existente.PayloadJson)?.Cambios
                    ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var (clave, valor) in cambios)
            {
                acumulado[clave] = valor;
            }

            // Serialising and then deserialising makes a separate copy, so the changes never
            // modify `actual`.
            var propuesto = RalbeTia.ComprobantesIAPreviaStore.Desempaquetar<ComprobanteTipoDTO>(RalbeTia.ComprobantesIAPreviaStore.Empaquetar(actual))!;
            foreach (var (clave, valor) in acumulado)
            {
                var aplicado = CamposEditables[clave].Escribir(propuesto, valor);
                if (aplicado != null)
                {
                    return Fallo($"{CamposEditables[clave].Nombre}: {aplicado}");
                }
            }

            // Only the fields whose camposSql values differ between the current and the proposed
            // DTO count as real changes.
            var diferencias = acumulado.Keys.Where(c => camposSql(actual)[c] != camposSql(propuesto)[c]).ToList();

            // Un pedido con los valores que el código ya tiene no deja nada que grabar. Limpio el
            // rastro del borrador y se lo dice en vez de generar un apply que no toca nada.
            foreach (var clave in acumulado.Keys.Except(diferencias, StringComparer.OrdinalIgnoreCase).ToList())
            {
                // Changes that would leave a field as it already is are dropped, so the stored
                // payload only carries real differences.
                acumulado.Remove(clave);
            }

            // A request that changes nothing removes any pending edit of this code instead of
            // keeping an edit that does nothing.
            if (diferencias.Count == 0)
            {
                if (existente != null)
                {
                    _previa.Sacar(sesion, alias, [existente.Destino]);
                }

                return new ComprobanteBorradorResultDTO { Ok = true, Mensaje = $"{codigo} ya está así: no hay nada que cambiar.", Previa = PublicarDraft(sesion, alias, alias) };
            }

            var advertencias = new List<string>();
            // The row counts are summed across everything `ContarFilasAsync` returns, to warn when
            // the type already has history.
            var conteo = await ContarFilasAsync(db, codigo, ct).ConfigureAwait(false);
            var movimientos = conteo.Values.Sum();
            if (movimientos > 0)
            {
                advertencias.Add($"{codigo} tiene {movimientos:N0} movimiento(s): lo ya emitido queda como está y lo que se emita después sale con la configuración nueva.");
                // This extra warning only appears when the type has movements and one of the saldo
                // or Libro IVA fields changes.
                if (diferencias.Any(c => c is "afecta_saldo" or "signo_saldo" or "libro_iva"))
                {
                    advertencias.Add("Cambiar saldo o Libro IVA con historia hace que la cuenta corriente y el libro mezclen dos criterios para el mismo código.");
                }
            }

            var detalles = diferencias.Select(c => $"{CamposEditables[c].Nombre} → {camposSql(propuesto)[c]}").ToList();
            // The row's payload carries the whole accumulated set of changes, so a later edit can
            // build on it.
            _previa.Upsert(sesion, alias, new RalbeTia.ComprobantesIAPreviaStore.Item
            {
                Tipo = RenglonTipo, Destino = codigo, Accion = "editar", TurnId = sesion.TurnId,
                Huella = RalbeTia.ComprobantesIAPreviaStore.Empaquetar(acumulado),
                Titulo = $"{codigo} — cambiar {actual.Descri?.Trim()}",
                Resumen = $"Cambia {string.Join(" · ", detalles)}.", Detalles = detalles, Advertencias = advertencias,
                PayloadJson = RalbeTia.ComprobantesIAPreviaStore.Empaquetar(new ComprobanteEdicionPayload(codigo, acumulado)),
            });
            return new ComprobanteBorradorResultDTO
            {
                Ok = true, Mensaje = $"Edición de {codigo} en el borrador: {string.Join(" · ", detalles)}.",
                Previa = PublicarDraft(sesion, alias, alias),
            };
        }
    
        /// <summary>
        /// Retoca el alta pendiente de este código con <paramref name="editar"/> (que devuelve el
        /// error o null) y le vuelve a armar título, resumen y detalles. Null si no hay alta o si
        /// el retoque falló: entonces el borrador no se guarda.
        /// </summary>
        private static string? RetocarAlta(List<RalbeTia.ComprobantesIAPreviaStore.Item> items, string codigo, Func<ComprobanteTipoDTO, string?> editar)
        {
            // The code is matched case-insensitively, but only against alta rows of the type kind.
            var alta = items.FirstOrDefault(i => i.Tipo == RenglonTipo && i.Accion == "alta"
                && string.Equals(i.Destino, codigo, StringComparison.OrdinalIgnoreCase));
            var dto = alta is null ? null : RalbeTia.ComprobantesIAPreviaStore.Desempaquetar<ComprobanteTipoDTO>(alta.PayloadJson);
            // Null is returned when there is no alta, when the payload cannot be read, or when the
            // edit fails, and all of these happen before any repacking. In that case the stored
            // payload stays as it was.
            if (alta is null || dto is null || editar(dto) is not null) return null;
            // The edited DTO is packed back into the row, and the display fields are rebuilt from
            // it so they match the new payload.
            Reempaquetar(alta, dto);
            alta.Titulo = $"{codigo} — {dto.Descri}";
            alta.Resumen = ResumenDe(dto);
            alta.Detalles = DetallesDe(dto);
            // Any non-null return signals success.
            return "ok";
        }
    }
}
