using System.Collections.Concurrent;
using System.Text.Json;
using System.Threading.Channels;
using Comunes;
using SabioAPI.Services.Diagnostics;
using QuataTia.DTOs.MercadoLibre;

namespace SabioAPI.Services.MercadoLibre;

/// <summary>
/// Anota lo que se hace con Mercado Libre: un archivo NDJSON por día
/// (<c>Public/mercadolibre/actividad/{alias}/aaaa-mm-dd.ndjson</c>), guardado 90 días y purgado solo,
/// y lo transmite a los oyentes abiertos de cada alias.
/// </summary>
/// <remarks>
/// Anotar tiene que ser barato y a prueba de fallos: una falla de escritura se atrapa y se
/// anota en el registro técnico, sin romperle nada a quien sincroniza.
/// </remarks>
public sealed class MercadoLibreActividad
{
    /// <summary>
    /// Web defaults give camelCase names with case-insensitive reads, which shape the NDJSON lines
    /// both written and read here.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly EventosEnLogs eventos;
    private const int DiasGuardados = 90;
    private const int TopeLista = 500;
    private readonly string _raiz = Path.Combine(FuncionesComunes.PUBLIC_PATH, "mercadolibre", "actividad");
    /// <summary>
    /// One lock covers every alias, so all file reads and writes in this process are serialized;
    /// other processes are not covered.
    /// </summary>
    private readonly object _lock = new();
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<Guid, Channel<MercadoLibreEnVivoDTO>>> _oyentes = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Cuándo se mandó el último aviso por correo de cada alias. Vive en memoria: es del proceso
    /// y solo sirve para no repetir el correo en unos minutos.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> _ultimoAviso = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// El trabajo de cada alias que está en curso ahora mismo, para que una pantalla que se abra
    /// a mitad pueda pedirlo.
    /// </summary>
    private readonly ConcurrentDictionary<string, MercadoLibreTrabajoDTO> _trabajos = new(StringComparer.OrdinalIgnoreCase);

    public MercadoLibreActividad(EventosEnLogs eventos)
    {
        this.eventos = eventos;
    }

    /// <summary>
    /// Anota un movimiento y lo manda a los oyentes. Un error de escritura no llega a quien sincroniza.
    /// </summary>
    public void Registrar(string alias, MercadoLibreActividadDTO actividad)
    {
        // The Id is filled in before writing, because Resolver later finds the line by it.
        if (string.IsNullOrEmpty(actividad.Id))
        {
            actividad.Id = Guid.NewGuid().ToString("N");
        }

        // Local time is used, so the daily file follows the server's local date.
        if (actividad.Fecha == default)
        {
            actividad.Fecha = DateTime.Now;
        }

        try
        {
            string carpeta = Carpeta(alias);
            string archivo = Path.Combine(carpeta, $"{actividad.Fecha:yyyy-MM-dd}.ndjson");
            lock (_lock)
            {
                // Purging runs only when the day's first line is created, so it costs at most one
                // directory scan per alias per day.
                if (!File.Exists(archivo))
                {
                    Purgar(carpeta);
                }

                File.AppendAllText(archivo, JsonSerializer.Serialize(actividad, Json) + "\n");
            }
        }
        catch (IOException error)
        {
            MyLogger.logger.Error(error, "Mercado Libre: no se pudo anotar la actividad de {Alias}", alias);
        }

        // Listeners are told even if the write failed, so a live screen can show a movement that a
        // later Listar will not return.
        Mandar(alias, new MercadoLibreEnVivoDTO { Tipo = "actividad", Actividad = actividad });
        // Las fallas además se anotan en el registro de eventos del comercio.
        if (actividad.Resultado == MercadoLibreResultado.Error)
        {
            eventos.AnotarDelSistema(
                alias: alias,
                caso: "PROCESOMAL",
                obsolmedorn: "Mercado Libre: " + actividad.Que + ": " + actividad.Detalle
                    + (string.IsNullOrWhiteSpace(actividad.QueHacer) ? string.Empty : " Qué hacer: " + actividad.QueHacer),
                pktext: "mercadolibre",
                pknume: null);
        }
    }

    /// <summary>
    /// Cierra un movimiento que pedía decidir, anotándole <paramref name="decidido"/>, y lo manda a los
    /// oyentes. El movimiento se busca por su <paramref name="id"/> en el archivo de <paramref name="fecha"/>.
    /// </summary>
    public void Resolver(string alias, string id, DateTime fecha, string decidido)
    {
        MercadoLibreActividadDTO? resuelto = null;
        // NombreSeguro is used here without creating the folder; if the folder is missing,
        // File.Exists is false and the method returns early.
        string archivo = Path.Combine(_raiz, NombreSeguro(alias), $"{fecha:yyyy-MM-dd}.ndjson");
        try
        {
            lock (_lock)
            {
                if (!File.Exists(archivo))
                {
                    return;
                }

                string[] lineas = File.ReadAllLines(archivo);
                for (int i = 0; i < lineas.Length && resuelto == null; i++)
                {
                    // This cheap text check skips deserializing most lines; an exact Id comparison
                    // follows, because the id text may also appear in other fields.
                    if (!lineas[i].Contains(id, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    MercadoLibreActividadDTO? fila = JsonSerializer.Deserialize<MercadoLibreActividadDTO>(lineas[i], Json);
                    if (fila == null || fila.Id != id)
                    {
                        continue;
                    }

                    // Ya no hay nada que decidir: se quitan las opciones.
                    fila.Opciones = new List<MercadoLibreOpcionDTO>();
                    fila.QueHacer = decidido;
                    lineas[i] = JsonSerializer.Serialize(fila, Json);
                    resuelto = fila;
                }

                if (resuelto != null)
                {
                    // The whole file is rewritten while the lock is held, so an append from
                    // Registrar cannot slip in between.
                    File.WriteAllLines(archivo, lineas);
                }
            }
        }
        catch (Exception error) when (error is IOException or JsonException)
        {
            MyLogger.logger.Error(error, "Mercado Libre: no se pudo resolver el movimiento {Id} de {Alias}", id, alias);
        }

        if (resuelto != null)
        {
            Mandar(alias, new MercadoLibreEnVivoDTO { Tipo = "resuelto", Actividad = resuelto });
        }
    }

    /// <summary>
    /// Avisa a los oyentes abiertos para que vuelvan a pedir el estado.
    /// </summary>
    public void AvisarEstado(string alias) =>
        Mandar(alias, new MercadoLibreEnVivoDTO { Tipo = "estado" });

    /// <summary>
    /// Arranca un trabajo para el alias y lo avisa a los oyentes. Si ya hay uno en curso
    /// no lo pisa y contesta <c>false</c>.
    /// </summary>
    public bool EmpezarTrabajo(string alias, string que, int total)
    {
        var trabajo = new MercadoLibreTrabajoDTO { Que = que, Total = total };
        // TryAdd makes the check and the insert a single atomic step, so two concurrent starts
        // cannot both win.
        if (!_trabajos.TryAdd(alias, trabajo))
        {
            return false;
        }

        Mandar(alias, new MercadoLibreEnVivoDTO { Tipo = "trabajo", Trabajo = trabajo });
        return true;
    }

    /// <summary>
    /// Avanza los hechos (y, opcionalmente, el total y el qué) del trabajo en curso y lo avisa.
    /// Si ya no hay nada en curso no hace nada.
    /// </summary>
    public void AvanzarTrabajo(string alias, int hechos, int? total = null, string? que = null)
    {
        if (!_trabajos.TryGetValue(alias, out MercadoLibreTrabajoDTO? trabajo))
        {
            return;
        }

        // The shared DTO is changed in place without locking, so a listener may read it while it
        // is being updated.
        trabajo.Hechos = hechos;
        if (total != null)
        {
            trabajo.Total = total.Value;
        }

        if (que != null)
        {
            trabajo.Que = que;
        }

        Mandar(alias, new MercadoLibreEnVivoDTO { Tipo = "trabajo", Trabajo = trabajo });
    }

    /// <summary>
    /// Cierra el trabajo en curso con su mensaje y lo avisa. Si ya no está no hace nada.
    /// </summary>
    public void TerminarTrabajo(string alias, string mensaje, bool conFallas)
    {
        // The job is removed before being marked finished, so Trabajo already returns null when
        // the final notice goes out.
        if (!_trabajos.TryRemove(alias, out MercadoLibreTrabajoDTO? trabajo))
        {
            return;
        }

        trabajo.Terminado = true;
        trabajo.Mensaje = mensaje;
        trabajo.ConFallas = conFallas;
        Mandar(alias, new MercadoLibreEnVivoDTO { Tipo = "trabajo", Trabajo = trabajo });
    }

    /// <summary>
    /// El trabajo que está en curso, si hay uno.
    /// </summary>
    public MercadoLibreTrabajoDTO? Trabajo(string alias) =>
        _trabajos.GetValueOrDefault(alias);

    /// <summary>
    /// Apunta que el correo a <paramref name="alias"/> acaba de mandarse, para no repetirlo
    /// en los próximos minutos.
    /// </summary>
    public void AnotarAviso(string alias) => _ultimoAviso[alias] = DateTime.Now;

    /// <summary>
    /// Cuándo fue el último aviso por correo de <paramref name="alias"/>; <c>null</c> si no
    /// hubo en este proceso todavía.
    /// </summary>
    public DateTime? UltimoAviso(string alias) =>
        _ultimoAviso.TryGetValue(alias, out DateTime cuando) ? cuando : null;

    /// <summary>
    /// La actividad de un día, lo más reciente primero. La lista llega vacía si ese día no hay archivo.
    /// </summary>
    public MercadoLibreActividadListaDTO Listar(string alias, DateTime dia)
    {
        var resultado = new MercadoLibreActividadListaDTO();
        string archivo = Path.Combine(_raiz, NombreSeguro(alias), $"{dia:yyyy-MM-dd}.ndjson");
        // This existence check runs outside the lock; if the file is deleted in between, the read
        // throws an IOException, which is handled below.
        if (!File.Exists(archivo))
        {
            return resultado;
        }

        string[] lineas;
        try
        {
            lock (_lock)
            {
                lineas = File.ReadAllLines(archivo);
            }
        }
        catch (IOException error)
        {
            MyLogger.logger.Error(error, "Mercado Libre: no se pudo leer la actividad de {Alias}", alias);
            return resultado;
        }

        // De abajo hacia arriba: lo más reciente primero. Total y Errores cuentan todo el día;
        // la lista se limita a TopeLista.
        for (int i = lineas.Length - 1; i >= 0; i--)
        {
            MercadoLibreActividadDTO? actividad;
            try
            {
                actividad = JsonSerializer.Deserialize<MercadoLibreActividadDTO>(lineas[i], Json);
            }
            catch (JsonException)
            {
                continue;
            }

            if (actividad == null)
            {
                continue;
            }

            resultado.Total++;
            if (actividad.Resultado == MercadoLibreResultado.Error)
            {
                resultado.Errores++;
            }

            if (resultado.Items.Count < TopeLista)
            {
                resultado.Items.Add(actividad);
            }
        }

        return resultado;
    }

    /// <summary>
    /// Los movimientos de los últimos <paramref name="dias"/> días que pasan el <paramref name="filtro"/>,
    /// del más reciente al más viejo, hasta <paramref name="tope"/>.
    /// </summary>
    public List<MercadoLibreActividadDTO> Historial(
        string alias,
        Func<MercadoLibreActividadDTO, bool> filtro,
        int dias,
        int tope)
    {
        var resultado = new List<MercadoLibreActividadDTO>();
        // Day 0 is today. Example: with dias=3 and tope=10, today is read, then yesterday,
        // stopping once 10 items are collected; each day contributes at most its own 500 newest.
        for (int hace = 0; hace < dias && resultado.Count < tope; hace++)
        {
            resultado.AddRange(
                Listar(alias, DateTime.Today.AddDays(-hace)).Items
                    .Where(filtro)
                    .Take(tope - resultado.Count));
        }

        return resultado;
    }

    /// <summary>Abre un canal para oír los avisos vivos del <paramref name="alias"/>.</summary>
    public (Guid Id, ChannelReader<MercadoLibreEnVivoDTO> Lector) Abrir(string alias)
    {
        var id = Guid.NewGuid();
        // Buffer chico: si el oyente no alcanza a leer se tira lo más viejo en vez de crecer sin tope.
        var canal = Channel.CreateBounded<MercadoLibreEnVivoDTO>(new BoundedChannelOptions(100)
        {
            SingleReader = true,
            FullMode = BoundedChannelFullMode.DropOldest
        });
        // Listener keys ignore case like the other maps; an alias's inner map is never removed,
        // even after its last listener closes.
        _oyentes.GetOrAdd(alias, _ => new ConcurrentDictionary<Guid, Channel<MercadoLibreEnVivoDTO>>())[id] = canal;
        return (id, canal.Reader);
    }

    /// <summary>Cierra el canal de un oyente que se desconectó.</summary>
    public void Cerrar(string alias, Guid id)
    {
        if (_oyentes.TryGetValue(alias, out ConcurrentDictionary<Guid, Channel<MercadoLibreEnVivoDTO>>? mapa) && mapa.TryRemove(id, out Channel<MercadoLibreEnVivoDTO>? canal))
        {
            // Completing the writer ends the reader's loop; if the id is not found, nothing
            // happens.
            canal.Writer.TryComplete();
        }
    }

    /// <summary>
    /// Transmite un aviso a los oyentes del <paramref name="alias"/>, y <b>solo a ellos</b>.
    /// </summary>
    public void Mandar(string alias, MercadoLibreEnVivoDTO mensaje)
    {
        if (!_oyentes.TryGetValue(alias, out ConcurrentDictionary<Guid, Channel<MercadoLibreEnVivoDTO>>? mapa))
        {
            return;
        }

        foreach (Channel<MercadoLibreEnVivoDTO> canal in mapa.Values)
        {
            // On a DropOldest channel, TryWrite does not fail for being full; it fails only after
            // the channel is completed.
            canal.Writer.TryWrite(mensaje);
        }
    }

    /// <summary>La carpeta del alias, creada si no existe.</summary>
    private string Carpeta(string alias)
    {
        string carpeta = Path.Combine(_raiz, NombreSeguro(alias));
        Directory.CreateDirectory(carpeta);
        return carpeta;
    }

    /// <summary>Borra lo que se quede de 90 días atrás, para no ir llenando el disco.</summary>
    private static void Purgar(string carpeta)
    {
        DateTime corte = DateTime.Today.AddDays(-DiasGuardados);
        foreach (string archivo in Directory.GetFiles(carpeta, "*.ndjson"))
        {
            // Files whose names are not yyyy-MM-dd are left in place. Example: on 2024-05-01 the
            // cutoff is 2024-02-01, so files dated 2024-01-31 and earlier are deleted.
            if (DateTime.TryParseExact(Path.GetFileNameWithoutExtension(archivo), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime dia) && dia < corte)
            {
                File.Delete(archivo);
            }
        }
    }

    /// <summary>Nombre de archivo seguro: en minúsculas, sin caracteres inválidos y acotado a 80.</summary>
    internal static string NombreSeguro(string texto)
    {
        string texto2 = texto.Trim().ToLowerInvariant();
        foreach (char invalido in Path.GetInvalidFileNameChars())
        {
            texto2 = texto2.Replace(invalido, '_');
        }

        // This also replaces both slashes, which may not be invalid file name characters on every
        // platform, so an alias cannot reach another folder.
        texto2 = texto2.Replace('/', '_').Replace('\\', '_');
        return texto2.Length <= 80 ? texto2 : texto2[..80];
    }
}
