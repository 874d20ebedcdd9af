/*
 * Stages edits to outgoing voucher types in a per-session draft instead of writing them to the
 * database. Each public Proponer method checks read access, normalizes and validates the request
 * against the database and the draft, then records or adjusts a pending row through the draft
 * store and returns the published draft. ProponerTramosAsync patches the semicolon-separated chain
 * of ORI->DES links. ProponerTipoAsync validates a code and a set of editable fields before
 * handing off to creation or editing. ProponerComportamientosAsync merges behavior keys into a
 * compor string. Pending rows are looked up by session and alias, so later calls re-apply on top
 * of earlier pending rows for the same code.
 */
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using SabioAPI.RalbeTia;
using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.RalbeTia;
using QuataTia.Tools;
using SabioDbContext;

namespace SabioAPI.Services.Domain
{
    /// <summary>
    /// Escritura de los comprobantes salientes.
    ///
    /// Acá vive lo que no se puede dejar en la herramienta: leer la base,
    /// saber si un número existe, negociar con el usuario. El agente propone
    /// a ciegas y recién al confirmar se escribe.
    /// </summary>
    public sealed partial class ComprobantesIAService : ServiceErrorBase, IComprobantesIAService
    {
        private const string PermisoVerComprobantes = "ABMCOMPROB";
        private const short TipnumGenerado = 2;
        private const string TablaContable = "MOVCONTABLES";
        private const string TablaNoContable = "MOVNOCONTABLES";
        private const short ConLibroIva = 1;
        private const short SinLibroIva = 3;
        private const short TipoVentas = 1;
        private const short CuentaClientes = 1;
        private const short DetalleArticulos = 1;
        private const short AplicaNoAplica = 1;
        private const short AplicaCancelatorio = 3;
        private const short FormaPagoCuentaCorriente = 3;
        private const short NumeradorAutomatico = 2;
        private const string LetraInterna = "X";
        private const short EstiloPorDefecto = -1;
        private const short ImpresionPersonalizada = 3;
        /// <summary>
        /// Behavior values on the way in are checked by kind; this length applies to labels, and
        /// the three renglon constants below are the Item.Tipo values that tell pending draft rows
        /// apart.
        /// </summary>
        private const int LargoDescripcion = 40;
        private const string RenglonTipo = "tipo";
        private const string RenglonComportamientos = "compor";
        private const string RenglonCircuito = "regla";
        /// <summary>
        /// Upper bound on the length of the merged compor string, checked after the patch is merged
        /// and before anything is staged.
        /// </summary>
        private const int TopeComportamientos = 1024;
        /// <summary>
        /// Catalog group whose behaviors only take effect on vouchers stored in TablaNoContable;
        /// asking for one on another table adds a warning but is still staged.
        /// </summary>
        private const string GrupoNoContables = "No Contables";
        private const string ParametroCircuito = "REGLACOMPR";

        /// <summary>
        /// Tope del circuito.
        /// </summary>
        internal const int TopeCircuito = 500;

        private readonly ISabioDbContextFactory _factory;
        /// <summary>
        /// Holds pending draft rows per session and alias; every Proponer method reads it, and the
        /// write paths change it through Upsert, Retocar and Sacar.
        /// </summary>
        private readonly ComprobantesIAPreviaStore _previa;
        private readonly RalbeTiaPropuestaStore _propuestas;
        private readonly IComprobantesAdminService _admin;
        private readonly ICajasAdminService _cajas;
        private readonly ISistemaConfigService _sistema;
        private readonly PlanIAStore _planes;

        public async Task<ComprobanteBorradorResultDTO> ProponerTramosAsync(
            string alias,
            ComprobanteTramosRequestDTO pedido,
            ComprobanteWriteSesion sesion,
            CancellationToken ct)
        {
            // A non-null message from SinLecturaAsync ends the call before the request is parsed
            // or a database context is opened.
            var falla = await SinLecturaAsync(alias, false, ct);
            if (falla is not null) return Fallo(falla);

            // Both lists go through the same normalizer, and the first malformed entry aborts the
            // call; a null pedido yields two empty lists and falls through to the "tell me which
            // links" message.
            var (agregar, errAgregar) = NormalizarTramos(pedido?.Agregar);
            if (errAgregar is not null) return Fallo(errAgregar);

            var (quitar, errQuitar) = NormalizarTramos(pedido?.Quitar);
            if (errQuitar is not null) return Fallo(errQuitar);

            if (agregar.Count == 0 && quitar.Count == 0)
                return Fallo("Decime qué tramos sumar o sacar, con la forma ORI->DES.");

            await using var db = _factory.CreateDbContext(alias);

            // Todo comprobante que el usuario pueda encadenar: los que ya existen
            // en la base y los que propuso en esta misma conversación. Encadenar
            // contra un tipo todavía no aprobado es válido.
            var tipos = await TiposConocidosAsync(db, sesion, alias, ct);

            // Only links to add are checked against known codes, because removing needs nothing
            // more than a match in the current chain; with agregar ["FAC->REM"] and REM unknown,
            // the message lists "REM".
            var noConocen = agregar
                .SelectMany(t => t.Split("->", StringSplitOptions.None))
                .Where(c => !tipos.ContainsKey(c))
                .Distinct(StringComparer.Ordinal)
                .ToList();
            if (noConocen.Count > 0)
                return Fallo("No existen ni en la base ni en el borrador: "
                    + string.Join(", ", noConocen) + ". Primero el alta (`tipo_comprobante`) y después "
                    + "el tramo.");

            var advertencias = new List<string>();
            foreach (var tramo in agregar)
            {
                var partes = tramo.Split("->", StringSplitOptions.None);
                // The indexers cannot miss because every code passed the known-code check above,
                // and the normalizer guarantees exactly two parts per link.
                var oritipo = tipos[partes[0]];
                var destipo = tipos[partes[1]];

                // The value from tipos is the voucher type number; only types 1 and 2 can be
                // chained, and any other type on either side rejects the whole request.
                if (oritipo is not (1 or 2) || destipo is not (1 or 2))
                    return Fallo($"{tramo}: el circuito sólo encadena comprobantes de ventas "
                               + $"o de compras (tipo 1 o 2). {partes[0]} es tipo {oritipo} "
                               + $"y {partes[1]} es tipo {destipo}.");

                // A link between a type 1 and a type 2 voucher is allowed but is staged with a
                // warning.
                if (oritipo != destipo)
                    advertencias.Add($"{tramo} cruza un comprobante de tipo {oritipo} con uno "
                                   + $"de tipo {destipo}.");
            }

            // The raw database value is kept separately so UpsertCircuito receives it alongside
            // the new chain; a non-null draft circuit takes precedence, so repeated calls build on
            // pending edits instead of the stored value.
            var crudo = await LeerCircuitoCrudoAsync(db, ct);
            var regla = CircuitoDelBorrador(sesion, alias) ?? crudo;
            var tramos = PartirCircuito(regla);
            // Matching against the chain is case-insensitive, although normalized links are
            // already upper case.
            var vigentes = tramos.ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Lo que ya está en el circuito no se repite.
            var yaEstan = agregar.Where(vigentes.Contains).ToList();
            // Each requested link lands in exactly one of yaEstan or sumar, and each removal in
            // exactly one of noEstan or sacar; the no-op lists only feed the message.
            var sumar = agregar.Where(t => !vigentes.Contains(t)).ToList();

            var noEstan = quitar.Where(t => !vigentes.Contains(t)).ToList();
            var sacar = quitar.Where(vigentes.Contains).ToList();
            // Every effective removal gets a warning, because links already applied stay in place
            // while pending documents lose that continuation.
            foreach (var tramo in sacar)
            {
                var partes = tramo.Split("->", StringSplitOptions.None);
                advertencias.Add($"Sacar {tramo} no toca lo ya aplicado, pero lo pendiente de "
                               + $"{partes[0]} deja de poder continuarse en {partes[1]}.");
            }

            // The chain is rebuilt without the removed links before appending, so removals free
            // room for the additions in the same call.
            var sinLosSacados = string.Join(';',
                tramos.Where(p => !sacar.Contains(p, StringComparer.OrdinalIgnoreCase)));

            // Links that do not fit in TopeCircuito characters come back in rechazados; any
            // rejection aborts the whole call, so a partial patch is never staged.
            var nueva = FusionarCircuito(sinLosSacados, sumar, out var rechazados);
            if (rechazados.Count > 0)
                return Fallo($"No entran en los {TopeCircuito} caracteres del circuito: "
                           + string.Join(", ", rechazados) + ". "
                           + $"Hoy usa {regla.Length}. Sacá antes tramos que no se usen: si se trunca, "
                           + "la última regla queda cortada al medio.");

            var noCambia = new List<string>();
            if (yaEstan.Count > 0)
                noCambia.Add("Ya estaban en el circuito (no se duplican): "
                           + string.Join(", ", yaEstan) + ".");
            if (noEstan.Count > 0)
                noCambia.Add("No estaban en el circuito, no hay qué sacar: "
                           + string.Join(", ", noEstan) + ".");

            // When nothing effectively changes, the call still succeeds and returns the current
            // draft, but no circuit row is written.
            if (sumar.Count == 0 && sacar.Count == 0)
                return new ComprobanteBorradorResultDTO
                {
                    Ok = true,
                    Mensaje = "El circuito no cambia. " + string.Join(" ", noCambia),
                    Previa = PublicarDraft(sesion, alias, alias)
                };

            // The summary marks additions with + and removals with −, for example "Circuito:
            // +FAC->REM · −PED->FAC".
            var resumen = "Circuito: " + string.Join(" · ",
                sumar.Select(t => "+" + t).Concat(sacar.Select(t => "−" + t)));
            UpsertCircuito(sesion, alias, crudo, nueva, resumen, advertencias);

            return new ComprobanteBorradorResultDTO
            {
                Ok = true,
                Mensaje = $"En el borrador: suma {sumar.Count} y saca {sacar.Count} tramo(s) del circuito. "
                        + string.Join(" ", noCambia),
                Previa = PublicarDraft(sesion, alias, alias)
            };
        }

        /// <summary>
        /// Alta o edición de un tipo. Los campos que se pueden fijar son los de
        /// <see cref="CamposEditables"/>.
        /// </summary>
        public async Task<ComprobanteBorradorResultDTO> ProponerTipoAsync(
            string alias,
            ComprobanteTipoRequestDTO pedido,
            ComprobanteWriteSesion sesion,
            CancellationToken ct)
        {
            var falla = await SinLecturaAsync(alias, false, ct);
            if (falla is not null) return Fallo(falla);

            // The action is trimmed and lowercased, so " Alta " is accepted; a null pedido yields
            // an empty action and is rejected here.
            var accion = (pedido?.Accion ?? string.Empty).Trim().ToLowerInvariant();
            if (accion is not ("alta" or "editar"))
                return Fallo("La acción es 'alta' (un tipo nuevo desde una plantilla) o 'editar' (uno que ya existe).");

            // Both branches apply the same trim and upper-case, so the code is compared the same
            // way for creation and for editing.
            var codigo = accion == "alta"
                ? CodigoNuevo(pedido.Codigo)
                : (pedido.Codigo ?? string.Empty).Trim().ToUpperInvariant();
            // Exactly three characters, each a letter or digit as char.IsLetterOrDigit defines it,
            // so non-ASCII letters pass this check.
            if (codigo.Length != 3 || !codigo.All(char.IsLetterOrDigit))
                return Fallo($"El código {codigo} no sirve: son exactamente 3 letras o números.");

            // Rechaza lo que no es un campo que se pueda fijar.
            var aNbu = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Field names are trimmed and lowercased before lookup, and values are trimmed with
            // null becoming empty; two names that normalize to the same key keep the last value,
            // and the first unknown name rejects the request.
            foreach (var (campo, valor) in pedido.Cambios ?? new Dictionary<string, string>())
            {
                var clave = (campo ?? string.Empty).Trim().ToLowerInvariant();
                if (!CamposEditables.ContainsKey(clave))
                    return Fallo($"No conozco el campo '{campo}'. Los que se pueden fijar son: "
                               + string.Join(", ", CamposEditables.Keys.OrderBy(k => k, StringComparer.Ordinal)) + ".");
                aNbu[clave] = (valor ?? string.Empty).Trim();
            }

            await using var db = _factory.CreateDbContext(alias);

            // Field validation and the lowercased map are shared, so both paths receive only keys
            // present in CamposEditables.
            return accion == "alta"
                ? await AltaTipoAsync(db, alias, sesion, codigo, pedido, aNbu, ct)
                : await EditarTipoAsync(db, alias, sesion, codigo, aNbu, ct);
        }
        public async Task<ComprobanteBorradorResultDTO> ProponerComportamientosAsync(
            string alias,
            ComprobanteComportamientosRequestDTO pedido,
            ComprobanteWriteSesion sesion,
            CancellationToken ct)
        {
            var falla = await SinLecturaAsync(alias, false, ct);
            if (falla is not null) return Fallo(falla);

            var codigo = (pedido?.Codigo ?? string.Empty).Trim().ToUpperInvariant();
            // Only the length is checked here; an unknown code is rejected below when neither the
            // draft nor the database has it.
            if (codigo.Length != 3)
                return Fallo("Decime el código del comprobante: exactamente 3 letras o números.");

            await using var db = _factory.CreateDbContext(alias);

            // A pending creation row in the draft takes precedence, and the database is queried
            // only when there is none, so behaviors can be set on a type that does not exist yet.
            var alta = AltaPendiente(sesion, alias, codigo);
            var altaDto = alta is null
                ? null
                : ComprobantesIAPreviaStore.Desempaquetar<ComprobanteTipoDTO>(alta.PayloadJson);
            var enLaBase = alta is null
                ? await db.Comprobantes.AsNoTracking()
                      .FirstOrDefaultAsync(c => c.Codigo == codigo, ct)
                : null;
            if (altaDto is null && enLaBase is null)
                return Fallo(
                    codigo + " no existe ni en la base ni en el borrador. Primero el alta.");

            // Table and current compor come from whichever source was found, so the non-contable
            // warning and the merge use the same record.
            var tabla = (altaDto?.Tabla ?? enLaBase?.Tabla ?? string.Empty).Trim();
            var actual = altaDto?.Compor ?? enLaBase?.Compor;

            // Es parche sobre lo que el usuario ya mandó en este borrador: cada
            // tanda re-aplica sobre lo que ya había.
            var previo = _previa.Items(sesion, alias).FirstOrDefault(i =>
                !i.Hecho && i.Tipo == RenglonComportamientos
                         && string.Equals(i.Destino, codigo, StringComparison.OrdinalIgnoreCase));
            var acumulado = previo is null
                ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, string>(
                    ComprobantesIAPreviaStore.Desempaquetar<ComprobanteComportamientoPayload>(previo.PayloadJson)?.Cambios
                        ?? [], StringComparer.OrdinalIgnoreCase);

            var rechazados = new List<string>();
            var advertencias = new List<string>();
            // Lo pedido, clave + valor: se valida ENTERO antes de tocar nada.
            var pedidos = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
            // Keys missing from the catalog are collected and reported but do not stop the call;
            // an invalid value for a known key does stop it.
            foreach (var (claveBruta, valor) in pedido.Prender ?? new Dictionary<string, string?>())
            {
                var clave = (claveBruta ?? string.Empty).Trim().ToUpperInvariant();
                if (ComportamientoCatalog.Buscar(clave) is not { } def)
                {
                    rechazados.Add(clave);
                    continue;
                }
                var (aplica, errValor) = await ValorComportamientoAsync(def, (valor ?? string.Empty).Trim(), ct);
                if (errValor is not null) return Fallo(clave + ": " + errValor);
                // Requests are stored under the catalog's own key, so differently cased input
                // collapses onto one entry.
                pedidos[def.Key] = aplica;
                if (string.Equals(def.Group, GrupoNoContables, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(tabla, TablaNoContable, StringComparison.OrdinalIgnoreCase))
                    advertencias.Add($"{def.Key} lo lee el formulario de no contables y {codigo} se graba en {tabla}: ahí no hace nada.");
            }
            // Keys to switch off are not checked against the catalog and are processed after
            // Prender, so a key named in both ends up switched off.
            foreach (var claveBruta in pedido.Apagar ?? [])
            {
                var clave = (claveBruta ?? string.Empty).Trim().ToUpperInvariant();
                if (clave.Length > 0) pedidos[clave] = null;
            }
            // With nothing valid to apply, the reply names the rejected keys if there were any,
            // and otherwise asks what to change.
            if (pedidos.Count == 0)
                return Fallo(rechazados.Count > 0
                    ? NoEstanEnCatalogo(rechazados)
                    : "Decime qué comportamientos prender o apagar.");

            // Lo que cada pedido cambia de verdad: lo que ya está en la base en
            // el mismo valor no entra a ninguna parte.
            var bases = ComportamientoCatalog.Decodificar(actual).ToDictionary(l => l.Clave, l => l.Valor, StringComparer.OrdinalIgnoreCase);
            var yaEstaban = new List<string>();
            foreach (var (clave, aplica) in pedidos)
            {
                var encendido = bases.TryGetValue(clave, out var v) ? (v.Length == 0 ? "SI" : v) : null;
                // The conditional binds looser than &&: a removal matches when the key is absent,
                // and a setting matches only when the key is present with the same value ignoring
                // case.
                if (aplica is null ? encendido is null : encendido is not null
                    && string.Equals(encendido, aplica, StringComparison.OrdinalIgnoreCase))
                {
                    yaEstaban.Add(aplica is null ? clave + " (no está)" : clave + "=" + aplica);
                    // Dropping the key from acumulado also cancels an earlier pending change to
                    // it, so asking for the stored value returns that key to its database state.
                    acumulado.Remove(clave);
                    continue;
                }
                acumulado[clave] = aplica;
            }

            // The merge always starts from the stored compor string, not from an earlier draft
            // result, and applies the whole accumulated patch, so the output is the same however
            // the batches were split.
            var nuevo = FusionarComportamientos(actual, acumulado);
            if (nuevo.Length > TopeComportamientos)
                return Fallo($"Los comportamientos de {codigo} quedarían en {nuevo.Length} caracteres "
                           + $"y entran {TopeComportamientos}. Sacá claves que no se usen antes.");

            var noCambia = new List<string>();
            if (yaEstaban.Count > 0)
                noCambia.Add("Ya estaban así: " + string.Join(", ", yaEstaban) + ".");
            if (rechazados.Count > 0)
                noCambia.Add(NoEstanEnCatalogo(rechazados));

            // Un alta recién propuesta en este mismo borrador. La fila ES el
            // alta: los comportamientos se absorben en ella.
            if (alta is not null)
            {
                // A pending creation row absorbs the behaviors: the callback finds it by reference
                // or by type, action and code, writes the merged string into its payload (null
                // when empty) and rebuilds its details, so no separate behavior row is created.
                _previa.Retocar(sesion, alias, items =>
                {
                    var obj = items.FirstOrDefault(i => ReferenceEquals(i, alta)
                        || (i.Tipo == RenglonTipo && i.Accion == "alta"
                            && string.Equals(i.Destino, codigo, StringComparison.OrdinalIgnoreCase)));
                    if (obj is null || altaDto is null) return null;
                    altaDto.Compor = nuevo.Length == 0 ? null : nuevo;
                    Reempaquetar(obj, altaDto);
                    obj.Detalles = DetallesDe(altaDto);
                    return "ok";
                });
                return new ComprobanteBorradorResultDTO
                {
                    Ok = true,
                    Mensaje = codigo + " nace con estos comportamientos: " + Describir(acumulado) + ". "
                            + string.Join(" ", noCambia),
                    Previa = PublicarDraft(sesion, alias, alias)
                };
            }

            // When the accumulated patch is empty, the pending row is removed by its title so the
            // draft no longer proposes a change that matches the stored state.
            if (acumulado.Count == 0)
            {
                // Nada de lo pedido cambia el comprobante: se saca lo pendiente.
                if (previo is not null)
                    _previa.Sacar(sesion, alias, [previo.Titulo]);
                return new ComprobanteBorradorResultDTO
                {
                    Ok = true,
                    Mensaje = $"Los comportamientos de {codigo} no cambian. " + string.Join(" ", noCambia),
                    Previa = PublicarDraft(sesion, alias, alias)
                };
            }

            // The row stores the merged string as Huella and only the patch in its payload, with
            // detail lines such as "+ KEY=5 (label)" or "− KEY (label)".
            _previa.Upsert(sesion, alias, new ComprobantesIAPreviaStore.Item
            {
                Tipo = RenglonComportamientos,
                Destino = codigo,
                Accion = "editar",
                TurnId = sesion.TurnId,
                Huella = nuevo,
                Titulo = codigo + " — comportamientos",
                Resumen = Describir(acumulado),
                Detalles = acumulado
                    .Select(c => c.Value is null
                        ? $"− {c.Key} ({ComportamientoCatalog.Buscar(c.Key)?.Label ?? "fuera del catálogo"})"
                        : $"+ {c.Key}={c.Value} ({ComportamientoCatalog.Buscar(c.Key)?.Label})")
                    .ToList(),
                Advertencias = advertencias,
                PayloadJson = ComprobantesIAPreviaStore.Empaquetar(
                    new ComprobanteComportamientoPayload(codigo, acumulado))
            });
            return new ComprobanteBorradorResultDTO
            {
                Ok = true,
                Mensaje = $"En el borrador: {codigo} {Describir(acumulado)}. "
                        + string.Join(" ", noCambia),
                Previa = PublicarDraft(sesion, alias, alias)
            };
        }
    
        /// <summary>
        /// El código de un tipo nuevo: sin espacios a los costados y en mayúsculas.
        /// </summary>
        private static string CodigoNuevo(string? codigo) => (codigo ?? string.Empty).Trim().ToUpperInvariant();

        /// <summary>
        /// El renglón de alta todavía sin aplicar de este código en el borrador, o null.
        /// </summary>
        private ComprobantesIAPreviaStore.Item? AltaPendiente(ComprobanteWriteSesion sesion, string alias, string codigo)
            => _previa.Items(sesion, alias).FirstOrDefault(i => !i.Hecho && i.Tipo == RenglonTipo && i.Accion == "alta"
                && string.Equals(i.Destino, codigo, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Tramos con la forma ORI->DES: sin espacios, en mayúsculas, cada código de 3 letras o
        /// números; los repetidos van una vez. El primero que no tiene la forma es el error.
        /// </summary>
        private static (List<string> Tramos, string? Error) NormalizarTramos(IEnumerable<string>? tramos)
        {
            var lista = new List<string>();
            foreach (var bruto in tramos ?? [])
            {
                // All whitespace is removed, not just the ends, so " fac -> rem " becomes
                // "FAC->REM"; entries that end up empty are skipped.
                var tramo = string.Concat((bruto ?? string.Empty).Where(c => !char.IsWhiteSpace(c))).ToUpperInvariant();
                if (tramo.Length == 0) continue;
                var partes = tramo.Split("->", StringSplitOptions.None);
                // Splitting on "->" must yield exactly two three-character codes, so
                // "FAC->REM->NCR" and "FAC-REM" both fail; the list returned with an error is
                // partial and callers check the error first.
                if (partes.Length != 2 || partes.Any(p => p.Length != 3 || !p.All(char.IsLetterOrDigit)))
                    return (lista, $"'{bruto}' no es un tramo: va ORI->DES, con códigos de 3 letras o números.");
                // Duplicates are dropped case-insensitively, so the first occurrence keeps its
                // place in the list.
                if (!lista.Contains(tramo, StringComparer.OrdinalIgnoreCase)) lista.Add(tramo);
            }
            return (lista, null);
        }

        private static string NoEstanEnCatalogo(IEnumerable<string> claves)
            => "No están en el catálogo de comportamientos, no se tocan: " + string.Join(", ", claves) + ".";

        /// <summary>
        /// Lo que prende (clave=valor) y lo que apaga un parche de comportamientos.
        /// </summary>
        private static string Describir(IReadOnlyDictionary<string, string?> cambios)
        {
            // For {A="SI", B=null} the result is "prende A=SI y apaga B"; an empty patch gives an
            // empty string.
            var prende = cambios.Where(c => c.Value is not null).Select(c => c.Key + "=" + c.Value).ToList();
            var apaga = cambios.Where(c => c.Value is null).Select(c => c.Key).ToList();
            var partes = new List<string>();
            if (prende.Count > 0) partes.Add("prende " + string.Join(", ", prende));
            if (apaga.Count > 0) partes.Add("apaga " + string.Join(", ", apaga));
            return string.Join(" y ", partes);
        }

        /// <summary>
        /// Los comportamientos guardados con el parche encima, en el formato KEY=valor;KEY2: cada
        /// clave del parche reemplaza a la guardada (null la saca) y las nuevas van al final; lo
        /// que el parche no nombra queda como estaba, fuera del catálogo incluido.
        /// </summary>
        private static string FusionarComportamientos(string? actual, IReadOnlyDictionary<string, string?> cambios)
        {
            // Worked example: stored "A;B=2;C=x" with patch {B="5", C=null, D="1"} gives
            // "A;B=5;D=1", since A is kept, B is replaced in place, C is dropped and D is
            // appended.
            var entradas = new List<string>();
            var usadas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var leido in ComportamientoCatalog.Decodificar(actual))
            {
                if (!cambios.TryGetValue(leido.Clave, out var valor))
                {
                    // Untouched entries keep their original form, a bare key when the value is
                    // empty, and keys outside the catalog survive as well.
                    entradas.Add(leido.Valor.Length == 0 ? leido.Clave : leido.Clave + "=" + leido.Valor);
                    continue;
                }
                // Una clave repetida en lo guardado queda una sola vez, con el valor del parche.
                if (valor is not null && usadas.Add(leido.Clave)) entradas.Add(leido.Clave + "=" + valor);
                // The key is marked used even when the patch removes it, so later repeats of that
                // key are dropped too and a removal never adds anything at the end.
                usadas.Add(leido.Clave);
            }
            foreach (var (clave, valor) in cambios)
            {
                // New keys with a null value do not exist in the stored string, so removing them
                // adds nothing.
                if (valor is not null && !usadas.Contains(clave)) entradas.Add(clave + "=" + valor);
            }
            return string.Join(";", entradas);
        }

        /// <summary>
        /// El valor con que se prende un comportamiento según su tipo: un sí/no queda en SI, un
        /// número pide un entero, un color un número ARGB y un texto o buscador el texto dado.
        /// </summary>
        private static Task<(string? Aplica, string? Error)> ValorComportamientoAsync(
            ComportamientoCatalog.ComportamientoDef def, string valor, CancellationToken ct)
        {
            (string? Aplica, string? Error) resultado = def.Kind switch
            {
                ComportamientoCatalog.ComportamientoUiKind.Checkbox =>
                    valor.Length == 0 || ComportamientoCatalog.EsVerdadero(valor)
                        ? ("SI", null)
                        : (null, "es un sí o no: para apagarlo, va en apagar."),
                ComportamientoCatalog.ComportamientoUiKind.Number =>
                    int.TryParse(valor, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var n)
                        ? (n.ToString(System.Globalization.CultureInfo.InvariantCulture), null)
                        : (null, "lleva un número entero."),
                ComportamientoCatalog.ComportamientoUiKind.Color =>
                    uint.TryParse(valor, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var color)
                        ? (color.ToString(System.Globalization.CultureInfo.InvariantCulture), null)
                        : (null, "lleva un color como número ARGB."),
                _ => valor.Length == 0
                        ? (null, "lleva un valor.")
                        : valor.Contains(';')
                            ? (null, "el valor no puede llevar ';'.")
                            : (valor, null),
            };
            // Every branch is computed synchronously, and the result is wrapped in an
            // already-completed task.
            return Task.FromResult(resultado);
        }
    }
}
