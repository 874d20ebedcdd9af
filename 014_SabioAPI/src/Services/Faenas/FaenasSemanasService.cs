/*
 * Keeps the Fae_Semanas week rows and their dependent data: listing recent weeks, finding or
 * creating the current ISO week, saving a week's header with its per-account medias and faena
 * days, opening or closing it, deleting it, and reading or saving its origins. Every public method
 * first checks the company alias, opens its own SabioDbContext for it, and reports problems
 * through the base class's Fallar* helpers instead of throwing. Data outside Fae_Semanas and
 * Fae_Plan_Faena goes through a FaePedidosContext built from the same db, which each helper opens,
 * null-checks and disposes on its own. Saving a week runs in a fixed order: validate dates and
 * days, write the header, make sure plan rows exist, replace medias and days, then resolve
 * origins. Dates from requests and rows pass through FechaCalendario so that comparisons work on
 * whole calendar days.
 */
using Comunes;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Faenas.Comunes;
using QuataTia.DTOs.Faenas.Pedidos;
using SabioDbContext;
using System.Linq;

namespace SabioAPI.Services.Faenas;

/// <summary>
/// Cabecera de semanas de faena: semana vigente, alta, edición, estado y baja.
/// </summary>
public class FaenasSemanasService : FaenasServiceBase, IFaenasSemanasService
{
    /// <summary>
    /// Fixed days for which ObtenerPlanesAsync guarantees a Fae_Plan_Faena row in every week it
    /// handles, whatever faena days that week has saved; day 1 falls on the Monday of the week.
    /// </summary>
    private static readonly short[] DiasPlanFaena = { 1, 2, 3 };
    /// <summary>
    /// Faena days used when a week has none to show or save: NormalizarDiasFaena returns them for
    /// an empty list when asked, and the readers fall back to them when the pedidos context is
    /// missing or its table can't be read. Callers take a ToList copy, so the shared array itself
    /// is never handed out.
    /// </summary>
    private static readonly short[] DiasFaenaPorDefecto = { 1, 2, 3 };
    /// <summary>
    /// Opens a SabioDbContext per company alias; each public method creates its own and disposes it
    /// through using, so no context is shared between calls.
    /// </summary>
    private readonly ISabioDbContextFactory sabioDbContextFactory;
    /// <summary>
    /// Gives the next Numero for new Fae_Semanas and Fae_Plan_Faena rows; it is handed the open db
    /// of the current call.
    /// </summary>
    private readonly IPkSequenceService _pkSequenceService;
    /// <summary>
    /// Only passed to PuedeGrabarModuloAsync to fill PuedeGrabar in ListarExistentesAsync.
    /// </summary>
    private readonly ISistemaConfigService _sistemaConfigService;

    public FaenasSemanasService(
        IHttpContextAccessor httpContextAccessor,
        ISabioDbContextFactory sabioDbContextFactory,
        IPkSequenceService pkSequenceService,
        ISistemaConfigService sistemaConfigService)
        : base(httpContextAccessor)
    {
        this.sabioDbContextFactory = sabioDbContextFactory;
        _pkSequenceService = pkSequenceService;
        _sistemaConfigService = sistemaConfigService;
    }

    /// <summary>
    /// Returns up to 52 weeks, newest Fecdes first, plus the Numero of the current week. Because it
    /// calls ResolverAsync with 0, a call made when the current ISO week has no row inserts that
    /// week and its plan rows before the list is read, so the new week shows up in the result.
    /// </summary>
    public async Task<FaenasSemanasResponseDTO> ListarAsync()
    {
        var response = new FaenasSemanasResponseDTO();
        var alias = GetAlias();
        if (string.IsNullOrEmpty(alias))
            return FallarUnauthorized(response, "Alias de empresa no disponible.");

        try
        {
            using var db = sabioDbContextFactory.CreateDbContext(alias);
            var vigente = await ResolverAsync(db, 0, GetUsuario());
            var semanas = await db.Fae_Semanas
                .AsNoTracking()
                .OrderByDescending(s => s.Fecdes)
                .Take(52)
                .ToListAsync();
            response.Semanas = semanas.Select(Mapear).ToList();
            response.SemanaVigente = vigente?.Numero ?? 0;
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "Error en FaenasSemanasService.ListarAsync");
            return FallarPorExcepcion(response, ex, "No se pudieron obtener las semanas operativas.");
        }

        return response;
    }

    /// <summary>
    /// Si semana &gt; 0, la busca por número. Si no, la vigente por calendario: si no existe, la crea
    /// con los días de plan por defecto.
    /// </summary>
    public async Task<Fae_SemanasModel?> ResolverAsync(SabioDbContext.SabioDbContext db, int semana, short usuario)
    {
        // A positive number is looked up by Numero only and nothing is created; null comes back
        // when no row has it.
        if (semana > 0)
            return await db.Fae_Semanas.FirstOrDefaultAsync(s => s.Numero == semana);

        var hoy = DateTime.Today;
        // Year and week come from ISOWeek, the same way GuardarSemanaAsync stamps Anio and Semana;
        // near new year the ISO year can differ from the calendar year, e.g. a late-December day
        // may belong to week 1 of the next year.
        short anio = (short)System.Globalization.ISOWeek.GetYear(hoy);
        short numeroSemana = (short)System.Globalization.ISOWeek.GetWeekOfYear(hoy);

        var semanaPorFecha = await db.Fae_Semanas.FirstOrDefaultAsync(s => s.Anio == anio && s.Semana == numeroSemana);
        if (semanaPorFecha != null)
            return semanaPorFecha;

        // The created week runs from Monday to Sunday of the current ISO week (Fechas is Fecdes
        // plus 6 days), starts open with Estado "A", and records the given user in Usucar.
        var lunes = System.Globalization.ISOWeek.ToDateTime(anio, numeroSemana, DayOfWeek.Monday);
        var nueva = new Fae_SemanasModel
        {
            Numero = await _pkSequenceService.GetNextAsync<Fae_SemanasModel>(db),
            Anio = anio,
            Semana = numeroSemana,
            Fecdes = lunes,
            Fechas = lunes.AddDays(6),
            Estado = "A",
            Usucar = usuario,
            Feccar = DateTime.Now
        };
        db.Fae_Semanas.Add(nueva);
        // The header is saved first so the plan rows added by ObtenerPlanesAsync can point at its
        // Numero; those plans are saved in a second SaveChangesAsync.
        await db.SaveChangesAsync();
        await ObtenerPlanesAsync(db, nueva);
        return nueva;
    }

    /// <summary>
    /// Asegura filas en FAE_PLAN_FAENA para los días de plan faltantes de la semana.
    /// </summary>
    public async Task<List<Fae_Plan_FaenaModel>> ObtenerPlanesAsync(SabioDbContext.SabioDbContext db, Fae_SemanasModel semana)
    {
        // Tracked query: the loaded plans belong to db, and new ones are appended to the same
        // list, so the caller gets the full set for the week.
        var planes = await db.Fae_Plan_Faena
            .Where(p => p.Semana == semana.Numero)
            .OrderBy(p => p.Diafae)
            .ToListAsync();

        // Days from DiasPlanFaena that have no plan yet; e.g. existing plans for days 1 and 3
        // leave only day 2 to create. When nothing is missing no save happens.
        var faltantes = DiasPlanFaena.Where(d => planes.All(p => p.Diafae != d)).ToList();
        if (faltantes.Count == 0)
            return planes;

        foreach (var dia in faltantes)
        {
            // Plan dates are counted from the Monday of Fecdes, not from Fecdes itself: with
            // Fecdes on a Tuesday, day 1 lands on the Monday before it and day 3 on the Wednesday.
            // Fecjau is always the day before Fecfae.
            var fechaFaena = LunesDe(semana.Fecdes).AddDays(dia - 1);
            var plan = new Fae_Plan_FaenaModel
            {
                Numero = await _pkSequenceService.GetNextAsync<Fae_Plan_FaenaModel>(db),
                Semana = semana.Numero,
                Diafae = dia,
                Fecfae = fechaFaena,
                Fecjau = fechaFaena.AddDays(-1),
                Medped = 0,
                Anicom = 0,
                Medres = 0,
                Rempro = 0
            };
            db.Fae_Plan_Faena.Add(plan);
            planes.Add(plan);
        }

        // One save covers all new plans; each Numero was drawn before the save, in loop order.
        await db.SaveChangesAsync();
        // Sorted again because the new plans were appended after the loaded ones.
        return planes.OrderBy(p => p.Diafae).ToList();
    }

    /// <summary>
    /// Builds the week DTO; both dates pass through FechaCalendario so the client gets plain
    /// calendar days, and Observ is copied into Obsolmedornes.
    /// </summary>
    public FaenaSemanaDTO Mapear(Fae_SemanasModel semana)
    {
        return new FaenaSemanaDTO
        {
            Numero = semana.Numero,
            Anio = semana.Anio,
            Semana = semana.Semana,
            FechaDesde = FechaCalendario(semana.Fecdes),
            FechaHasta = FechaCalendario(semana.Fechas),
            Estado = semana.Estado,
            FechaCierre = semana.Feccie,
            Obsolmedornes = semana.Observ
        };
    }

    /// <summary>
    /// Reduces a value to its calendar day with Kind Unspecified. A UTC value that carries a time
    /// of day is first moved to local time, so 03:00 UTC in a zone more than three hours behind UTC
    /// becomes the previous local day; a UTC value at exactly midnight is kept as is and stays on
    /// its UTC day.
    /// </summary>
    private static DateTime FechaCalendario(DateTime fecha)
    {
        if (fecha.Kind == DateTimeKind.Utc && fecha.TimeOfDay != TimeSpan.Zero)
            fecha = fecha.ToLocalTime();
        return DateTime.SpecifyKind(fecha.Date, DateTimeKind.Unspecified);
    }

    /// <summary>
    /// Lista todas las semanas ya cargadas (FAE_SEMANAS) + calidades y bocas de alta
    /// para el form de "Nueva semana".
    /// </summary>
    public async Task<FaenasSemanasResponseDTO> ListarExistentesAsync()
    {
        // Unlike ListarAsync this never inserts the current week; the response also carries the
        // active calidades and bocas.
        var response = new FaenasSemanasResponseDTO { Success = true };
        var alias = GetAlias();
        if (string.IsNullOrEmpty(alias))
            return FallarUnauthorized(response, "Alias de empresa no disponible.");

        try
        {
            using var db = sabioDbContextFactory.CreateDbContext(alias);
            var semanas = await db.Fae_Semanas.AsNoTracking()
                .OrderByDescending(s => s.Fecdes)
                .Take(52)
                .ToListAsync();
            response.Semanas = semanas.Select(Mapear).ToList();

            var hoy = DateTime.Today;
            var anio = (short)System.Globalization.ISOWeek.GetYear(hoy);
            var nro = (short)System.Globalization.ISOWeek.GetWeekOfYear(hoy);
            // The current week is marked only if it is among the 52 rows loaded and matches
            // today's ISO year and week; otherwise SemanaVigente stays 0.
            response.SemanaVigente = response.Semanas.FirstOrDefault(s => s.Anio == anio && s.Semana == nro)?.Numero ?? 0;
            response.PuedeGrabar = await PuedeGrabarModuloAsync(_sistemaConfigService);

            response.Calidades = await ListarCalidadesAltaAsync(db);
            response.BocasAlta = await ListarBocasAltaAsync(db);

            // Reading faena days may fail on its own: the listing is still returned, with every
            // week showing DiasFaenaPorDefecto.
            try
            {
                await CompletarDiasFaenaAsync(db, response.Semanas);
            }
            catch (Exception ex)
            {
                MyLogger.logger.Warning(ex, "FAE_SEMFAE no disponible (¿falta Patch10?).");
                foreach (var semana in response.Semanas)
                    semana.DiasFaena = DiasFaenaPorDefecto.ToList();
            }
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "Error en FaenasSemanasService.ListarExistentesAsync");
            return FallarPorExcepcion(response, ex, "No se pudieron obtener las semanas.");
        }

        return response;
    }

    /// <summary>
    /// Grabar semana. Si Numero &gt; 0 → update de la cabecera; si no → alta con
    /// el próximo FAE_SEMANAS.Numero. Luego graba medias por boca y días de faena.
    /// </summary>
    public async Task<FaenaAccionResponseDTO> GuardarSemanaAsync(FaenaSemanaGuardarRequestDTO request)
    {
        var response = new FaenaAccionResponseDTO { Success = true };
        var alias = GetAlias();
        if (string.IsNullOrEmpty(alias))
            return FallarUnauthorized(response, "Alias de empresa no disponible.");

        try
        {
            // Both ends are reduced to calendar days before any check, so time parts or UTC kinds
            // from the client don't affect the length test or the overlap queries.
            var desde = FechaCalendario(request.FechaDesde);
            var hasta = FechaCalendario(request.FechaHasta);
            if (hasta < desde)
                return FallarParametro(response, "La fecha hasta no puede ser anterior a la desde.");
            var rango = hasta - desde;
            // Exactly six days between the ends, seven calendar days counting both; any start
            // weekday passes, e.g. a Tuesday start needs the following Monday as end, while a gap
            // of 5 or 7 days is rejected.
            if (rango.Days != 6)
                return FallarParametro(response, "El rango tiene que ser de 7 días (en FENVILIN: martes a lunes siguiente).");
            // Anio and Semana are taken from the ISO week of the start day, so a Tuesday-to-Monday
            // range is stamped with the week of its Tuesday; two different ranges that start in
            // the same ISO week get the same pair.
            short anio = (short)System.Globalization.ISOWeek.GetYear(desde);
            short nroSem = (short)System.Globalization.ISOWeek.GetWeekOfYear(desde);

            using var db = sabioDbContextFactory.CreateDbContext(alias);
            var usuario = GetUsuario();
            // Empty days are replaced by the default only for a new week (Numero <= 0); on an
            // update an empty or all-invalid list stays empty and is rejected below. Values
            // outside 1 to 5 are dropped, e.g. {6, 2, 2, 0} becomes {2}.
            var diasFaena = NormalizarDiasFaena(request.DiasFaena, request.Numero <= 0);
            if (diasFaena.Count == 0)
                return FallarParametro(response, "Marcá al menos un día de faena (lun a vie).");

            Fae_SemanasModel semana;
            if (request.Numero > 0)
            {
                // Tracked load: the header changes below are written by the shared
                // SaveChangesAsync after the if/else.
                var existente = await db.Fae_Semanas.FirstOrDefaultAsync(s => s.Numero == request.Numero);
                if (existente == null)
                    return FallarNotFound(response, "No se encontró la semana.");

                // Two ranges overlap when each starts on or before the other's end; the week being
                // edited is excluded so it can keep or shift its own dates.
                var solapada = await db.Fae_Semanas.AsNoTracking().AnyAsync(s =>
                    s.Numero != existente.Numero && s.Fecdes <= hasta && s.Fechas >= desde);
                if (solapada)
                    return FallarParametro(response, "Ya hay otra semana que se solapa con esas fechas.");

                // The old start is kept before being overwritten so the linked pedidos can be
                // moved afterwards.
                var fecdesAnterior = FechaCalendario(existente.Fecdes);
                existente.Anio = anio;
                existente.Semana = nroSem;
                existente.Fecdes = desde;
                existente.Fechas = hasta;
                // The four header columns are flagged as modified explicitly, so the UPDATE
                // includes them even when a value is unchanged.
                db.Entry(existente).Property(s => s.Anio).IsModified = true;
                db.Entry(existente).Property(s => s.Semana).IsModified = true;
                db.Entry(existente).Property(s => s.Fecdes).IsModified = true;
                db.Entry(existente).Property(s => s.Fechas).IsModified = true;

                // Pedidos are moved in their own context and saved right away, before this header
                // change is saved by the shared SaveChangesAsync.
                if (fecdesAnterior != desde)
                    await ReasignarPedidosDeFechaAsync(db, fecdesAnterior, desde);

                semana = existente;
            }
            else
            {
                // For a new week any overlapping row blocks the insert; the message gives that
                // week's Numero and its day/month ends so the user can remove it first.
                var ocupada = await db.Fae_Semanas.AsNoTracking()
                    .FirstOrDefaultAsync(s => s.Fecdes <= hasta && s.Fechas >= desde);
                if (ocupada != null)
                    return FallarParametro(response,
                        $"Ya hay una semana cargada (N° {ocupada.Numero}, {ocupada.Fecdes:dd}/{ocupada.Fecdes:MM} al {ocupada.Fechas:dd}/{ocupada.Fechas:MM}). Eliminala del listado para volver a darla de alta.");

                semana = new Fae_SemanasModel
                {
                    Numero = await _pkSequenceService.GetNextAsync<Fae_SemanasModel>(db),
                    Anio = anio,
                    Semana = nroSem,
                    Fecdes = desde,
                    Fechas = hasta,
                    Estado = "A",
                    Usucar = usuario,
                    Feccar = DateTime.Now
                };
                db.Fae_Semanas.Add(semana);
            }

            // Order matters: the header must be saved before the plans, medias, days and origins,
            // which all key on semana.Numero. Each later step saves on its own, so a failure in
            // one leaves the earlier steps stored.
            await db.SaveChangesAsync();
            await ObtenerPlanesAsync(db, semana);
            // Medias and days are replaced, not merged: both helpers delete the week's previous
            // rows first.
            await GuardarMediasPorBocaAsync(db, semana.Numero, request.MediasPorBoca);
            await GuardarDiasFaenaAsync(db, semana.Numero, diasFaena);

            response.Numero = semana.Numero;
            response.Mensaje = request.Numero > 0 ? "Cabecera actualizada." : "Semana creada.";

            // Runs last and may append a notice to Mensaje; its errors are logged and swallowed,
            // so they never turn a successful save into a failure.
            await CompletarOrigenesRespuestaAsync(db, semana.Numero, diasFaena, response);

            return response;
        }
        catch (Exception ex) when (EsClaveDuplicada(ex))
        {
            // Any failure inside the try whose exception chain looks like a unique or primary key
            // violation ends here as a parameter error, without logging; every other exception
            // goes to the general handler.
            return FallarParametro(response, "Ya hay otra semana con ese año y número de semana. Elegí otras fechas.");
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "Error en FaenasSemanasService.GuardarSemanaAsync");
            return FallarPorExcepcion(response, ex, "No se pudo guardar la semana.");
        }
    }

    /// <summary>
    /// Abrir / cerrar la recepción de una semana ya cargada.
    /// Solo cambia el estado: no toca los planes de faena ni los pedidos.
    /// </summary>
    public async Task<FaenaAccionResponseDTO> CambiarEstadoAsync(FaenaSemanaEstadoRequestDTO request)
    {
        var response = new FaenaAccionResponseDTO { Success = true };
        var alias = GetAlias();
        if (string.IsNullOrEmpty(alias))
            return FallarUnauthorized(response, "Alias de empresa no disponible.");

        // Input is trimmed and upper-cased, so " a " counts as "A", and null becomes empty and is
        // rejected.
        var estado = (request.Estado ?? string.Empty).Trim().ToUpperInvariant();
        if (estado != "A" && estado != "C")
            return FallarParametro(response, "El estado tiene que ser Abierta o Cerrada.");
        if (request.Numero <= 0)
            return FallarParametro(response, "Falta la semana.");

        try
        {
            using var db = sabioDbContextFactory.CreateDbContext(alias);
            var semana = await db.Fae_Semanas.FirstOrDefaultAsync(s => s.Numero == request.Numero);
            if (semana == null)
                return FallarNotFound(response, "No se encontró la semana.");

            // Asking for the state the week already has is a success with its own message and no
            // write, so Feccie and Usucie keep their values.
            if (semana.Estado == estado)
            {
                response.Numero = semana.Numero;
                response.Mensaje = estado == "A" ? "La semana ya está abierta." : "La semana ya está cerrada.";
                return response;
            }

            var usuario = GetUsuario();
            semana.Estado = estado;
            // Closing stamps Feccie and Usucie; reopening clears both, so a later close records
            // new values.
            if (estado == "C")
            {
                semana.Feccie = DateTime.Now;
                semana.Usucie = usuario;
            }
            else
            {
                semana.Feccie = null;
                semana.Usucie = null;
            }

            await db.SaveChangesAsync();
            response.Numero = semana.Numero;
            response.Mensaje = estado == "A" ? "Semana abierta." : "Semana cerrada.";
            return response;
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "Error en FaenasSemanasService.CambiarEstadoAsync");
            return FallarPorExcepcion(response, ex, "No se pudo cambiar el estado de la semana.");
        }
    }

    /// <summary>
    /// Eliminar semana + planes + pedidos asociados. Si alguna faena ya está ejecutada
    /// (FAE_PLAN_FAENA.Faena &gt; 0), no se borra nada.
    /// </summary>
    public async Task<FaenaAccionResponseDTO> EliminarSemanaAsync(int numero)
    {
        var response = new FaenaAccionResponseDTO { Success = true };
        var alias = GetAlias();
        if (string.IsNullOrEmpty(alias))
            return FallarUnauthorized(response, "Alias de empresa no disponible.");
        if (numero <= 0)
            return FallarParametro(response, "Falta la semana.");

        try
        {
            using var db = sabioDbContextFactory.CreateDbContext(alias);
            var semana = await db.Fae_Semanas.FirstOrDefaultAsync(s => s.Numero == numero);
            if (semana == null)
                return FallarNotFound(response, "No se encontró la semana.");

            // Any plan row of the week with Faena above 0 blocks the whole delete before anything
            // is removed.
            var tieneFaenaRealizada = await db.Fae_Plan_Faena
                .AsNoTracking()
                .AnyAsync(p => p.Semana == numero && p.Faena != null && p.Faena > 0);
            if (tieneFaenaRealizada)
                return FallarParametro(response,
                    "Hay faenas ejecutadas en esa semana: no se puede eliminar.");

            // Pedidos data sits behind a separate context built from db; without it the delete is
            // refused, since the week's pedidos could not be cleaned up.
            var ped = FaePedidosContext.Desde(db);
            try
            {
                if (ped == null)
                    return FallarParametro(response, "No se pudo abrir el catálogo de pedidos.");

                var medias = await ped.SemMedias.Where(m => m.Semana == numero).ToListAsync();
                ped.SemMedias.RemoveRange(medias);

                // SemFaenas and OrigenesFaena are removed on a best-effort basis: if they can't be
                // read, a warning is logged and the delete goes on with medias and cabeceras.
                try
                {
                    var diasF = await ped.SemFaenas.Where(m => m.Semana == numero).ToListAsync();
                    ped.SemFaenas.RemoveRange(diasF);
                    var origenes = await ped.OrigenesFaena.Where(m => m.Semana == numero).ToListAsync();
                    ped.OrigenesFaena.RemoveRange(origenes);
                }
                catch (Exception ex)
                {
                    MyLogger.logger.Warning(ex, "No se pudieron borrar FAE_SEMFAE / FAE_ORIFAE (¿falta Patch10/11?).");
                }

                // Pedido cabeceras are tied to the week by date: those whose Semana exactly equals
                // the day of Fecdes are removed, while ReasignarPedidosDeFechaAsync matches any
                // time within that day.
                var inicio = semana.Fecdes.Date;
                var cabeceras = await ped.Cabeceras
                    .Where(c => c.Semana == inicio)
                    .ToListAsync();
                ped.Cabeceras.RemoveRange(cabeceras);

                // Pedidos rows are saved first, in their own context; the plans and the week
                // header are removed afterwards in a second save on db.
                await ped.SaveChangesAsync();

                var planes = await db.Fae_Plan_Faena.Where(p => p.Semana == numero).ToListAsync();
                db.Fae_Plan_Faena.RemoveRange(planes);
                db.Fae_Semanas.Remove(semana);
                await db.SaveChangesAsync();

                response.Numero = numero;
                response.Mensaje = "Semana eliminada.";
                return response;
            }
            finally
            {
                // Disposed on every exit path, including the returns from inside the try.
                if (ped != null)
                    await ped.DisposeAsync();
            }
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "Error en FaenasSemanasService.EliminarSemanaAsync");
            return FallarPorExcepcion(response, ex, "No se pudo eliminar la semana.");
        }
    }

    /// <summary>
    /// Cabecera + medias por boca + días de faena de una semana ya cargada.
    /// </summary>
    public async Task<FaenaSemanaCabeceraResponseDTO> ObtenerCabeceraAsync(int numero)
    {
        var response = new FaenaSemanaCabeceraResponseDTO { Success = true };
        var alias = GetAlias();
        if (string.IsNullOrEmpty(alias))
            return FallarUnauthorized(response, "Alias de empresa no disponible.");
        if (numero <= 0)
            return FallarParametro(response, "Falta la semana.");

        try
        {
            using var db = sabioDbContextFactory.CreateDbContext(alias);
            var semana = await db.Fae_Semanas.AsNoTracking().FirstOrDefaultAsync(s => s.Numero == numero);
            if (semana == null)
                return FallarNotFound(response, "No se encontró la semana.");

            response.Numero = semana.Numero;
            response.FechaDesde = FechaCalendario(semana.Fecdes);
            response.FechaHasta = FechaCalendario(semana.Fechas);
            response.Estado = semana.Estado;
            // Starts from the active bocas with MediasPedidas 0 and their default calidad; the
            // saved values are laid over them below.
            response.BocasAlta = await ListarBocasAltaAsync(db);

            var ped = FaePedidosContext.Desde(db);
            try
            {
                // Without a pedidos context the response keeps the plain boca list and the default
                // days.
                if (ped != null)
                {
                    var medias = await ped.SemMedias.AsNoTracking()
                        .Where(m => m.Semana == numero)
                        .ToListAsync();

                    foreach (var boca in response.BocasAlta)
                    {
                        var fila = medias.FirstOrDefault(c => c.Cuenta == boca.Cuenta);
                        if (fila != null)
                        {
                            boca.MediasPedidas = fila.Medped;
                            // A saved Calmed of 0 or less keeps the boca's default calidad instead
                            // of overwriting it.
                            boca.Calidad = fila.Calmed > 0 ? fila.Calmed : boca.Calidad;
                        }
                    }

                    // Bocas que tienen medias cargadas pero ya no figuran como activas (o no existen).
                    var sinCuentas = medias.Where(c => response.BocasAlta.All(b => b.Cuenta != c.Cuenta)).ToList();
                    // Names for these extra accounts come from Cuentas; an account not found there
                    // shows as "Cuenta N", and a missing Calmed becomes calidad 1. E.g. saved rows
                    // for accounts 10 and 99 with only 10 active add one extra entry for 99.
                    if (sinCuentas.Count > 0)
                    {
                        var ids = sinCuentas.Select(c => c.Cuenta).ToList();
                        var nombresBoca = await db.Cuentas.AsNoTracking()
                            .Where(c => ids.Contains(c.Numint))
                            .Select(c => new { c.Numint, c.Nombre })
                            .ToListAsync();
                        response.BocasAlta.AddRange(sinCuentas.Select(c => new FaenaSemanaBocaMediasDTO
                        {
                            Cuenta = c.Cuenta,
                            Nombre = nombresBoca.FirstOrDefault(n => n.Numint == c.Cuenta)?.Nombre?.Trim() ?? $"Cuenta {c.Cuenta}",
                            MediasPedidas = c.Medped,
                            Calidad = c.Calmed > 0 ? c.Calmed : 1
                        }));
                    }

                    try
                    {
                        var diasFaenaSem = await ped.SemFaenas.AsNoTracking()
                            .Where(f => f.Semana == numero)
                            .Select(f => f.Diasem)
                            .ToListAsync();
                        // Saved days are normalized with the default, so a week with no stored
                        // days reads as {1, 2, 3}.
                        response.DiasFaena = NormalizarDiasFaena(diasFaenaSem, true);
                    }
                    catch (Exception ex)
                    {
                        MyLogger.logger.Warning(ex, "FAE_SEMFAE no disponible (¿falta Patch10?).");
                        response.DiasFaena = DiasFaenaPorDefecto.ToList();
                    }
                }
                else
                {
                    response.DiasFaena = DiasFaenaPorDefecto.ToList();
                }

                // MediasPorBoca holds the same entries as BocasAlta, active and extra ones
                // together, sorted by name.
                response.MediasPorBoca = response.BocasAlta.OrderBy(b => b.Nombre).ToList();
            }
            finally
            {
                if (ped != null)
                    await ped.DisposeAsync();
            }
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "Error en FaenasSemanasService.ObtenerCabeceraAsync");
            return FallarPorExcepcion(response, ex, "No se pudo cargar la cabecera de la semana.");
        }

        return response;
    }

    /// <summary>
    /// Monday on or before the date: Sunday (0) goes back 6 days, Monday (1) stays, Wednesday (3)
    /// goes back 2. The time of day is dropped.
    /// </summary>
    private static DateTime LunesDe(DateTime fecha)
    {
        var d = fecha.Date;
        return d.AddDays(-(((int)d.DayOfWeek + 6) % 7));
    }

    /// <summary>
    /// Active calidades (Activo "S") ordered by Numero, with trimmed names; an empty list when the
    /// pedidos context can't be built.
    /// </summary>
    private static async Task<List<PedidoCalidadDTO>> ListarCalidadesAltaAsync(SabioDbContext.SabioDbContext db)
    {
        var ped = FaePedidosContext.Desde(db);
        try
        {
            if (ped == null)
                return new List<PedidoCalidadDTO>();

            var calidades = await ped.Calidades.AsNoTracking()
                .Where(c => c.Activo == "S")
                .OrderBy(c => c.Numero)
                .ToListAsync();
            return calidades.Select(c => new PedidoCalidadDTO { Id = c.Numero, Nombre = c.Nombre.Trim() }).ToList();
        }
        finally
        {
            if (ped != null)
                await ped.DisposeAsync();
        }
    }

    /// <summary>
    /// Moves pedido cabeceras from the old start day to the new one, matching any time within each
    /// day. An account that already has a cabecera on the new day keeps its old one where it was,
    /// so no account gets two on the same day: with accounts 10 and 20 on the old day and 20
    /// already on the new day, only 10 moves.
    /// </summary>
    private static async Task ReasignarPedidosDeFechaAsync(SabioDbContext.SabioDbContext db,
        DateTime fechaAnterior, DateTime fechaNueva)
    {
        var ped = FaePedidosContext.Desde(db);
        try
        {
            if (ped == null)
                return;

            var dAnterior = FechaCalendario(fechaAnterior);
            var dNuevo = FechaCalendario(fechaNueva);
            // Compared after reduction to calendar days, so a difference only in time or kind
            // never triggers a move.
            if (dAnterior == dNuevo)
                return;

            var orig = await ped.Cabeceras
                .Where(c => c.Semana >= dAnterior && c.Semana < dAnterior.AddDays(1))
                .ToListAsync();
            var destinos = await ped.Cabeceras.AsNoTracking()
                .Where(c => c.Semana >= dNuevo && c.Semana < dNuevo.AddDays(1))
                .Select(c => c.Cuenta)
                .ToListAsync();

            var ya = destinos.ToHashSet();
            var guardo = false;
            foreach (var p in orig)
            {
                if (ya.Contains(p.Cuenta))
                    continue;
                p.Semana = dNuevo;
                guardo = true;
            }

            // Saves only when at least one cabecera was changed.
            if (guardo)
                await ped.SaveChangesAsync();
        }
        finally
        {
            if (ped != null)
                await ped.DisposeAsync();
        }
    }

    /// <summary>
    /// Walks the exception and each InnerException, looking case-insensitively for any of three
    /// key-violation texts in the message; the first hit returns true.
    /// </summary>
    private static bool EsClaveDuplicada(Exception ex)
    {
        for (Exception? e = ex; e != null; e = e.InnerException)
        {
            var msg = e.Message ?? string.Empty;
            if (msg.Contains("UQ_FAE_SEMANAS", StringComparison.OrdinalIgnoreCase) ||
                msg.Contains("UNIQUE KEY constraint", StringComparison.OrdinalIgnoreCase) ||
                msg.Contains("violation of PRIMARY or UNIQUE", StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Builds the boca list from active Bocas rows (Activo "S"), with names from Cuentas ("Cuenta
    /// N" when absent), sorted by name. All BocaCalidades rows are loaded once and filtered per
    /// account in memory.
    /// </summary>
    private static async Task<List<FaenaSemanaBocaMediasDTO>> ListarBocasAltaAsync(SabioDbContext.SabioDbContext db)
    {
        var ped = FaePedidosContext.Desde(db);
        try
        {
            if (ped == null)
                return new List<FaenaSemanaBocaMediasDTO>();

            var cfgs = await ped.Bocas.AsNoTracking()
                .Where(b => b.Activo == "S")
                .ToListAsync();
            var ids = cfgs.Select(c => c.Cuenta).ToList();
            var cuentas = await db.Cuentas.AsNoTracking()
                .Where(c => ids.Contains(c.Numint))
                .Select(c => new { c.Numint, c.Nombre })
                .ToListAsync();
            var calsBoca = await ped.BocaCalidades.AsNoTracking().ToListAsync();

            var bocas = cfgs.Select(cfg =>
            {
                // Distinct calidades of this account, ascending. The default calidad is Caldef
                // when above 0, else the lowest of these, else 1: e.g. Caldef 0 with rows {3, 2,
                // 3} gives Calidades [2, 3] and Calidad 2.
                var calsEspecificas = calsBoca.Where(x => x.Cuenta == cfg.Cuenta).Select(x => x.Calmed).Distinct().OrderBy(x => x).ToList();
                return new FaenaSemanaBocaMediasDTO
                {
                    Cuenta = cfg.Cuenta,
                    Nombre = cuentas.FirstOrDefault(n => n.Numint == cfg.Cuenta)?.Nombre?.Trim() ?? $"Cuenta {cfg.Cuenta}",
                    MediasPedidas = 0,
                    Calidad = cfg.Caldef > 0 ? cfg.Caldef : calsEspecificas.Count > 0 ? calsEspecificas[0] : 1,
                    Calidades = calsEspecificas
                };
            }).OrderBy(b => b.Nombre).ToList();
            return bocas;
        }
        finally
        {
            if (ped != null)
                await ped.DisposeAsync();
        }
    }

    /// <summary>
    /// Replaces the week's SemMedias rows: the old ones are deleted, then one row is added per
    /// distinct positive Cuenta. With duplicate accounts the first entry wins; negative
    /// MediasPedidas become 0, and a Calidad of 0 or less becomes 1.
    /// </summary>
    private static async Task GuardarMediasPorBocaAsync(SabioDbContext.SabioDbContext db, int semana,
        List<FaenaSemanaBocaMediasDTO> medias)
    {
        var ped = FaePedidosContext.Desde(db);
        try
        {
            if (ped == null)
                return;

            var previas = await ped.SemMedias.Where(m => m.Semana == semana).ToListAsync();
            ped.SemMedias.RemoveRange(previas);
            // The delete is saved before ProximoAsync reads the next Numero and before the new
            // rows are inserted.
            await ped.SaveChangesAsync();

            // The number is read once and then incremented locally, so the rows of one call get
            // consecutive values.
            var siguiente = await FaePedidosContext.ProximoAsync<FaeSemmedFila>(ped.SemMedias, x => x.Numero);
            foreach (var boca in medias.Where(m => m.Cuenta > 0).DistinctBy(m => m.Cuenta))
            {
                ped.SemMedias.Add(new FaeSemmedFila
                {
                    Numero = siguiente++,
                    Semana = semana,
                    Cuenta = boca.Cuenta,
                    Medped = Math.Max(0, boca.MediasPedidas),
                    Calmed = boca.Calidad > 0 ? boca.Calidad : 1
                });
            }

            await ped.SaveChangesAsync();
        }
        finally
        {
            if (ped != null)
                await ped.DisposeAsync();
        }
    }

    /// <summary>
    /// Same replace pattern as GuardarMediasPorBocaAsync, for SemFaenas: delete and save the old
    /// days, then add one row per given day with consecutive numbers. The list arrives already
    /// normalized by NormalizarDiasFaena.
    /// </summary>
    private static async Task GuardarDiasFaenaAsync(SabioDbContext.SabioDbContext db, int semana,
        IReadOnlyList<short> dias)
    {
        var ped = FaePedidosContext.Desde(db);
        try
        {
            if (ped == null)
                return;

            var previas = await ped.SemFaenas.Where(m => m.Semana == semana).ToListAsync();
            ped.SemFaenas.RemoveRange(previas);
            await ped.SaveChangesAsync();

            var siguiente = await FaePedidosContext.ProximoAsync<FaeSemfaeFila>(ped.SemFaenas, x => x.Numero);
            foreach (var dia in dias)
            {
                ped.SemFaenas.Add(new FaeSemfaeFila
                {
                    Numero = siguiente++,
                    Semana = semana,
                    Diasem = dia
                });
            }

            await ped.SaveChangesAsync();
        }
        finally
        {
            if (ped != null)
                await ped.DisposeAsync();
        }
    }

    /// <summary>
    /// Fills DiasFaena for every listed week with a single query over all their Numero values, then
    /// normalizes each week's days with the default, so weeks without stored rows show {1, 2, 3}.
    /// Returns at once for an empty list, and gives every week the default when the pedidos context
    /// can't be built.
    /// </summary>
    private static async Task CompletarDiasFaenaAsync(SabioDbContext.SabioDbContext db,
        List<FaenaSemanaDTO> semanas)
    {
        if (semanas.Count == 0)
            return;

        var ped = FaePedidosContext.Desde(db);
        try
        {
            if (ped == null)
            {
                foreach (var semana in semanas)
                    semana.DiasFaena = DiasFaenaPorDefecto.ToList();
                return;
            }

            var ids = semanas.Select(s => s.Numero).ToList();
            var filas = await ped.SemFaenas.AsNoTracking()
                .Where(f => ids.Contains(f.Semana))
                .ToListAsync();

            foreach (var semana in semanas)
            {
                var diasSem = filas.Where(f => f.Semana == semana.Numero).Select(f => f.Diasem);
                semana.DiasFaena = NormalizarDiasFaena(diasSem, true);
            }
        }
        finally
        {
            if (ped != null)
                await ped.DisposeAsync();
        }
    }

    /// <summary>
    /// Keeps only values 1 to 5, removes repeats and sorts ascending; null counts as empty. An
    /// empty result becomes DiasFaenaPorDefecto only when vacioPorDefecto is true: {5, 9, 5} gives
    /// {5}, and {} gives {1, 2, 3} or {} depending on the flag.
    /// </summary>
    private static List<short> NormalizarDiasFaena(IEnumerable<short>? dias, bool vacioPorDefecto)
    {
        var lista = (dias ?? Array.Empty<short>())
            .Where(d => d >= 1 && d <= 5)
            .Distinct()
            .OrderBy(d => d)
            .ToList();
        if (lista.Count == 0 && vacioPorDefecto)
            return DiasFaenaPorDefecto.ToList();
        return lista;
    }

    /// <summary>
    /// Days are read from the week's stored rows, not from the request, and normalized with the
    /// default before FaeOrigenFaenaHelper.ResolverAsync gets them; the response then lists what
    /// ListarHuecosAsync returns for the week. Any failure is logged as a warning and returned as a
    /// failure response.
    /// </summary>
    public async Task<FaenaOrigenesResponseDTO> ObtenerOrigenesFaenaAsync(int numero)
    {
        var response = new FaenaOrigenesResponseDTO { Success = true, Semana = numero };
        var alias = GetAlias();
        if (string.IsNullOrEmpty(alias))
            return FallarUnauthorized(response, "Alias de empresa no disponible.");
        if (numero <= 0)
            return FallarParametro(response, "Falta la semana.");

        try
        {
            using var db = sabioDbContextFactory.CreateDbContext(alias);
            var ped = FaePedidosContext.Desde(db);
            try
            {
                if (ped == null)
                    return FallarParametro(response, "No se pudo abrir el catálogo de pedidos.");

                var diasDb = await ped.SemFaenas.AsNoTracking()
                    .Where(f => f.Semana == numero)
                    .Select(f => f.Diasem)
                    .ToListAsync();
                var dias = NormalizarDiasFaena(diasDb, true);
                response.DiasFaena = dias;

                await FaeOrigenFaenaHelper.ResolverAsync(ped, numero, dias);
                response.OrigenesPendientes = await FaeOrigenFaenaHelper.ListarHuecosAsync(ped, db, numero);
                return response;
            }
            finally
            {
                if (ped != null)
                    await ped.DisposeAsync();
            }
        }
        catch (Exception ex)
        {
            MyLogger.logger.Warning(ex, "No se pudieron leer FAE_ORIFAE (¿falta Patch11?).");
            return FallarPorExcepcion(response, ex, "No se pudo leer el origen de faena de la semana.");
        }
    }

    /// <summary>
    /// Saves origins against the week's stored days, normalized with the default; a null Origenes
    /// list is passed as empty. A non-empty error text from GuardarHuecosAsync becomes a parameter
    /// failure; otherwise the still-pending entries are returned with the confirmation.
    /// </summary>
    public async Task<FaenaAccionResponseDTO> GuardarOrigenesFaenaAsync(FaenaOrigenesGuardarRequestDTO request)
    {
        var response = new FaenaAccionResponseDTO { Success = true };
        var alias = GetAlias();
        if (string.IsNullOrEmpty(alias))
            return FallarUnauthorized(response, "Alias de empresa no disponible.");
        if (request.Semana <= 0)
            return FallarParametro(response, "Falta la semana.");

        try
        {
            using var db = sabioDbContextFactory.CreateDbContext(alias);
            var ped = FaePedidosContext.Desde(db);
            try
            {
                if (ped == null)
                    return FallarParametro(response, "No se pudo abrir el catálogo de pedidos.");

                var diasDb = await ped.SemFaenas.AsNoTracking()
                    .Where(f => f.Semana == request.Semana)
                    .Select(f => f.Diasem)
                    .ToListAsync();
                var dias = NormalizarDiasFaena(diasDb, true);

                var err = await FaeOrigenFaenaHelper.GuardarHuecosAsync(ped, request.Semana, dias, request.Origenes ?? new List<FaenaOrigenHuecoDTO>());
                if (!string.IsNullOrEmpty(err))
                    return FallarParametro(response, err);

                response.Numero = request.Semana;
                response.Mensaje = "Origen de faena guardado.";
                response.OrigenesPendientes = await FaeOrigenFaenaHelper.ListarHuecosAsync(ped, db, request.Semana);
                return response;
            }
            finally
            {
                if (ped != null)
                    await ped.DisposeAsync();
            }
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "Error en FaenasSemanasService.GuardarOrigenesFaenaAsync");
            return FallarPorExcepcion(response, ex, "No se pudo guardar el origen de faena.");
        }
    }

    /// <summary>
    /// Runs origin resolution after a week save and fills OrigenesPendientes; when any remain, a
    /// notice is appended to Mensaje. Every exception, including one from opening the pedidos
    /// context, is only logged, so GuardarSemanaAsync still reports success.
    /// </summary>
    private static async Task CompletarOrigenesRespuestaAsync(SabioDbContext.SabioDbContext db, int semana,
        IReadOnlyList<short> diasFaena, FaenaAccionResponseDTO response)
    {
        try
        {
            var ped = FaePedidosContext.Desde(db);
            try
            {
                if (ped == null)
                    return;

                await FaeOrigenFaenaHelper.ResolverAsync(ped, semana, diasFaena);
                response.OrigenesPendientes = await FaeOrigenFaenaHelper.ListarHuecosAsync(ped, db, semana);
                if (response.OrigenesPendientes.Count > 0)
                    response.Mensaje += " Falta indicar de qué faena sale cada forma en esta semana.";
            }
            finally
            {
                if (ped != null)
                    await ped.DisposeAsync();
            }
        }
        catch (Exception ex)
        {
            MyLogger.logger.Warning(ex, "No se pudo armar FAE_ORIFAE (¿falta Patch11?).");
        }
    }
}
