using System.Collections.Concurrent;
using System.Text.Json;
using System.Threading.Channels;
using Comunes;
using SabioAPI.Services.WhatsApp;
using QuataTia.DTOs.Agenda;
using QuataTia.DTOs.DTOModels;
using SabioDbContext;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Cubos;

namespace SabioAPI.Services.Agenda;

/// <summary>
/// La agenda de cada persona (RF17) sobre la tabla Alertas.
/// </summary>
public sealed partial class AgendaService : ServiceErrorBase, IAgendaService
{
    // ------------------------------------------------------------------ conexiones

    /// <summary>
    /// Revisa las conexiones nuevas del pedido: quien guarda tiene que tener en el menú la
    /// pantalla de ese tipo y lo conectado tiene que existir. Las que el evento ya tenía no
    /// se vuelven a revisar. Devuelve el problema, o null si está todo bien.
    /// </summary>
    private async Task<string?> VinculoInvalidoAsync(SabioDbContext.SabioDbContext db, string alias, AgendaGuardarRequestDTO request, IReadOnlyList<AgendaVinculoItemDTO> yaTenia)
    {
        // One dictionary for the whole loop, handed to every PuedeVincularAsync call, so several
        // links of the same type share it.
        var permisos = new Dictionary<AgendaVinculo, bool>();
        // A null Vinculos list counts as empty, and entries with the default Tipo or an Id of zero
        // or less are skipped without any error.
        foreach (var v in (request.Vinculos ?? new List<AgendaVinculoItemDTO>()).Where(x => x.Tipo != default && x.Id > 0))
        {
            // Links the event already had skip both the menu check and the existence check, so
            // losing menu access or a deleted target does not block saving the event again.
            if (yaTenia.Any(x => x.Tipo == v.Tipo && x.Id == v.Id))
                continue;

            // The first link that fails returns straight away; any later links are not checked.
            if (!await PuedeVincularAsync(db, alias, v.Tipo, permisos))
                return $"No tenés en el menú la pantalla de {AgendaReglas.NombreVinculo(v.Tipo).ToLowerInvariant()}s: no se puede atar.";

            var id = v.Id;
            var codigo = v.Extra?.Trim();
            // For Usuario and Vendedor, ids above short.MaxValue give false before the cast, so
            // the (short) cast never wraps to a different number.
            var existe = v.Tipo switch
            {
                AgendaVinculo.Cliente => await db.Cuentas.AsNoTracking().AnyAsync(c => c.Numint == id && c.Tipo == 1),
                AgendaVinculo.Usuario => id <= short.MaxValue
                    && await db.Usuarios.AsNoTracking().AnyAsync(u => u.Numero == (short)id && u.Habili != true),
                AgendaVinculo.Vendedor => id <= short.MaxValue
                    && await db.Vendedores.AsNoTracking().AnyAsync(x => x.Numero == (short)id),
                AgendaVinculo.Comprobante => await db.Movcontables.AsNoTracking().AnyAsync(m => m.Asient == id && m.Compro.Trim() == codigo),
                AgendaVinculo.Ticket => UsaCrm(alias)
                    && await db.Crm_Relaciones.AsNoTracking().AnyAsync(t => t.Numero == id),
                AgendaVinculo.Tarea => await db.Mov_Relaciones.AsNoTracking().AnyAsync(m => m.Numero == id),
                _ => false,
            };

            if (!existe)
            {
                // The message names the type of the link that failed, so the user knows which one
                // to pick again.
                return v.Tipo switch
                {
                    AgendaVinculo.Cliente => "Ese cliente no está, o no es una cuenta de cliente. Elegilo de nuevo.",
                    AgendaVinculo.Usuario => "Ese usuario no está o está deshabilitado. Elegilo de nuevo.",
                    AgendaVinculo.Vendedor => "Ese vendedor no está. Elegilo de nuevo.",
                    AgendaVinculo.Comprobante => "Ese comprobante no está. Buscalo por el número completo o por el asiento y elegilo de la lista.",
                    AgendaVinculo.Ticket => "Ese ticket no está, o esta empresa no usa el CRM.",
                    AgendaVinculo.Tarea => "Esa tarea del Planner no está. Elegila de nuevo.",
                    _ => "Una de las conexiones no es válida. Elegila de nuevo.",
                };
            }
        }

        return null;
    }

    /// <summary>
    /// Cómo se muestra una tarea conectada: su número y la primera línea de la descripción,
    /// cortada a 60 letras.
    /// </summary>
    private static string TextoTarea(int numero, string? descripcion)
    {
        // Takes the first line that is not blank after trimming; a null or blank description gives
        // an empty line.
        var linea = (descripcion ?? string.Empty)
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .FirstOrDefault() ?? string.Empty;
        // For example, a 75-letter line keeps its first 60 letters, drops trailing spaces and adds
        // "…".
        if (linea.Length > 60)
            linea = linea[..60].TrimEnd() + "…";

        // With no text left, number 12 shows as "Tarea #12"; otherwise as "#12 text".
        return linea.Length != 0 ? $"#{numero} {linea}" : $"Tarea #{numero}";
    }

    /// <summary>
    /// A JSON round trip gives a separate object, so changes to the copy never reach the payload it
    /// came from.
    /// </summary>
    private static Payload CopiaPayload(Payload p) =>
        JsonSerializer.Deserialize<Payload>(JsonSerializer.Serialize(p, Json), Json)!;

    /// <summary>Una copia del contenido sin lo que quedaba pendiente.</summary>
    private static Payload SinPendiente(Payload p)
    {
        // Works on a copy so the caller's payload keeps its pending fields.
        var copia = CopiaPayload(p);
        copia.Pa = null;
        copia.Pv = 0;
        copia.Pi = 0;
        return copia;
    }

    // ---------------------------------------------------------------- notificaciones

    /// <summary>
    /// Avisa a los destinos del lote, menos a quien guardó y a quien no tiene dónde recibir
    /// el aviso. Un aviso que no salió queda en el registro y no frena el guardado.
    /// </summary>
    private async Task AvisarDestinosAsync(string alias, IReadOnlyList<AlertasModel> filas, int usuario, bool cambio)
    {
        // Leaves out the person who saved and anyone with no device subscription; with nobody left
        // there is no database query at all.
        var otros = filas.Where(f => f.Usuari != usuario && webPush.TieneSuscripciones(alias, f.Usuari)).ToList();
        if (otros.Count == 0)
            return;

        string nombre;
        using (var db = dbFactory.CreateDbContext(alias))
        {
            var raw = await db.Usuarios.AsNoTracking().Where(x => x.Numero == usuario).Select(x => x.Nombre).FirstOrDefaultAsync();
            // A missing user name shows as "Alguien" in the alert.
            nombre = raw?.Trim() ?? "Alguien";
        }

        // Sends run in parallel, and each one catches its own error, so one failed alert neither
        // stops the others nor the save.
        await Task.WhenAll(otros.Select(async f =>
        {
            var raw = f.Asunto?.Trim();
            var asunto = raw is { Length: > 0 } ? raw : "Evento";
            // For example: "martes 3/6 a las 09:30", in the Ar culture.
            var cuando = FechaHora(f).ToString("dddd d/M 'a las' HH:mm", Ar);
            try
            {
                await webPush.NotificarUsuarioAsync(alias, f.Usuari,
                    cambio ? $"{nombre} cambió «{asunto}»" : $"{nombre} te agendó algo",
                    cambio ? $"Ahora es el {cuando}." : $"{asunto} · {cuando}",
                    $"/agenda?item={f.Numero}",
                    $"agenda-nuevo-{f.Numero}");
            }
            catch (Exception e)
            {
                // A failure is only logged as a warning; the caller never sees it.
                MyLogger.logger.Warning(e, "Agenda · no salió el aviso de recordatorio nuevo {Numero} (empresa {Alias})",
                    f.Numero, alias);
            }
        }));
    }

    /// <summary>
    /// Avisa a quien creó el evento de que alguien del lote lo movió o lo
    /// respondió (RF17.e: el creador recibe aviso del movimiento). Solo si
    /// quien crea tiene dónde recibir el aviso. Si no salió no detiene a
    /// quien guardó.
    /// </summary>
    private async Task AvisarCreadorAsync(string alias, AlertasModel fila, int usuario, string que)
    {
        try
        {
            // Everything, including this check and the name lookup, sits inside the try, so no
            // error here reaches the caller.
            if (!webPush.TieneSuscripciones(alias, fila.Propie))
                return;

            string nombre;
            using (var db = dbFactory.CreateDbContext(alias))
            {
                var raw = await db.Usuarios.AsNoTracking().Where(x => x.Numero == usuario).Select(x => x.Nombre).FirstOrDefaultAsync();
                nombre = raw?.Trim() ?? "Alguien";
            }

            var raw2 = fila.Asunto?.Trim();
            var asunto = raw2 is { Length: > 0 } ? raw2 : "Evento";
            // El aviso abre el evento fuente (Lo del Detall) si lo hay; si no, esta fila.
            var fuente = LeerPayload(fila.Detall)?.Lo ?? 0;

            await webPush.NotificarUsuarioAsync(alias, fila.Propie,
                $"{nombre} {(que.StartsWith("respondió") ? "respondió" : que)}",
                $"«{asunto}»{(que.StartsWith("respondió") ? $": {que["respondió: ".Length..]}" : string.Empty)}",
                $"/agenda?item={(fuente > 0 ? fuente : fila.Numero)}",
                $"agenda-resp-{fila.Numero}");
        }
        catch (Exception e)
        {
            MyLogger.logger.Warning(e, "Agenda · no salió el aviso a quien creó el evento {Numero} (empresa {Alias})",
                fila.Numero, alias);
        }
    }

    // ------------------------------------------------------------------ archivos

    /// <summary>
    /// RF17.c. Adjunta un archivo al evento; solo lo hace quien lo creó.
    /// </summary>
    public async Task<AgendaRespuestaDTO> SubirArchivoAsync(int numero, string nombre, Stream contenido, long largo, CancellationToken ct)
    {
        var respuesta = new AgendaRespuestaDTO();
        try
        {
            var (alias, usuario) = Contexto();
            if (alias is null)
                return Fallar(respuesta, CreateUnauthorizedError("No se pudo identificar la empresa o el usuario."));

            using var db = dbFactory.CreateDbContext(alias);
            var fila = await db.Alertas.FirstOrDefaultAsync(a => a.Numero == numero, ct);
            // Only rows with the Marca priority and a readable payload count as events; anything
            // else is reported as gone.
            if (fila is not { Priori: Marca } || LeerPayload(fila.Detall) is not { } payload)
                return Fallar(respuesta, CreateNotFoundError("Ese evento ya no existe."));
            // Only the creator may attach; recipients can open files but not add them.
            if (fila.Propie != usuario)
                return Fallar(respuesta, CreateUnauthorizedError("Los archivos los agrega quien creó el evento."));

            // La carpeta se fija una vez y las filas de los destinos guardan el mismo
            // código: así el archivo se abre igual desde el recordatorio de cualquiera.
            var carpeta = payload.F > 0 ? payload.F : payload.Lo > 0 ? payload.Lo : fila.Numero;

            // The file is stored before the rows are touched, so a rejected file leaves the
            // payloads unchanged.
            var problema = await AgendaArchivos.GuardarAsync(alias, carpeta, nombre, contenido, largo, ct);
            if (problema is not null)
                return Fallar(respuesta, CreateParameterError(problema));

            // Only the first upload sets the folder on every row of the batch; later uploads find
            // F already equal and save nothing.
            if (payload.F != carpeta)
            {
                foreach (var f in await FilasDelLoteAsync(db, fila))
                {
                    if (LeerPayload(f.Detall) is { } p)
                    {
                        p.F = carpeta;
                        f.Detall = Serializar(p);
                    }
                }
                await db.SaveChangesAsync(ct);
            }
            // Rows are read again after the save so the signal goes to everyone on the batch.
            Publicar(alias, await FilasDelLoteAsync(db, fila), usuario);

            respuesta.Item = Mapear(fila, usuario, alias);
            respuesta.Mensaje = "Archivo adjuntado.";
            return respuesta;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return Fallar(respuesta, CreateParameterError("Se cortó la subida del archivo."));
        }
        catch (Exception e)
        {
            Registrar(e, $"adjuntar un archivo al recordatorio N° {numero}");
            return Fallar(respuesta, CreateGenericError("No se pudo adjuntar el archivo. Si vuelve a pasar, avisale al administrador.", e));
        }
    }

    public async Task<AgendaRespuestaDTO> QuitarArchivoAsync(int numero, string nombre)
    {
        var respuesta = new AgendaRespuestaDTO();
        try
        {
            var (alias, usuario) = Contexto();
            if (alias is null)
                return Fallar(respuesta, CreateUnauthorizedError("No se pudo identificar la empresa o el usuario."));

            using var db = dbFactory.CreateDbContext(alias);
            // Read without tracking because removing a file changes no row.
            var fila = await db.Alertas.AsNoTracking().FirstOrDefaultAsync(a => a.Numero == numero);
            if (fila is not { Priori: Marca } || LeerPayload(fila.Detall) is not { } payload)
                return Fallar(respuesta, CreateNotFoundError("Ese evento ya no existe."));
            if (fila.Propie != usuario)
                return Fallar(respuesta, CreateUnauthorizedError("Los archivos los saca quien creó el evento."));

            // Uses the folder stored in the payload, the same code shared by every row of the
            // batch.
            AgendaArchivos.Borrar(alias, payload.F, nombre);
            Publicar(alias, await FilasDelLoteAsync(db, fila), usuario);

            respuesta.Item = Mapear(fila, usuario, alias);
            respuesta.Mensaje = "Archivo sacado.";
            return respuesta;
        }
        catch (Exception e)
        {
            Registrar(e, $"sacar un archivo del recordatorio N° {numero}");
            return Fallar(respuesta, CreateGenericError("No se pudo sacar el archivo. Si vuelve a pasar, avisale al administrador.", e));
        }
    }

    /// <summary>
    /// RF17.c. La ruta de un archivo del evento, solo para quien lo tiene (destino o
    /// creador); la arma AgendaArchivos con el nombre pedido.
    /// </summary>
    public async Task<(string ruta, string nombre)?> ArchivoAsync(int numero, string nombre)
    {
        var (alias, usuario) = Contexto();
        if (alias is null)
            return null;

        using var db = dbFactory.CreateDbContext(alias);
        var fila = await db.Alertas.AsNoTracking().FirstOrDefaultAsync(a => a.Numero == numero);
        // Missing event, no access and unreadable payload all return null, so the caller cannot
        // tell them apart.
        if (fila is not { Priori: Marca } || (fila.Usuari != usuario && fila.Propie != usuario) || LeerPayload(fila.Detall) is not { } payload)
            return null;

        var ruta = AgendaArchivos.Ruta(alias, payload.F, nombre);
        // The name given back comes from the path AgendaArchivos resolved, not from the name
        // requested.
        return ruta is null ? null : (ruta, Path.GetFileName(ruta));
    }

    // ------------------------------------------------------------------ helpers

    /// <summary>
    /// Una fila nueva de Alertas para un destino: fecha e inicio de ahora, sin leer.
    /// </summary>
    private static AlertasModel NuevaFila(int numero, short destino, short usuario) =>
        new()
        {
            Numero = numero,
            Usuari = destino,
            Propie = usuario,
            Fecha = Ahora(),
            Inicio = Ahora(),
            Leido = 0,
            Comple = 0,
        };

    /// <summary>Igual que <see cref="Limpiar(string?, int)"/>, pero sin cortar a la fuerza: un identificador recortado a medio camino deja de coincidir con lo que mandó la otra herramienta y acaba en dos historias.</summary>
    private static string? IdExterno(string? id) =>
        string.IsNullOrWhiteSpace(id) || id.Trim().Length > MaxIdExterno ? null : id.Trim();

    /// <summary>
    /// La primera dirección válida del texto, o null si no hay ninguna.
    /// </summary>
    private static string? MailValido(string? mail) =>
        CuboEnvioAgenda.Destinatarios(mail).Item1.FirstOrDefault();

    private static string? Limpiar(string? texto, int largo)
    {
        if (string.IsNullOrWhiteSpace(texto))
            return null;

        var limpio = texto.Trim();
        // For example, "  hola mundo " with largo 4 gives "hola"; blank or null text gives null.
        return limpio.Length > largo ? limpio[..largo] : limpio;
    }

    private static void Registrar(Exception ex, string operacion) =>
        MyLogger.logger.Error(ex, "Agenda · {Operacion}", operacion);

    private static T Fallar<T>(T dto, ErrorModelDTO error) where T : ResponseModelDTO
    {
        dto.Success = false;
        dto.Error = error;
        return dto;
    }

    // ------------------------------------------------------------------ tiempo real

    /// <summary>Una persona dentro de una empresa (clave alias|usuario).</summary>
    private static string ClaveUsuario(string alias, int usuario) =>
        $"{alias.Trim()}|{usuario}";

    public static (Guid id, ChannelReader<bool> avisos) AbrirEnVivo(string alias, int usuario)
    {
        var id = Guid.NewGuid();
        // Capacity 1 with DropWrite: while a signal is waiting, further ones are dropped, so the
        // reader rereads once however many changes came in.
        var canal = Channel.CreateBounded<bool>(new BoundedChannelOptions(1)
        {
            // Dos avisos seguidos se re-leen una vez y listo.
            FullMode = BoundedChannelFullMode.DropWrite,
            SingleReader = true,
        });

        // Each open screen gets its own Guid, so one person can have several screens listening at
        // once.
        Oyentes.GetOrAdd(ClaveUsuario(alias, usuario), _ => new())[id] = canal;
        return (id, canal.Reader);
    }

    public static void CerrarEnVivo(string alias, int usuario, Guid id)
    {
        // Completing the writer ends that screen's reader; an unknown id does nothing.
        if (Oyentes.TryGetValue(ClaveUsuario(alias, usuario), out var oyentes) && oyentes.TryRemove(id, out var canal))
            canal.Writer.TryComplete();
    }

    /// <summary>
    /// Igual que <see cref="Publicar(string, IEnumerable{int})"/>, para que un cruce con
    /// otra herramienta avise a la agenda web.
    /// </summary>
    public static void AvisarCambioExterno(string alias, IEnumerable<int> usuarios) =>
        Publicar(alias, usuarios);

    private static void Publicar(string alias, IEnumerable<AlertasModel> filas, int usuario) =>
        Publicar(alias, filas.SelectMany(f => new int[] { f.Usuari, f.Propie }).Append(usuario));

    /// <summary>Avisa una vez por persona aunque le hayan caído varias filas del lote.</summary>
    private static void Publicar(string alias, IEnumerable<int> usuarios)
    {
        // Non-positive user numbers are skipped, and Distinct sends one signal per person.
        foreach (var usuario in usuarios.Where(u => u > 0).Distinct())
        {
            var clave = ClaveUsuario(alias, usuario);

            // Lo que la persona tenía guardado de su último vistazo a la agenda ya no vale.
            Seguimientos.TryRemove(clave, out _);

            if (!Oyentes.TryGetValue(clave, out var oyentes))
                continue;

            foreach (var canal in oyentes.Values)
                canal.Writer.TryWrite(true);
        }
    }
}
