/*
 * Reads and writes the versioned slaughter costing parameters and their lookup tables, one
 * database per company alias taken from the request. ObtenerAsync builds the whole screen state:
 * every parameter version, the one in force today, the detail of one version and six catalog
 * lists. GuardarParametrosAsync only ever inserts a new version, so earlier versions stay as they
 * were for past slaughters. GuardarCatalogosAsync reconciles each submitted grid by Numero and
 * saves everything with one SaveChangesAsync. ResolverAsync and ResolverVigenteAsync take an
 * already open context from the caller and pick the version that applies to a slaughter, by its
 * stored number or else by its date.
 */
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.Calculators.Faenas;
using QuataTia.DTOs.Faenas.Comunes;
using QuataTia.DTOs.Faenas.Parametros;
using SabioDbContext;

namespace SabioAPI.Services.Faenas;

/// <summary>
/// Parámetros vigentes de costeo: versionados por <c>Fae_Param</c>. Cada cambio de tarifa crea una
/// versión nueva que rige desde su <c>VigenteDesde</c>; una faena histórica resuelve la versión que
/// regía a su fecha. También gestiona los catálogos (bolsas, cajas, días de
/// entrega, sucursales de despacho) que el costeo referencia por claves numéricas.
/// </summary>
public class FaenasParametrosService : FaenasServiceBase, IFaenasParametrosService
{
    /// <summary>
    /// Creates a separate context per company alias; each public method opens its own context and
    /// disposes it before returning.
    /// </summary>
    private readonly ISabioDbContextFactory _sabioDbContextFactory;
    /// <summary>
    /// Supplies the next primary key for each table; every new row in this class takes its Numero
    /// from here instead of from the database.
    /// </summary>
    private readonly IPkSequenceService _pkSequenceService;

    public FaenasParametrosService(
        IHttpContextAccessor httpContextAccessor,
        ISabioDbContextFactory sabioDbContextFactory,
        IPkSequenceService pkSequenceService)
        : base(httpContextAccessor)
    {
        _sabioDbContextFactory = sabioDbContextFactory;
        _pkSequenceService = pkSequenceService;
    }

    /// <summary>
    /// Estado completo de la pantalla: versión vigente y toda la historia de versiones, más los
    /// seis catálogos. <paramref name="version"/> &gt; 0 carga el detalle de esa versión en
    /// <see cref="FaenasParametrosResponseDTO.Actual"/>; si
    /// no, la actual es el detalle de la vigente.
    /// </summary>
    public async Task<FaenasParametrosResponseDTO> ObtenerAsync(int version)
    {
        FaenasParametrosResponseDTO response = new();
        // The alias picks the company database, so an empty alias fails as unauthorized before any
        // context is created.
        string alias = GetAlias();
        if (string.IsNullOrEmpty(alias))
        {
            return FallarUnauthorized(response, "Alias de empresa no disponible.");
        }

        try
        {
            using SabioDbContext.SabioDbContext db = _sabioDbContextFactory.CreateDbContext(alias);
            // Server local date with the time dropped, so a version whose Vigdes is today already
            // counts as in force.
            DateTime hoy = DateTime.Now.Date;

            // Loaded tracked and in full because the same list feeds the history grid, the
            // in-force choice and the lookup of a requested version.
            List<Fae_ParamModel> versiones = await db.Fae_Param
                .OrderByDescending(p => p.Vigdes)
                .ThenByDescending(p => p.Numero)
                .ToListAsync();

            // El usuario se muestra resuelto (nombre en vez del Id suelto).
            List<short> autores = versiones.Where(p => p.Usucar > 0).Select(p => p.Usucar!.Value).Distinct().ToList();
            // Only one Usuarios query is made for all authors, and it is skipped when no version
            // has a positive Usucar. An author with no matching user row shows as an empty name.
            Dictionary<short, string> usuarios = autores.Count == 0
                ? []
                : await db.Usuarios
                    .Where(u => autores.Contains(u.Numero))
                    .ToDictionaryAsync(u => u.Numero, u => u.Nombre);

            // Máxima última entre las que ya rigen; si ninguna rige, la primera preparada.
            Fae_ParamModel? vigente = versiones.Where(p => p.Vigdes <= hoy).OrderByDescending(p => p.Vigdes).ThenByDescending(p => p.Numero).FirstOrDefault()
                ?? versiones.OrderBy(p => p.Vigdes).FirstOrDefault();

            // Null tariff and exchange-rate columns are shown as 0, not left empty.
            response.Versiones = versiones.Select(p => new ParametroVersionDTO
            {
                Numero = p.Numero,
                VigenteDesde = p.Vigdes,
                // Una sola vigente aun con versiones que comparten fecha.
                Vigente = vigente is not null && p.Numero == vigente.Numero,
                ModoCompra = p.Modcom,
                TarifaCuarteo = p.Tarcua ?? 0,
                BaseCuarteo = p.Bascua,
                TipoCambio = p.Tcusd ?? 0,
                Usuario = p.Usucar is { } u ? usuarios.GetValueOrDefault(u, string.Empty) : string.Empty,
                FechaCarga = p.Feccar
            }).ToList();

            // A positive version that does not exist gives a null Actual; it does not fall back to
            // the version in force. Zero or a negative value shows the in-force version, or null
            // when the table is empty.
            response.Actual = version > 0
                ? (versiones.FirstOrDefault(p => p.Numero == version) is { } pedida ? Mapear(pedida) : null)
                : (vigente is not null ? Mapear(vigente) : null);

            // Catalog lists are read-only here, so AsNoTracking skips change tracking. Flags
            // stored as "S" become booleans, and any other value reads as false.
            response.Bolsas = await db.Fae_Bolsas.AsNoTracking()
                .OrderBy(b => b.Medida).ThenBy(b => b.Codigo).ThenBy(b => b.Numero)
                .Select(b => new BolsaDTO
                {
                    Numero = b.Numero,
                    Codigo = b.Codigo,
                    Medida = b.Medida,
                    PrecioUsd = b.Preusd ?? 0,
                    Activo = b.Activo == "S"
                })
                .ToListAsync();

            // Missing cost components are shown as 0. The stored total Costo is not sent;
            // GuardarCajasAsync recomputes it on save.
            response.Cajas = await db.Fae_Cajas.AsNoTracking()
                .OrderBy(c => c.Descri).ThenBy(c => c.Codigo).ThenBy(c => c.Numero)
                .Select(c => new CajaDTO
                {
                    Numero = c.Numero,
                    Codigo = c.Codigo,
                    CodigoFrigorifico = c.Codfri,
                    Descripcion = c.Descri,
                    CostoTapa = c.Ctapa ?? 0,
                    CostoFondo = c.Cfondo ?? 0,
                    CostoBolsaFondo = c.Cbolfo ?? 0,
                    CostoEtiqueta = c.Cetiq ?? 0,
                    CostoCinta = c.Ccinta ?? 0,
                    Pendiente = c.Pendie == "S",
                    Activo = c.Activo == "S"
                })
                .ToListAsync();

            // Lista plana: los que no tienen artículo van al final.
            response.Frralsarendos = await db.Fae_Fracc.AsNoTracking()
                .OrderBy(f => f.Articu == null || f.Articu == string.Empty ? 1 : 0)
                .ThenBy(f => f.Articu).ThenBy(f => f.Cuarto).ThenBy(f => f.Numero)
                .Select(f => new FraccionadoDTO
                {
                    Numero = f.Numero,
                    Cuarto = f.Cuarto,
                    Articulo = f.Articu,
                    Denominacion = f.Denomi,
                    Nivel = f.Tippro,
                    Bolsa = f.Bolsa,
                    ManoObraKg = f.Mokg ?? 0,
                    Activo = f.Activo == "S"
                })
                .ToListAsync();

            // Sorted by slaughter day, then presentation, then delivery day, with Numero as the
            // last tie breaker so the order is stable.
            response.DiasEntrega = await db.Fae_Dias_Ent.AsNoTracking()
                .OrderBy(d => d.Diafae).ThenBy(d => d.Presen).ThenBy(d => d.Diaent).ThenBy(d => d.Numero)
                .Select(d => new FaenaDiaEntregaDTO
                {
                    Numero = d.Numero,
                    DiaFaena = d.Diafae,
                    Presentacion = d.Presen,
                    DiaEntrega = d.Diaent,
                    SemanaSiguiente = d.Semsig == "S",
                    Familia = d.Famili
                })
                .ToListAsync();

            // OrderByDescending on a boolean puts rows with Marca "S" first, then sorts by branch
            // code and depot.
            response.Sucursales = await db.Fae_Suc_Param.AsNoTracking()
                .OrderByDescending(s => s.Marca == "S").ThenBy(s => s.Codsuc).ThenBy(s => s.Deposi)
                .Select(s => new SucursalParametroDTO
                {
                    Numero = s.Numero,
                    Deposito = s.Deposi,
                    Codigo = s.Codsuc,
                    Marca = s.Marca,
                    Zona = s.Zona,
                    TipoDespacho = s.Tipdes,
                    TipoCobro = s.Tipcob,
                    PrecioKm = s.Prekm ?? 0,
                    PrecioKg = s.Prekg ?? 0,
                    Distancia = s.Distan ?? 0,
                    TrabajaCarne = s.Tracar == "S",
                    EsVirtual = s.Esvirt == "S",
                    Activo = s.Activo == "S"
                })
                .ToListAsync();

            // Sucursales propias para el combo de entrega: solo las marcadas, con su código
            // y sus descripciones.
            response.SucursalesAltavan = await db.Fae_Sucursales.AsNoTracking()
                .Where(s => s.Esxgua == "SI")
                .OrderBy(s => s.Codigo).ThenBy(s => s.Descri)
                .Select(s => new FaenaSucursalDTO
                {
                    Codigo = s.Codigo,
                    DescripcionCorta = s.Descri,
                    DescripcionLarga = s.Descrp,
                    Zona = s.Zona,
                    DescripcionZona = s.DescZonaEmp,
                    Localidad = s.Descrp,
                    Direccion = s.Direccio,
                    Telefono = s.Telefono.TrWithOut(10),
                    Activo = s.Esactivo == "SI",
                    Marca = s.Esxgua == "SI",
                    EsVirtual = s.Virtual == "SI"
                })
                .ToListAsync();

            // All seven parts of the response are filled only when every query succeeds; any
            // exception goes to the catch instead.
            return response;
        }
        catch (Exception ex)
        {
            // The error is logged and turned into a failure response, so callers never see the
            // exception itself.
            MyLogger.logger.Error(ex, "Error en FaenasParametrosService.ObtenerAsync");
            return FallarPorExcepcion(response, ex, "No se pudieron obtener los parámetros de faena.");
        }
    }

    /// <summary>
    /// Guarda una versión nueva de parámetros: <c>Numero</c> se calcula del secuencial global y
    /// <c>VigenteDesde</c> se guarda como fecha sin hora. No permite dos versiones con la misma
    /// fecha de vigencia.
    /// </summary>
    public async Task<FaenaAccionResponseDTO> GuardarParametrosAsync(ParametroGuardarRequestDTO request)
    {
        FaenaAccionResponseDTO response = new();
        string alias = GetAlias();
        if (string.IsNullOrEmpty(alias))
        {
            return FallarUnauthorized(response, "Alias de empresa no disponible.");
        }

        // An unset DateTime (default, the minimum value) is rejected because it would rank as the
        // earliest version.
        if (request.VigenteDesde == default)
        {
            return FallarParametro(response, "Indicá desde cuándo rige la versión nueva.");
        }

        // The pattern also fails for null, so only exactly "K" or "M" gets through.
        if (request.BaseCuarteo is not ("K" or "M"))
        {
            return FallarParametro(response, "La base de la tarifa de cuarteo tiene que ser por kilo o por media.");
        }

        try
        {
            using SabioDbContext.SabioDbContext db = _sabioDbContextFactory.CreateDbContext(alias);

            // Compared by date only, matching how Vigdes is stored below. For example, 14:30 on a
            // given day clashes with an existing version for that same day.
            Fae_ParamModel? existente = await db.Fae_Param
                .FirstOrDefaultAsync(p => p.Vigdes == request.VigenteDesde.Date);
            if (existente is not null)
            {
                return FallarParametro(response, "Ya existe una versión que rige desde esa fecha.");
            }

            // Always an insert, never an update: past slaughters that stored or resolved an
            // earlier Numero keep their tariffs.
            Fae_ParamModel nueva = new()
            {
                Numero = await _pkSequenceService.GetNextAsync<Fae_ParamModel>(db),
                Vigdes = request.VigenteDesde.Date,
                Modcom = request.ModoCompra,
                Partip = FaenaParametrosCosteoDTO.Escribir(request.TramosTipificacion),
                Parpie = FaenaParametrosCosteoDTO.Escribir(request.CompraPie),
                Parmo = FaenaParametrosCosteoDTO.Escribir(request.ManoObra),
                Flebas = request.FleteBase,
                Flekm = request.FleteKm,
                Kms = request.Kilometros,
                Tarcua = request.TarifaCuarteo,
                Bascua = request.BaseCuarteo,
                Tcusd = request.TipoCambio,
                Observ = request.Obsolmedornes,
                Usucar = GetUsuario(),
                Feccar = DateTime.Now
            };

            // Nothing is written until SaveChangesAsync; if it throws, the catch reports the
            // failure and no Numero is returned.
            db.Fae_Param.Add(nueva);
            await db.SaveChangesAsync();

            // The caller gets the assigned number so it can request that version right away
            // through ObtenerAsync.
            response.Numero = nueva.Numero;
            response.Mensaje = "Se creó una versión nueva de parámetros.";
            return response;
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "Error en FaenasParametrosService.GuardarParametrosAsync");
            return FallarPorExcepcion(response, ex, "No se pudo guardar la versión de parámetros.");
        }
    }

    /// <summary>
    /// Guarda los catálogos (bolsas, cajas, fraccionados, días de entrega, sucursales). Cada
    /// grilla modificada se manda entera: los ítems que no se encuentran por su número son
    /// nuevos y reciben número del secuencial global. Lo que sale de la grilla no se toca.
    /// </summary>
    public async Task<FaenaAccionResponseDTO> GuardarCatalogosAsync(CatalogosGuardarRequestDTO request)
    {
        FaenaAccionResponseDTO response = new();
        string alias = GetAlias();
        if (string.IsNullOrEmpty(alias))
        {
            return FallarUnauthorized(response, "Alias de empresa no disponible.");
        }

        try
        {
            using SabioDbContext.SabioDbContext db = _sabioDbContextFactory.CreateDbContext(alias);

            // A null grid means it was not edited and its table is left alone. An empty list also
            // changes nothing, because rows are never deleted here.
            if (request.Bolsas is not null)
            {
                await GuardarBolsasAsync(db, request.Bolsas);
            }

            if (request.Cajas is not null)
            {
                await GuardarCajasAsync(db, request.Cajas);
            }

            if (request.Frralsarendos is not null)
            {
                await GuardarFraccionadosAsync(db, request.Frralsarendos);
            }

            if (request.DiasEntrega is not null)
            {
                await GuardarDiasEntregaAsync(db, request.DiasEntrega);
            }

            if (request.Sucursales is not null)
            {
                await GuardarSucursalesAsync(db, request.Sucursales);
            }

            // The helpers only add or change tracked entities; this one call persists all grids
            // together. EF Core wraps it in a transaction on relational providers, so a failure
            // leaves no grid half saved.
            await db.SaveChangesAsync();

            response.Mensaje = "Catálogos actualizados.";
            return response;
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "Error en FaenasParametrosService.GuardarCatalogosAsync");
            return FallarPorExcepcion(response, ex, "No se pudieron guardar los catálogos.");
        }
    }

    /// <summary>
    /// La versión que rige para la faena. Si la faena guarda nro de
    /// parámetros (<c>Parame</c>), usa esa versión; si no, la que regía a la fecha de la faena.
    /// </summary>
    public async Task<FaenaParametrosCosteoDTO> ResolverAsync(SabioDbContext.SabioDbContext db, Fae_FaenasModel faena)
    {
        // Null and zero both mean the slaughter has no stored version. A stored number whose row
        // no longer exists also falls through to the lookup by date.
        if ((faena.Parame ?? 0) > 0)
        {
            Fae_ParamModel? porNumero = await db.Fae_Param.AsNoTracking()
                .FirstOrDefaultAsync(p => p.Numero == faena.Parame!.Value);
            if (porNumero is not null)
            {
                return Mapear(porNumero);
            }
        }

        return await ResolverVigenteAsync(db, faena.Fecha);
    }

    /// <summary>
    /// La versión que regía el día <paramref name="fecha"/>: la última entre las que tienen
    /// <c>Vigdes</c> ≤ fecha (dos con la misma gana la de número más alto). Si ninguna regía, la
    /// primera; si no hay versión alguna, valores en cero.
    /// </summary>
    public async Task<FaenaParametrosCosteoDTO> ResolverVigenteAsync(SabioDbContext.SabioDbContext db, DateTime fecha)
    {
        // Newest Vigdes on or before the day wins, and Numero breaks ties. With #3 from day 10 and
        // #5 and #6 from day 20, a slaughter on day 25 gets #6 and one on day 15 gets #3.
        Fae_ParamModel? parametro = await db.Fae_Param.AsNoTracking()
            .Where(p => p.Vigdes <= fecha.Date)
            .OrderByDescending(p => p.Vigdes)
            .ThenByDescending(p => p.Numero)
            .FirstOrDefaultAsync();

        // When no version is in force yet, the earliest scheduled one is used. In the example
        // above, a slaughter on day 5 gets #3.
        parametro ??= await db.Fae_Param.AsNoTracking()
            .OrderBy(p => p.Vigdes)
            .FirstOrDefaultAsync();

        // With an empty table the caller gets a DTO with default values, not null, so costing can
        // go on.
        return parametro is null ? new FaenaParametrosCosteoDTO() : Mapear(parametro);
    }

    /// <summary>
    /// Turns a stored row into the costing DTO: the text columns are deserialized and null numbers
    /// become 0.
    /// </summary>
    private static FaenaParametrosCosteoDTO Mapear(Fae_ParamModel parametro)
    {
        return new FaenaParametrosCosteoDTO
        {
            Numero = parametro.Numero,
            VigenteDesde = parametro.Vigdes,
            ModoCompra = parametro.Modcom,
            TramosTipificacion = FaenaParametrosCosteoDTO.LeerTramos(parametro.Partip),
            CompraPie = FaenaParametrosCosteoDTO.LeerObjeto<FaenaCompraPieDTO>(parametro.Parpie),
            ManoObra = FaenaParametrosCosteoDTO.LeerObjeto<FaenaManoObraDTO>(parametro.Parmo),
            FleteBase = parametro.Flebas ?? 0,
            FleteKm = parametro.Flekm ?? 0,
            Kilometros = parametro.Kms ?? 0,
            TarifaCuarteo = parametro.Tarcua ?? 0,
            BaseCuarteo = parametro.Bascua,
            TipoCambio = parametro.Tcusd ?? 0,
            Obsolmedornes = parametro.Observ
        };
    }

    // ---------- Catálogos ----------
    //
    // Cada tabla se guarda con el mismo patrón: la grilla manda la lista y se reconcilia por
    // secuencial. Si la fila con ese Numero existe se actualiza; si no, se da de alta una fila
    // nueva con el siguiente número del secuencial.

    private async Task GuardarBolsasAsync(SabioDbContext.SabioDbContext db, List<BolsaDTO> bolsas)
    {
        // Zero or negative numbers mark rows added in the grid, so they are kept out of the lookup
        // query.
        List<int> numeros = bolsas.Where(b => b.Numero > 0).Select(b => b.Numero).ToList();
        // One query loads every existing row named in the grid, and the loop then matches in
        // memory.
        List<Fae_BolsasModel> existentes = await db.Fae_Bolsas.Where(b => numeros.Contains(b.Numero)).ToListAsync();

        foreach (BolsaDTO dto in bolsas)
        {
            // A positive Numero that is not found is treated as new and gets a fresh number, not
            // the one sent. Two entries with the same existing Numero update the same row, and the
            // later entry's values remain.
            Fae_BolsasModel? fila = existentes.FirstOrDefault(b => b.Numero == dto.Numero);
            if (fila is null)
            {
                // The row is added to the context before its fields are set; that is fine because
                // nothing is written until the caller calls SaveChangesAsync.
                fila = new Fae_BolsasModel { Numero = await _pkSequenceService.GetNextAsync<Fae_BolsasModel>(db) };
                db.Fae_Bolsas.Add(fila);
            }

            fila.Codigo = dto.Codigo;
            fila.Medida = dto.Medida;
            fila.Preusd = dto.PrecioUsd;
            fila.Activo = dto.Activo ? "S" : "N";
        }
    }

    /// <summary>
    /// Same reconciliation as the bags, plus a stored total cost.
    /// </summary>
    private async Task GuardarCajasAsync(SabioDbContext.SabioDbContext db, List<CajaDTO> cajas)
    {
        // Only positive numbers can match an existing box.
        List<int> numeros = cajas.Where(c => c.Numero > 0).Select(c => c.Numero).ToList();
        List<Fae_CajasModel> existentes = await db.Fae_Cajas.Where(c => numeros.Contains(c.Numero)).ToListAsync();

        foreach (CajaDTO dto in cajas)
        {
            Fae_CajasModel? fila = existentes.FirstOrDefault(c => c.Numero == dto.Numero);
            if (fila is null)
            {
                // A new box gets its number from the sequence one call at a time, in grid order.
                fila = new Fae_CajasModel { Numero = await _pkSequenceService.GetNextAsync<Fae_CajasModel>(db) };
                db.Fae_Cajas.Add(fila);
            }

            fila.Codigo = dto.Codigo;
            fila.Codfri = dto.CodigoFrigorifico;
            fila.Descri = dto.Descripcion;
            fila.Ctapa = dto.CostoTapa;
            fila.Cfondo = dto.CostoFondo;
            fila.Cbolfo = dto.CostoBolsaFondo;
            fila.Cetiq = dto.CostoEtiqueta;
            fila.Ccinta = dto.CostoCinta;
            // Stored total of the five components: a lid of 1.20, a base of 0.80, a base bag of
            // 0.30, a label of 0.10 and tape of 0.05 give 2.45.
            fila.Costo = dto.CostoTapa + dto.CostoFondo + dto.CostoBolsaFondo + dto.CostoEtiqueta + dto.CostoCinta;
            fila.Pendie = dto.Pendiente ? "S" : "N";
            fila.Activo = dto.Activo ? "S" : "N";
        }
    }

    /// <summary>
    /// Same reconciliation pattern, applied to the portioned items.
    /// </summary>
    private async Task GuardarFraccionadosAsync(SabioDbContext.SabioDbContext db, List<FraccionadoDTO> fraccionados)
    {
        // Rows added in the grid carry no positive number and always become inserts.
        List<int> numeros = fraccionados.Where(f => f.Numero > 0).Select(f => f.Numero).ToList();
        List<Fae_FraccModel> existentes = await db.Fae_Fracc.Where(f => numeros.Contains(f.Numero)).ToListAsync();

        foreach (FraccionadoDTO dto in fraccionados)
        {
            Fae_FraccModel? fila = existentes.FirstOrDefault(f => f.Numero == dto.Numero);
            if (fila is null)
            {
                fila = new Fae_FraccModel { Numero = await _pkSequenceService.GetNextAsync<Fae_FraccModel>(db) };
                db.Fae_Fracc.Add(fila);
            }

            fila.Cuarto = dto.Cuarto;
            // Un artículo vacío se graba como null.
            fila.Articu = string.IsNullOrWhiteSpace(dto.Articulo) ? null : dto.Articulo;
            fila.Denomi = dto.Denominacion;
            fila.Tippro = dto.Nivel;
            fila.Bolsa = dto.Bolsa;
            fila.Mokg = dto.ManoObraKg;
            fila.Activo = dto.Activo ? "S" : "N";
        }
    }

    /// <summary>
    /// Same reconciliation pattern, applied to the delivery-day rules.
    /// </summary>
    private async Task GuardarDiasEntregaAsync(SabioDbContext.SabioDbContext db, List<FaenaDiaEntregaDTO> dias)
    {
        List<int> numeros = dias.Where(d => d.Numero > 0).Select(d => d.Numero).ToList();
        List<Fae_Dias_EntModel> existentes = await db.Fae_Dias_Ent.Where(d => numeros.Contains(d.Numero)).ToListAsync();

        foreach (FaenaDiaEntregaDTO dto in dias)
        {
            Fae_Dias_EntModel? fila = existentes.FirstOrDefault(d => d.Numero == dto.Numero);
            if (fila is null)
            {
                fila = new Fae_Dias_EntModel { Numero = await _pkSequenceService.GetNextAsync<Fae_Dias_EntModel>(db) };
                db.Fae_Dias_Ent.Add(fila);
            }

            fila.Diafae = dto.DiaFaena;
            fila.Presen = dto.Presentacion;
            fila.Diaent = dto.DiaEntrega;
            // Booleans go back to the "S"/"N" flags that ObtenerAsync reads; only "S" reads back
            // as true.
            fila.Semsig = dto.SemanaSiguiente ? "S" : "N";
            fila.Famili = dto.Familia;
        }
    }

    /// <summary>
    /// Same reconciliation pattern, applied to the dispatch branches. Marca is copied as text
    /// rather than as a flag, and ObtenerAsync sorts rows with "S" first.
    /// </summary>
    private async Task GuardarSucursalesAsync(SabioDbContext.SabioDbContext db, List<SucursalParametroDTO> sucursales)
    {
        // Only positive numbers are looked up as existing branch rows.
        List<int> numeros = sucursales.Where(s => s.Numero > 0).Select(s => s.Numero).ToList();
        List<Fae_Suc_ParamModel> existentes = await db.Fae_Suc_Param.Where(s => numeros.Contains(s.Numero)).ToListAsync();

        foreach (SucursalParametroDTO dto in sucursales)
        {
            Fae_Suc_ParamModel? fila = existentes.FirstOrDefault(s => s.Numero == dto.Numero);
            if (fila is null)
            {
                fila = new Fae_Suc_ParamModel { Numero = await _pkSequenceService.GetNextAsync<Fae_Suc_ParamModel>(db) };
                db.Fae_Suc_Param.Add(fila);
            }

            fila.Deposi = dto.Deposito;
            fila.Codsuc = dto.Codigo;
            fila.Marca = dto.Marca;
            fila.Zona = dto.Zona;
            fila.Tipdes = dto.TipoDespacho;
            fila.Tipcob = dto.TipoCobro;
            fila.Prekm = dto.PrecioKm;
            fila.Prekg = dto.PrecioKg;
            fila.Distan = dto.Distancia;
            // The three yes/no columns are written as "S"/"N", so they read back the same way in
            // ObtenerAsync.
            fila.Tracar = dto.TrabajaCarne ? "S" : "N";
            fila.Esvirt = dto.EsVirtual ? "S" : "N";
            fila.Activo = dto.Activo ? "S" : "N";
        }
    }
}
