/*
 * Runs a schema comparison for a configured connection alias and streams its progress as events.
 * It checks the alias, loads the internal model, reads the live database structure, feeds both to
 * the diff engine, and ends with a summary event that holds every collected change. Any failure
 * before the diff becomes a single Error event that ends the stream, while cancellation propagates
 * as an exception. Each event is stamped with a running sequence number. Applying changes checks
 * the alias the same way and then hands the stream over to the script executor.
 */
using SabioAPI.GlobalUsings;
using SabioAPI.Interfaces;
using SabioAPI.Services.Consola.Estructura.Modelo;
using QuataTia.DTOs.Consola.Estructura;

namespace SabioAPI.Services.Consola.Estructura;

/// <summary>
/// Orquesta el análisis (diff) y la aplicación de la actualización de estructura.
/// </summary>
public sealed class EstructuraDbService : IEstructuraDbService
{
    readonly SchemaModelLoader _modelLoader;
    readonly LiveSchemaReader _liveReader;
    readonly SchemaScriptExecutor _executor;
    readonly IConfiguracionEmpresasService _configService;
    public EstructuraDbService(
        SchemaModelLoader modelLoader,
        LiveSchemaReader liveReader,
        SchemaScriptExecutor executor,
        IConfiguracionEmpresasService configService)
    {
        _modelLoader = modelLoader;
        _liveReader = liveReader;
        _executor = executor;
        _configService = configService;
    }

    /// <summary>
    /// Analiza la diferencia entre el modelo interno y la base destino, emitiendo
    /// eventos de progreso y, al final, un evento terminal con los cambios.
    /// </summary>
    public async IAsyncEnumerable<EstructuraEventoDTO> AnalizarAsync(
        string alias,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // This counter is shared by the local Marcar function, so every emitted event gets
        // consecutive numbers starting at 1, whatever its source. For example, an unknown alias
        // yields a single event numbered 1.
        int seq = 0;
        EstructuraEventoDTO Marcar(EstructuraEventoDTO e) { e.Secuencia = ++seq; return e; }

        if (string.IsNullOrWhiteSpace(alias) || _configService.ObtenerConfigPorAlias(alias) is null)
        {
            yield return Marcar(EventoError($"No existe la conexión '{alias}'."));
            yield break;
        }

        yield return Marcar(EventoProgreso("Leyendo modelo interno (schema.xml)..."));
        DbSchemaModel? modelo = null;
        // The error is captured here and yielded after the try block because C# does not allow
        // yield return inside a try that has a catch clause.
        string? errorModelo = null;
        try
        {
            modelo = _modelLoader.Cargar();
        }
        catch (Exception ex)
        {
            Comunes.MyLogger.logger.Error(ex, "Estructura analizar: error cargando schema.xml");
            errorModelo = $"No se pudo leer el modelo (schema.xml): {ex.Message}";
        }
        if (errorModelo is not null)
        {
            yield return Marcar(EventoError(errorModelo));
            yield break;
        }

        yield return Marcar(EventoProgreso($"Leyendo estructura de la base destino ({alias})..."));
        DbSchemaModel? bdActual = null;
        string? errorBd = null;
        try
        {
            bdActual = await _liveReader.LeerAsync(alias!, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown rather than turned into an Error event, so the caller's
            // enumeration stops with the exception.
            throw;
        }
        catch (Exception ex)
        {
            Comunes.MyLogger.logger.Error(ex, "Estructura analizar: error leyendo base {Alias}", alias);
            errorBd = $"No se pudo leer la base destino: {ex.Message}";
        }
        if (errorBd is not null)
        {
            yield return Marcar(EventoError(errorBd));
            yield break;
        }

        var items = new List<EstructuraDiffItemDTO>();
        // Diff events are forwarded with fresh sequence numbers, and those that carry an Item are
        // also kept for the final result.
        foreach (var ev in SchemaDiffEngine.Comparar(modelo!, bdActual!, cancellationToken))
        {
            if (ev.Item is not null) items.Add(ev.Item);
            yield return Marcar(ev);
        }

        // The terminal event reports the number of collected items. With zero items the message
        // says the database is up to date, and TotalScripts always equals Items.Count.
        yield return Marcar(new EstructuraEventoDTO
        {
            Hora = DateTime.Now.ToString("HH:mm:ss"),
            Tipo = EstructuraEventoTipo.Fin,
            Nivel = EstructuraNivel.Info,
            Mensaje = items.Count == 0
                ? "La base está actualizada: no se encontraron diferencias."
                : $"Análisis finalizado: {items.Count} cambio(s) detectado(s).",
            Resultado = new EstructuraAnalisisResultDTO
            {
                AnalisisId = Guid.NewGuid().ToString("N"),
                Alias = alias!,
                Items = items,
                TotalScripts = items.Count,
                FinOk = true
            }
        });
    }

    /// <summary>
    /// Aplica los cambios seleccionados, propagando eventos de ejecución SQL,
    /// validación y reporte final.
    /// </summary>
    public IAsyncEnumerable<EstructuraAplicarEventoDTO> AplicarAsync(EstructuraAplicarRequestDTO request, CancellationToken cancellationToken)
    {
        // Because this method is not an iterator, a blank or unknown alias throws as soon as the
        // method is called, before any enumeration starts.
        if (string.IsNullOrWhiteSpace(request.Alias) || _configService.ObtenerConfigPorAlias(request.Alias!) is null)
            throw new InvalidOperationException($"No existe la conexión '{request.Alias}'.");

        return _executor.AplicarAsync(request.Alias!, request.Items, cancellationToken);
    }

    /// <summary>
    /// Hora uses local time formatted as HH:mm:ss, the same format as the terminal event.
    /// </summary>
    static EstructuraEventoDTO EventoProgreso(string mensaje) => new()
    {
        Hora = DateTime.Now.ToString("HH:mm:ss"),
        Tipo = EstructuraEventoTipo.Progreso,
        Nivel = EstructuraNivel.Info,
        Mensaje = mensaje
    };

    static EstructuraEventoDTO EventoError(string mensaje) => new()
    {
        Hora = DateTime.Now.ToString("HH:mm:ss"),
        Tipo = EstructuraEventoTipo.Error,
        Nivel = EstructuraNivel.Error,
        Mensaje = mensaje
    };
}
