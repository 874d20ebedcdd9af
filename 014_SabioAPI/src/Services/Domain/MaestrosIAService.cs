/*
 * Stages chat-proposed changes to CUENTAS and VENDEDORES in a per-session draft and writes them
 * only when the draft is applied. Proposal methods check the input, build a draft item holding the
 * request as JSON plus detail and warning lines, store it through Guardar, and return confirmation
 * text. AplicarAsync holds a gate, walks the pending items, sends account batches to
 * AplicarLoteCuentasAsync and everything else through ResolverItemAsync, and collects the changed
 * rows into one version. Each step reports a text line, and success is decided only by whether
 * that line starts with "ERROR".
 */
using System.Linq;
using System.Text;
using Comunes;
using Dapper;
using Npgsql;
using SabioAPI.Interfaces;
using SabioAPI.RalbeTia;
using SabioAPI.Services.Versiones;
using QuataTia.DTOs.RalbeTia;

namespace SabioAPI.Services.Domain
{
    //Servicio de MAESTROS por chat (medular): arma en un borrador los cambios de CUENTAS y
    //VENDEDORES, los muestra como tarjeta y los graba solo con el sí del humano.
    public sealed partial class MaestrosIAService : ServiceErrorBase, IMaestrosIAService
    {
        /// <summary>
        /// Builds or updates the draft item that grants a seller portal access. It needs a seller
        /// number above zero and a seller that RadiografiaVendedorAsync can find. The item is keyed
        /// as "acceso_vend:&lt;number&gt;", the same key Pendiente searches, so a second proposal
        /// for the same seller finds the first one.
        /// </summary>
        public async Task<string> ProponerAccesoVendedorAsync(string alias, MaestroWriteSesion sesion, AccesoPortalRequestDTO dto, CancellationToken ct = default)
        {
            if (dto == null || dto.Vendedor <= 0)
                return "Decime a qué vendedor. Buscalo antes con `radiografia_vendedor`.";
            var (vendedor, error, _) = await RadiografiaVendedorAsync(alias, dto.Vendedor.ToString(), ct, false);
            // When the lookup fails, its own error text is preferred over the generic "not found"
            // message.
            if (vendedor == null)
                return error ?? $"No encontré el vendedor {dto.Vendedor}.";
            var pendiente = Pendiente("acceso_vendedor", "acceso_vend:" + dto.Vendedor.ToString(), sesion, alias);
            // If an earlier payload for this seller is still pending, it is unpacked and passed to
            // SumarAcceso along with the new request before any other check runs.
            if (pendiente != null)
            {
                var anterior = MaestrosIAPreviaStore.Desempaquetar<AccesoPortalRequestDTO>(pendiente.PayloadJson);
                if (anterior != null)
                    SumarAcceso(dto, anterior);
            }
            // CorreoSinTildes returns the cleaned address and an optional notice. The notice is
            // shown among the details so the user sees what was changed.
            var (mail, avisoMail) = CorreoSinTildes(dto.Mail);
            dto.Mail = mail;
            var advertencias = new List<string>();
            var detalles = new List<string> { $"Vendedor #{vendedor.Numero} — {vendedor.Nombre}" };
            var entraCon = string.IsNullOrWhiteSpace(dto.Mail) ? vendedor.Mail : dto.Mail.Trim();
            if (string.IsNullOrWhiteSpace(entraCon))
                return "Ese vendedor no tiene correo y no me pasaste uno: sin correo no hay usuario con el que entrar.";
            detalles.Add("Entra con: " + entraCon);
            if (avisoMail != null)
                detalles.Add(avisoMail);
            if (!string.IsNullOrWhiteSpace(dto.Clave))
            {
                detalles.Add("Clave nueva: " + dto.Clave.Trim());
                detalles.Add("Va a poder entrar: el campo Activo queda en 01/01/2100, así no dice clave vencida.");
            }
            // The "no permissions" warning appears only when neither the request nor the seller
            // has a template to inherit from.
            if (!string.IsNullOrWhiteSpace(dto.PlantillaWeb))
                detalles.Add("Hereda permisos de: " + dto.PlantillaWeb.Trim());
            else if (string.IsNullOrWhiteSpace(vendedor.PlantillaWeb))
                advertencias.Add("No hereda permisos de ningún usuario interno: va a entrar sin ver nada.");
            if (dto.Inhabilitar.HasValue)
                detalles.Add(dto.Inhabilitar.Value ? "Queda deshabilitado" : "Queda habilitado");
            if (dto.EsDePrueba)
                advertencias.Add("Son datos de prueba inventados a pedido.");
            // PayloadJson is what ResolverItemAsync unpacks later under the "acceso_vendedor"
            // case, so its type must stay AccesoPortalRequestDTO.
            Guardar(sesion, alias, new MaestrosIAPreviaStore.Item
            {
                Tipo = "acceso_vendedor",
                Destino = "acceso_vend:" + dto.Vendedor.ToString(),
                Accion = "editar",
                Titulo = vendedor.Nombre + " — acceso al portal",
                Resumen = "Entra con " + entraCon,
                Advertencias = advertencias,
                Detalles = detalles,
                PayloadJson = MaestrosIAPreviaStore.Empaquetar(dto)
            });
            return Confirmacion(sesion, alias, "Acceso al portal en el borrador", vendedor.Nombre, advertencias, ComoSeGrabaEnMaestros);
        }

        public string VerBorrador(string alias, MaestroWriteSesion sesion)
            => _previa.Texto(sesion, alias);

        /// <summary>
        /// Removes the draft rows that match the hints. When nothing matches, the draft is shown
        /// again without republishing it. When something is removed, the draft is republished
        /// before the text is returned.
        /// </summary>
        public string SacarDelBorrador(string alias, MaestroWriteSesion sesion, IEnumerable<string> pistas)
        {
            var sacados = _previa.Sacar(sesion, alias, pistas);
            if (sacados.Count == 0)
                return "No encontré ese renglón en el borrador.\n\n" + _previa.Texto(sesion, alias);
            PublicarDraft(sesion, alias, alias);
            return "Saqué: " + string.Join(", ", sacados) + ".\n\n" + _previa.Texto(sesion, alias);
        }

        public string LimpiarBorrador(string alias, MaestroWriteSesion sesion)
        {
            _previa.Limpiar(sesion, alias);
            return "Borrador vacío.";
        }

        /// <summary>
        /// Writes every pending draft item and returns one result line per item. The draft is
        /// marked applied only if no line is an error.
        /// </summary>
        public async Task<MaestroAplicarResultadoDTO> AplicarAsync(string alias, MaestroWriteSesion sesion, bool exigirTurnoAnterior, CancellationToken ct = default)
        {
            // The gate is keyed by "maestros", the alias and the user, and the using declaration
            // holds it until the method returns. Two applies for the same key therefore do not
            // interleave.
            using var puerta = await PuertaDeAplicar.EntrarAsync("maestros", alias, sesion.Usuario, ct).ConfigureAwait(false);
            // Items already marked Hecho are skipped, so only the rest are sent again.
            var pendientes = _previa.Items(sesion, alias).Where(i => !i.Hecho).ToList();
            if (pendientes.Count == 0)
                return new MaestroAplicarResultadoDTO { Success = false, Mensaje = "No hay nada pendiente en el borrador." };
            // Two extra checks run only when exigirTurnoAnterior is set. The plan must have no
            // unanswered decisions, and PuedeAplicar must allow it, meaning no rows were built in
            // the same message the user has not yet seen.
            if (exigirTurnoAnterior)
            {
                var guardada = _previa.CargarSesion(sesion, alias);
                // The alias saved with the session takes priority for the plan lookup; the current
                // alias is used only when none was saved.
                var aliasClaims = string.IsNullOrWhiteSpace(guardada.AliasClaims) ? alias : guardada.AliasClaims;
                if (PuertaDeAplicar.TieneDecisionesSinResponder(_planes, aliasClaims, sesion.Usuario, guardada.PropuestaId))
                    return new MaestroAplicarResultadoDTO { Success = false, Mensaje = "El plan tiene decisiones sin responder. Contestalas en la tarjeta antes de grabar." };
                if (!_previa.PuedeAplicar(sesion, alias))
                    return new MaestroAplicarResultadoDTO { Success = false, Mensaje = "No apliqué nada: hay renglones armados en este mismo mensaje que el humano todavía no vio. Mostrá la tarjeta y esperá su sí en el mensaje siguiente." };
            }
            var version = new VersionEnCurso();
            version.Tablas.UnionWith(["CUENTAS", "VENDEDORES"]);
            var lineas = new List<string>();
            int? versionDelLote = null;
            int registrosDelLote = 0;
            int lineasDelLote = 0;
            int otrosGrabados = 0;
            foreach (var item in pendientes)
            {
                ct.ThrowIfCancellationRequested();
                // An account batch returns its own version number and record count. ??= keeps the
                // first non-null version among the batches.
                if (item.Tipo == TipoLoteCuentas)
                {
                    var (linea, versionLote, registros) = await AplicarLoteCuentasAsync(item, sesion, alias, ct);
                    lineas.Add(linea);
                    lineasDelLote++;
                    versionDelLote ??= versionLote;
                    registrosDelLote += registros;
                }
                else
                {
                    // Each other item runs inside its own VersionEnCurso. That part is merged into
                    // the overall version only when its line is not an error, so a failed item
                    // adds no rows to the combined version.
                    var parte = new VersionEnCurso();
                    parte.Tablas.UnionWith(version.Tablas);
                    string linea;
                    using (parte.Abrir())
                        linea = await AplicarItemAsync(alias, sesion, item, ct);
                    lineas.Add(linea);
                    if (!linea.StartsWith("ERROR", StringComparison.OrdinalIgnoreCase))
                    {
                        version.Sumar(parte);
                        otrosGrabados++;
                    }
                }
            }
            // GrabarVersionAsync returns null when fewer than two distinct keys changed. In that
            // case the batch version, if any, is reported instead.
            var numeroVersion = await GrabarVersionAsync(alias, version, ct);
            bool ok = lineas.All(l => !l.StartsWith("ERROR", StringComparison.OrdinalIgnoreCase));
            // After a partial failure the draft is not marked applied, so the failed rows stay on
            // the card.
            if (ok)
                _previa.MarcarAplicado(sesion, alias);
            // The configuration cache is invalidated as soon as at least one line succeeded, even
            // when others failed.
            if (lineas.Any(l => !l.StartsWith("ERROR", StringComparison.OrdinalIgnoreCase)))
            {
                await _config.InvalidarConfiguracionAsync(alias);
                _config.AvisarInvalidacion(new[] { "cuentas" });
            }
            var previa = PublicarDraft(sesion, alias, alias);
            return new MaestroAplicarResultadoDTO
            {
                Success = ok,
                Lineas = lineas,
                Mensaje = MensajeLote(lineas, ok),
                Previa = previa,
                Version = numeroVersion ?? versionDelLote,
                Registros = lineasDelLote > 0 ? registrosDelLote + otrosGrabados : null
            };
        }

        /// <summary>
        /// Counts distinct keys per table and records a separate version only for two or more. For
        /// example, 1 account and 0 sellers returns null. 3 accounts and 1 seller gives type
        /// "MAESTROS", title "Lote de 3 cuentas y 1 vendedor" and Cantidad 4.
        /// </summary>
        private async Task<int?> GrabarVersionAsync(string alias, VersionEnCurso version, CancellationToken ct)
        {
            int cuentas = version.Renglones.Where(r => r.Tabla == "CUENTAS").Select(r => r.Clave).Distinct().Count();
            int vendedores = version.Renglones.Where(r => r.Tabla == "VENDEDORES").Select(r => r.Clave).Distinct().Count();
            if (cuentas + vendedores < 2)
                return null;
            version.Tipo = vendedores == 0 ? "CUENTAS" : cuentas == 0 ? "VENDEDORES" : "MAESTROS";
            // The accounts-only title can use the plural without a check, because reaching here
            // with no sellers means at least two accounts.
            if (cuentas > 0)
                version.Titulo = vendedores > 0
                    ? $"Lote de {cuentas} {(cuentas == 1 ? "cuenta" : "cuentas")} y {vendedores} {(vendedores == 1 ? "vendedor" : "vendedores")}"
                    : $"Lote de {cuentas} cuentas";
            else
                version.Titulo = $"Lote de {vendedores} vendedores";
            version.Cantidad = cuentas + vendedores;
            return await _versiones.GrabarAparteAsync(alias, version, ct);
        }

        /// <summary>
        /// Runs one item and turns any failure into an "ERROR · title — description" line.
        /// Cancellation is rethrown so the whole apply loop stops instead of recording it as a
        /// failed row.
        /// </summary>
        private async Task<string> AplicarItemAsync(string alias, MaestroWriteSesion sesion, MaestrosIAPreviaStore.Item item, CancellationToken ct)
        {
            string linea;
            try
            {
                linea = await ResolverItemAsync(alias, item, ct);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "No se pudo aplicar el maestro {Tipo}", item.Tipo);
                linea = "ERROR · " + item.Titulo + " — " + ErrorBaseDatos.Describir(ex);
            }
            // Only failed lines are stripped of the permission code. The draft records the
            // outcome, with error text only on failure.
            bool fallo = linea.StartsWith("ERROR", StringComparison.OrdinalIgnoreCase);
            if (fallo)
                linea = SinCodigoDePermiso(linea);
            _previa.AnotarResultado(sesion, alias, item, !fallo, fallo ? linea : null);
            return linea;
        }

        /// <summary>
        /// Removes every CodigoDePermiso match, trims trailing dots and spaces, and appends advice
        /// on who can make the change. Lines without a match come back unchanged.
        /// </summary>
        private static string SinCodigoDePermiso(string linea)
        {
            if (!CodigoDePermiso.IsMatch(linea))
                return linea;
            var sinCodigo = CodigoDePermiso.Replace(linea, "").TrimEnd('.', ' ');
            return sinCodigo + ". Lo puede grabar alguien con ese permiso, o pedíselo a quien administra los permisos.";
        }

        /// <summary>
        /// Chooses the admin call by the item type and unpacks the payload into that type's request
        /// DTO. A payload that fails to unpack becomes an ERROR line instead of an exception.
        /// </summary>
        private async Task<string> ResolverItemAsync(string alias, MaestrosIAPreviaStore.Item item, CancellationToken ct)
        {
            switch (item.Tipo)
            {
                case "cuenta":
                {
                    var pedido = MaestrosIAPreviaStore.Desempaquetar<CuentaGrabarRequestDTO>(item.PayloadJson);
                    if (pedido == null)
                        return "ERROR · " + item.Titulo + " — no pude rearmar el pedido.";
                    var (error, numInt) = await _admin.GrabarCuentaAsync(alias, pedido, ct);
                    return error == null ? $"OK · {item.Titulo} — cuenta #{numInt}." : "ERROR · " + item.Titulo + " — " + error;
                }
                case "acceso_cuenta":
                {
                    var pedido = MaestrosIAPreviaStore.Desempaquetar<AccesoPortalRequestDTO>(item.PayloadJson);
                    if (pedido == null)
                        return "ERROR · " + item.Titulo + " — no pude rearmar el pedido.";
                    var error = await _admin.AccesoCuentaAsync(alias, pedido, ct);
                    // For access items, a non-blank Resumen is appended to the OK line after " ·
                    // ".
                    return error == null
                        ? "OK · " + item.Titulo + " — ya puede entrar" + (string.IsNullOrWhiteSpace(item.Resumen) ? "." : " · " + item.Resumen)
                        : "ERROR · " + item.Titulo + " — " + error;
                }
                case "vendedor":
                {
                    var pedido = MaestrosIAPreviaStore.Desempaquetar<VendedorGrabarRequestDTO>(item.PayloadJson);
                    if (pedido == null)
                        return "ERROR · " + item.Titulo + " — no pude rearmar el pedido.";
                    var (error, numero) = await _admin.GrabarVendedorAsync(alias, pedido, ct);
                    return error == null ? $"OK · {item.Titulo} — vendedor #{numero}." : "ERROR · " + item.Titulo + " — " + error;
                }
                case "acceso_vendedor":
                {
                    var pedido = MaestrosIAPreviaStore.Desempaquetar<AccesoPortalRequestDTO>(item.PayloadJson);
                    if (pedido == null)
                        return "ERROR · " + item.Titulo + " — no pude rearmar el pedido.";
                    var error = await _admin.AccesoVendedorAsync(alias, pedido, ct);
                    return error == null
                        ? "OK · " + item.Titulo + " — ya puede entrar" + (string.IsNullOrWhiteSpace(item.Resumen) ? "." : " · " + item.Resumen)
                        : "ERROR · " + item.Titulo + " — " + error;
                }
                // An unknown type yields an ERROR line, so it counts as a failure and keeps the
                // draft from being marked applied.
                default:
                    return "ERROR · renglón de tipo desconocido (" + item.Tipo + ").";
            }
        }

        private async Task<string> ChoqueDeMailAsync(string alias, string mail, int excepto, CancellationToken ct)
        {
            var limpio = mail.Trim();
            if (limpio.Length == 0)
                return null;
            int arroba = limpio.IndexOf('@');
            // An "@" at position 0, or no "@" at all, makes the whole text the search term.
            var usuario = arroba > 0 ? limpio.Substring(0, arroba) : limpio;
            var (cuentas, _) = await BuscarCuentasAsync(alias, usuario, null, false, 25, ct, false);
            var choques = cuentas
                .Where(f => f.NumInt != excepto && !string.IsNullOrWhiteSpace(f.Mail))
                .Where(f => f.Mail.StartsWith(limpio, StringComparison.OrdinalIgnoreCase) || limpio.StartsWith(f.Mail, StringComparison.OrdinalIgnoreCase))
                .Select(f => $"#{f.NumInt} {f.Nombre} ({f.Mail})")
                .Take(5)
                .ToList();
            return choques.Count == 0
                ? null
                : "Ese correo choca en el login del portal con " + string.Join(", ", choques) + ". El login busca por prefijo: con el choque no entra ninguna de las dos.";
        }

        /// <summary>
        /// Returns null for a blank or valid address. Otherwise it returns a pair: a message for
        /// the user and an instruction on how to propose again. esElCargado chooses between a typed
        /// address and the stored one. For the stored one, admiteVaciar decides whether clearing
        /// the mail is offered as a way out.
        /// </summary>
        private static (string, string)? MailInvalido(string mail, bool esElCargado, bool admiteVaciar)
        {
            if (string.IsNullOrWhiteSpace(mail) || FuncionesComunes.SonMailsValidos(mail.Trim()))
                return null;
            var escrito = mail.Trim();
            if (!esElCargado)
                return ("«" + escrito + "» no es un correo válido y el ABM no lo va a grabar. Si son varios, van separados con punto y coma.",
                    "Antes del sí, pedile al usuario el correo bien escrito y volvé a proponer el cambio con `mail`.");
            return admiteVaciar
                ? ("El correo cargado («" + escrito + "») no es válido y el ABM no deja grabar la ficha así, aunque el cambio sea otro: corregilo o vacialo en este mismo cambio.",
                    "Antes del sí, preguntale al usuario el correo bien escrito o si lo vacía, y volvé a proponer el cambio con `mail` (\"\" lo vacía).")
                : ("El correo cargado («" + escrito + "») no es válido y el ABM no deja grabar el acceso así: hace falta el correo bien escrito.",
                    "Antes del sí, pedile al usuario el correo bien escrito y volvé a proponer el acceso con `mail`. Vaciarlo no sirve: sin correo no hay usuario con el que entrar.");
        }

        /// <summary>
        /// Stamps the current turn and uses the payload itself as Huella before the upsert.
        /// </summary>
        private void Guardar(MaestroWriteSesion sesion, string alias, MaestrosIAPreviaStore.Item item)
        {
            item.TurnId = sesion.TurnId;
            item.Huella = item.PayloadJson;
            _previa.Upsert(sesion, alias, item);
        }

        /// <summary>
        /// Publishes the draft first, then builds the reply: a header line, an optional "El renglón
        /// queda así" line with the details joined by " · ", the warnings, and the instruction,
        /// each on its own line.
        /// </summary>
        private string Confirmacion(MaestroWriteSesion sesion, string alias, string encabezado, string titulo, List<string> avisos, string indicacion = null, IReadOnlyList<string> detalles = null)
        {
            PublicarDraft(sesion, alias, alias);
            var texto = encabezado + ": " + titulo + ".";
            if (detalles != null && detalles.Count > 0)
                texto += "\nEl renglón queda así: " + string.Join(" · ", detalles) + ".";
            if (avisos.Count > 0)
                texto += "\nDecile al usuario: " + string.Join(" ", avisos);
            if (!string.IsNullOrWhiteSpace(indicacion))
                texto += "\n" + indicacion;
            return texto;
        }

        private static void AgregarDetalle(List<string> detalles, string etiqueta, string valor)
        {
            if (!string.IsNullOrWhiteSpace(valor))
                detalles.Add(etiqueta + ": " + valor.Trim());
        }

        /// <summary>
        /// Counts lines starting with "OK" and adds a closing sentence. For example, 3 lines with 2
        /// OK and ok false end with "Se grabaron 2 de 3".
        /// </summary>
        private static string MensajeLote(IReadOnlyList<string> lineas, bool ok)
        {
            int grabados = lineas.Count(l => l.StartsWith("OK", StringComparison.OrdinalIgnoreCase));
            var sb = new StringBuilder();
            sb.AppendLine("RESULTADO REAL DEL GRABADO (copiá estas líneas; no inventes qué se creó):");
            foreach (var linea in lineas)
                sb.AppendLine(linea);
            sb.Append(ok
                ? grabados == 1 ? "Quedó grabado el único cambio." : $"Quedaron grabados los {grabados} cambios."
                : $"Se grabaron {grabados} de {lineas.Count}. Lo que falló sigue en la tarjeta.");
            return sb.ToString().TrimEnd();
        }

        public MaestrosIAService(ISabioDbContextFactory sabioDbContextFactory, ISistemaConfigService sistemaConfigService,
            IMaestrosAdminService admin, MaestrosIAPreviaStore previa, RalbeTiaPropuestaStore propuestas, PlanIAStore planes,
            IVersionesService versiones)
        {
            _versiones = versiones;
            _db = sabioDbContextFactory;
            _config = sistemaConfigService;
            _admin = admin;
            _previa = previa;
            _propuestas = propuestas;
            _planes = planes;
        }

        /// <summary>
        /// A supervisor operator skips both checks. Otherwise either permission is enough, and the
        /// second lookup runs only if the first fails.
        /// </summary>
        private async Task<bool> PuedeVerCuentasAsync(string alias, bool operadorSupervisor)
            => operadorSupervisor || await _config.TienePermisoAsync(alias, PermisoVerClientes) || await _config.TienePermisoAsync(alias, PermisoVerCuentas);

        private static string SinLectura(string codigo, string que)
            => $"Su usuario no tiene permiso para ver {que} (caso de uso {codigo}).";

        /// <summary>El catálogo de cuentas: el mismo que arma <see cref="ObtenerAsync"/>.</summary>
        public Task<CuentaCatalogoDTO> CatalogoCuentasAsync(string alias, CancellationToken ct = default, bool operadorSupervisor = false)
            => ObtenerAsync(alias, operadorSupervisor, ct);

        /// <summary>
        /// Formats a candidate account, for example "#12 Name (Tipo, cuit)", leaving out the CUIT
        /// part when it is blank.
        /// </summary>
        private static string Candidata(CuentaRadiografiaDTO f)
            => $"#{f.NumInt} {f.Nombre} ({f.Tipo}{(string.IsNullOrWhiteSpace(f.Cuit) ? "" : ", " + f.Cuit)})";
    }
}
