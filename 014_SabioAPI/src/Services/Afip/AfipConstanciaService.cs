/*
 * Looks up a CUIT in the AFIP/ARCA inscription padrón and fills a DTO for the account ABM screen.
 * ConsultarPersonaAsync validates the CUIT and the caller's "Alias" claim, gets a WSAA token from
 * the cache using the company's CAECERT certificate, calls the padrón service, maps the reply with
 * MapearPersona, checks the RG 5333 mining registry, and resolves IVA condition, province and
 * locality against the client's own tables. Every problem is reported through Success, Error and
 * Mensaje on the returned DTO. Known AFIP messages are turned into short texts and treated as
 * parameter errors. Any other failure becomes a generic error.
 */
using System.Globalization;
using System.Security.Claims;
using BE_Ws_Afip;
using Comunes.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Cuentas.ABM;
using QuataTia.DTOs.DTOModels;
using WSPCI;

namespace SabioAPI.Services.Afip
{
    public class AfipConstanciaService : ServiceErrorBase, IAfipConstanciaService
    {
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly ISabioDbContextFactory _dbFactory;
        private readonly ISistemaConfigService _sistemaConfig;
        private readonly IAfipTokenCache _tokenCache;
        private readonly IRegistroMineroService _registroMinero;

        /// <summary>
        /// The same service name is used to request the WSAA ticket and as part of the token cache
        /// key, so the two have to match.
        /// </summary>
        private const string ServicioWsaa = "ws_sr_constancia_inscripcion";
        /// <summary>
        /// When CAECERT's Texto1 contains this CUIT, the token is requested on behalf of this CUIT,
        /// and its cache key does not vary by alias, so every alias shares that token.
        /// </summary>
        private const long CuitSeldetia = 30715541854;
        /// <summary>
        /// A padrón characterization with this id sets EsProveedorMinero, and
        /// CompletarRegistroMineroAsync then skips the registry lookup.
        /// </summary>
        private const int CaracterizacionMinero = 209;

        // Condición AFIP (RegIva) que trae el padrón -> código de Sabio (tabla REGIVA).
        // En la tabla IDENTIFICADORES, CODIVA guarda estos mismos números.
        private const short CodivaCuit = 80;   // CUIT
        private const short CodivaRi = 1;      // Responsable Inscripto
        private const short CodivaCf = 5;      // Consumidor Final
        private const short CodivaMono = 6;    // Monotributista
        // En la base vieja los números de IVA son otros:
        // 1 = Responsable Inscripto, 3 = Consumidor Final, 6 = Monotributista, 4 = Exento.
        // No confundir con Sabio (1=RI, 5=CF, 6=Mono) ni con los códigoiva.
        private const short NumeroRiLegacy = 1;
        /// <summary>
        /// MapearPersona stores these legacy numbers in dto.RegIva, and ResolverLookupsAsync
        /// translates them to the Codiva values above. Only consumer final differs in value: legacy
        /// 3 maps to Codiva 5. RI (1), Mono (6) and Exento (4) have the same number on both sides.
        /// </summary>
        private const short NumeroCfLegacy = 3;
        private const short NumeroMonoLegacy = 6;
        private const short NumeroExentoLegacy = 4;

        private const short CodivaExento = 4;  // Exento

        // Impuestos del padrón: 30 = IVA, 32 = IVA exento.
        private const int ImpuestoIva = 30;
        /// <summary>
        /// These are compared against idImpuesto values in the general-regime tax list to detect an
        /// exempt taxpayer.
        /// </summary>
        private const int ImpuestoIvaExento = 32;

        public AfipConstanciaService(
            IHttpContextAccessor httpContextAccessor,
            ISabioDbContextFactory dbFactory,
            ISistemaConfigService sistemaConfig,
            IAfipTokenCache tokenCache,
            IRegistroMineroService registroMinero)
        {
            _httpContextAccessor = httpContextAccessor;
            _dbFactory = dbFactory;
            _sistemaConfig = sistemaConfig;
            _tokenCache = tokenCache;
            _registroMinero = registroMinero;
        }

        /// <summary>
        /// Validation failures before the outer try return early. Inside it, any exception that
        /// reaches the outer catch is logged and returned as a generic error with a normalized
        /// message.
        /// </summary>
        public async Task<CuentaABMInscripcionAfipDTO> ConsultarPersonaAsync(string cuit, CancellationToken ct = default)
        {
            CuentaABMInscripcionAfipDTO dto = new CuentaABMInscripcionAfipDTO();

            // Separators are stripped before parsing, so "20-12345678-9" becomes 20123456789 and
            // passes. Ten digits fail the length check, and a string with no digits gives null.
            long? cuitN = NormalizarCuit(cuit);
            if (cuitN == null || cuitN == 0 || cuitN.ToString().Length != 11)
            {
                dto.Success = false;
                dto.Error = CreateParameterError("Ingresá un CUIT de 11 dígitos.");
                dto.Mensaje = dto.Error.Detail;
                return dto;
            }

            // The lowercased alias selects the company's database and parameters, and it keys the
            // token cache.
            var alias = _httpContextAccessor.HttpContext?.User?
                .Claims.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLowerInvariant();
            if (string.IsNullOrEmpty(alias))
            {
                dto.Success = false;
                dto.Error = CreateUnauthorizedError("No se pudo identificar la empresa.");
                dto.Mensaje = dto.Error.Detail;
                return dto;
            }

            try
            {
                // The context stays open until ResolverLookupsAsync has run, because it is
                // disposed only when the try block ends.
                await using var db = _dbFactory.CreateDbContext(alias);
                var parametros = await _sistemaConfig.GetParametrosAsync(alias);

                // Memo1 must hold the base64 PFX that PedirTicketAsync decodes. Without it no
                // ticket can be requested.
                if (!parametros.TryGetValue("CAECERT", out var cert) || string.IsNullOrWhiteSpace(cert.Memo1))
                {
                    dto.Success = false;
                    dto.Error = CreateParameterError("No hay certificado AFIP (CAECERT). Pedile al contador que lo cargue.");
                    dto.Mensaje = dto.Error.Detail;
                    return dto;
                }

                // En la empresa madre el certificado es de Seldetia: el token depende de quién lo pide.
                // En empresas clientes representamos a la propia empresa.
                long cuitRepresentado;
                // This is an ordinal substring test on Texto1. A null Texto1 counts as empty, so
                // the company's own CUIT is used.
                bool tokenCompartidoMadre = (cert.Texto1 ?? "")
                    .Contains(CuitSeldetia.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal);
                if (tokenCompartidoMadre)
                {
                    cuitRepresentado = CuitSeldetia;
                }
                else
                {
                    // Only the first Empresas row is read. A missing or unparseable value becomes
                    // 0 and is rejected just below.
                    var cuitEmpresaStr = await db.Empresas.AsNoTracking()
                        .Select(e => e.Cuit).FirstOrDefaultAsync(ct);
                    cuitRepresentado = ParseCuitEmpresa(cuitEmpresaStr);
                }
                // Both branches converge here. A zero represented CUIT cannot be sent to AFIP.
                if (cuitRepresentado == 0)
                {
                    dto.Success = false;
                    dto.Error = CreateParameterError("La empresa no tiene CUIT cargado.");
                    dto.Mensaje = dto.Error.Detail;
                    return dto;
                }

                personaReturn? ret;
                PersonaServiceA5Client? client = null;
                try
                {
                    var urlAuth = "https://wsaa.afip.gov.ar/ws/services/LoginCms";
                    // The ticket request is passed as a factory, so it runs only if the cache
                    // invokes it.
                    var token = await _tokenCache.GetAsync(
                        tokenCompartidoMadre ? "" : alias,
                        cuitRepresentado,
                        ServicioWsaa,
                        () => PedirTicketAsync(cert.Memo1, urlAuth, cuitRepresentado));

                    // The client is created inside the try, so the finally closes it even when the
                    // padrón call fails. If getting the token fails first, client is still null
                    // and CerrarCliente ignores it.
                    client = new PersonaServiceA5Client(PersonaServiceA5Client.EndpointConfiguration.PersonaServiceA5Port,
                        "https://aws.afip.gov.ar/sr-padron/webservices/personaServiceA5");
                    // The arguments are token, sign, the represented CUIT and the queried CUIT.
                    var respuesta = await client.getPersona_v2Async(token.Token, token.Sign, cuitRepresentado, cuitN.Value);
                    ret = respuesta.personaReturn;
                }
                catch (Exception exAfip) when (EsErrorEsperado(exAfip, out var msg))
                {
                    dto.Success = false;
                    dto.Error = CreateParameterError(msg);
                    dto.Mensaje = msg;
                    return dto;
                }
                finally
                {
                    CerrarCliente(client);
                }

                // AFIP can return a reply that carries error texts instead of throwing. They are
                // joined with spaces and normalized like exception messages.
                if (ret?.errorConstancia?.error != null && ret.errorConstancia.error.Length > 0)
                {
                    var msg = NormalizarErrorAfip(string.Join(" ", ret.errorConstancia.error));
                    dto.Success = false;
                    dto.Error = CreateParameterError(msg);
                    dto.Mensaje = msg;
                    return dto;
                }

                var generales = ret?.datosGenerales;
                if (generales == null)
                {
                    dto.Success = false;
                    dto.Error = CreateNotFoundError("ARCA no devolvió datos para ese CUIT.");
                    dto.Mensaje = dto.Error.Detail;
                    return dto;
                }
                // An inactive key is rejected before mapping, so no data is returned for it.
                if (string.Equals(generales.estadoClave, "INACTIVO", StringComparison.OrdinalIgnoreCase))
                {
                    dto.Success = false;
                    dto.Error = CreateParameterError("La clave está INACTIVA en ARCA.");
                    dto.Mensaje = dto.Error.Detail;
                    return dto;
                }

                // The null check on generales above guarantees ret is not null here.
                MapearPersona(dto, generales, ret!.datosMonotributo, ret.datosRegimenGeneral);
                // The CUIT is returned as plain digits, without the separators the user typed.
                dto.Cuit = cuitN.Value.ToString(CultureInfo.InvariantCulture);

                // This runs after MapearPersona because it reads EsProveedorMinero and appends to
                // the Caracterizaciones text built there.
                await CompletarRegistroMineroAsync(dto, cuitN.Value, ct);

                // Cargamos el texto de condición de IVA y resolvemos provincia y localidad contra
                // los padrones propios del cliente, para devolverlos en el formato que ya usa el ABM.
                await ResolverLookupsAsync(db, dto, ct);

                return dto;
            }
            catch (Exception ex)
            {
                Comunes.MyLogger.logger.Error(ex, "AfipConstanciaService.ConsultarPersonaAsync CUIT {Cuit}", cuitN);
                dto.Success = false;
                dto.Error = CreateGenericError(MensajeExcepcion(ex), ex);
                dto.Mensaje = dto.Error.Detail;
                return dto;
            }
        }

        /// <summary>
        /// Copies padrón fields into the DTO and derives the IVA condition with the legacy numbers.
        /// A monotributo block gives Mono, a general-regime block gives RI, otherwise CF. Exempt is
        /// applied afterwards.
        /// </summary>
        private static void MapearPersona(
            CuentaABMInscripcionAfipDTO dto,
            datosGenerales generales,
            datosMonotributo? mono,
            datosRegimenGeneral? regimen)
        {
            // ARCA may encode Ñ as an HTML entity, so the composed name is passed through
            // LimpiarEnie.
            dto.RazonSocial = LimpiarEnie(ArmarNombre(generales));

            var dom = generales.domicilioFiscal;
            if (dom != null)
            {
                dto.Domicilio = LimpiarEnie(dom.direccion);
                // These trimmed names are later matched against the client's tables in
                // ResolverLookupsAsync.
                dto.CodigoPostal = dom.codPostal?.Trim();
                dto.Localidad = dom.localidad?.Trim();
                dto.Provincia = dom.descripcionProvincia?.Trim();
            }

            // Condición ante IVA según el padrón, con los números de la base vieja.
            dto.RegIva = mono != null ? NumeroMonoLegacy : (regimen != null ? NumeroRiLegacy : NumeroCfLegacy);
            // Exento: tiene IVA exento y no IVA (solo si no es monotributista).
            if (mono == null && regimen?.impuesto != null)
            {
                // Null entries are skipped and ids are collected into a set. Taxes {32, 20} have
                // 32 but not 30, so the result becomes Exento (4). Taxes {30, 32} stay RI.
                var ivaImp = regimen.impuesto.Where(i => i != null).Select(i => i.idImpuesto).ToHashSet();
                if (!ivaImp.Contains(ImpuestoIva) && ivaImp.Contains(ImpuestoIvaExento))
                {
                    dto.RegIva = NumeroExentoLegacy;
                }
            }

            if (regimen?.actividad != null)
            {
                // UnirLineas returns null when every description is blank, so the DTO field stays
                // null instead of becoming empty.
                dto.Actividades = UnirLineas(regimen.actividad.Select(a => a.descripcionActividad));
            }
            if (regimen?.impuesto != null)
            {
                dto.Impuestos = UnirLineas(regimen.impuesto.Select(i => i.descripcionImpuesto));
            }
            if (regimen?.regimen != null)
            {
                dto.Regimenes = UnirLineas(regimen.regimen.Select(r => r.descripcionRegimen));
            }
            if (generales.caracterizacion != null)
            {
                // Each characterization becomes one line such as "- 209 DESCRIPTION". The id is
                // omitted when it is 0, and a period suffix is added only when one is present.
                var sb = new System.Text.StringBuilder();
                foreach (var c in generales.caracterizacion)
                {
                    if (c == null)
                    {
                        continue;
                    }
                    int id = c.idCaracterizacion;
                    string desc = c.descripcionCaracterizacion?.Trim() ?? "";
                    // An entry with neither an id nor a description would produce a bare "- ", so
                    // it is skipped.
                    if (id == 0 && desc.Length == 0)
                    {
                        continue;
                    }
                    if (id == CaracterizacionMinero)
                    {
                        dto.EsProveedorMinero = true;
                    }
                    sb.Append("- ");
                    if (id != 0)
                    {
                        sb.Append(id).Append(' ');
                    }
                    sb.Append(desc);
                    // The Specified flag is how the serializer reports whether periodo was present
                    // in the reply. Zero is also treated as absent.
                    if (c.periodoSpecified && c.periodo != 0)
                    {
                        sb.Append(" (período ").Append(c.periodo).Append(')');
                    }
                    sb.AppendLine();
                }
                // TrimEnd removes the trailing line break. If every entry was skipped, the result
                // is an empty string, not null.
                dto.Caracterizaciones = sb.ToString().TrimEnd();
            }
        }

        // Registro público RG 5333 (proveedores mineros). AFIP no expone ese dato acá,
        // así que consultamos el portal oficial.
        private async Task CompletarRegistroMineroAsync(CuentaABMInscripcionAfipDTO dto, long cuit, CancellationToken ct)
        {
            // Characterization 209 already shows the registration, so the external registry is not
            // queried.
            if (dto.EsProveedorMinero)
            {
                dto.RegistroMinero = "Inscripto (caract. 209)";
                return;
            }

            // A null result means the registry could not be consulted, which is different from
            // "not registered".
            var resultado = await _registroMinero.ConsultarAsync(cuit, ct);
            if (resultado == null)
            {
                dto.RegistroMinero = "No se pudo consultar el registro público RG 5333";
                return;
            }

            if (resultado.Activo)
            {
                dto.EsProveedorMinero = true;
                // The date is added only when the registry returns one. The registry line is
                // appended after any padrón characterizations, or is used alone when there are
                // none.
                string desde = resultado.FechaAlta != null ? " desde " + resultado.FechaAlta : "";
                dto.RegistroMinero = "Inscripto (RG 5333" + (resultado.FechaAlta != null ? ", desde " + resultado.FechaAlta : "") + ")";
                var linea = "- Registro público RG 5333: proveedor minero ACTIVO" + desde;
                dto.Caracterizaciones = string.IsNullOrWhiteSpace(dto.Caracterizaciones)
                    ? linea
                    : dto.Caracterizaciones + "\n" + linea;
                return;
            }

            // When the CUIT appears in the registry with a state, that state is shown in
            // lowercase. Otherwise the text says it is not listed.
            dto.RegistroMinero = resultado.Figura && !string.IsNullOrEmpty(resultado.Estado)
                ? "No inscripto (RG 5333, " + resultado.Estado.ToLowerInvariant() + ")"
                : "No inscripto (no figura en el registro RG 5333)";
        }

        #region Resolución de provincia y localidad

        // Mayúsculas, sin acentos y sin signos: para comparar CABA/"CIUDAD AUTONOMA BUENOS AIRES", etc.
        private static string NormalizarNombre(string texto)
        {
            // FormD splits accented letters into a base letter plus a combining mark, and the
            // marks are dropped. Every other non-alphanumeric character becomes a space, and runs
            // of spaces collapse. "Ciudad Autónoma de Buenos Aires" becomes "CIUDAD AUTONOMA DE
            // BUENOS AIRES", and "C.A.B.A." becomes "C A B A".
            if (string.IsNullOrWhiteSpace(texto))
            {
                return string.Empty;
            }
            var sb = new System.Text.StringBuilder();
            string form = texto.Normalize(System.Text.NormalizationForm.FormD);
            for (int i = 0; i < form.Length; i++)
            {
                char c = form[i];
                if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
                {
                    sb.Append(char.IsLetterOrDigit(c) ? char.ToUpperInvariant(c) : ' ');
                }
            }
            return string.Join(' ', sb.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
        }

        private static bool EsNombreCaba(string n)
        {
            // Expects input already passed through NormalizarNombre. It accepts the usual
            // spellings of the autonomous city.
            return n.Contains("CAPITAL FEDERAL") || n == "CABA" || n == "C A B A" || n.Contains("CIUDAD AUTONOMA");
        }

        /// <summary>
        /// Used to compare postal codes that may carry letters, so "B1636" and "1636" both reduce
        /// to "1636".
        /// </summary>
        private static string SoloDigitos(string texto)
            => string.IsNullOrEmpty(texto) ? string.Empty : new string(texto.Where(char.IsDigit).ToArray());

        /// <summary>
        /// Resuelve Provincia/Localidad de ARCA (por nombre, que ARCA manda distinto, ej. "CAPITAL FEDERAL")
        /// al código del padrón propio, comparando por el texto normalizado. CABA en el padrón viene como
        /// "CIUDAD AUTONOMA DE BUENOS AIRES". Si no se resuelve por nombre, la provincia queda en 0.
        /// </summary>
        private static async Task ResolverLookupsAsync(SabioDbContext.SabioDbContext db, CuentaABMInscripcionAfipDTO dto, CancellationToken ct)
        {
            // Condición ante IVA: el número del padrón se lleva al código de REGIVA
            // (Mono -> 6, RI -> 1, Exento -> 4, resto -> CF); si no está, se busca por número.
            var listaReg = await db.Regiva.AsNoTracking()
                .Select(r => new { r.Numero, r.Nombre, r.Codiva }).ToListAsync(ct);
            // Legacy 3 (CF) targets Codiva 5, and the REGIVA row with that Codiva supplies the
            // returned Numero and Nombre. If no row has that Codiva, a row whose Numero equals the
            // legacy number is used. If neither exists, RegIva keeps the legacy value and
            // NomRegIva stays unset.
            short objetivoCodiva = dto.RegIva == NumeroMonoLegacy ? CodivaMono
                : (dto.RegIva == NumeroRiLegacy ? CodivaRi : (dto.RegIva == NumeroExentoLegacy ? CodivaExento : CodivaCf));
            var codIva = listaReg.FirstOrDefault(r => r.Codiva == objetivoCodiva)
                      ?? listaReg.FirstOrDefault(r => r.Numero == dto.RegIva);
            if (codIva != null)
            {
                dto.RegIva = codIva.Numero;
                dto.NomRegIva = codIva.Nombre;
            }

            // Identificador del tipo CUIT.
            dto.IdentiCuit = await db.Identificadores.AsNoTracking()
                .Where(i => (int?)i.Codiva == (int?)CodivaCuit)
                .Select(i => i.Numero).FirstOrDefaultAsync(ct);

            // Provinces are matched in three tiers: exact normalized name, then any CABA-named row
            // when ARCA sent a CABA spelling, then containment in either direction. For example,
            // "CAPITAL FEDERAL" fails the exact test and matches "CIUDAD AUTONOMA DE BUENOS AIRES"
            // in the second tier. The third tier excludes CABA rows, so "BUENOS AIRES" cannot land
            // on the city.
            var listaProv = await db.Provincias.AsNoTracking()
                .Select(p => new { p.Numero, p.Nombre }).ToListAsync(ct);
            var provArca = NormalizarNombre(dto.Provincia);
            if (provArca.Length > 0)
            {
                bool esCaba = provArca.Contains("CIUDAD AUTONOMA") || provArca == "CABA" || provArca.Contains("CAPITAL FEDERAL");
                var prov = listaProv.FirstOrDefault(p => NormalizarNombre(p.Nombre) == provArca)
                           ?? (esCaba ? listaProv.FirstOrDefault(p => EsNombreCaba(NormalizarNombre(p.Nombre))) : null)
                           ?? listaProv.FirstOrDefault(p =>
                              {
                                  var n = NormalizarNombre(p.Nombre);
                                  return n.Length > 3 && !EsNombreCaba(n) && (provArca.Contains(n) || n.Contains(provArca));
                              });
                // This is reached only when ARCA sent a province name. An unresolved name gives 0,
                // which the locality search treats as "province unknown".
                dto.ProvinciaNumero = prov?.Numero ?? 0;
            }

            // All localities are loaded and normalized in memory, because the comparison uses
            // NormalizarNombre, which the database query cannot apply.
            var listaLoc = await db.Localidades.AsNoTracking()
                .Select(l => new { l.Numero, l.Nombre, l.Codpos, l.Provin }).ToListAsync(ct);
            var nomArca = NormalizarNombre(dto.Localidad);
            var cpArca = SoloDigitos(dto.CodigoPostal);
            var prov0 = dto.ProvinciaNumero;

            // Localidades con el mismo nombre.
            var mismoNombre = listaLoc.Where(l => nomArca.Length > 0 && NormalizarNombre(l.Nombre) == nomArca).ToList();
            // 1) nombre + provincia + CP.
            var loc = mismoNombre.FirstOrDefault(l => prov0 > 0 && l.Provin == prov0 && cpArca.Length > 0 && SoloDigitos(l.Codpos) == cpArca)
                      // 2) nombre + provincia.
                      ?? mismoNombre.FirstOrDefault(l => prov0 > 0 && l.Provin == prov0)
                      // 3) solo nombre, si no se resolvió la provincia.
                      ?? (prov0 == 0 ? mismoNombre.FirstOrDefault() : null)
                      // 4) por CP, dentro de la provincia si se conoce.
                      ?? (cpArca.Length > 0 ? listaLoc.FirstOrDefault(l => SoloDigitos(l.Codpos) == cpArca
                            && (prov0 == 0 || l.Provin == prov0)) : null);
            // If nothing matched but the province has exactly one locality, that one is used.
            // Take(2) is enough to tell one locality from several.
            if (loc == null && prov0 > 0)
            {
                var mismaProv = listaLoc.Where(l => l.Provin == prov0).Take(2).ToList();
                if (mismaProv.Count == 1)
                {
                    loc = mismaProv[0];
                }
            }
            // When no tier finds a match, LocalidadNumero is left as the DTO already had it.
            if (loc != null)
            {
                dto.LocalidadNumero = loc.Numero;
            }
        }

        #endregion

        #region Helpers

        // Razón social si la hay; si no, "APELLIDO, NOMBRE".
        private static string ArmarNombre(datosGenerales g)
        {
            // A non-blank razón social wins. Otherwise the surname and first name are uppercased.
            // When only one of them is present it is returned alone, and when both are blank the
            // result is an empty string.
            if (!string.IsNullOrWhiteSpace(g.razonSocial))
            {
                return g.razonSocial.Trim().ToUpperInvariant();
            }
            string apellido = g.apellido?.Trim().ToUpperInvariant() ?? "";
            string nombre = g.nombre?.Trim().ToUpperInvariant() ?? "";
            if (apellido.Length > 0 && nombre.Length > 0)
            {
                return apellido + ", " + nombre;
            }
            return apellido.Length > 0 ? apellido : nombre;
        }

        /// <summary>
        /// Close can throw on a faulted channel. Abort then releases it without throwing, so
        /// cleanup in the finally does not replace the original exception.
        /// </summary>
        private static void CerrarCliente(PersonaServiceA5Client? client)
        {
            if (client == null)
            {
                return;
            }
            try { client.Close(); }
            catch { client.Abort(); }
        }

        /// <summary>Pedir el ticket WSAA es sincrónico (firma + WS + parseo): siempre hilo aparte.</summary>
        private static Task<AfipTokenInfo> PedirTicketAsync(string certPfxBase64, string urlAuth, long cuit)
        {
            // The ticket work runs on a pool thread so the caller is not blocked. A bad base64
            // certificate throws here and surfaces through the awaited cache call.
            return Task.Run(() =>
            {
                var loginTicket = new LoginTicket();
                byte[] binCertificado = Convert.FromBase64String(certPfxBase64);
                loginTicket.ObtenerLoginTicketResponse(ServicioWsaa, urlAuth, binCertificado, false,
                    cuit.ToString(CultureInfo.InvariantCulture), "");
                return new AfipTokenInfo(loginTicket.Token, loginTicket.Sign, loginTicket.ExpirationTime);
            });
        }

        // Errores conocidos de AFIP (los que NormalizarErrorAfip traduce) se muestran como error
        // de parámetro; cualquier otro sigue como error genérico.
        private static bool EsErrorEsperado(Exception ex, out string mensaje)
        {
            // "Expected" means NormalizarErrorAfip changed the text. A message containing
            // "Certificado expirado" is translated, so this returns true. An unknown message comes
            // back unchanged and returns false.
            var crudo = ex.Message ?? "";
            mensaje = NormalizarErrorAfip(crudo);
            return !string.Equals(mensaje, crudo, StringComparison.Ordinal);
        }

        // Arma de los mensajes crudos de AFIP mensajes cortos y entendibles para el operario.
        private static string NormalizarErrorAfip(string raw)
        {
            // The checks run in order and the first substring match wins. Messages that name the
            // padrón hosts are grouped as connection failures.
            if (raw.Contains("Computador no autorizado", StringComparison.OrdinalIgnoreCase))
            {
                return "Hay que habilitar el servicio de constancia de inscripción en AFIP (clave fiscal).";
            }
            if (raw.Contains("ya posee un TA valido", StringComparison.OrdinalIgnoreCase))
            {
                return "ARCA ya le dio un acceso vigente a este certificado desde otro equipo. Probá de nuevo en unos minutos.";
            }
            if (raw.Contains("Certificado expirado", StringComparison.OrdinalIgnoreCase))
            {
                return "El certificado de ARCA de la empresa está vencido: hay que cargar el nuevo en Parámetros (CAECERT).";
            }
            if (raw.Contains("No existe persona", StringComparison.OrdinalIgnoreCase))
            {
                return "Ese CUIT no está en el padrón de inscripción.";
            }
            if (raw.Contains("No es posible conectar", StringComparison.OrdinalIgnoreCase)
                || raw.Contains("aws.afip.gov.ar", StringComparison.OrdinalIgnoreCase)
                || raw.Contains("awshomo.afip.gov.ar", StringComparison.OrdinalIgnoreCase))
            {
                return "No se pudo conectar con ARCA. Probá de nuevo en un rato.";
            }
            return raw;
        }

        // Los WCF de AFIP dejan el mensaje entendible en la excepción interna: usamos esa si hay.
        private static string MensajeExcepcion(Exception ex)
        {
            // The inner exception is preferred, then the message is normalized the same way as
            // filtered errors.
            var raw = ex.InnerException?.Message ?? ex.Message;
            return NormalizarErrorAfip(raw);
        }

        /// <summary>
        /// Only digits are kept, and NumberStyles.None rejects everything else. A string with no
        /// digits, or a value too large for long, returns null.
        /// </summary>
        private static long? NormalizarCuit(string? cuit)
        {
            if (string.IsNullOrWhiteSpace(cuit))
            {
                return null;
            }
            var digitos = new string(cuit.Where(char.IsDigit).ToArray());
            return long.TryParse(digitos, NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : null;
        }

        /// <summary>
        /// Zero stands for "no usable CUIT" and is tested right after the represented CUIT is
        /// chosen.
        /// </summary>
        private static long ParseCuitEmpresa(string? cuit) => NormalizarCuit(cuit) ?? 0;

        // ARCA manda los textos del padrón con entidades HTML: la Ñ puede llegar como &#209;.
        private static string? LimpiarEnie(string? texto) =>
            texto?.Replace("&#209;", "Ñ", StringComparison.OrdinalIgnoreCase);

        // Una línea por ítem con guión; null si no queda ninguno.
        private static string? UnirLineas(IEnumerable<string?> items)
        {
            // Items are trimmed, blanks are dropped, and each one gets a "- " prefix. The lines
            // are joined with the platform newline.
            var lineas = items.Select(s => s?.Trim()).Where(s => !string.IsNullOrEmpty(s)).Select(s => "- " + s);
            string resultado = string.Join(Environment.NewLine, lineas);
            return string.IsNullOrEmpty(resultado) ? null : resultado;
        }
        #endregion
    }
}
