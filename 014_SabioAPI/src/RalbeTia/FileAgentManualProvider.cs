using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Options;
using RalbeTia.Sdk.Configuration;
using RalbeTia.Sdk.Core;
using RalbeTia.Sdk.Docs;

namespace SabioAPI.RalbeTia;

/// <summary>
/// El manual (CLAUDE.md) y el nivel 1 del mapa se piden una y otra vez
/// durante una conversación. Acá se cachean y solo se releen del disco
/// cuando cambia la fecha de modificación del archivo, para cortar el IO
/// repetido.
/// </summary>
public sealed class CachedTextFile
{
    private readonly string _path;
    private string? _content;
    private DateTime _lastWriteUtc;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public CachedTextFile(string path)
    {
        _path = path;
    }

    /// <summary>Devuelve el contenido del archivo, releyéndolo del disco
    /// solo cuando cambió su fecha de modificación.</summary>
    public async Task<string?> ReadAsync(CancellationToken cancellationToken)
    {
        // An empty path, meaning no configured file, yields null without touching the disk.
        if (string.IsNullOrEmpty(_path) || !File.Exists(_path))
        {
            return null;
        }

        var writeTime = File.GetLastWriteTimeUtc(_path);
        // Read without the gate. Two callers may both reload the file; the gate only serializes
        // the reads.
        if (_content is not null && writeTime == _lastWriteUtc)
        {
            return _content;
        }

        await _gate.WaitAsync(cancellationToken);
        try
        {
            // An unchanged timestamp keeps the cached text. An edit within the same timestamp
            // granularity is not seen.
            _content = await File.ReadAllTextAsync(_path, cancellationToken);
            _lastWriteUtc = writeTime;
            return _content;
        }
        catch (IOException)
        {
            // El archivo puede estar en medio de una escritura: conviene el
            // último contenido bueno antes que devolver nulo.
            return _content;
        }
        finally
        {
            _gate.Release();
        }
    }
}

public sealed class FileAgentManualProvider : IAgentManualProvider
{
    private readonly IOptions<RalbeTiaOptions> _options;
    private readonly CachedTextFile _file;
    private readonly CachedTextFile _voz;

    public FileAgentManualProvider(
        IOptions<RalbeTiaOptions> options,
        IWebHostEnvironment environment)
    {
        _options = options;
        _file = new CachedTextFile(AgentFilePathResolver.Resolve(options.Value.AgentManualPath, environment));
        _voz = new CachedTextFile(AgentFilePathResolver.Resolve(options.Value.AgentVoicePath, environment));
    }

    /// <summary>
    /// With a blank voice file, the manual is returned as is, which may be null.
    /// </summary>
    public async Task<string?> GetManualAsync(CancellationToken cancellationToken)
    {
        // El prompt inline tiene prioridad sobre el archivo.
        var manual = !string.IsNullOrWhiteSpace(_options.Value.SystemPrompt)
            ? _options.Value.SystemPrompt
            : await _file.ReadAsync(cancellationToken);

        var voz = await _voz.ReadAsync(cancellationToken);
        if (string.IsNullOrWhiteSpace(voz))
        {
            return manual;
        }

        // La voz va ANTES de las reglas del manual, a propósito: identidad
        // arriba, reglas abajo. El modelo da más peso al final del bloque de
        // sistema; lo que NO va en la voz va en el manual, y el manual manda.
        return string.IsNullOrWhiteSpace(manual)
            ? voz.Trim()
            : voz.Trim() + "\n\n" + manual;
    }
}

public sealed class FileDocMapProvider : IDocMapProvider
{
    private readonly CachedTextFile _file;

    public FileDocMapProvider(
        IOptions<RalbeTiaOptions> options,
        IWebHostEnvironment environment)
    {
        _file = new CachedTextFile(AgentFilePathResolver.Resolve(options.Value.DocMapPath, environment));
    }

    public Task<string?> GetLevel1Async(CancellationToken cancellationToken) =>
        _file.ReadAsync(cancellationToken);
}

public static class AgentFilePathResolver
{
    public static string Resolve(string configuredPath, IWebHostEnvironment environment)
    {
        // A blank setting returns an empty path, which CachedTextFile turns into null.
        if (string.IsNullOrWhiteSpace(configuredPath))
        {
            return string.Empty;
        }

        if (Path.IsPathRooted(configuredPath))
        {
            return configuredPath;
        }

        // BaseDirectory + relativo es el caso habitual.
        var fromBase = Path.Combine(AppContext.BaseDirectory, configuredPath);
        if (File.Exists(fromBase))
        {
            return fromBase;
        }

        // Respaldo: ContentRootPath + relativo cubre tests y cualquier
        // configuración donde ContentRoot no coincide con BaseDirectory.
        if (!string.IsNullOrEmpty(environment?.ContentRootPath))
        {
            var fromContentRoot = Path.Combine(environment.ContentRootPath, configuredPath);
            if (File.Exists(fromContentRoot))
            {
                return fromContentRoot;
            }
        }

        // When neither candidate exists, the base path is returned anyway, so the file is picked
        // up if it appears there later.
        return fromBase;
    }
}
