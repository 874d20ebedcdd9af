/*
 * Validates a device's subscription against the CRM database opened under the alias "seldetia",
 * and reports an account's commercial status from its CUIT. ValidarSuscripcionAsync first
 * geolocates the caller's public IP. Then, under a per-alias lock and inside one transaction run
 * by the EF execution strategy, it checks the service, resolves the CRM account through
 * LeerEstadoComercialAsync, upserts branch and device rows, appends an event with the next
 * sequence number and commits. ObtenerEstadoSesionAsync takes the tenant alias from the session
 * claims, picks the tenant company's CUIT and hands it to ObtenerEstadoComercialPorCuitAsync. That
 * method reads SELDETIA directly on the central or configured local host, and otherwise asks the
 * central HTTP endpoint. Caught errors are logged and returned as a response DTO with a fixed
 * status text.
 */
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Comunes;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Configuration;
using SabioAPI.Interfaces;
using SabioAPI.Services.CRM;
using QuataTia.DTOs.Suscripcion;
using SabioDbContext;

namespace SabioAPI.Services
{
    public class SuscripcionService : ISuscripcionService
    {
        /// <summary>
        /// Endpoint central del estado comercial, consultado cuando este host no puede
        /// leer SELDETIA directamente.
        /// </summary>
        private const string UrlComercialCentral =
            "https://apiportal.example/suscripcion/comercial";

        private readonly ISabioDbContextFactory _sabioDbContextFactory;
        private readonly IHttpClientFactory _httpClientFactory;
        /// <summary>
        /// Supplies the geolocation key and the configuration that Edicion reads to compute trial
        /// days.
        /// </summary>
        private readonly Microsoft.Extensions.Configuration.IConfiguration _configuration;
        /// <summary>
        /// Source of both the session's "Alias" claim and the request host; a missing HttpContext
        /// yields a null alias or an empty host.
        /// </summary>
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly IConfiguracionEmpresasService _configuracionEmpresas;

        public SuscripcionService(
            ISabioDbContextFactory sabioDbContextFactory,
            IHttpClientFactory httpClientFactory,
            Microsoft.Extensions.Configuration.IConfiguration configuration,
            IHttpContextAccessor httpContextAccessor,
            IConfiguracionEmpresasService configuracionEmpresas)
        {
            _sabioDbContextFactory = sabioDbContextFactory;
            _httpClientFactory = httpClientFactory;
            _configuration = configuration;
            _httpContextAccessor = httpContextAccessor;
            _configuracionEmpresas = configuracionEmpresas;
        }

        /// <summary>
        /// Returns "Servicio inexistente" or "Suscripción NO Valida" without writing anything when
        /// the service or account is not found. Otherwise it records the branch, device and event
        /// in one transaction before returning. Any exception becomes the generic error DTO.
        /// </summary>
        public async Task<ValidarSuscripcionResponseDto> ValidarSuscripcionAsync(SuscripcionDto datos)
        {
            try
            {
                // The same alias names both the context to open and the lock to take.
                const string alias = "seldetia";
                using var db = _sabioDbContextFactory.CreateDbContext(alias);

                (datos.Latitud, datos.Longitud) = await ObtenerGeoLocalizacion(datos.IpPubl);

                // EF Core requires a user-started transaction to run inside the execution
                // strategy, so that a retry repeats the whole block rather than a single command.
                var strategy = db.Database.CreateExecutionStrategy();
                // The lock is taken before the strategy runs and is released only when the method
                // returns. It stays held across every attempt, including the read of the highest
                // event number and the insert that uses it.
                using var candado = await CrmNumeracionCandado.TomarAsync(alias);

                return await strategy.ExecuteAsync(async () =>
                {
                    await using var transaction = await db.Database.BeginTransactionAsync();

                    try
                    {
                        // The service is matched on its Numero against datos.Modo; the same value
                        // is later stored in the event as Nroser.
                        var servicio = await db.Crm_Servicios.FirstOrDefaultAsync(s => s.Numero == datos.Modo);
                        if (servicio == null)
                        {
                            // Nothing has been saved yet, so rolling back only ends the
                            // transaction before the early return.
                            await transaction.RollbackAsync();
                            return new ValidarSuscripcionResponseDto
                            {
                                EstadoSuscripcion = "Servicio inexistente",
                                EstadoComercial = "Sin estado",
                                Testing = false
                            };
                        }

                        // The lookup uses this same context. A null Numint means the CUIT does not
                        // have 11 digits or matches no Tipo 1 account, and the DTO built for that
                        // case is returned unchanged.
                        var estado = await LeerEstadoComercialAsync(db, datos.CUIT);
                        if (estado.Numint is not int cuentaId)
                        {
                            await transaction.RollbackAsync();
                            return estado.Respuesta;
                        }

                        // A branch is keyed by branch number together with the account, so the
                        // same branch number under another account is a separate row.
                        var sucursal = await db.Crm_Sucursales.FirstOrDefaultAsync(s =>
                            s.Numero == (int)datos.NumSucurs &&
                            s.Cuenta == cuentaId);

                        if (sucursal == null)
                        {
                            // A first-time branch starts with Test and Estado at 0, so its first
                            // validation always reports Testing as false.
                            sucursal = new Crm_SucursalesModel
                            {
                                Numero = (int)datos.NumSucurs,
                                Cuenta = cuentaId,
                                Nombre = datos.NomSucurs,
                                Test = 0,
                                Estado = 0,
                                Base = datos.DataBase,
                                Lastip = datos.IpPubl,
                                Latitud = datos.Latitud,
                                Longitud = datos.Longitud
                            };
                            db.Crm_Sucursales.Add(sucursal);
                        }
                        else
                        {
                            // For an existing branch, only name, last IP, database and coordinates
                            // are refreshed; Test and Estado keep their stored values.
                            sucursal.Nombre = datos.NomSucurs;
                            sucursal.Lastip = datos.IpPubl;
                            sucursal.Base = datos.DataBase;
                            sucursal.Latitud = datos.Latitud;
                            sucursal.Longitud = datos.Longitud;
                        }

                        // A device is looked up by its hardware id alone, regardless of which
                        // account reports it.
                        var equipo = await db.Crm_Equipos.FirstOrDefaultAsync(e => e.Id == datos.HardID);
                        if (equipo == null)
                        {
                            // A new device starts with Estado 0, so it counts as valid whenever
                            // the service is not stopped.
                            equipo = new Crm_EquiposModel
                            {
                                Id = datos.HardID,
                                Estado = 0,
                                Intern = 0,
                                Descri = datos.SysInfo,
                                Anydes = datos.IDAnyDesk
                            };
                            db.Crm_Equipos.Add(equipo);
                        }
                        else if (await EquipoEsDeOtraCuentaAsync(db, datos.HardID, cuentaId))
                        {
                            // El equipo se registró por última vez con otra cuenta: se conservan sus datos.
                            MyLogger.logger.Warning(
                                "Suscripción: el equipo {Equipo} reporta la cuenta {Cuenta} pero venía de otra; no se actualiza su AnyDesk",
                                datos.HardID, cuentaId);
                        }
                        else
                        {
                            // Description and AnyDesk id are refreshed only when the device's
                            // latest event belongs to this same account or the device has no
                            // events.
                            equipo.Descri = datos.SysInfo;
                            equipo.Anydes = datos.IDAnyDesk;
                        }

                        // Persists the branch and device changes inside the transaction before the
                        // event that names them is built.
                        await db.SaveChangesAsync();

                        // The result is valid only when Parado is null or 0 and the device's
                        // Estado is 0. For example, Parado = 1 gives "Suscripción NO Valida" even
                        // for an active device. The account's commercial status does not enter
                        // this decision.
                        GlobalUsings.eTipoRespuesta respuesta =
                            (servicio.Parado ?? 0) == 0 && equipo.Estado == 0
                                ? GlobalUsings.eTipoRespuesta.SuscripcionValida
                                : GlobalUsings.eTipoRespuesta.SuscripcionNoValida;

                        if (equipo.Intern == 0)
                        {
                            await db.SaveChangesAsync();
                        }

                        // The next number is the highest existing Numero plus one. The cast to
                        // int? makes MaxAsync return null on an empty table, which gives 0 + 1 =
                        // 1. A maximum of 41 gives 42.
                        var proximoNumero = (await db.Crm_Equipos_Events.MaxAsync(e => (int?)e.Numero) ?? 0) + 1;

                        // The event's Cuenta is what EquipoEsDeOtraCuentaAsync reads on the
                        // device's next validation. Fechahora uses the server's local clock.
                        var eventLog = new Crm_Equipos_EventsModel
                        {
                            Numero = proximoNumero,
                            Fechahora = DateTime.Now,
                            Equipo_Id = datos.HardID,
                            Cuenta = cuentaId,
                            Sucursal = (int)datos.NumSucurs,
                            Nroser = datos.Modo,
                            Version = datos.Version,
                            Usuario = datos.User,
                            Base = datos.DataBase,
                            Ippublica = datos.IpPubl,
                            Latitud = datos.Latitud,
                            Longitud = datos.Longitud
                        };
                        db.Crm_Equipos_Events.Add(eventLog);
                        await db.SaveChangesAsync();

                        // The commit comes after all saves. Any exception before this point is
                        // rolled back by one of the handlers below.
                        await transaction.CommitAsync();

                        // EstadoComercial is the CRM status name found for the account. Testing
                        // reflects only this branch's Test flag, not the account-wide flag
                        // computed by LeerEstadoComercialAsync.
                        return new ValidarSuscripcionResponseDto
                        {
                            EstadoSuscripcion = respuesta switch
                            {
                                GlobalUsings.eTipoRespuesta.SuscripcionValida => "Suscripción Valida",
                                GlobalUsings.eTipoRespuesta.SuscripcionNoValida => "Suscripción NO Valida",
                                GlobalUsings.eTipoRespuesta.ServicioInexistente => "Servicio inexistente",
                                GlobalUsings.eTipoRespuesta.ErrorInterno => "Error al verificar Suscripción",
                                _ => "Error desconocido"
                            },
                            EstadoComercial = estado.Respuesta.EstadoComercial,
                            Testing = sucursal.Test == 1
                        };
                    }
                    catch (FbException fbEx)
                    {
                        // Firebird errors are caught ahead of the general clause. As in the other
                        // two handlers, details and the CUIT go to the log, and the caller
                        // receives only the generic error text.
                        await transaction.RollbackAsync();
                        var mensajeFb = $"Error de base de datos: {fbEx.Message}";
                        if (fbEx.InnerException != null)
                            mensajeFb += $" - {fbEx.InnerException.Message}";
                        MyLogger.logger.Error(fbEx, "Error de Firebird al validar suscripción: {Message}. CUIT: {CUIT}, Modo: {Modo}",
                            mensajeFb, datos.CUIT, datos.Modo);
                        return ErrorAlVerificar();
                    }
                    catch (DbUpdateException dbEx)
                    {
                        // Raised by SaveChangesAsync when EF Core fails to write the branch,
                        // device or event rows.
                        await transaction.RollbackAsync();
                        var mensajeDb = $"Error de base de datos: {dbEx.Message}";
                        if (dbEx.InnerException != null)
                            mensajeDb += $" - {dbEx.InnerException.Message}";
                        MyLogger.logger.Error(dbEx, "Error de Entity Framework al validar suscripción: {Message}. CUIT: {CUIT}, Modo: {Modo}",
                            mensajeDb, datos.CUIT, datos.Modo);
                        return ErrorAlVerificar();
                    }
                    catch (Exception ex)
                    {
                        await transaction.RollbackAsync();
                        var mensaje = $"Error inesperado: {ex.Message}";
                        if (ex.InnerException != null)
                            mensaje += $" - {ex.InnerException.Message}";
                        MyLogger.logger.Error(ex, "Error inesperado al validar suscripción: {Message}. CUIT: {CUIT}, Modo: {Modo}",
                            mensaje, datos.CUIT, datos.Modo);
                        return ErrorAlVerificar();
                    }
                });
            }
            catch (FbException fbEx)
            {
                // Covers failures outside the transactional lambda, such as creating the context
                // or taking the lock, and anything the strategy rethrows.
                var mensaje = fbEx.Message;
                if (fbEx.InnerException != null)
                    mensaje += $" - {fbEx.InnerException.Message}";
                MyLogger.logger.Error(fbEx, "Error de Firebird al crear contexto: {Message}", mensaje);
                return ErrorAlVerificar();
            }
            catch (Exception ex)
            {
                var mensaje = ex.Message;
                if (ex.InnerException != null)
                    mensaje += $" - {ex.InnerException.Message}";
                MyLogger.logger.Error(ex, "Error general al procesar suscripción: {Message}", mensaje);
                return ErrorAlVerificar();
            }
        }

        /// <summary>
        /// Single error shape shared by every failure path of ValidarSuscripcionAsync.
        /// </summary>
        private static ValidarSuscripcionResponseDto ErrorAlVerificar() => new()
        {
            EstadoSuscripcion = "Error al verificar Suscripción",
            EstadoComercial = "Sin estado",
            Testing = false
        };

        /// <summary>
        /// Verdadero cuando el último evento registrado del equipo pertenece a otra cuenta.
        /// </summary>
        private static async Task<bool> EquipoEsDeOtraCuentaAsync(
            SabioDbContext.SabioDbContext db,
            string hardId,
            int cuentaId)
        {
            // The highest Numero is taken as the most recent event. Projecting to int? makes a
            // device with no events yield null.
            var cuentaAnterior = await db.Crm_Equipos_Events
                .AsNoTracking()
                .Where(e => e.Equipo_Id == hardId)
                .OrderByDescending(e => e.Numero)
                .Select(e => (int?)e.Cuenta)
                .FirstOrDefaultAsync();

            // A device with no recorded events is never treated as belonging to another account.
            return cuentaAnterior is not null && cuentaAnterior != cuentaId;
        }

        /// <summary>
        /// Estado comercial de la cuenta dueña de la sesión.
        /// </summary>
        public async Task<ValidarSuscripcionResponseDto> ObtenerEstadoSesionAsync()
        {
            try
            {
                // The alias is lowercased before use. If there is no context, no user or no
                // "Alias" claim, the result is null, which leads to the "Inicie sesion." response.
                var alias = _httpContextAccessor.HttpContext?.User?
                    .Claims.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLowerInvariant();

                if (string.IsNullOrWhiteSpace(alias))
                    return Respuesta("Inicie sesion.", "Sin estado");

                // IBIS no consulta el estado comercial: solo informa los días de prueba.
                if (Edicion.EsIbis)
                {
                    // This branch makes no database access. It returns "Valida" with an empty
                    // commercial status and only fills in the trial days for the alias and today's
                    // date.
                    var ibis = Respuesta(
                        "Valida",
                        "");
                    ibis.DiasDePrueba = Edicion.DiasDePrueba(_configuration, alias, DateTime.Today);
                    return ibis;
                }

                // The tenant database is opened under the session's alias, and only its companies
                // are read from it.
                using var tenant = _sabioDbContextFactory.CreateDbContext(alias);

                // An empty result covers tenants with no company whose CUIT has 11 digits, and
                // tenants with several such companies where none is company 1.
                var cuit = await LeerCuitEmpresaAsync(tenant);
                if (string.IsNullOrWhiteSpace(cuit))
                    return Respuesta("Sin CUIT en la empresa", "Sin estado");

                return await ObtenerEstadoComercialPorCuitAsync(cuit);
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error al leer el estado de suscripción de la sesión");
                return Respuesta("No se pudo verificar la suscripción", "Sin estado");
            }
        }

        /// <summary>
        /// CUIT de la empresa 1 del tenant o, si hay una sola empresa con CUIT válido, el de esa.
        /// </summary>
        private static async Task<string?> LeerCuitEmpresaAsync(SabioDbContext.SabioDbContext tenant)
        {
            // Every company of the tenant is loaded, ordered by Numero.
            var empresas = await tenant.Empresas
                .AsNoTracking()
                .OrderBy(e => e.Numero)
                .Select(e => new { e.Numero, e.Cuit })
                .ToListAsync();

            // A CUIT qualifies when it has exactly 11 digits after non-digits are removed, so
            // "20-12345678-9" passes.
            var conCuit = empresas.Where(e => DigitosCuit(e.Cuit).Length == 11).ToList();

            // Company 1 wins when it qualifies. Otherwise a company is chosen only if it is the
            // single qualifying one, so two valid companies with no company 1 give null.
            var principal = conCuit.FirstOrDefault(e => e.Numero == 1)
                ?? (conCuit.Count == 1 ? conCuit[0] : null);

            // The CUIT is returned trimmed but in its stored form, hyphens included; the lookups
            // normalize it later.
            return principal?.Cuit?.Trim();
        }

        /// <summary>
        /// Estado comercial de una cuenta a partir de su CUIT.
        /// </summary>
        public async Task<ValidarSuscripcionResponseDto> ObtenerEstadoComercialPorCuitAsync(string cuit)
        {
            // The CUIT is checked before any database or HTTP access, so a malformed CUIT never
            // reaches SELDETIA or the central endpoint.
            if (DigitosCuit(cuit).Length != 11)
                return Respuesta("Sin CUIT en la empresa", "Sin estado");

            // SELDETIA is read directly on the central host, or on localhost when a "seldetia"
            // company configuration exists. Every other host goes through the central endpoint.
            if (EsApiportal() || (EsLocalhost() && TieneSeldetiaLocal()))
            {
                try
                {
                    // A failure reading SELDETIA directly is reported as unverifiable and does not
                    // fall back to the HTTP endpoint.
                    return await LeerEnSeldetiaAsync(cuit);
                }
                catch (Exception ex)
                {
                    MyLogger.logger.Error(ex, "No se pudo leer el estado comercial en SELDETIA");
                    return Respuesta("No se pudo verificar la suscripción", "Sin estado");
                }
            }

            return await ConsultarApiportalAsync(cuit);
        }

        private bool TieneSeldetiaLocal()
        {
            // Having a "seldetia" company configuration is what lets a localhost host read
            // SELDETIA directly.
            return _configuracionEmpresas.ObtenerConfigPorAlias("seldetia") != null;
        }

        /// <summary>
        /// Si el host es el propio portal central, consulta su propia SELDETIA y no
        /// se llama a sí mismo por el endpoint de consumo.
        /// </summary>
        private bool EsApiportal()
        {
            // A substring match, so any request host that contains the central portal's host text
            // counts as the portal.
            var host = _httpContextAccessor.HttpContext?.Request.Host.Host ?? "";
            return host.Contains("apiportal.example", StringComparison.OrdinalIgnoreCase);
        }

        private bool EsLocalhost()
        {
            // Only these two exact host names count as local.
            var host = _httpContextAccessor.HttpContext?.Request.Host.Host ?? "";
            return host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
                || host.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase);
        }

        private async Task<ValidarSuscripcionResponseDto> LeerEnSeldetiaAsync(string cuit)
        {
            // This always opens the "seldetia" context, whatever tenant the session belongs to.
            using var crm = _sabioDbContextFactory.CreateDbContext("seldetia");
            var estado = await LeerEstadoComercialAsync(crm, cuit);
            return estado.Respuesta;
        }

        /// <summary>
        /// Estado comercial de una cuenta del CRM: su numint y el estado de su expediente.
        /// El CUIT se busca tal como llega, solo con dígitos y con guiones.
        /// </summary>
        private static async Task<EstadoCrm> LeerEstadoComercialAsync(
            SabioDbContext.SabioDbContext crm,
            string cuit)
        {
            // A CUIT that does not reduce to 11 digits returns no account, so
            // ValidarSuscripcionAsync stops before writing.
            var digitos = DigitosCuit(cuit);
            if (digitos.Length != 11)
                return new EstadoCrm(null, Respuesta("Suscripción NO Valida", "Sin estado"));

            // Three exact forms are tried first. For example, " 20123456789 " gives crudo
            // "20123456789", the same digits, and conGuiones "20-12345678-9".
            var crudo = (cuit ?? "").Trim();
            var conGuiones = string.Concat(
                digitos.Substring(0, 2), "-", digitos.Substring(2, 8), "-", digitos[10]);

            // Only accounts with Tipo 1 and a non-null CUIT are considered; several may match the
            // same CUIT.
            var cuentas = await crm.Cuentas
                .AsNoTracking()
                .Where(c => c.Tipo == 1 &&
                            c.Cuit != null &&
                            (c.Cuit == crudo || c.Cuit == digitos || c.Cuit == conGuiones))
                .Select(c => new CuentaCuit(c.Numint, c.Cuit!))
                .ToListAsync();

            // Si el CUIT se guardó con otro formato, se compara solo por sus dígitos.
            if (cuentas.Count == 0)
            {
                // The fallback loads every Tipo 1 account that has a CUIT and compares only the
                // digits. A stored "20.12345678.9" thus matches "20123456789".
                var todas = await crm.Cuentas
                    .AsNoTracking()
                    .Where(c => c.Tipo == 1 && c.Cuit != null)
                    .Select(c => new CuentaCuit(c.Numint, c.Cuit!))
                    .ToListAsync();

                cuentas = todas.Where(c => DigitosCuit(c.Cuit) == digitos).ToList();
            }

            if (cuentas.Count == 0)
                return new EstadoCrm(null, Respuesta("Suscripción NO Valida", "Sin estado"));

            // Account ids of every match, used to fetch their expedientes in a single query.
            var ids = cuentas.Select(c => c.Numint).ToList();

            // This is a left join of expedientes to commercial statuses on Estado = Numero, so an
            // expediente with no matching status gives a null Nombre. Accounts without any
            // expediente produce no row.
            var expedientes = await crm.Crm_Expediente
                .AsNoTracking()
                .Where(x => ids.Contains(x.Cuenta))
                .GroupJoin(crm.Crm_Estados_Comerciales.AsNoTracking(),
                    x => x.Estado,
                    ec => ec.Numero,
                    (x, ecj) => new { x, ecj })
                .SelectMany(h => h.ecj.DefaultIfEmpty(), (h, ec) => new { h.x.Cuenta, Nombre = ec.Nombre })
                .ToListAsync();

            // Accounts with a non-blank status name come first, then the lowest Numint. For
            // example, accounts 7 (no status) and 12 ("Activo") yield 12. When an account has
            // several expedientes, the first one returned is used, and that query sets no order.
            var elegido = cuentas
                .Select(c => new
                {
                    c.Numint,
                    Nombre = expedientes.FirstOrDefault(e => e.Cuenta == c.Numint)?.Nombre
                })
                .OrderByDescending(c => !string.IsNullOrWhiteSpace(c.Nombre))
                .ThenBy(c => c.Numint)
                .First();

            // Duplicate matches are allowed and only logged, together with the account that was
            // chosen.
            if (cuentas.Count > 1)
            {
                MyLogger.logger.Warning(
                    "Estado comercial: {Cantidad} cuentas cliente con el mismo CUIT. Se usa {Numint}.",
                    cuentas.Count, elegido.Numint);
            }

            // Testing is true when any branch of the chosen account has Test = 1.
            var testing = await crm.Crm_Sucursales
                .AsNoTracking()
                .AnyAsync(s => s.Cuenta == elegido.Numint && s.Test == 1);

            // A missing or blank status name is reported as "Sin estado"; otherwise it is trimmed.
            var nombre = string.IsNullOrWhiteSpace(elegido.Nombre) ? "Sin estado" : elegido.Nombre!.Trim();

            // Once an account is found, the subscription is always reported as valid, whatever its
            // status name.
            return new EstadoCrm(
                elegido.Numint,
                Respuesta("Suscripción Valida", nombre, testing));
        }

        /// <summary>
        /// Cuenta del CRM hallada, si la hay, y la respuesta a devolver.
        /// </summary>
        private sealed record EstadoCrm(int? Numint, ValidarSuscripcionResponseDto Respuesta);

        private sealed record CuentaCuit(int Numint, string Cuit);

        /// <summary>
        /// Consulta al endpoint de consumo. Es el respaldo, así que únicamente
        /// se llama cuando la consulta directa a SELDETIA no es posible.
        /// </summary>
        private async Task<ValidarSuscripcionResponseDto> ConsultarApiportalAsync(string cuit)
        {
            // The portal host never calls its own endpoint; reaching here on the portal means the
            // direct path was not taken.
            if (EsApiportal())
                return Respuesta("No se pudo verificar la suscripción", "Sin estado");

            try
            {
                var client = _httpClientFactory.CreateClient();
                // Each call gets its own client from the factory, and the 8-second limit applies
                // to that request only.
                client.Timeout = TimeSpan.FromSeconds(8);

                var url = $"{UrlComercialCentral}?cuit={Uri.EscapeDataString(cuit.Trim())}";
                // The CUIT is trimmed and escaped into the query string. A non-success status or
                // malformed JSON throws, and the catch below handles it.
                var respuesta = await client.GetFromJsonAsync<ValidarSuscripcionResponseDto>(url);

                // A null body or a blank EstadoSuscripcion is treated as unverifiable rather than
                // passed through.
                if (respuesta is null || string.IsNullOrWhiteSpace(respuesta.EstadoSuscripcion))
                    return Respuesta("No se pudo verificar la suscripción", "Sin estado");

                return respuesta;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "No se pudo consultar el estado comercial en apiportal");
                return Respuesta("No se pudo verificar la suscripción", "Sin estado");
            }
        }

        /// <summary>
        /// Keeps only digit characters in their order; null gives an empty string, which fails
        /// every 11-digit check.
        /// </summary>
        private static string DigitosCuit(string? cuit)
            => new string((cuit ?? "").Where(char.IsDigit).ToArray());

        /// <summary>
        /// Builds the DTO every path returns; Testing defaults to false unless a caller passes it.
        /// </summary>
        private static ValidarSuscripcionResponseDto Respuesta(
            string suscripcion, string comercial, bool testing = false)
            => new()
            {
                EstadoSuscripcion = suscripcion,
                EstadoComercial = comercial,
                Testing = testing
            };

        private async Task<(double Latitud, double Longitud)> ObtenerGeoLocalizacion(string direccionIP)
        {
            // Returned unchanged, as -1 and -1, when the key is missing, the request fails or the
            // fields are absent; these values are then stored on the branch and the event.
            var localizacion = (Latitud: -1.0, Longitud: -1.0);

            try
            {
                var ipstackKey = _configuration["Settings:IPStackKey"];
                if (string.IsNullOrEmpty(ipstackKey))
                {
                    MyLogger.logger.Warning("IPStackKey no configurada, usando valores por defecto");
                    return localizacion;
                }

                using var client = _httpClientFactory.CreateClient();
                // Both the IP and the key are trimmed or escaped into the URL, so a null IP
                // becomes an empty path segment.
                var url = $"http://api.ipstack.com/{Uri.EscapeDataString((direccionIP ?? "").Trim())}?access_key={Uri.EscapeDataString(ipstackKey)}";

                var response = await client.GetAsync(url);
                // A non-success status throws here, and the catch keeps the default coordinates.
                response.EnsureSuccessStatusCode();

                var resultado = await response.Content.ReadFromJsonAsync<JsonElement>();
                
                // Coordinates are taken only when the body is a JSON object that carries both
                // properties.
                if (resultado.ValueKind == JsonValueKind.Object && 
                    resultado.TryGetProperty("latitude", out var lat) && 
                    resultado.TryGetProperty("longitude", out var lon))
                {
                    localizacion.Latitud = lat.GetDouble();
                    localizacion.Longitud = lon.GetDouble();
                }
            }
            catch (Exception ex)
            {
                // Logged only as a warning, so a geolocation failure never blocks the subscription
                // validation.
                MyLogger.logger.Warning(ex, "No se pudo obtener geolocalización para IP {IP}, usando valores por defecto", direccionIP);
            }

            return localizacion;
        }
    }
}
