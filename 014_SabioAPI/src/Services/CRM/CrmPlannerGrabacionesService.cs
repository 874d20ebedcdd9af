using System.Buffers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Comunes;
using SabioAPI.Interfaces.CRM;
using SabioAPI.Services.WhatsApp;
using QuataTia.DTOs.CRM;

namespace SabioAPI.Services.CRM;

/// <summary>
/// Las grabaciones del Planner: los videos de la sala de reuniones. Cada tarea es una carpeta
/// de la empresa y la tarea guarda los datos de cada grabación: nombre, tamaño, tipo y el
/// evento del Calendario con el que se subió.
///
/// La subida es de a pedazos: cada pedazo viaja en su propio pedido y el servidor lo pone en su
/// lugar de un archivo que se arma en la carpeta de subidas; recién cuando están todos el
/// archivo se mueve a la tarea. Cancelar o cerrar el navegador deja la subida a medias en su
/// carpeta y se borra cuando pasan unos días sin que nadie la toque.
/// </summary>
public partial class CrmPlannerGrabacionesService : ServiceErrorBase, ICrmPlannerGrabacionesService
{
    private readonly ICrmPlannerService planner;
    private readonly ICrmPlannerAccesoService acceso;
    private readonly ICrmMediaUrlSigner firmador;
    private readonly IHttpContextAccessor http;
    private readonly IConfiguration configuration;
    private readonly CrmGrabacionesCompresor compresor;
    private readonly CrmGrabacionesTranscriptor transcriptor;
    private readonly CrmGrabacionesAnalista analista;
    private readonly ICrmComercialService comercial;

    /// <summary>cuánto tiene que quedar libre además del archivo mismo, para no llenar el disco</summary>
    private const long MargenDisco = 2L << 30;

    public CrmPlannerGrabacionesService(ICrmPlannerService planner, ICrmPlannerAccesoService acceso,
        ICrmMediaUrlSigner firmador, IHttpContextAccessor http, IConfiguration configuration,
        CrmGrabacionesCompresor compresor, CrmGrabacionesTranscriptor transcriptor,
        CrmGrabacionesAnalista analista, ICrmComercialService comercial)
    {
        this.planner = planner;
        this.acceso = acceso;
        this.firmador = firmador;
        this.http = http;
        this.configuration = configuration;
        this.compresor = compresor;
        this.transcriptor = transcriptor;
        this.analista = analista;
        this.comercial = comercial;
    }

    /// <summary>Si están prendidas las grabaciones en esta empresa: el apagador de la API, la función por empresa y el acceso al Planner.</summary>
    public static bool Habilitadas(IConfiguration configuration, string alias)
        => configuration.GetValue("Settings:Grabaciones:Enabled", true)
           && FuncionesEmpresaHelper.Habilitada(configuration, "Grabaciones", alias)
           && CrmPlannerAccesoService.Habilitado(configuration, alias);

    /// <summary>Si las grabaciones se transcriben: hacen falta las grabaciones y la función.</summary>
    public static bool Transcribe(IConfiguration configuration, string alias)
        => Habilitadas(configuration, alias) && FuncionesEmpresaHelper.Habilitada(configuration, "Transcribir", alias);

    /// <summary>Si las transcripciones se analizan con IA: hacen falta las transcripciones y la función.</summary>
    public static bool Analiza(IConfiguration configuration, string alias)
        => Transcribe(configuration, alias)
           && FuncionesEmpresaHelper.Habilitada(configuration, "AnalizarReuniones", alias);

    /// <summary>El alto máximo de las copias comprimidas y de las miniaturas (0 apaga la compresión).</summary>
    public static int AltoMaximo(IConfiguration configuration)
        => Math.Clamp(configuration.GetValue("Settings:Grabaciones:AltoMaximo", 720), 0, 2160);

    /// <summary>Lo más que puede pesar una grabación.</summary>
    public static long Tope(IConfiguration configuration)
        => Math.Max(1, configuration.GetValue("Settings:Grabaciones:MaxMB", 4096)) * 1024L * 1024L;

    /// <summary>Abre una subida, o reanuda la de la misma persona y el mismo archivo, y devuelve
    /// los pedazos que ya llegaron.</summary>
    public async Task<CrmGrabacionSubidaDTO> IniciarAsync(string alias, CrmGrabacionSubidaPedidoDTO pedido, CancellationToken ct)
    {
        ExigirHabilitadas(alias);
        await acceso.ExigirEditarAsync(alias, pedido.Tarea, ct);

        var nombre = NombreSeguro(pedido.Nombre)
                     ?? throw new InvalidOperationException("El archivo no tiene un nombre válido.");
        if (!CrmGrabaciones.Acepta(nombre))
            throw new InvalidOperationException("Van grabaciones de video o de audio (mp4, mov, webm, mkv, mp3, m4a, wav, ogg…).");
        if (pedido.Bytes <= 0)
            throw new InvalidOperationException("El archivo está vacío.");

        var tope = Tope(configuration);
        if (pedido.Bytes > tope)
            throw new InvalidOperationException($"La grabación pesa {CrmGrabaciones.Tamano(pedido.Bytes)}: el tope es {CrmGrabaciones.Tamano(tope)}.");

        var usuario = Usuario();
        // el mismo archivo de la misma persona en la misma tarea da siempre el mismo id: así se reanuda
        var id = IdDe(alias, usuario, pedido.Tarea, nombre, pedido.BytesOriginal > 0 ? pedido.BytesOriginal : pedido.Bytes, pedido.Modificado);

        // A file with this id already in the task folder but not listed in the task was left by an
        // upload that never got added. It is deleted so the move on completion has a free name.
        var final = RutaFinal(alias, pedido.Tarea, id);
        if (final is not null)
        {
            var extra = await planner.ObtenerAsync(alias, pedido.Tarea, ct);
            if (extra.Grabaciones.Any(g => g.Id == id))
                throw new InvalidOperationException("Esa grabación ya está en la tarea.");

            BorrarArchivo(final); // quedó de una subida que nunca llegó a sumarse a la tarea
        }

        // Every step on one upload id runs under the same per-id lock, so starting, finishing and
        // cancelling never interleave on its folder.
        using (await Turnos.TomarAsync(id, ct))
        {
            // Old uploads of the company are swept here, on each start, while this id's lock is
            // held.
            LimpiarViejas(alias);

            var carpeta = CarpetaSubida(alias, id);
            var anterior = LeerSubida(carpeta);
            // An upload is resumed only if the stored one has the same size and belongs to the
            // same user. Otherwise its folder is thrown away and the upload starts from zero.
            if (anterior is not null && anterior.Pedido.Bytes == pedido.Bytes && anterior.Usuario == usuario)
                return Estado(carpeta, anterior);

            // Whatever was left in the folder, including a half-written `subida.json` or
            // `datos.bin`, is removed before the new upload is laid out.
            BorrarCarpeta(carpeta);
            Directory.CreateDirectory(Path.Combine(carpeta, "partes"));

            // Free space must cover the file plus the 2 GiB margin. For example, a 1 GiB upload
            // needs 3 GiB free. When the space cannot be measured (null), the check is skipped.
            if (EspacioLibre(carpeta) is { } libre && libre < pedido.Bytes + MargenDisco)
            {
                Directory.Delete(carpeta, true);
                MyLogger.logger.Warning("Grabaciones: sin espacio en el disco para {Bytes} bytes ({Alias})", pedido.Bytes, alias);
                throw new InvalidOperationException("No hay espacio en el servidor para esta grabación. Avisale al administrador.");
            }

            // el archivo nace con su tamaño final: cada pedazo se escribe en su lugar
            await using (var datos = new FileStream(Path.Combine(carpeta, "datos.bin"), FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
                datos.SetLength(pedido.Bytes);

            var subida = new CrmPlannerGrabacionesService.Subida
            {
                Id = id,
                Generacion = Guid.NewGuid().ToString("N")[..12],
                Usuario = usuario,
                Pedido = new CrmGrabacionSubidaPedidoDTO
                {
                    Tarea = pedido.Tarea,
                    Evento = pedido.Evento > 0 ? pedido.Evento : null,
                    EventoTitulo = Recortar(pedido.EventoTitulo, 120),
                    Nombre = nombre,
                    Bytes = pedido.Bytes,
                    Tipo = Recortar(pedido.Tipo, 100),
                    Modificado = pedido.Modificado,
                    Duracion = Math.Max(0, pedido.Duracion),
                    Comprimida = pedido.Comprimida,
                    BytesOriginal = pedido.Comprimida ? Math.Max(pedido.BytesOriginal, pedido.Bytes) : 0
                },
                Creada = DateTime.Now
            };
            await File.WriteAllTextAsync(Path.Combine(carpeta, "subida.json"), JsonSerializer.Serialize(subida, Json), ct);
            return Estado(carpeta, subida);
        }
    }

    /// <summary>Guarda un pedazo en su lugar del archivo a medias; si ya estaba, se reescribe.</summary>
    public async Task GuardarParteAsync(string alias, string id, string generacion, int indice, Stream contenido, CancellationToken ct)
    {
        var (carpeta, subida) = SubidaPropia(alias, id, generacion);
        var bytes = subida.Pedido.Bytes;
        if (indice < 0 || indice >= CrmGrabaciones.Partes(bytes))
            throw new InvalidOperationException("Esa parte no es de esta grabación.");

        var largo = CrmGrabaciones.LargoParte(bytes, indice);
        // One byte more than the part is rented so that a body longer than the part can be told
        // apart from one of exactly the right length.
        var buffer = ArrayPool<byte>.Shared.Rent(largo + 1);
        try
        {
            // se lee un byte de más para darse cuenta si la parte vino más larga de lo que debía
            var leidos = 0;
            int n;
            // The loop stops as soon as more than `largo` bytes have arrived, so an oversized body
            // is never read to its end. The check below then rejects both short and long parts.
            while (leidos <= largo && (n = await contenido.ReadAsync(buffer.AsMemory(leidos, largo + 1 - leidos), ct)) > 0)
                leidos += n;

            if (leidos != largo)
                throw new InvalidOperationException($"La parte {indice + 1} llegó incompleta.");

            // las partes son de 8 MB: la posición en el archivo sale del índice
            using (var archivo = File.OpenHandle(Path.Combine(carpeta, "datos.bin"), FileMode.Open, FileAccess.Write, FileShare.ReadWrite, FileOptions.Asynchronous))
                await RandomAccess.WriteAsync(archivo, buffer.AsMemory(0, largo), indice * (8L << 20), ct);

            // The empty marker is written only after the data is on disk. `Estado` counts parts by
            // these markers, so a part that failed halfway is not reported as received and gets
            // sent again.
            await File.WriteAllBytesAsync(Path.Combine(carpeta, "partes", indice.ToString()), Array.Empty<byte>(), ct);
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    /// <summary>Cierra la subida: mueve el archivo a la tarea, con sus pedazos de audio si los
    /// hay, y suma la grabación a la tarea.</summary>
    public async Task<CrmPlannerExtraDTO> TerminarAsync(string alias, string id, CancellationToken ct)
    {
        ExigirHabilitadas(alias);

        // A missing upload folder can mean a retry of a completion that already succeeded. In that
        // case the task that holds the recording is returned instead of an error.
        if (!IdValido(id) || LeerSubida(CarpetaSubida(alias, id)) is null)
        {
            // un reintento de una subida que ya terminó: la grabación ya está en su tarea
            if (IdValido(id) && TareaDeGrabacion(alias, id) is { } numero
                && await planner.ObtenerAsync(alias, numero, ct) is { } hecha
                && hecha.Grabaciones.Any(g => g.Id == id))
                return hecha;

            throw new KeyNotFoundException("La subida ya no está: elegí el archivo de nuevo.");
        }

        // Ownership and the enabled switch are checked again here, outside the lock. The part
        // count is then taken inside the lock.
        var (carpeta, subida) = SubidaPropia(alias, id);
        using (await Turnos.TomarAsync(id, ct))
        {
            var estado = Estado(carpeta, subida);
            var faltan = estado.Partes - estado.Recibidas.Count;
            if (faltan > 0)
                throw new InvalidOperationException(faltan == 1 ? "Falta una parte de la grabación." : $"Faltan {faltan} partes de la grabación.");

            var pedido = subida.Pedido;
            // Edit access is checked against the task stored with the upload, not one sent on
            // completion.
            await acceso.ExigirEditarAsync(alias, pedido.Tarea, ct);

            var transcribe = Transcribe(configuration, alias);
            var destino = Path.Combine(CarpetaTarea(alias, pedido.Tarea), id + Path.GetExtension(pedido.Nombre).ToLowerInvariant());
            var carpetaAudio = CarpetaAudio(alias, pedido.Tarea, id);
            Directory.CreateDirectory(Path.GetDirectoryName(destino)!);
            // The file is moved before the recording is added to the task. If adding fails, the
            // catch below moves it back so the upload stays complete and can be finished again.
            File.Move(Path.Combine(carpeta, "datos.bin"), destino);

            var conAudios = false;
            var audios = Path.Combine(carpeta, "audio");
            // Browser audio chunks are kept only when transcription is on. A failed move is only
            // logged, and then transcription depends on the server being able to extract audio
            // itself.
            if (transcribe && Directory.Exists(audios) && Directory.EnumerateFiles(audios).Any())
            {
                try
                {
                    BorrarCarpeta(carpetaAudio);
                    Directory.CreateDirectory(Path.GetDirectoryName(carpetaAudio)!);
                    Directory.Move(audios, carpetaAudio);
                    conAudios = true;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    MyLogger.logger.Warning(ex, "Grabaciones: no se pudieron mover los pedazos de audio de {Id} ({Alias})", id, alias);
                }
            }

            // Recordings already compressed in the browser are not queued for compression again.
            var comprimir = !pedido.Comprimida && compresor.Comprime;
            CrmPlannerExtraDTO extra;
            try
            {
                extra = await planner.SumarGrabacionAsync(alias, pedido.Tarea, new CrmPlannerGrabacionDTO
                {
                    Id = id,
                    Nombre = pedido.Nombre,
                    Bytes = pedido.Bytes,
                    Tipo = string.IsNullOrWhiteSpace(pedido.Tipo) ? TipoDe(destino) : pedido.Tipo,
                    Duracion = pedido.Duracion,
                    Evento = pedido.Evento,
                    EventoTitulo = pedido.EventoTitulo,
                    Optimizando = comprimir,
                    BytesOriginal = pedido.Comprimida && pedido.BytesOriginal > pedido.Bytes ? pedido.BytesOriginal : 0,
                    Transcripcion = 0,
                    ParaTranscribir = transcribe && (conAudios || compresor.PuedeSacarAudio)
                }, ct);
            }
            catch
            {
                // la subida vuelve a quedar como estaba para poder reintentar
                File.Move(destino, Path.Combine(carpeta, "datos.bin"));
                // Audio is moved back only if it was moved, so a retry finds the upload as it was.
                if (conAudios)
                    Directory.Move(carpetaAudio, audios);
                throw;
            }

            // The upload folder is removed only after the recording is in the task.
            BorrarCarpeta(carpeta);
            if (comprimir)
                compresor.Encolar(alias, pedido.Tarea, id, true, false);

            return extra;
        }
    }

    /// <summary>Cancela la subida en curso y borra lo que ya llegó.</summary>
    public async Task CancelarAsync(string alias, string id, CancellationToken ct)
    {
        var (carpeta, _) = SubidaPropia(alias, id);
        using (await Turnos.TomarAsync(id, ct))
            BorrarCarpeta(carpeta);
    }

    /// <summary>La dirección firmada para ver una grabación de la tarea.</summary>
    public async Task<CrmGrabacionUrlDTO> UrlAsync(string alias, int tarea, string id, CancellationToken ct)
    {
        await acceso.ExigirUsarAsync(alias, ct);

        var extra = await planner.ObtenerAsync(alias, tarea, ct);
        // A signed link is given only when the task lists the recording and its file is on disk.
        if (extra.Grabaciones.All(g => g.Id != id) || RutaFinal(alias, tarea, id) is null)
            throw new KeyNotFoundException("La grabación ya no está.");

        return new CrmGrabacionUrlDTO { Url = firmador.Firmar($"/crm/planner/tareas/{tarea}/grabaciones/{id}/ver", alias) };
    }

    /// <summary>La grabación de una tarea por su id, con su tipo.</summary>
    public static (string Ruta, string Tipo)? Archivo(string alias, int tarea, string id)
    {
        var ruta = RutaFinal(alias, tarea, id);
        return ruta is null ? null : (ruta, TipoDe(ruta));
    }

    /// <summary>Quita una grabación de la tarea y borra su archivo y lo que se le sacó.</summary>
    public async Task<CrmPlannerExtraDTO?> QuitarAsync(string alias, int tarea, string id, CancellationToken ct)
    {
        // The task entry is removed first. Derived files and the recording itself are then
        // deleted, and a failed delete is only logged.
        var (extra, _) = await planner.QuitarGrabacionAsync(alias, tarea, id, ct);

        BorrarDerivados(alias, tarea, id);

        var ruta = RutaFinal(alias, tarea, id);
        if (ruta is not null)
            BorrarArchivo(ruta);

        return extra;
    }

    /// <summary>Guarda un pedazo del audio de una subida en curso, para la transcripción.</summary>
    public async Task GuardarAudioAsync(string alias, string id, string generacion, int indice,
        string? tipo, Stream contenido, CancellationToken ct)
    {
        var (carpeta, subida) = SubidaPropia(alias, id, generacion);
        // cada pedazo de audio cubre tres minutos de la grabación
        if (indice < 0 || indice >= 240 || (subida.Pedido.Duracion > 0 && indice > subida.Pedido.Duracion / 180 + 1))
            throw new InvalidOperationException("Ese pedazo de audio no es de esta grabación.");

        // Only the part of the content type before any `;` counts, so `audio/webm;codecs=opus`
        // maps to `.webm`.
        var extension = (tipo ?? string.Empty).Split(';')[0].Trim().ToLowerInvariant() switch
        {
            "audio/mp4" or "audio/m4a" or "audio/aac" => ".m4a",
            "audio/webm" => ".webm",
            "audio/ogg" => ".ogg",
            "audio/mpeg" => ".mp3",
            _ => throw new InvalidOperationException("El audio tiene que ser m4a, webm, ogg o mp3.")
        };

        var desalohada = Path.Combine(carpeta, "audio");
        Directory.CreateDirectory(desalohada);
        // A resent chunk may come with another extension, so every file with its index is removed
        // first. Otherwise two files would exist for one chunk.
        foreach (var viejo in Directory.EnumerateFiles(desalohada, $"{indice:000}.*"))
            File.Delete(viejo); // el mismo pedazo puede traer otra extensión

        var destino = Path.Combine(desalohada, $"{indice:000}{extension}");
        long total = 0;
        await using (var archivo = new FileStream(destino, FileMode.Create, FileAccess.Write))
        {
            var buffer = new byte[80 * 1024];

            int leidos;
            while ((leidos = await contenido.ReadAsync(buffer, ct)) > 0)
            {
                total += leidos;
                // Reading stops once the total passes 24 MiB (25165824 bytes), and the last block
                // read is not written.
                if (total > 24L * 1024 * 1024)
                    break;

                await archivo.WriteAsync(buffer.AsMemory(0, leidos), ct);
            }
        }

        // Empty or oversized chunks are deleted, so a later completion never moves them with the
        // recording.
        if (total > 24L * 1024 * 1024 || total <= 0)
        {
            File.Delete(destino);
            throw new InvalidOperationException("El pedazo de audio llegó vacío o es demasiado grande.");
        }
    }

    /// <summary>La transcripción de una grabación ya transcripta.</summary>
    public async Task<CrmGrabacionTranscripcionDTO> TranscripcionAsync(string alias, int tarea, string id, CancellationToken ct)
    {
        await acceso.ExigirUsarAsync(alias, ct);

        var extra = await planner.ObtenerAsync(alias, tarea, ct);
        if (extra.Grabaciones.All(g => g.Id != id) || !IdValido(id))
            throw new KeyNotFoundException("La grabación ya no está.");

        var ruta = RutaTranscripcion(alias, tarea, id);
        if (!File.Exists(ruta))
            throw new KeyNotFoundException("Esta grabación todavía no tiene transcripción.");

        return JsonSerializer.Deserialize<CrmGrabacionTranscripcionDTO>(await File.ReadAllTextAsync(ruta, ct), Json)
               ?? new CrmGrabacionTranscripcionDTO();
    }

    /// <summary>Enciende la transcripción de una grabación desde el CRM.</summary>
    public async Task<CrmPlannerExtraDTO> TranscribirAsync(string alias, int tarea, string id, CancellationToken ct)
    {
        if (!Transcribe(configuration, alias))
            throw new UnauthorizedAccessException("Las transcripciones no están habilitadas en esta empresa.");

        await acceso.ExigirEditarAsync(alias, tarea, ct);

        if (!IdValido(id) || RutaFinal(alias, tarea, id) is null)
            throw new KeyNotFoundException("La grabación ya no está.");

        var conAudios = Directory.Exists(CarpetaAudio(alias, tarea, id))
                        && Directory.EnumerateFiles(CarpetaAudio(alias, tarea, id)).Any();
        if (!conAudios && !compresor.PuedeSacarAudio)
            throw new InvalidOperationException("No están los pedazos de audio y el servidor no tiene ffmpeg para sacarlos: volvé a subir la grabación desde la tarea.");

        // 1 = transcribiendo, 2 = lista; una transcripción trabada se puede volver a pedir
        var reintenta = false;
        // The transcription state is 0 = none, 1 = transcribing and 2 = ready. A request is
        // refused when the state is 2, or when it is 1 and has not been stuck long enough.
        // Otherwise the state is reset and the start time is stamped.
        await planner.ActualizarGrabacionAsync(alias, tarea, id, g =>
        {
            if (g.Transcripcion == 2
                || (g.Transcripcion == 1 && !CrmGrabaciones.EstaTrabado(g.TranscripcionDesde)))
                return null;

            reintenta = true;
            g.Transcripcion = 1;
            g.TranscripcionError = null;
            g.TranscripcionDesde = DateTime.Now; // marca el inicio para distinguir un pedido trabado de uno vivo
            return null;
        }, ct);
        if (!reintenta)
            throw new InvalidOperationException("La grabación ya está transcripta o se está transcribiendo.");
        await AnotarActividadAsync(alias, tarea, id, "pidió la transcripción", ct);

        // With audio chunks on disk, transcription is queued directly. Without them, the
        // compressor is asked only to extract the audio.
        if (conAudios)
            transcriptor.Encolar(alias, tarea, id);
        else
            compresor.Encolar(alias, tarea, id, false, true);

        return await planner.ObtenerAsync(alias, tarea, ct); // el estado nuevo al CRM
    }

    /// <summary>El análisis de una reunión ya analizada.</summary>
    public async Task<CrmGrabacionAnalisisDTO> AnalisisAsync(string alias, int tarea, string id, CancellationToken ct)
    {
        await acceso.ExigirUsarAsync(alias, ct);
        await ExigirGrabacionAsync(alias, tarea, id, ct);

        return await LeerAnalisisAsync(alias, tarea, id, ct)
               ?? throw new KeyNotFoundException("Esta reunión todavía no está analizada.");
    }

    /// <summary>Enciende el análisis de una reunión ya transcripta.</summary>
    public async Task<CrmPlannerExtraDTO> AnalizarAsync(string alias, int tarea, string id, CancellationToken ct)
    {
        if (!Analiza(configuration, alias))
            throw new UnauthorizedAccessException("El análisis de las reuniones no está habilitado en esta empresa.");

        await acceso.ExigirEditarAsync(alias, tarea, ct);
        await ExigirGrabacionAsync(alias, tarea, id, ct);

        // Analysis needs the transcription file on disk, whatever state the task entry shows.
        if (!File.Exists(RutaTranscripcion(alias, tarea, id)))
            throw new InvalidOperationException("La reunión todavía no está transcripta.");

        // 1 = analizando, 2 = analizada
        var reintenta = false;
        // Same rule as for transcription: only a missing, failed or stuck analysis is started
        // again.
        await planner.ActualizarGrabacionAsync(alias, tarea, id, g =>
        {
            if (g.Analisis == 2
                || (g.Analisis == 1 && !CrmGrabaciones.EstaTrabado(g.AnalisisDesde)))
                return null;

            reintenta = true;
            g.Analisis = 1;
            g.AnalisisError = null;
            g.AnalisisDesde = DateTime.Now;
            return null;
        }, ct);
        if (!reintenta)
            throw new InvalidOperationException("La reunión ya está analizada o se está analizando.");

        await AnotarActividadAsync(alias, tarea, id, "pidió el análisis con IA", ct);
        analista.Encolar(alias, tarea, id);
        return await planner.ObtenerAsync(alias, tarea, ct);
    }

    /// <summary>
    /// Aplica una propuesta del análisis: crea la tarea en la venta, le corre la etapa al lead o
    /// le cambia el vencimiento o el responsable a una tarea que ya hay.
    /// </summary>
    public async Task<CrmGrabacionAnalisisDTO?> AplicarPropuestaAsync(string alias, int tarea, string id, string propuesta, CancellationToken ct)
    {
        await acceso.ExigirEditarAsync(alias, tarea, ct);
        await ExigirGrabacionAsync(alias, tarea, id, ct);

        var cerrado = RutaAnalisis(alias, tarea, id);
        // The lock is keyed by the analysis file path and is also taken by discarding. Two people
        // resolving the same proposal therefore run one after the other, and the second sees it
        // already resolved.
        using var turno = await TurnosAnalisis.TomarAsync(cerrado, ct);
        var (analisis, candidato) = await PropuestaPendienteAsync(alias, tarea, id, propuesta, ct);

        var extra = await planner.ObtenerAsync(alias, tarea, ct);
        var grabacion = extra.Grabaciones.FirstOrDefault(g => g.Id == id);
        var reunion = grabacion is null ? "la reunión"
            : string.IsNullOrWhiteSpace(grabacion.EventoTitulo) ? grabacion.Nombre : grabacion.EventoTitulo;

        switch (candidato.Tipo)
        {
            case "nueva":
            {
                // la tarea nueva nace en la venta de la reunión, en su primera etapa; la
                // responsable es la que trae la propuesta o, si no, quien la aprobó
                var origen = await comercial.ObtenerAsync(alias, tarea, ct)
                             ?? throw new KeyNotFoundException("La tarea de la reunión ya no está.");
                var catalogos = await comercial.ObtenerCatalogosAsync(alias, ct);
                var permisos = await acceso.PermisosAsync(alias, ct);
                // The assignee is the one in the proposal, or else the user's CRM assignee, or
                // else the session user id negated.
                var responsable = candidato.Responsable != 0 ? candidato.Responsable
                    : permisos.Responsable > 0 ? permisos.Responsable
                    : -permisos.Usuario;
                // `Trim` drops the leading line breaks when the proposal has no description.
                var comentario = $"{candidato.Descripcion}\n\nSalió de la reunión «{reunion}» (minuto {CrmGrabaciones.Marca(candidato.Segundo)}).".Trim();
                var creada = await comercial.CrearAsync(alias,
                    new CrmOportunidadGuardarDTO
                    {
                        Tipo = origen.Tipo,
                        Cuenta = origen.Cuenta,
                        Estado = CrmEtapas.Primera(catalogos, origen.Tipo),
                        Responsable = responsable,
                        Problema = CrmPlanner.Unir(candidato.Titulo ?? "Tarea de la reunión", comentario),
                        Vencimiento = candidato.Vencimiento
                    }, ct);
                candidato.TareaCreada = creada.Numero;
                break;
            }
            case "etapa":
                await comercial.CambiarEstadoAsync(alias, candidato.Tarea, candidato.Etapa!, ct);
                break;
            case "vencimiento":
            case "responsable":
            {
                var existente = await comercial.ObtenerAsync(alias, candidato.Tarea, ct)
                                ?? throw new KeyNotFoundException($"La tarea #{candidato.Tarea} ya no está.");

                // Completed tasks are not changed by a proposal.
                if (existente.Realizada is not null)
                    throw new InvalidOperationException($"La tarea #{candidato.Tarea} ya está completada.");

                // la tarea conserva todos sus datos, con el campo de la propuesta cambiado
                var corregida = new CrmOportunidadGuardarDTO
                {
                    Tipo = existente.Tipo,
                    Cuenta = existente.Cuenta,
                    Estado = existente.Estado,
                    Responsable = candidato.Tipo == "responsable" ? candidato.Responsable : existente.Responsable,
                    Motivo = existente.Motivo,
                    Problema = existente.Problema,
                    Solucion = existente.Solucion, FechaAlta = existente.FechaAlta, Vencimiento = candidato.Tipo == "vencimiento" ? candidato.Vencimiento : existente.Vencimiento,
                    Realizada = existente.Realizada, Pago = existente.Pago
                };
                await comercial.ModificarAsync(alias, candidato.Tarea, corregida, ct);
                break;
            }
            default:
                throw new InvalidOperationException("Esa propuesta no se puede aplicar.");
        }

        // lo aplicado en la venta ya no se deshace: la propuesta se marca aunque se cancele el pedido
        return await ResolverAsync(alias, tarea, id, analisis, candidato, 1, CancellationToken.None);
    }

    /// <summary>Descarta la propuesta del análisis sin tocar la venta.</summary>
    public async Task<CrmGrabacionAnalisisDTO?> DescartarPropuestaAsync(string alias, int tarea, string id, string propuesta, CancellationToken ct)
    {
        await acceso.ExigirEditarAsync(alias, tarea, ct);
        await ExigirGrabacionAsync(alias, tarea, id, ct);

        using var turno = await TurnosAnalisis.TomarAsync(RutaAnalisis(alias, tarea, id), ct);
        var (analisis, candidato) = await PropuestaPendienteAsync(alias, tarea, id, propuesta, ct);

        return await ResolverAsync(alias, tarea, id, analisis, candidato, 2, ct);
    }

    /// <summary>El análisis y la propuesta pendiente que se está tratando.</summary>
    private async Task<(CrmGrabacionAnalisisDTO Analisis, CrmGrabacionPropuestaDTO Propuesta)> PropuestaPendienteAsync(
        string alias, int tarea, string id, string propuesta, CancellationToken ct)
    {
        var analisis = await LeerAnalisisAsync(alias, tarea, id, ct)
                       ?? throw new KeyNotFoundException("Esta reunión no tiene análisis.");

        var candidato = analisis.Propuestas.FirstOrDefault(p => p.Id == propuesta)
                        ?? throw new KeyNotFoundException("Esa propuesta ya no está.");

        // 0 = pendiente, 1 = aprobada, 2 = descartada
        if (candidato.Estado != 0)
            throw new InvalidOperationException($"Esa propuesta ya la {(candidato.Estado == 1 ? "aprobó" : "descartó")} {candidato.ResueltaPor ?? "otra persona"}.");

        return (analisis, candidato);
    }

    /// <summary>Marca la propuesta como resuelta, guarda el análisis y actualiza cuántas quedan pendientes.</summary>
    private async Task<CrmGrabacionAnalisisDTO?> ResolverAsync(string alias, int tarea, string id, CrmGrabacionAnalisisDTO analisis,
        CrmGrabacionPropuestaDTO candidato, int estado, CancellationToken ct)
    {
        candidato.Estado = estado;
        // When the session has no user name, the proposal is marked as resolved by "Alguien".
        candidato.ResueltaPor = http.HttpContext?.User.FindFirst("User")?.Value?.Trim() is { Length: > 0 } nombre
            ? nombre : "Alguien";
        await EscribirJsonAsync(RutaAnalisis(alias, tarea, id), analisis, ct);
        // The pending count is taken from the file just written, so the task always shows the
        // count that was saved.
        var pendientes = analisis.Propuestas.Count(p => p.Estado == 0);
        await planner.ActualizarGrabacionAsync(alias, tarea, id, g => { g.PropuestasPendientes = pendientes; return null; }, ct);
        return analisis;
    }

    public static async Task EscribirJsonAsync<T>(string ruta, T valor, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ruta)!);
        // The JSON is written to a `.tmp` file and then moved over the target, so readers never
        // see half a file.
        var temporal = ruta + ".tmp";
        await File.WriteAllTextAsync(temporal, JsonSerializer.Serialize(valor, JsonArchivos), ct);
        File.Move(temporal, ruta, true);
    }

    /// <summary>Anota en la actividad de la tarea quién pidió la transcripción o el análisis.</summary>
    private async Task AnotarActividadAsync(string alias, int tarea, string id, string que, CancellationToken ct)
    {
        var extra = await planner.ObtenerAsync(alias, tarea, ct);
        var nombre = extra.Grabaciones.FirstOrDefault(g => g.Id == id)?.Nombre ?? "la grabación";
        await planner.AnotarAsync(alias, tarea, que + " de " + nombre, ct);
    }

    /// <summary>El análisis guardado de una reunión, o null si todavía no hay.</summary>
    private static async Task<CrmGrabacionAnalisisDTO?> LeerAnalisisAsync(string alias, int tarea, string id, CancellationToken ct)
    {
        var ruta = RutaAnalisis(alias, tarea, id);
        return File.Exists(ruta)
            ? JsonSerializer.Deserialize<CrmGrabacionAnalisisDTO>(await File.ReadAllTextAsync(ruta, ct), JsonArchivos)
            : null;
    }

    private async Task ExigirGrabacionAsync(string alias, int tarea, string id, CancellationToken ct)
    {
        if (!IdValido(id) || (await planner.ObtenerAsync(alias, tarea, ct)).Grabaciones.All(g => g.Id != id))
            throw new KeyNotFoundException("La grabación ya no está.");
    }

    /// <summary>
    /// Las tareas de un alias que tienen alguna transcripción guardada.
    /// </summary>
    public static List<int> TareasConTranscripcion(string alias)
    {
        // Task folders whose names are not positive numbers, such as `_subidas`, are skipped.
        var raiz = Path.Combine(Raiz, Seguro(alias));
        if (!Directory.Exists(raiz))
            return [];

        try
        {
            var tareas = Directory.EnumerateDirectories(raiz)
                .Where(d => Directory.Exists(Path.Combine(d, "_transcripciones"))
                            && Directory.EnumerateFiles(Path.Combine(d, "_transcripciones"), "*.json").Any())
                .Select(d => int.TryParse(Path.GetFileName(d), out var numero) ? numero : 0)
                .Where(n => n > 0)
                .ToList();
            return tareas;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MyLogger.logger.Warning(ex, "Grabaciones: no se pudieron leer las carpetas de {Alias}", alias);
            return [];
        }
    }

    /// <summary>Dónde queda el análisis de una reunión, en la carpeta de su tarea.</summary>
    public static string RutaAnalisis(string alias, int tarea, string id)
        => Path.Combine(CarpetaTarea(alias, tarea), "_analisis", id + ".json");

    /// <summary>La carpeta de los pedazos de audio de una grabación.</summary>
    public static string CarpetaAudio(string alias, int tarea, string id)
        => Path.Combine(CarpetaTarea(alias, tarea), "_audio", id);

    /// <summary>Dónde queda la transcripción de una grabación, en la carpeta de su tarea.</summary>
    public static string RutaTranscripcion(string alias, int tarea, string id)
        => Path.Combine(CarpetaTarea(alias, tarea), "_transcripciones", id + ".json");

    /// <summary>Lo derivado de una grabación: los pedazos de audio, la transcripción y el análisis.</summary>
    private static void BorrarDerivados(string alias, int tarea, string id)
    {
        // An invalid id returns early, so no path is built from client text.
        if (!IdValido(id))
            return;

        BorrarCarpeta(CarpetaAudio(alias, tarea, id));
        BorrarArchivo(RutaTranscripcion(alias, tarea, id));
        BorrarArchivo(RutaAnalisis(alias, tarea, id));
    }

    /// <summary>La carpeta de las grabaciones de todas las empresas.</summary>
    private static string Raiz
        => Path.Combine(FuncionesComunes.PUBLIC_PATH, "grabaciones");

    /// <summary>La carpeta de una tarea de una empresa: grabaciones/{alias}/{número}/.</summary>
    private static string CarpetaTarea(string alias, int tarea)
        => Path.Combine(Raiz, Seguro(alias), tarea.ToString());

    /// <summary>Borra la carpeta de una tarea entera, cuando se borra la tarea.</summary>
    internal static void BorrarDeTarea(string alias, int tarea)
        => BorrarCarpeta(CarpetaTarea(alias, tarea));

    /// <summary>La carpeta donde se arma una subida a medias de una empresa.</summary>
    private static string CarpetaSubida(string alias, string id)
        => Path.Combine(Raiz, Seguro(alias), "_subidas", id);

    /// <summary>
    /// The recording is the first file named after the id with any extension, since the extension
    /// comes from the uploaded name. Null for non-positive tasks, invalid ids or a missing folder.
    /// </summary>
    private static string? RutaFinal(string alias, int tarea, string id)
    {
        if (tarea <= 0 || !IdValido(id)) return null;
        var carpeta = CarpetaTarea(alias, tarea);
        if (!Directory.Exists(carpeta)) return null;
        return Directory.EnumerateFiles(carpeta, id + ".*").FirstOrDefault();
    }

    /// <summary>La subida en curso de la persona de la sesión; falla si no está, si es de otra
    /// persona o si se empezó de nuevo en otro lado.</summary>
    private (string Carpeta, CrmPlannerGrabacionesService.Subida Subida) SubidaPropia(string alias, string id, string? generacion = null)
    {
        // Every call on an upload checks the switch, the id format, the owner and, when given, the
        // generation.
        ExigirHabilitadas(alias);
        if (!IdValido(id))
            throw new KeyNotFoundException("La subida ya no está: elegí el archivo de nuevo.");

        var carpeta = CarpetaSubida(alias, id);
        var subida = LeerSubida(carpeta) ?? throw new KeyNotFoundException("La subida ya no está: elegí el archivo de nuevo.");
        if (subida.Usuario != Usuario())
            throw new UnauthorizedAccessException("Esa subida es de otra persona.");
        if (generacion is not null && !string.Equals(generacion, subida.Generacion, StringComparison.Ordinal))
            throw new KeyNotFoundException("La subida se empezó de nuevo en otra pestaña: elegí el archivo de nuevo.");

        return (carpeta, subida);
    }

    /// <summary>El número de la tarea en la que ya está una grabación, si está en alguna.</summary>
    private static int? TareaDeGrabacion(string alias, string id)
    {
        var raiz = Path.Combine(Raiz, Seguro(alias));
        if (!Directory.Exists(raiz))
            return null;

        // Only folders named with a number are tasks. The first one holding a file with the id
        // wins.
        foreach (var carpeta in Directory.EnumerateDirectories(raiz))
        {
            if (int.TryParse(Path.GetFileName(carpeta), out var numero)
                && Directory.EnumerateFiles(carpeta, id + ".*").Any())
                return numero;
        }
        return null;
    }

    /// <summary>La subida que está en disco, o null si no hay una.</summary>
    private static CrmPlannerGrabacionesService.Subida? LeerSubida(string carpeta)
    {
        var subida = Path.Combine(carpeta, "subida.json");
        // Without `datos.bin` an upload counts as missing even if its JSON is there. An unreadable
        // JSON is logged and treated as missing too.
        if (!File.Exists(subida) || !File.Exists(Path.Combine(carpeta, "datos.bin")))
            return null;

        try
        {
            return JsonSerializer.Deserialize<CrmPlannerGrabacionesService.Subida>(File.ReadAllText(subida), Json);
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            MyLogger.logger.Warning(ex, "Grabaciones: subida ilegible en {Carpeta}", carpeta);
            return null;
        }
    }

    /// <summary>Cuántas partes tiene una subida y cuáles ya están en la carpeta.</summary>
    private static CrmGrabacionSubidaDTO Estado(string carpeta, CrmPlannerGrabacionesService.Subida subida)
    {
        var partes = CrmGrabaciones.Partes(subida.Pedido.Bytes);
        // Marker names that are not numbers, or are out of range for this size, are ignored.
        var recibidas = Directory.EnumerateFiles(Path.Combine(carpeta, "partes"))
            .Select(f => int.TryParse(Path.GetFileName(f), out var i) ? i : -1)
            .Where(i => i >= 0 && i < partes)
            .Order()
            .ToList();
        return new CrmGrabacionSubidaDTO { Id = subida.Id, Generacion = subida.Generacion, Partes = partes, Recibidas = recibidas };
    }

    /// <summary>Borra las subidas de la empresa que nadie tocó en los últimos días.</summary>
    private static void LimpiarViejas(string alias)
    {
        var raiz = Path.Combine(Raiz, Seguro(alias), "_subidas");
        if (!Directory.Exists(raiz))
            return;

        foreach (var carpeta in new DirectoryInfo(raiz).EnumerateDirectories())
        {
            // Activity is the newest write of any file inside the folder, or the folder itself
            // when empty. Uploads idle for more than three days are deleted.
            var actividad = carpeta.EnumerateFileSystemInfos("*", SearchOption.AllDirectories)
                                .Select(f => f.LastWriteTimeUtc)
                                .DefaultIfEmpty(carpeta.LastWriteTimeUtc)
                                .Max();
            if (DateTime.UtcNow - actividad > VidaSubida)
                BorrarCarpeta(carpeta.FullName);
        }
    }

    private static void BorrarArchivo(string ruta)
    {
        try
        {
            if (File.Exists(ruta))
                File.Delete(ruta);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MyLogger.logger.Warning(ex, "Grabaciones: no se pudo borrar {Ruta}", ruta);
        }
    }

    private static void BorrarCarpeta(string carpeta)
    {
        try
        {
            if (Directory.Exists(carpeta))
                Directory.Delete(carpeta, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MyLogger.logger.Warning(ex, "Grabaciones: no se pudo borrar la subida {Carpeta}", carpeta);
        }
    }

    /// <summary>Cuánto lugar queda en el disco de la carpeta, o null si no se supo medir.</summary>
    private static long? EspacioLibre(string carpeta)
    {
        try
        {
            // Free space is measured on the drive that holds the folder.
            var unidad = Path.GetPathRoot(Path.GetFullPath(carpeta));
            return new DriveInfo(unidad!).AvailableFreeSpace;
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private void ExigirHabilitadas(string alias)
    {
        if (!Habilitadas(configuration, alias))
            throw new UnauthorizedAccessException("Las grabaciones no están habilitadas en esta empresa. Se prenden en la configuración de la API (Agenda, Planner y envíos).");
    }

    /// <summary>El usuario de la sesión: el id es lo único que no se puede falsificar desde el cliente.</summary>
    private int Usuario()
    {
        // The user id is read from the "UserId" claim, and any value that is not a positive
        // integer is rejected.
        var usuario = http.HttpContext?.User.FindFirst("UserId")?.Value;
        if (!int.TryParse(usuario, out var id) || id <= 0)
            throw new UnauthorizedAccessException("No se pudo identificar al usuario.");

        return id;
    }

    /// <summary>El id de una grabación: sale de la empresa, la persona, la tarea y el archivo.</summary>
    private static string IdDe(string alias, int usuario, int tarea, string nombre, long bytes, long modificado)
    {
        // The alias is trimmed and lowercased before hashing, so the same company gives the same
        // id whatever its casing.
        var huella = $"{alias.Trim().ToLowerInvariant()}|{usuario}|{tarea}|{nombre}|{bytes}|{modificado}";
        // The first 24 hex characters of SHA-256 are kept, lowercased. This is the form `IdValido`
        // accepts.
        return Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(huella)))[..24].ToLowerInvariant();
    }

    /// <summary>
    /// Ids are used in paths, so only exactly 24 lowercase hex characters are accepted.
    /// </summary>
    private static bool IdValido(string? id) => id is not null && IdRegex().IsMatch(id);

    private static string TipoDe(string ruta)
    {
        // The type comes from the extension. Unknown extensions fall back to `audio/mpeg` for
        // audio and `video/mp4` for everything else.
        return new Microsoft.AspNetCore.StaticFiles.FileExtensionContentTypeProvider().TryGetContentType(ruta, out var tipo)
            ? tipo
            : (CrmGrabaciones.EsAudio(ruta) ? "audio/mpeg" : "video/mp4");
    }

    /// <summary>El nombre del archivo sin rutas ni caracteres inválidos, o null si no queda nada.</summary>
    private static string? NombreSeguro(string nombre)
    {
        // Any directory part of the name is dropped, along with invalid and control characters.
        // Leading and trailing spaces and dots are trimmed afterwards.
        var limpio = Path.GetFileName(nombre ?? string.Empty).Trim();
        var invalidos = Path.GetInvalidFileNameChars();
        limpio = new string(limpio.Where(c => !invalidos.Contains(c) && !char.IsControl(c)).ToArray()).Trim(' ', '.');
        var parte = Path.GetFileNameWithoutExtension(limpio);
        if (string.IsNullOrWhiteSpace(parte)) return null;
        // Only the name without extension is cut to 120 characters, so the extension survives.
        var blanco = parte.Length > 120 ? parte[..120] : parte;
        return blanco + Path.GetExtension(limpio);
    }

    /// <summary>
    /// Blank text becomes null. Otherwise the text is trimmed and cut to `largo` characters.
    /// </summary>
    private static string? Recortar(string? texto, int largo)
        => string.IsNullOrWhiteSpace(texto) ? null : (texto.Trim().Length <= largo ? texto.Trim() : texto.Trim()[..largo]);

    public static string CarpetaAlias(string alias) => Seguro(alias);
    private static string Seguro(string alias)
    {
        // The alias is lowercased and keeps only letters, digits, `-` and `_`, so it cannot leave
        // the recordings root. An empty result maps to "sin-alias".
        var limpio = new string((alias ?? string.Empty).Trim().ToLowerInvariant()
            .Where(c => char.IsLetterOrDigit(c) || c is '-' or '_').ToArray());

        return limpio.Length > 0 ? limpio : "sin-alias";
    }

    [GeneratedRegex("^[0-9a-f]{24}$")]
    private static partial Regex IdRegex();

    private static readonly TimeSpan VidaSubida = TimeSpan.FromDays(3);
    /// <summary>
    /// Per-id locks shared by every instance of the service, since the service holds them
    /// statically.
    /// </summary>
    private static readonly CandadoPorClave Turnos = new CandadoPorClave(StringComparer.Ordinal);
    private static readonly JsonSerializerOptions Json = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
    public static readonly JsonSerializerOptions JsonArchivos = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// Keyed by analysis path, and public so that other code resolving analyses can take the same
    /// lock.
    /// </summary>
    public static readonly CandadoPorClave TurnosAnalisis = new CandadoPorClave(StringComparer.Ordinal);

    /// <summary>Los datos de una subida en curso, guardados junto al archivo a medias.</summary>
    private sealed class Subida
    {
        public string Id { get; set; } = string.Empty;
        public string Generacion { get; set; } = string.Empty;
        public int Usuario { get; set; }
        public CrmGrabacionSubidaPedidoDTO Pedido { get; set; } = new CrmGrabacionSubidaPedidoDTO();
        public DateTime Creada { get; set; }
    }
}
