/*
 * Carries out the actions on implementations stored in each account's database: changing the
 * overall state, changing one step, linking or unlinking a Playground demo, adding notes,
 * generating the client's access, and reacting when a demo is created. The methods that return a
 * ficha check their input first, open a context for the alias, and load the implementation by
 * Numero. They then change its rows, add an event with AgregarEventoAsync, call SaveChangesAsync
 * once, and return the ficha read again through FichaAsync. In these methods a missing-table
 * exception becomes the MsgSinTablas message, and any other exception is logged and returned as a
 * failed DTO. EsPedidoDeLaLandingAsync and DemoCreadaAsync instead log a warning and carry on.
 */
using Comunes;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using SabioAPI.Services.Versiones;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Implementaciones;
using QuataTia.DTOs.Playground;
using QuataTia.Implementaciones;

namespace SabioAPI.Services.Implementaciones;

/// <summary>
/// Programa las implementaciones: estados, pasos, notas, la demo del Playground y el acceso
/// del cliente.
///
/// Antes de correr un Update, en la base de cada cuenta todavía no están las tablas: los
/// métodos que escriben lo reconocen y devuelven el aviso correspondiente.
/// </summary>
public sealed partial class ImplementacionesService : ServiceErrorBase, IImplementacionesService
{
    /// <summary>
    /// Moves the implementation to another overall state and returns its refreshed ficha. The
    /// target state and the reason are checked before any database work, so bad input never opens a
    /// context.
    /// </summary>
    public async Task<ImplementacionFichaDTO> CambiarEstadoAsync(string alias, int numero,
        ImplementacionEstadoDTO cambio, int usuario, CancellationToken ct = default)
    {
        // PEDIDA nunca es elegible: nacen ahí y se entra a curso tomando el pedido.
        string nuevo = ImplementacionEstados.Normalizar(cambio.Estado);
        // A value that Vale rejects and PEDIDA are both refused here, so every later branch can
        // assume nuevo is CURSO, SEGUIM, CERRADA or DESCARTE.
        if (!ImplementacionEstados.Vale(nuevo) || nuevo == "PEDIDA")
            return Falla(ServiceErrorBase.CreateParameterError("Ese estado no vale."));

        // The reason goes through Limpiar with a 300 limit. A null result counts as no reason
        // given, which only DESCARTE refuses.
        string? motivo = Limpiar(cambio.Motivo, 300, false);
        // El descarte es una acción con peso: dejarlo por escrito no es opcional.
        if (nuevo == "DESCARTE" && motivo is null)
            return Falla(ServiceErrorBase.CreateParameterError("Contá por qué se descarta."));

        try
        {
            await using var db = dbFactory.CreateDbContext(alias);
            var fila = await db.Implementaciones.FirstOrDefaultAsync(i => i.Numero == numero, ct);
            if (fila is null) return Falla(ServiceErrorBase.CreateNotFoundError($"No hay una implementación {numero}."));

            string anterior = ImplementacionEstados.Normalizar(fila.Estado);
            // Asking for the current state does nothing: no event is written and nothing is saved,
            // and the current ficha comes back.
            if (anterior == nuevo) return await FichaAsync(alias, numero, ct);

            // Una cuenta sólo puede tener una implementación abierta.
            if (nuevo == "CURSO" && !ImplementacionEstados.Abierta(anterior)
                && fila.Cuenta > 0
                && await AbiertaDeCuentaAsync(db, fila.Cuenta.Value, ct) is { } otra && otra.Numero != numero)
                return Falla(ServiceErrorBase.CreateParameterError(
                    $"Esa cuenta ya tiene otra implementación abierta: {otra.Nombre.Trim()} (#{otra.Numero})."));

            // One timestamp is shared by every step touched in this call, so steps done together
            // carry the same date.
            var ahora = DateTime.Now;
            // The steps are loaded once and changed in memory. First on step 8 below throws if
            // that row is missing, and the generic catch then reports the failure.
            var pasos = await PasosAsync(db, numero, ct);
            string anotacion;

            switch (nuevo)
            {
                case "CURSO":
                    // Taking a request keeps an implementer already set. Only an empty one is
                    // filled from the acting user through UsuarioONulo.
                    if (anterior == "PEDIDA")
                    {
                        fila.Implementador ??= UsuarioONulo(usuario);
                        anotacion = "Tomó el pedido: pasa a en curso.";
                    }
                    else
                        anotacion = $"Volvió a en curso (estaba {ImplementacionEstados.Nombre(anterior).ToLowerInvariant()}).";
                    break;

                // Example: going to SEGUIM with steps 1 to 8 marks steps 1 to 7 done with the
                // shared timestamp and starts step 8.
                case "SEGUIM":
                    // Salir a producción da por hechos los pasos anteriores y abre el
                    // seguimiento.
                    foreach (var paso in pasos.Where(p => p.Paso < 8)) Cumplir(paso, ahora);
                    Empezar(pasos.First(p => p.Paso == 8), ahora);
                    anotacion = "Salió: pasa a seguimiento.";
                    break;

                case "CERRADA":
                    // Si venía de seguimiento, el paso 8 recién termina acá: los demás ya
                    // estaban hechos desde que salió.
                    if (anterior == "SEGUIM")
                        Cumplir(pasos.First(p => p.Paso == 8), ahora);
                    anotacion = motivo is null ? "Cerró la implementación." : $"Cerró la implementación: {motivo}";
                    break;

                // The earlier checks guarantee this is DESCARTE, and that motivo is not null here.
                default: // DESCARTE — `nuevo` no puede ser PEDIDA (corta arriba).
                    anotacion = $"Descartó la implementación: {motivo}";
                    break;
            }

            // The state is set only after the switch, which has already used anterior to build the
            // annotation. State, steps and event are then saved together in one SaveChangesAsync.
            fila.Estado = nuevo;
            await AgregarEventoAsync(db, numero, "ESTADO", anotacion, usuario, ct);
            await db.SaveChangesAsync(ct);
            return await FichaAsync(alias, numero, ct);
        }
        catch (Exception ex) when (VersionesService.TablaFalta(ex))
        { return Falla(ServiceErrorBase.CreateParameterError(MsgSinTablas)); }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "Implementaciones: no se pudo cambiar el estado de la {Numero} de {Alias}", numero, alias);
            return Falla(ServiceErrorBase.CreateGenericError("No se pudo cambiar el estado.", ex));
        }
    }

    /// <summary>
    /// Changes a single step of an open implementation and returns the refreshed ficha. The step
    /// number must exist in ImplementacionPasos and the state must pass Vale before the database is
    /// touched.
    /// </summary>
    public async Task<ImplementacionFichaDTO> CambiarPasoAsync(string alias, int numero, int paso,
        ImplementacionPasoCambioDTO cambio, int usuario, CancellationToken ct = default)
    {
        string nuevo = ImplementacionPasoEstados.Normalizar(cambio.Estado);
        var definicion = ImplementacionPasos.Buscar(paso);
        if (definicion is null || !ImplementacionPasoEstados.Vale(nuevo))
            return Falla(ServiceErrorBase.CreateParameterError("Ese paso o ese estado no vale."));

        try
        {
            await using var db = dbFactory.CreateDbContext(alias);
            // The implementation is read without tracking because only its step rows and an event
            // are written here.
            var implementacion = await db.Implementaciones.AsNoTracking().FirstOrDefaultAsync(i => i.Numero == numero, ct);
            if (implementacion is null) return Falla(ServiceErrorBase.CreateNotFoundError($"No hay una implementación {numero}."));
            if (!ImplementacionEstados.Abierta(implementacion.Estado))
                return Falla(ServiceErrorBase.CreateParameterError("La implementación está cerrada: reabrila para cambiar sus pasos."));

            var pasos = await PasosAsync(db, numero, ct);
            // First throws when the implementation has no row for this step, and that case ends in
            // the generic catch.
            var actual = pasos.First(p => p.Paso == paso);
            string antes = ImplementacionPasoEstados.Normalizar(actual.Estado);
            // Setting a step to the state it already has is a no-op that returns the current
            // ficha.
            if (antes == nuevo) return await FichaAsync(alias, numero, ct);

            var ahora = DateTime.Now;
            switch (nuevo)
            {
                // Completing a step also starts the next step, but only if that one is still
                // PENDIENTE. Example: finishing step 3 starts step 4 if it is PENDIENTE and leaves
                // it alone if it is CURSO or HECHO; after the last step there is no next row, so
                // nothing else changes.
                case "HECHO":
                    Cumplir(actual, ahora);

                    // El paso siguiente pasa a en curso sólo si el equipo todavía no marcó nada.
                    var siguiente = pasos.FirstOrDefault(p => p.Paso == paso + 1);
                    if (siguiente is not null && ImplementacionPasoEstados.Normalizar(siguiente.Estado) == "PENDIENTE")
                        Empezar(siguiente, ahora);
                    break;

                case "CURSO":
                    // Reabrir un paso mantiene la fecha en que empezó: lo que se cambia es
                    // el estado, no cuándo arrancó.
                    actual.Estado = "CURSO";
                    // Only an empty start date is filled; Hasta is cleared, so a reopened step
                    // reads as in progress again.
                    actual.Desde ??= ahora;
                    actual.Hasta = null;
                    break;

                // Any other accepted state resets the step to PENDIENTE and clears both of its
                // dates.
                default:
                    actual.Estado = "PENDIENTE";
                    actual.Desde = null;
                    actual.Hasta = null;
                    break;
            }

            // The event text depends on the previous state too: going to CURSO from HECHO is
            // logged as a reopening, and from any other state as a start.
            string texto = nuevo == "HECHO"
                ? $"Cumplió el paso {paso}, {definicion.Nombre}."
                : nuevo == "CURSO"
                    ? antes == "HECHO"
                        ? $"Reabrió el paso {paso}, {definicion.Nombre}."
                        : $"Empezó el paso {paso}, {definicion.Nombre}."
                    : $"Volvió a pendiente el paso {paso}, {definicion.Nombre}.";

            await AgregarEventoAsync(db, numero, "PASO", texto, usuario, ct);
            await db.SaveChangesAsync(ct);
            return await FichaAsync(alias, numero, ct);
        }
        catch (Exception ex) when (VersionesService.TablaFalta(ex))
        { return Falla(ServiceErrorBase.CreateParameterError(MsgSinTablas)); }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "Implementaciones: no se pudo cambiar el paso {Paso} de la {Numero} de {Alias}", paso, numero, alias);
            return Falla(ServiceErrorBase.CreateGenericError("No se pudo cambiar el paso.", ex));
        }
    }

    /// <summary>
    /// Links a Playground demo to the implementation, or unlinks it when the alias is blank. The
    /// alias is trimmed and lowercased before it is compared or looked up.
    /// </summary>
    public async Task<ImplementacionFichaDTO> VincularDemoAsync(string alias, int numero,
        ImplementacionDemoVinculoDTO vinculo, int usuario, CancellationToken ct = default)
    {
        string aliasDemo = (vinculo.Alias ?? string.Empty).Trim().ToLowerInvariant();

        try
        {
            await using var dbCuenta = dbFactory.CreateDbContext(alias);
            var fila = await dbCuenta.Implementaciones.FirstOrDefaultAsync(i => i.Numero == numero, ct);
            if (fila is null) return Falla(ServiceErrorBase.CreateNotFoundError($"No hay una implementación {numero}."));

            // AliasDe gives the demo currently linked, or null when there is none.
            string? elActual = AliasDe(fila);

            // Desmarcar la demo no la borra: sólo se suelta el enlace.
            if (aliasDemo.Length == 0)
            {
                // Unlinking when nothing is linked changes nothing and writes no event.
                if (elActual is null) return await FichaAsync(alias, numero, ct);
                fila.Alias = null;
                await AgregarEventoAsync(dbCuenta, numero, "DEMO",
                    $"Soltó la demo «{elActual}».", usuario, ct);
                await dbCuenta.SaveChangesAsync(ct);
                return await FichaAsync(alias, numero, ct);
            }

            // Linking the demo that is already linked is a no-op; the comparison ignores case.
            if (string.Equals(elActual, aliasDemo, StringComparison.OrdinalIgnoreCase))
                return await FichaAsync(alias, numero, ct);

            // Demos() is looked up by the lowercased alias, so a demo missing from it is refused
            // before any ownership check.
            var demos = Demos();
            if (!demos.TryGetValue(aliasDemo, out var demo))
                return Falla(ServiceErrorBase.CreateParameterError($"No hay una demo «{aliasDemo}» en el Playground."));

            // El enlace es 1:1 en los dos sentidos: la demo no puede seguir marcada en otra implementación.
            if (await DuenaDeLaDemoAsync(dbCuenta, aliasDemo, ct) is { } dueno && dueno.Numero != numero)
                return Falla(ServiceErrorBase.CreateParameterError(
                    $"Esa demo ya es de otra implementación: {dueno.Nombre.Trim()} (#{dueno.Numero})."));

            // VincularAsync does the linking and its event; the single save follows it.
            await VincularAsync(dbCuenta, fila, demo, $"Vinculó la demo «{demo.Alias}» ({demo.Nombre}).",
                usuario, ct);
            await dbCuenta.SaveChangesAsync(ct);
            return await FichaAsync(alias, numero, ct);
        }
        catch (Exception ex) when (VersionesService.TablaFalta(ex))
        { return Falla(ServiceErrorBase.CreateParameterError(MsgSinTablas)); }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "Implementaciones: no se pudo vincular la demo {Demo} a la {Numero} de {Alias}",
                aliasDemo, numero, alias);
            return Falla(ServiceErrorBase.CreateGenericError("No se pudo vincular la demo.", ex));
        }
    }

    /// <summary>
    /// Adds a free-text note as a NOTA event. The text goes through Limpiar with a 400 limit, and a
    /// null result is refused.
    /// </summary>
    public async Task<ImplementacionFichaDTO> AnotarAsync(string alias, int numero,
        ImplementacionNotaDTO nota, int usuario, CancellationToken ct = default)
    {
        string? texto = Limpiar(nota.Texto, 400, false);
        if (texto is null) return Falla(ServiceErrorBase.CreateParameterError("Escribí la nota."));

        try
        {
            await using var db = dbFactory.CreateDbContext(alias);
            // The existence check does not load the row, since the note only adds an event.
            if (!await db.Implementaciones.AsNoTracking().AnyAsync(i => i.Numero == numero, ct))
                return Falla(ServiceErrorBase.CreateNotFoundError($"No hay una implementación {numero}."));

            await AgregarEventoAsync(db, numero, "NOTA", texto, usuario, ct);
            await db.SaveChangesAsync(ct);
            return await FichaAsync(alias, numero, ct);
        }
        catch (Exception ex) when (VersionesService.TablaFalta(ex))
        { return Falla(ServiceErrorBase.CreateParameterError(MsgSinTablas)); }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "Implementaciones: no se pudo anotar en la {Numero} de {Alias}", numero, alias);
            return Falla(ServiceErrorBase.CreateGenericError("No se pudo guardar la nota.", ex));
        }
    }

    /// <summary>
    /// Creates the client's login for the linked demo through the Playground and returns it with a
    /// message ready to send. The implementation must be open and its linked demo must still appear
    /// in Demos().
    /// </summary>
    public async Task<ImplementacionAccesoDTO> GenerarAccesoAsync(string alias, int numero, int usuario,
        string urlPortal, CancellationToken ct = default)
    {
        try
        {
            await using var db = dbFactory.CreateDbContext(alias);
            var fila = await db.Implementaciones.AsNoTracking().FirstOrDefaultAsync(i => i.Numero == numero, ct);
            if (fila is null) return FallaAcceso(ServiceErrorBase.CreateNotFoundError($"No hay una implementación {numero}."));
            if (!ImplementacionEstados.Abierta(fila.Estado))
                return FallaAcceso(ServiceErrorBase.CreateParameterError("La implementación está cerrada."));

            string? aliasDemo = AliasDe(fila);
            if (aliasDemo is null || !Demos().ContainsKey(aliasDemo))
                return FallaAcceso(ServiceErrorBase.CreateParameterError(
                    "Todavía no tiene una demo en el Playground a la que darle acceso."));

            var acceso = await playground.CrearAccesoClienteAsync(aliasDemo, fila.Nombre.Trim(), urlPortal, ct);
            // A failed Playground call returns its own error, or a generic one when it gives none,
            // and in that case no event is recorded.
            if (!acceso.Success)
                return FallaAcceso(acceso.Error ?? ServiceErrorBase.CreateGenericError(
                    "No se pudo armar el acceso del cliente."));

            // The ACCESO event is written only after the Playground returned success.
            await AgregarEventoAsync(db, numero, "ACCESO",
                $"Generó el acceso del cliente a la demo «{acceso.Alias}» (usuario {acceso.Usuario}).",
                usuario, ct);
            await db.SaveChangesAsync(ct);

            // The password travels only inside Mensaje; the DTO also carries the user and the
            // refreshed ficha.
            return new ImplementacionAccesoDTO
            {
                Success = true,
                Ficha = await FichaAsync(alias, numero, ct),
                Usuario = acceso.Usuario,
                Mensaje = MensajeDeAcceso(fila.Nombre.Trim(), acceso),
            };
        }
        catch (Exception ex) when (VersionesService.TablaFalta(ex))
        { return FallaAcceso(ServiceErrorBase.CreateParameterError(MsgSinTablas)); }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "Implementaciones: no se pudo armar el acceso del cliente de la {Numero} de {Alias}", numero, alias);
            return FallaAcceso(ServiceErrorBase.CreateGenericError("No se pudo armar el acceso del cliente.", ex));
        }
    }

    /// <summary>
    /// El texto que se le pasa al cliente: saludo, la url, empresa y usuario, la clave, la
    /// vigencia. La url vacía no deja línea huérfana.
    /// </summary>
    private static string MensajeDeAcceso(string nombre, PlaygroundAccesoClienteDTO acceso)
    {
        // The lines are joined with a newline. Example: with no URL the message runs greeting,
        // blank, Empresa, Usuario, Clave, blank, and expiry, with no empty "Entrá en" line.
        var lineas = new List<string>
        {
            $"Hola, ya está lista la demo de MelvaZa para {nombre}.",
            string.Empty,
        };
        if (!string.IsNullOrWhiteSpace(acceso.Url)) lineas.Add($"Entrá en: {acceso.Url}");
        lineas.Add($"Empresa: {acceso.Alias}");
        lineas.Add($"Usuario: {acceso.Usuario}");
        lineas.Add($"Clave: {acceso.Clave}");
        lineas.Add(string.Empty);
        // The expiry date uses the day/month/year pattern with the EsAr culture.
        lineas.Add($"Vale hasta el {acceso.Vence.ToString("dd/MM/yyyy", EsAr)}. Cualquier duda, escribinos.");
        return string.Join("\n", lineas);
    }

    /// <summary>
    /// Tells whether the account's open implementation came from the landing page: true only when
    /// its Origen, trimmed, equals LANDING ignoring case. A missing account, no open implementation
    /// or a null Origen gives false.
    /// </summary>
    public async Task<bool> EsPedidoDeLaLandingAsync(string alias, int cuenta, CancellationToken ct = default)
    {
        if (cuenta <= 0) return false;

        // Si la consulta falla, se responde «no es un pedido» en silencio.
        try
        {
            await using var db = dbFactory.CreateDbContext(alias);
            var imp = await AbiertaDeCuentaAsync(db, cuenta, ct);
            return string.Equals(imp?.Origen?.Trim(), "LANDING", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            MyLogger.logger.Warning(ex, "Implementaciones: no se pudo saber si la demo de la cuenta {Cuenta} es a pedido", cuenta);
            return false;
        }
    }

    /// <summary>
    /// Records a newly created Playground demo against the account, either by reusing its open
    /// implementation or by creating a new one in CURSO. Any failure is only logged, so the caller
    /// never receives an error from here.
    /// </summary>
    public async Task DemoCreadaAsync(string alias, string aliasDemo, string nombre,
        int cuenta, string modelo, int usuario, CancellationToken ct = default)
    {
        // Sin cuenta no hay fila que tocar; sin alias tampoco hay nada que vincular.
        if (cuenta <= 0 || string.IsNullOrWhiteSpace(aliasDemo)) return;

        try
        {
            await using var db = dbFactory.CreateDbContext(alias);
            // The catalog is read once and serves both to find the new demo and to check whether
            // the open implementation's current demo still exists.
            var demos = Demos();

            // Si el Playground todavía no la conoce, se arma lo mínimo desde lo que se sabe de ella.
            var demo = demos.TryGetValue(aliasDemo.Trim(), out var capturada) ? capturada : new PlaygroundDemoDTO
            {
                Alias = aliasDemo.Trim().ToLowerInvariant(),
                Nombre = nombre,
                Modelo = modelo ?? string.Empty,
            };

            // Una demo creada reutiliza la implementación ABIERTA de la cuenta (no crea una
            // hermana). Si la abierta ya tiene otra demo, no se le pisa la que tenía.
            if (await AbiertaDeCuentaAsync(db, cuenta, ct) is { } abierta)
            {
                // The open implementation gets the new demo only when it has no demo or its demo
                // is no longer in the catalog; otherwise nothing is changed or saved.
                if (AliasDe(abierta) is not { } demoActual || !demos.ContainsKey(demoActual))
                {
                    // The row is read again by Numero from this context, and that instance is
                    // passed to VincularAsync.
                    var elegida = await db.Implementaciones.FirstAsync(i => i.Numero == abierta.Numero, ct);
                    await VincularAsync(db, elegida, demo, $"Creó la demo «{demo.Alias}» en el Playground.",
                        usuario, ct);
                    await db.SaveChangesAsync(ct);
                }
                return;
            }

            // The next Numero comes from pk for ImplementacionesModel in this account's database.
            int numero = await pk.GetNextAsync<ImplementacionesModel>(db, ct);
            // The name comes from the account's name when NombreCuentaAsync finds one, otherwise
            // from the demo's name, limited to 80. If Limpiar returns null, the raw demo name is
            // used.
            var fila = new ImplementacionesModel
            {
                Numero = numero,
                Nombre = Limpiar(await NombreCuentaAsync(db, cuenta, ct) ?? nombre, 80, false) ?? nombre,
                Cuenta = cuenta,
                Estado = "CURSO",
                Origen = "EQUIPO",
                Plantilla = Limpiar(modelo, 40, false),
                Implementador = UsuarioONulo(usuario),
                Fecalta = DateTime.Now,
                Usuari = UsuarioONulo(usuario),
            };

            // GrabarNuevaAsync stores the new row with its ALTA event before it is read back and
            // linked.
            await GrabarNuevaAsync(db, fila, "ALTA", "Nació al crear su demo en el Playground.",
                usuario, ct);

            var nueva = await db.Implementaciones.FirstAsync(i => i.Numero == numero, ct);
            await VincularAsync(db, nueva, demo, $"Creó la demo «{demo.Alias}» en el Playground.",
                usuario, ct);

            // This save persists the demo link on the newly created row.
            await db.SaveChangesAsync(ct);
        }
        catch (Exception ex)
        {
            // Both the reuse branch and the creation branch end here on any exception, with only a
            // warning logged.
            MyLogger.logger.Warning(ex, "Implementaciones: no se pudo vincular la demo {Demo} a la cuenta {Cuenta}", aliasDemo, cuenta);
        }
    }

    /// <summary>
    /// Wraps an error in a ficha DTO with Success false, which is how every ficha-returning action
    /// reports failure.
    /// </summary>
    private static ImplementacionFichaDTO Falla(ErrorModelDTO error)
        => new ImplementacionFichaDTO { Success = false, Error = error };
}
