using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Contabilidad;
using SabioDbContext;
using System.Security.Claims;

namespace SabioAPI.Services.Domain
{
    /// <summary>
    /// Servicio de la pantalla Percepciones contabilizadas. Resuelve la empresa desde el alias, calcula
    /// la identificación de cada comprobante (<c>Identi</c> 1 o 2 → CUIT / 80, en cualquier otro caso → DNI /
    /// 96) y ordena el resultado por el campo Titular.
    /// </summary>
    public class PercepcionesConsultaService : ServiceErrorBase, IPercepcionesConsultaService
    {
        private readonly ISabioDbContextFactory _sabioDbContextFactory;
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly ISistemaConfigService _sistemaConfigService;

        private const short IdentificacionCuit = 80;
        private const short IdentificacionDni = 96;
        private const short TipoVentas = 1;
        private const short TipoCompras = 2;

        // Tope de cuentas del combo.
        private const int TopeCuentas = 1000;

        /// <summary>Parámetro de empresa con el código de comprobante de los movimientos del libro de banco.</summary>
        private const string ParametroComproBancos = "IVABANCOS";

        /// <summary>Valor por omisión del comprobante de bancos.</summary>
        private const string ComproBancosPorDefecto = "LIB";

        // Tipos de impuesto (Impuestos.Tipo) que clasifican cada percepción.
        private const short ImpuestoIva = 1;
        private const short ImpuestoIibb = 2;
        private const short ImpuestoGanancias = 3;

        /// <summary>
        /// Montos de percepción de un asiento, separados por tipo de impuesto.
        /// </summary>
        private sealed class MontosPercepcion
        {
            /// <summary>Percepción de IVA.</summary>
            public decimal Iva { get; init; }

            /// <summary>Percepción de IIBB.</summary>
            public decimal Iibb { get; init; }

            /// <summary>Percepción de Ganancias.</summary>
            public decimal Ganancias { get; init; }
        }

        /// <param name="sabioDbContextFactory">Resolutor del contexto por empresa según el alias del token.</param>
        /// <param name="httpContextAccessor">Acceso al contexto HTTP para leer el claim de alias.</param>
        /// <param name="sistemaConfigService">Parámetros del programa, para saber si el usuario es supervisor.</param>
        public PercepcionesConsultaService(
            ISabioDbContextFactory sabioDbContextFactory,
            IHttpContextAccessor httpContextAccessor,
            ISistemaConfigService sistemaConfigService)
        {
            _sabioDbContextFactory = sabioDbContextFactory;
            _httpContextAccessor = httpContextAccessor;
            _sistemaConfigService = sistemaConfigService;
        }

        /// <summary>Lee el alias de la empresa desde el claim del token.</summary>
        /// <returns>Alias de la empresa o nulo si no está presente.</returns>
        private string? ObtenerAlias()
        {
            // Without an HttpContext, for example outside a request, there is no user and the
            // alias is null.
            var claimsPrincipal = _httpContextAccessor.HttpContext?.User;
            if (claimsPrincipal == null)
                return null;

            // Only the first claim of type "Alias" is used if the token carries more than one.
            var claimAlias = claimsPrincipal.Claims
                .FirstOrDefault(claim => claim.Type == "Alias");
            return claimAlias?.Value;
        }

        /// <summary>
        /// Ejecuta la consulta. El filtrado se resuelve en la base de datos; la identificación (CUIT/DNI)
        /// y el orden por Titular se calculan en memoria a partir del resultado aplanado.
        /// </summary>
        /// <param name="filtros">Filtros opcionales del período y de la cuenta.</param>
        /// <returns>Filas de la grilla y totales por columna del pie, en la misma respuesta.</returns>
        public async Task<PercepcionesResponseDTO> ConsultarAsync(PercepcionesFiltrosDTO filtros)
        {
            // A null body behaves like an empty filter: Compras, with no period, account or
            // comprobante restriction.
            filtros ??= new PercepcionesFiltrosDTO();

            var response = new PercepcionesResponseDTO();

            var alias = ObtenerAlias();
            // A missing alias claim is rejected as unauthorized before any context is created,
            // because the alias selects the company database.
            if (string.IsNullOrEmpty(alias))
            {
                response.Success = false;
                response.Error = ServiceErrorBase.CreateUnauthorizedError("No se pudo identificar la empresa.");
                return response;
            }

            try
            {
                // The supervisor check is keyed by the same alias and decides whether the sucursal
                // filter is skipped in both reads.
                var esRoot = await _sistemaConfigService.EsUsuarioSupervisorAsync(alias);
                using var db = _sabioDbContextFactory.CreateDbContext(alias);

                var filas = await LeerComprobantesAsync(db, filtros, esRoot);

                // Las filas del libro de banco se integran al mismo conjunto que las de compras o ventas
                // cuando se pidieron: aportan su renglón y se totalizan junto con el resto.
                if (filtros.IncluyeLibroBanco)
                {
                    // Bank rows are appended before sorting and totaling, so they interleave with
                    // invoice rows by Titular and Fecha and count in the footer sums.
                    filas.AddRange(await LeerLibroBancoAsync(db, filtros, esRoot));
                }

                // El orden por Titular y fecha se realiza en memoria, una vez que se han traído todas las filas.
                response.Filas = filas
                    .OrderBy(f => f.Titular)
                    .ThenBy(f => f.Fecha)
                    .ToList();

                // The totals are taken from the unsorted list. Order does not affect a sum, so
                // they match the returned rows exactly.
                response.TotalIva = filas.Sum(f => f.PercepcionIva);
                response.TotalIibb = filas.Sum(f => f.PercepcionIibb);
                response.TotalGanancias = filas.Sum(f => f.PercepcionGanancias);

                return response;
            }
            catch (Exception ex)
            {
                // Any failure, database or otherwise, is logged with its exception and returned as
                // a generic 500. No partial rows are returned because Filas is assigned only after
                // all reads succeed.
                Comunes.MyLogger.logger.Error(ex, "PercepcionesConsultaService.ConsultarAsync");
                response.Success = false;
                response.Error = ServiceErrorBase.CreateGenericError(
                    "No se pudo obtener la consulta de percepciones.",
                    null,
                    500);
                return response;
            }
        }

        /// <summary>
        /// Obtiene los elementos de carga de la pantalla: la descripción del tipo, los comprobantes del
        /// tipo elegido con marca de percepción, las cuentas del plan con percepción, los impuestos del
        /// tipo y las cuentas corrientes.
        /// </summary>
        /// <param name="tipo">Tipo a consultar (1=Ventas, 2=Compras). Si es 0 se usa Compras.</param>
        /// <returns>Lookups de la pantalla.</returns>
        public async Task<PercepcionesLookupsDTO> ObtenerLookupsAsync(short tipo)
        {
            var alias = ObtenerAlias();
            var response = new PercepcionesLookupsDTO();

            if (string.IsNullOrEmpty(alias))
            {
                response.Success = false;
                response.Error = ServiceErrorBase.CreateUnauthorizedError("No se pudo identificar la empresa.");
                return response;
            }

            // Negative values are treated like 0 and fall back to Compras.
            if (tipo <= 0)
                tipo = TipoCompras;

            try
            {
                using var db = _sabioDbContextFactory.CreateDbContext(alias);

                // An unknown tipo yields an empty name instead of null.
                response.NombreTipo = await db.Tipocom.AsNoTracking()
                    .Where(t => t.Numero == tipo)
                    .Select(t => t.Nombre)
                    .FirstOrDefaultAsync() ?? string.Empty;

                // Solo los comprobantes del tipo consultado que llevan la marca de percepción.
                response.Comprobantes = await db.Comprobantes.AsNoTracking()
                    .Where(c => c.Percep == 1 && c.Tipo == tipo)
                    .OrderBy(c => c.Codigo)
                    .Select(c => new PercepcionOpcionDTO
                    {
                        Valor = c.Codigo,
                        Texto = c.Descri ?? c.Codigo
                    })
                    .ToListAsync();

                response.CuentasPercepcion = await db.Plancuentas.AsNoTracking()
                    .Where(p => p.Percep == true)
                    .OrderBy(p => p.Cuenta)
                    .Select(p => new PercepcionOpcionDTO
                    {
                        Valor = p.Cuenta,
                        Texto = p.Cuenta + " — " + p.Descri
                    })
                    .ToListAsync();

                response.Impuestos = await db.Impuestos.AsNoTracking()
                    .Where(i => i.Tipcom == tipo)
                    .OrderBy(i => i.Nombre)
                    .Select(i => new PercepcionOpcionDTO
                    {
                        Valor = i.Numero.ToString(),
                        Texto = i.Nombre ?? i.Numero.ToString()
                    })
                    .ToListAsync();

                // Ventas lists debtor accounts and any other tipo lists non-debtor ones. A null
                // Esdeud counts as false, so those accounts appear under Compras.
                var esDeudor = tipo == TipoVentas;
                response.Cuentas = await db.Cuentas.AsNoTracking()
                    .Join(db.Tipocuenta.AsNoTracking(),
                        c => c.Tipo, t => t.Numero, (c, t) => new { c, t })
                    .Where(x => (x.t.Esdeud ?? false) == esDeudor)
                    .OrderBy(x => x.c.Nombre)
                    .Take(TopeCuentas)
                    .Select(x => new PercepcionOpcionDTO
                    {
                        Valor = x.c.Numint.ToString(),
                        Texto = x.c.Numint + " — " + x.c.Nombre
                    })
                    .ToListAsync();

                return response;
            }
            catch (Exception ex)
            {
                Comunes.MyLogger.logger.Error(ex, "PercepcionesConsultaService.ObtenerLookupsAsync");
                response.Success = false;
                response.Error = ServiceErrorBase.CreateGenericError(
                    "No se pudieron obtener los combos de la pantalla.",
                    null,
                    500);
                return response;
            }
        }

        /// <summary>
        /// Lee de la base los comprobantes percibidos y los devuelve aplanados en DTOs de dominio,
        /// para que el orden se resuelva en memoria.
        /// </summary>
        /// <param name="db">Contexto de la empresa.</param>
        /// <param name="filtros">Filtros opcionales de período y de cuenta.</param>
        /// <param name="esRoot">True si el usuario es supervisor/root y no se filtra por sucursal.</param>
        /// <returns>Filas aplanadas de la grilla.</returns>
        private static async Task<List<PercepcionFilaDTO>> LeerComprobantesAsync(
            SabioDbContext.SabioDbContext db,
            PercepcionesFiltrosDTO filtros,
            bool esRoot)
        {
            // El cliente elige Ventas (1) o Compras (2); si no lo indica se usa Compras.
            var tipo = filtros.Tipo > 0 ? filtros.Tipo : TipoCompras;

            // .Date drops the time of day from the filter bounds, so both limits compare against
            // midnight of the chosen day.
            var desde = filtros.Desde?.Date;
            var hasta = filtros.Hasta?.Date;
            // Blank or whitespace-only filters are treated as absent, and non-blank ones are
            // trimmed before comparing.
            var cuenta = string.IsNullOrWhiteSpace(filtros.Cuenta) ? null : filtros.Cuenta.Trim();
            var comprobante = string.IsNullOrWhiteSpace(filtros.Comprobante) ? null : filtros.Comprobante.Trim();

            // La cabecera del movimiento es MOVCONTABLES; el tipo, la marca de percepción y el signo salen del
            // comprobante (COMPROBANTES) y los datos fiscales de la cuenta corriente (CUENTAS). La sucursal del
            // movimiento es su unidad de negocio.
            var filasRaw = await (from m in db.Movcontables.AsNoTracking()
                                  join t in db.Comprobantes.AsNoTracking() on m.Compro equals t.Codigo
                                  join cta in db.Cuentas.AsNoTracking() on m.Ctacte equals cta.Numint
                                  select new
                                  {
                                      m.Asient, m.Numtit, Ctacte = m.Ctacte.ToString(), m.Titula, m.Fecha, m.Compro, m.Nrocom,
                                      m.Neto1, m.Neto2, m.Nograb, m.Iva1, m.Iva2, m.Total, Cuitmov = m.Cuit, m.Dednet, m.Dedali,
                                      m.Retiva, m.Retdgr, m.Retgan, Sucurs = m.Unineg, t.Tipo, t.Percep, t.Signo,
                                      cta.Identi, cta.Cuit, cta.Domici, cta.Ingbru, cta.Codpos
                                  })
                .Where(c => c.Tipo == tipo
                    && c.Percep == 1
                    && c.Numtit > 0
                    && (esRoot || c.Sucurs == db.Sucursal.Select(s => s.Codigo).FirstOrDefault())
                    && (desde == null || c.Fecha >= desde)
                    && (hasta == null || c.Fecha <= hasta)
                    && (cuenta == null || c.Ctacte == cuenta)
                    && (comprobante == null || c.Compro == comprobante))
                .Select(c => new
                {
                    Asient = c.Asient,
                    Numtit = c.Numtit,
                    Numint = c.Ctacte,
                    Ctacte = c.Ctacte,
                    Titula = c.Titula,
                    Fecha = c.Fecha,
                    Compro = c.Compro,
                    Nrocom = c.Nrocom,
                    Neto1 = c.Neto1,
                    Neto2 = c.Neto2,
                    Nograb = c.Nograb,
                    Iva1 = c.Iva1,
                    Iva2 = c.Iva2,
                    Total = c.Total,
                    Identi = c.Identi,
                    CuitCuenta = c.Cuit,
                    CuitMov = c.Cuitmov,
                    Domici = c.Domici,
                    Ingbru = c.Ingbru,
                    Codpos = c.Codpos,
                    Dednet = c.Dednet,
                    Dedali = c.Dedali,
                    Signo = c.Signo,
                    Retiva = c.Retiva,
                    Retdgr = c.Retdgr,
                    Retgan = c.Retgan
                })
                .ToListAsync();

            // Percepciones desde Detimpuestos (lo contabilizado), clasificadas por el tipo del maestro Impuestos.
            var asientos = filasRaw.Select(f => f.Asient).Distinct().ToList();
            // The movement type (1 or 2) selects the taxes whose Impuestos.Tipcom matches it.
            var porImpuesto = await LeerDetalleImpuestoAsync(db, tipo, asientos);

            // Importe contabilizado en la cuenta de percepción; respalda la percepción de IIBB cuando no
            // hay detalle por impuesto.
            var porCuenta = await LeerImporteContabilizadoAsync(db, tipo == TipoVentas ? "413102" : "513101", asientos);

            // El comprobante trae los netos y el IVA de cabecera; las percepciones salen de lo contabilizado
            // o, en su defecto, de las retenciones de cabecera. `Fecha` queda guardada para poder ordenar.
            return filasRaw.Select(x =>
            {
                // Las filas de contraasientos llevan Signo="-" y figuran con sus importes en negativo.
                var signo = SignoDe(x.Signo);

                MontosPercepcion porImp;
                if (porImpuesto.TryGetValue(x.Asient, out var lmp))
                {
                    // An asiento with Detimpuestos rows takes its percepciones from them.
                    porImp = lmp;
                }
                else
                {
                    // Fallback to the header retention columns; a null column counts as 0.
                    porImp = new MontosPercepcion
                    {
                        Iva = x.Retiva ?? 0,
                        Iibb = porCuenta != null ? porCuenta.GetValueOrDefault(x.Asient) : x.Retdgr ?? 0,
                        Ganancias = x.Retgan ?? 0
                    };
                }

                var dto = new PercepcionFilaDTO
                {
                    Asiento = x.Asient,
                    CtaCte = x.Ctacte,
                    ClienteProveedor = $"{x.Numtit}-{x.Titula?.Trim()} {x.CuitMov?.Trim()}".Trim(),
                    Compro = x.Compro?.Trim() ?? string.Empty,
                    Nrocom = FormatearNumero(x.Nrocom),
                    Fecha = x.Fecha,
                    Neto = signo * ((x.Neto1 ?? 0) + (x.Neto2 ?? 0) + (x.Nograb ?? 0)),
                    Iva = signo * ((x.Iva1 ?? 0) + (x.Iva2 ?? 0)),
                    Total = signo * x.Total,
                    PercepcionIva = signo * porImp.Iva,
                    PercepcionIibb = signo * porImp.Iibb,
                    PercepcionGanancias = signo * porImp.Ganancias,
                    Titular = x.Titula?.Trim() ?? string.Empty,
                    Cuit = x.CuitCuenta?.Trim(),
                    Domicilio = x.Domici?.Trim(),
                    IngresosBrutos = x.Ingbru?.Trim(),
                    CodigoPostal = x.Codpos?.Trim(),
                    Identificacion = x.Identi == 1 || x.Identi == 2 ? IdentificacionCuit : IdentificacionDni,
                    Dednet = x.Dednet ?? 0,
                    Dedali = x.Dedali ?? 0,
                    TipoComprobante = tipo,
                    Signo = x.Signo?.Trim() ?? string.Empty
                };

                return dto;
            }).ToList();
        }

        /// <summary>Devuelve -1 cuando el signo de la fila es de contraasiento ("-"), caso contrario 1.</summary>
        /// <param name="signo">Signo leído de la columna <c>Signo</c> del comprobante.</param>
        /// <returns>1 o -1 para aplicar a los montos.</returns>
        private static decimal SignoDe(string? signo)
            => signo?.Trim() == "-" ? -1m : 1m;

        /// <summary>
        /// Lee lo contabilizado de las percepciones en los asientos involucrados y lo agrupa por asiento,
        /// separado por tipo de impuesto.
        /// </summary>
        /// <param name="db">Contexto de la empresa.</param>
        /// <param name="numeroImpuesto">Tipo de movimiento (Impuestos.Tipcom) cuyos impuestos se quieren agrupar.</param>
        /// <param name="asientos">Asientos a considerar.</param>
        /// <returns>Diccionario asiento → montos de percepción por tipo de impuesto.</returns>
        private static async Task<Dictionary<int, MontosPercepcion>> LeerDetalleImpuestoAsync(
            SabioDbContext.SabioDbContext db,
            int numeroImpuesto,
            List<int> asientos)
        {
            // An empty asiento list returns an empty dictionary without querying the database.
            if (!asientos.Any())
                return new();

            var detimpuestos = await db.Detimpuestos
                .AsNoTracking()
                .Join(
                    db.Impuestos.AsNoTracking(),
                    di => di.Numimp,
                    i => i.Numero,
                    (di, i) => new { di, i })
                .Where(x => x.i.Tipcom == numeroImpuesto
                    && asientos.Contains(x.di.Asiento))
                .Select(x => new
                {
                    Asiento = x.di.Asiento,
                    Tipo = x.i.Tipo ?? (short)0,
                    Monto = x.di.Monto ?? 0m
                })
                .ToListAsync();

            // Se agrupa por asiento en memoria y se suma cada tipo de impuesto por separado.
            var porAsiento = detimpuestos
                .GroupBy(d => d.Asiento)
                .ToDictionary(
                    g => g.Key,
                    g => new MontosPercepcion
                    {
                        Iva = g.Where(x => x.Tipo == ImpuestoIva).Sum(x => x.Monto),
                        Iibb = g.Where(x => x.Tipo == ImpuestoIibb).Sum(x => x.Monto),
                        Ganancias = g.Where(x => x.Tipo == ImpuestoGanancias).Sum(x => x.Monto)
                    });

            return porAsiento;
        }

        /// <summary>
        /// Suma el importe contabilizado sobre una cuenta puntual en cada asiento involucrado.
        /// </summary>
        /// <param name="db">Contexto de la empresa.</param>
        /// <param name="cuenta">Cuenta cuyo saldo se quiere sumar.</param>
        /// <param name="asientos">Asientos involucrados en la consulta.</param>
        /// <returns>Diccionario nº de asiento → importe contabilizado.</returns>
        private static async Task<Dictionary<int, decimal>> LeerImporteContabilizadoAsync(
            SabioDbContext.SabioDbContext db,
            string cuenta,
            List<int> asientos)
        {
            // An empty asiento list returns an empty dictionary without querying the database.
            if (!asientos.Any())
                return new();

            var agrupado = await db.Detasientos
                .AsNoTracking()
                .Where(d => d.Cuenta == cuenta && asientos.Contains(d.Numero))
                .GroupBy(d => d.Numero)
                .Select(g => new
                {
                    Asiento = g.Key,
                    Monto = g.Sum(x => x.Monto)
                })
                .ToListAsync();

            // Keys are unique because the query grouped by Numero, so ToDictionary cannot meet a
            // duplicate.
            return agrupado.ToDictionary(r => r.Asiento, r => r.Monto ?? 0);
        }

        /// <summary>
        /// Lee los movimientos contabilizados sobre cuentas marcadas con percepción en el plan
        /// (Plancuentas.Percep) y los aporta como renglones de la grilla, con el comprobante de bancos
        /// configurado en la empresa.
        /// </summary>
        /// <param name="db">Contexto de la empresa.</param>
        /// <param name="filtros">Filtros opcionales de período y de cuenta.</param>
        /// <param name="esRoot">True si el usuario es supervisor/root y no se filtra por sucursal.</param>
        /// <returns>Filas aplanadas de la grilla para el libro de banco.</returns>
        private static async Task<List<PercepcionFilaDTO>> LeerLibroBancoAsync(
            SabioDbContext.SabioDbContext db,
            PercepcionesFiltrosDTO filtros,
            bool esRoot)
        {
            var desde = filtros.Desde?.Date;
            var hasta = filtros.Hasta?.Date;
            var cuenta = string.IsNullOrWhiteSpace(filtros.Cuenta) ? null : filtros.Cuenta.Trim();
            var comprobante = string.IsNullOrWhiteSpace(filtros.Comprobante) ? null : filtros.Comprobante.Trim();

            // El código del comprobante de los movimientos de banco se toma del parámetro IVABANCOS de la
            // empresa; si no está cargado se usa LIB.
            var comproBanco = await db.Parametros
                .AsNoTracking()
                .Where(p => p.Codigo == ParametroComproBancos)
                .Select(p => p.Texto1)
                .FirstOrDefaultAsync();
            // A missing parameter row, a null value or a blank value all fall back to LIB; any
            // other value is trimmed.
            comproBanco = string.IsNullOrWhiteSpace(comproBanco) ? ComproBancosPorDefecto : comproBanco.Trim();

            var filasDb = await db.Movtes
                .AsNoTracking()
                .Join(db.Cuentas.AsNoTracking(),
                    m => m.Numint, c => c.Numint, (m, c) => new { m, c })
                .Where(x => x.m.Cuenta != null
                    && db.Plancuentas.Any(p => p.Cuenta == x.m.Cuenta && p.Percep == true)
                    && (esRoot || x.m.Sucurs == db.Sucursal.Select(s => s.Codigo).FirstOrDefault())
                    && (desde == null || x.m.Fecha >= desde)
                    && (hasta == null || x.m.Fecha <= hasta)
                    && (cuenta == null || x.m.Cuenta == cuenta)
                    && (comprobante == null || x.m.Compro == comprobante))
                .Select(x => new
                {
                    Asient = x.m.Asient,
                    Nombre = x.c.Nombre,
                    Fecha = x.m.Fecha,
                    Monto = x.m.Monto ?? 0m,
                    EsIva = db.Impuestos.Any(i => i.Cuenta == x.m.Cuenta && i.Tipo == ImpuestoIva),
                    Nrocom = x.m.Nrocom,
                    Numint = x.c.Numint,
                    Identi = x.c.Identi,
                    Cuit = x.c.Cuit,
                    Domici = x.c.Domici,
                    Ingbru = x.c.Ingbru,
                    Codpos = x.c.Codpos
                })
                .ToListAsync();

            // Los movimientos de banco no llevan netos ni IVA; el monto va a la percepción de IVA o de IIBB.
            return filasDb.Select(x => new PercepcionFilaDTO
            {
                Asiento = x.Asient,
                EsLibroBanco = true,
                ClienteProveedor = $"{x.Numint}-{x.Nombre?.Trim()} {x.Cuit?.Trim()}".Trim(),
                Compro = comproBanco,
                Nrocom = (x.Nrocom ?? string.Empty).Trim(),
                Fecha = x.Fecha,
                Neto = 0m,
                Iva = 0m,
                Total = 0m,
                PercepcionIva = x.EsIva ? x.Monto : 0m,
                PercepcionIibb = x.EsIva ? 0m : x.Monto,
                PercepcionGanancias = 0m,
                Titular = x.Nombre?.Trim() ?? string.Empty,
                Cuit = x.Cuit?.Trim(),
                Domicilio = x.Domici?.Trim(),
                IngresosBrutos = x.Ingbru?.Trim(),
                CodigoPostal = x.Codpos?.Trim(),
                Identificacion = x.Identi == 1 || x.Identi == 2 ? IdentificacionCuit : IdentificacionDni
            }).ToList();
        }

        /// <summary>
        /// Compone el número del comprobante a partir del valor crudo de la columna Nrocom: el tramo desde
        /// la posición 16, el prefijo de las posiciones 0..3 y el tramo de las posiciones 4..15.
        /// </summary>
        /// <param name="nrocom">Valor crudo de la columna Nrocom.</param>
        /// <returns>Número formateado, o el valor recortado si no alcanza 17 caracteres.</returns>
        private static string FormatearNumero(string? nrocom)
        {
            var crudo = nrocom ?? string.Empty;
            // At exactly 17 characters every slice below is in range: [16..] gives 1 character
            // and [4..16] stays under the length. Shorter values are returned only trimmed, with
            // no dashes.
            if (crudo.Length < 17)
                return crudo.Trim();

            // For a 20-character value, numero takes characters 16 to 19, letra takes 0 to 3 and
            // bifurcacion takes 4 to 15, so no character appears twice.
            var numero = crudo[16..].Trim();
            var letra = crudo[0..4].Trim();
            var bifurcacion = crudo[4..16].Trim();

            return $"{numero}-{letra}-{bifurcacion}";
        }
    }
}
