using System.Collections.Concurrent;
using System.Threading.Channels;
using Comunes;
using QuataTia.DTOs.Agenda;

namespace SabioAPI.Services.Agenda.Automatizaciones;

/// <summary>
/// El resumen de los eventos que cada empresa tiene que escuchar, y la cola de eventos hacia el motor.
/// </summary>
public sealed class AutomatizacionEscuchas
{
    /// <summary>
    /// Los eventos de la empresa, o null si la empresa no tiene automatizaciones prendidas que escuchar.
    /// </summary>
    public AutomatizacionEscuchaEmpresa? De(string alias) =>
        _empresas.TryGetValue(alias, out var escuchas) ? escuchas : null;

    /// <summary>
    /// Alias de las empresas que tienen algún oído de grabación o falla.
    /// </summary>
    public IReadOnlyList<string> EmpresasConLogs() => [.. _empresas.Where(e => e.Value.Logs).Select(e => e.Key)];

    /// <summary>
    /// La cola de trabajo: el que registra escribe, el motor lee. Acotada: si está llena, el evento que
    /// llega se descarta. Es mejor eso que un hilo de mutación atascado.
    /// </summary>
    public ChannelReader<AutomatizacionEvento> Cola => _cola.Reader;

    /// <summary>
    /// Rehace lo que escucha la empresa a partir de sus automatizaciones prendidas.
    /// </summary>
    public void Actualizar(string alias, IEnumerable<AutomatizacionConfigDTO> prendidas)
    {
        var todosLosLogs = false;
        var casos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var prefijos = new List<string>();
        var tablas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Automations without an event object are skipped; an unknown Oido value adds nothing.
        foreach (var evento in prendidas.Select(c => c.Evento).OfType<AutomatizacionEventoDTO>())
        {
            switch (evento.Oido)
            {
                case "tabla":
                    // Table names are stored trimmed and uppercased; the set also ignores case, so
                    // duplicates collapse.
                    if (!string.IsNullOrWhiteSpace(evento.Tabla))
                        tablas.Add(evento.Tabla.Trim().ToUpperInvariant());
                    break;
                case "falla":
                    // A failure listener is expressed as the exact case FALLOGRABA, so it counts
                    // toward Logs.
                    casos.Add("FALLOGRABA");
                    break;
                case "grabacion":
                    // Sin casos la escucha es de todo
                    if ((evento.Casos ?? []).Count == 0) todosLosLogs = true;
                    foreach (var caso in evento.Casos ?? [])
                    {
                        var c = caso.Trim();
                        // Strips every trailing asterisk; a lone "*" leaves an empty prefix, which
                        // StartsWith matches against any case.
                        if (c.EndsWith('*')) prefijos.Add(c.TrimEnd('*'));
                        else if (c.Length > 0) casos.Add(c);
                    }
                    break;
            }
        }

        // A company with nothing to listen to is removed rather than stored empty, so De returns
        // null for it.
        if (!todosLosLogs && casos.Count == 0 && prefijos.Count == 0 && tablas.Count == 0)
        {
            _empresas.TryRemove(alias, out _); // ya no escucha nada
            return;
        }

        // The whole summary is replaced in one assignment, so readers never see a half-built one.
        _empresas[alias] = new AutomatizacionEscuchaEmpresa
        {
            TodosLosLogs = todosLosLogs,
            Casos = casos,
            Prefijos = prefijos.Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            Tablas = tablas,
        };
    }

    /// <summary>
    /// Pone el evento en la cola; si está llena, lo descarta y avisa en el log cada 1000 descartes.
    /// </summary>
    public void Publicar(AutomatizacionEvento evento)
    {
        // TryWrite with DropWrite never blocks the caller; it returns false when the queue holds
        // Capacidad events.
        if (_cola.Writer.TryWrite(evento)) return;

        // No se bloquea el hilo que registra: el evento se descarta.
        // Si se repite este mensaje, aumentar la capacidad o buscar el lector trabado.
        if (Interlocked.Increment(ref _descartados) % 1000 == 1)
            MyLogger.logger.Warning("Automatizaciones: la cola de eventos está llena ({Capacidad}); se descartan eventos (empresa {Alias}, {Oido})",
                Capacidad, evento.Alias, evento.Oido);
    }

    private const int Capacidad = 20000;

    private readonly ConcurrentDictionary<string, AutomatizacionEscuchaEmpresa> _empresas = new(StringComparer.OrdinalIgnoreCase);

    private readonly Channel<AutomatizacionEvento> _cola = Channel.CreateBounded<AutomatizacionEvento>(
        new BoundedChannelOptions(Capacidad)
        {
            FullMode = BoundedChannelFullMode.DropWrite, // el que sobra es el que llega
            SingleReader = true,
        });

    private long _descartados;
}
