/*
 * Picks the company database from the request alias and builds the authenticated user's scope in
 * the faenas module, along with the lookup lists the module needs. ObtenerContextoAsync reads the
 * user row and checks the consolidated and write permissions. It then limits the branch list to
 * the user's own deposit unless the user is root or holds the permission. ResolverSucursalAsync
 * reuses that context to accept or reject a requested deposit. ObtenerLookupsAsync must load
 * delivery days before accounts, because the distinct Numint values of the delivery days choose
 * which accounts are returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Faenas.Comunes;
using SabioDbContext;

#nullable enable

namespace SabioAPI.Services.Faenas
{
    /// <summary>
    /// Implementación del servicio de contexto de usuario y lookups de faenas.
    /// </summary>
    public class FaenasContextoService : FaenasServiceBase, IFaenasContextoService
    {
        // #FAENAS-CONTEXTO-INICIO
        private ISabioDbContextFactory sabioDbContextFactory;
        /// <summary>
        /// Used for two checks: the consolidated use case here and the module write permission,
        /// which is passed to the base class helper.
        /// </summary>
        private ISistemaConfigService sistemaConfigService;

        /// <summary>
        /// Use-case code checked with TienePermisoAsync; a user who holds it may pick any branch
        /// without being root.
        /// </summary>
        private const string UseCaseConsolidado = "FAECONSOL";
        // #FAENAS-CONTEXTO-FIN

        /// <summary>
        /// Inicializa el servicio con las dependencias necesarias para faenas.
        /// </summary>
        /// <param name="httpContextAccessor">Acceso al request actual.</param>
        /// <param name="sabioDbContextFactory">Factory SABIO por alias.</param>
        /// <param name="sistemaConfigService">Consulta de permisos del legacy.</param>
        public FaenasContextoService(
            IHttpContextAccessor httpContextAccessor,
            ISabioDbContextFactory sabioDbContextFactory,
            ISistemaConfigService sistemaConfigService) : base(httpContextAccessor)
        {
            // #FAENAS-CONTEXTO-INICIO
            this.sabioDbContextFactory = sabioDbContextFactory;
            this.sistemaConfigService = sistemaConfigService;
            // #FAENAS-CONTEXTO-FIN
        }

        /// <inheritdoc/>
        public async Task<FaenaContextoUsuarioDTO> ObtenerContextoAsync()
        {
            // #FAENAS-CONTEXTO-INICIO
            FaenaContextoUsuarioDTO response = new FaenaContextoUsuarioDTO();
            string alias = GetAlias();

            // Without an alias no database can be chosen, so the method returns an unauthorized
            // result before any context is created.
            if (string.IsNullOrEmpty(alias))
            {
                return FallarUnauthorized<FaenaContextoUsuarioDTO>(response, "Alias de empresa no disponible.");
            }

            try
            {
                // The context is created for this alias and disposed when the block ends, so all
                // queries below must finish inside it.
                using (SabioDbContext.SabioDbContext db = sabioDbContextFactory.CreateDbContext(alias))
                {
                    // The user number comes from the request through the base class and is cast to
                    // int to match the Numero column.
                    short usuario = GetUsuario();

                    // Only the four needed columns are projected, read without tracking.
                    var infoUsuario = await db.Usuarios
                        .AsNoTracking()
                        .Where(u => u.Numero == (int)usuario)
                        .Select(u => new
                        {
                            u.Numero,
                            u.Nombre,
                            u.Deposi,
                            u.Esroot
                        })
                        .FirstOrDefaultAsync();

                    // A user absent from this company's database is treated as unauthorized rather
                    // than as an error.
                    if (infoUsuario == null)
                    {
                        return FallarUnauthorized<FaenaContextoUsuarioDTO>(response, "No se encontró el usuario autenticado.");
                    }

                    response.Usuario = infoUsuario.Numero;
                    response.NombreUsuario = infoUsuario.Nombre;
                    response.DepositoPropio = infoUsuario.Deposi;
                    // A null Esroot counts as not root.
                    response.EsRoot = infoUsuario.Esroot ?? false;
                    response.TienePermisoConsolidado = await sistemaConfigService.TienePermisoAsync(
                        alias,
                        UseCaseConsolidado);
                    // For example, a non-root user who holds FAECONSOL gets true, and a non-root
                    // user without it gets false.
                    response.PuedeElegirSucursal = response.EsRoot || response.TienePermisoConsolidado;
                    response.PuedeGrabar = await PuedeGrabarModuloAsync(sistemaConfigService);

                    // The full branch list is loaded once and used both for the own-deposit name
                    // and for the enabled branches.
                    List<FaenaSucursalDTO> sucursales = await ConsultarSucursalesAsync(db);
                    // The name is taken from the loaded list first. Because that list maps a null
                    // name to an empty string, the second query runs only when the own deposit is
                    // not in the list. If that query finds nothing, the name is an empty string.
                    response.NombreDepositoPropio = sucursales
                        .FirstOrDefault(s => s.Deposito == response.DepositoPropio)?.Nombre
                        ?? await db.Depositos
                            .AsNoTracking()
                            .Where(d => d.Numero == response.DepositoPropio)
                            .Select(d => d.Nombre ?? string.Empty)
                            .FirstOrDefaultAsync()
                            ?? string.Empty;
                    // A user who cannot choose gets only the rows matching the own deposit, which
                    // is an empty list if that deposit does not exist in Depositos.
                    response.SucursalesHabilitadas = response.PuedeElegirSucursal
                        ? sucursales
                        : sucursales
                            .Where(s => s.Deposito == response.DepositoPropio)
                            .ToList();
                }

                return response;
            }
            catch (Exception ex)
            {
                // The exception is logged and turned into a failure response, so callers receive a
                // DTO instead of an exception.
                MyLogger.logger.Error(ex, "Error en FaenasContextoService.ObtenerContextoAsync");
                return FallarPorExcepcion<FaenaContextoUsuarioDTO>(
                    response,
                    ex,
                    "No se pudo resolver el alcance del usuario en el módulo de faenas.");
            }
            // #FAENAS-CONTEXTO-FIN
        }

        /// <inheritdoc/>
        public async Task<FaenasLookupsResponseDTO> ObtenerLookupsAsync()
        {
            // #FAENAS-CONTEXTO-INICIO
            FaenasLookupsResponseDTO response = new FaenasLookupsResponseDTO();
            string alias = GetAlias();

            if (string.IsNullOrEmpty(alias))
            {
                return FallarUnauthorized<FaenasLookupsResponseDTO>(response, "Alias de empresa no disponible.");
            }

            try
            {
                using (SabioDbContext.SabioDbContext db = sabioDbContextFactory.CreateDbContext(alias))
                {
                    // The lookups are awaited one after another because a single DbContext does
                    // not allow concurrent operations.
                    response.Sucursales = await ConsultarSucursalesAsync(db);
                    response.Ayudantes = await ConsultarAyudantesAsync(db);
                    response.Articulos = await ConsultarArticulosLiteAsync(db);
                    response.DiasEntrega = await ConsultarDiasEntregaAsync(db);
                    // For example, delivery rows (Numint 10, day 1), (10, 3) and (12, 2) give [10,
                    // 12].
                    List<int> numint = response.DiasEntrega
                        .Select(d => d.Numint)
                        .Distinct()
                        .ToList();
                    // Only accounts whose Numint appears in the delivery days are returned.
                    response.Cuentas = await ConsultarCuentasAsync(db, numint);
                }

                return response;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error en FaenasContextoService.ObtenerLookupsAsync");
                return FallarPorExcepcion<FaenasLookupsResponseDTO>(
                    response,
                    ex,
                    "No se pudieron obtener los lookups del módulo de faenas.");
            }
            // #FAENAS-CONTEXTO-FIN
        }

        /// <inheritdoc/>
        public async Task<short?> ResolverSucursalAsync(short depositoSolicitado)
        {
            // #FAENAS-CONTEXTO-INICIO
            var contexto = await ObtenerContextoAsync();
            // Any failure gives null, including a missing alias, an unknown user or an exception,
            // and the caller cannot tell which one occurred.
            if (!contexto.Success)
            {
                return null;
            }

            // Zero means no specific request. For example, with own deposit 3, a request for 0 or
            // 3 both resolve to 3.
            if (depositoSolicitado == 0 || depositoSolicitado == contexto.DepositoPropio)
            {
                return contexto.DepositoPropio;
            }

            // Another deposit is accepted only if the user may choose and it is in the enabled
            // list. For example, with own deposit 3, a root user asking for an existing deposit 7
            // gets 7, while a user without the permission gets null.
            return contexto.PuedeElegirSucursal && contexto.SucursalesHabilitadas.Any(s => s.Deposito == depositoSolicitado)
                ? depositoSolicitado
                : null;
            // #FAENAS-CONTEXTO-FIN
        }

        /// <summary>
        /// Consulta las sucursales disponibles desde SABIO.
        /// </summary>
        /// <param name="db">Contexto SABIO vigente.</param>
        /// <returns>Lista de sucursales mapeadas a <see cref="FaenaSucursalDTO"/>.</returns>
        private static async Task<List<FaenaSucursalDTO>> ConsultarSucursalesAsync(SabioDbContext.SabioDbContext db)
        {
            // #FAENAS-CONTEXTO-INICIO
            return await db.Depositos
                .AsNoTracking()
                .OrderBy(d => d.Nombre)
                .Select(d => new FaenaSucursalDTO
                {
                    Deposito = d.Numero,
                    Nombre = d.Nombre ?? string.Empty,
                    EsOficina = d.EsOficina ?? false,
                    DiasEntrega = d.Dias ?? 0
                })
                .ToListAsync();
            // #FAENAS-CONTEXTO-FIN
        }

        /// <summary>
        /// Consulta los días de entrega configurados por cliente en AYUDA.
        /// </summary>
        /// <param name="db">Contexto SABIO vigente.</param>
        /// <returns>Una fila por cliente y día, con su Numint.</returns>
        private static async Task<List<FaenaDiaEntregaDTO>> ConsultarDiasEntregaAsync(SabioDbContext.SabioDbContext db)
        {
            // Rows are ordered by Numint and then by delivery day, so a Numint repeats once for
            // each configured day.
            return await db.Ayuda
                .AsNoTracking()
                .OrderBy(a => a.Numint)
                .ThenBy(a => a.Diaent)
                .Select(a => new FaenaDiaEntregaDTO
                {
                    Numero = a.Numero,
                    Numint = a.Numint,
                    DiaEntrega = a.Diaent
                })
                .ToListAsync();
        }

        /// <summary>
        /// Consulta los ayudantes activos de faenas, por nombre.
        /// </summary>
        /// <param name="db">Contexto SABIO vigente.</param>
        /// <returns>Número de ayudante y su nombre.</returns>
        private static async Task<Dictionary<int, string>> ConsultarAyudantesAsync(SabioDbContext.SabioDbContext db)
        {
            // Any Activo other than "N", including null under EF Core's default null semantics,
            // counts as active. Duplicate Numero values would make ToDictionaryAsync throw, and
            // Dictionary does not promise to keep the OrderBy order.
            return await db.Fae_Ayudantes
                .AsNoTracking()
                .Where(a => a.Activo != "N")
                .OrderBy(a => a.Nombre)
                .ToDictionaryAsync(a => a.Numero, a => a.Nombre ?? string.Empty);
        }

        /// <summary>
        /// Consulta los artículos del módulo (FAE_ART_PARAM activos) con su descripción de ARTICULOS.
        /// </summary>
        /// <param name="db">Contexto SABIO vigente.</param>
        /// <returns>Código de artículo y descripción; el código cuando el artículo no tiene descripción.</returns>
        private static async Task<Dictionary<string, string>> ConsultarArticulosLiteAsync(SabioDbContext.SabioDbContext db)
        {
            // GroupJoin with DefaultIfEmpty acts as a left join, so an active parameter without a
            // matching ARTICULOS row is still listed, using its code as the description. Two
            // active rows with the same Articu would make ToDictionaryAsync throw.
            return await db.Fae_Art_Param
                .AsNoTracking()
                .Where(ap => ap.Activo == "S")
                .GroupJoin(db.Articulos.AsNoTracking(), ap => ap.Articu, a => a.Codigo, (ap, aj) => new { ap, aj })
                .SelectMany(x => x.aj.DefaultIfEmpty(), (x, a) => new { x.ap.Articu, x.ap.Orden, Descripcion = a != null ? a.Descri : null })
                .OrderBy(x => x.Orden)
                .ToDictionaryAsync(x => x.Articu, x => x.Descripcion ?? x.Articu);
        }

        /// <summary>
        /// Consulta los clientes autorizados para el operario.
        /// </summary>
        /// <param name="db">Contexto SABIO vigente.</param>
        /// <param name="numint">Numint configurados en AYUDA.</param>
        /// <returns>Lista de clientes mapeados a <see cref="FaenaCuentaDTO"/>.</returns>
        private static async Task<List<FaenaCuentaDTO>> ConsultarCuentasAsync(SabioDbContext.SabioDbContext db, List<int> numint)
        {
            // #FAENAS-CONTEXTO-INICIO
            if (numint.Count == 0)
            {
                // An empty Numint list returns an empty result without querying the database.
                return new List<FaenaCuentaDTO>();
            }

            // Contains becomes an IN filter over the given Numint values, and each Numint is sent
            // to the DTO as a string.
            return await db.Cuentas
                .AsNoTracking()
                .Where(c => numint.Contains(c.Numint))
                .OrderBy(c => c.Nombre)
                .Select(c => new FaenaCuentaDTO
                {
                    Numint = c.Numint.ToString(),
                    Nombre = c.Nombre ?? string.Empty
                })
                .ToListAsync();
            // #FAENAS-CONTEXTO-FIN
        }
    }
}
