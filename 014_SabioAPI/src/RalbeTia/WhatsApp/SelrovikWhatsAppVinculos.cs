using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using Comunes;

namespace SabioAPI.RalbeTia.WhatsApp;

/// <summary>
/// Qué usuario de Sabio corresponde a cada número de WhatsApp, y con qué código lo pide. El vínculo lo
/// inicia Sabio, no el número: la persona genera un código de seis dígitos y lo manda por el número de
/// su empresa; solo entonces el número queda atado a ese usuario.
///
/// Además lleva el registro de avisos enviados, de la última entrada de cada usuario —de ella depende la
/// ventana de atención— y de los mensajes que esperan a que esa ventana se abra.
///
/// Se guarda como <c>selrovik-whatsapp-vinculos.json</c>, en un fichero propio: aprobar a una persona en
/// otra plataforma no debería servirle en WhatsApp.
/// </summary>
public sealed class SelrovikWhatsAppVinculos
{
    /// <summary>Los códigos caducan: el que se sacó ayer y se encontró, hoy no sirve.</summary>
    public static readonly TimeSpan VidaCodigo = TimeSpan.FromMinutes(10);

    /// <summary>Con tantos fallos dentro de la ventana, el número deja de poder canjear códigos.</summary>
    private const int MaxFallos = 5;

    /// <summary>Solo para que el fichero no crezca sin límite.</summary>
    private const int MaxAvisos = 1000;

    private static readonly TimeSpan VentanaFallos = TimeSpan.FromHours(1);

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly Lock _candado = new();
    private readonly string _archivo;
    private readonly List<SelrovikWhatsAppVinculo> _vinculos;
    private readonly ConcurrentDictionary<string, CodigoPendiente> _codigos = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, List<DateTime>> _fallos = new(StringComparer.Ordinal);

    // --- Los avisos y lo que falta por entregar ---------------------------------------------------

    /// <summary>
    /// Cada aviso de cron queda registrado. Sin esto no hay forma de saber si quien contesta lo está
    /// haciendo sobre un aviso o sobre una conversación.
    /// </summary>
    private readonly string _archivoAvisos;

    /// <summary>Donde esperan en disco los archivos de los mensajes pendientes.</summary>
    private readonly string _carpetaPendientes;

    private readonly EstadoAvisos _avisos;

    /// <summary>En memoria y, además, en <see cref="_archivoAvisos"/>: un reinicio entre dos avisos es lo normal,
    /// y perder el estado en ese instante supone no saber si la ventana sigue abierta.</summary>
    private sealed class EstadoAvisos
    {
        /// <summary>La última entrada por empresa y usuario, en UTC.</summary>
        public Dictionary<string, DateTime> Entrantes { get; set; } = new();

        /// <summary>Los avisos enviados, para saber a cuál contesta cada respuesta.</summary>
        public List<AvisoEnviado> Avisos { get; set; } = new();

        /// <summary>Lo pendiente de entregar: la ventana cierra sin avisar y entre medias hay días.</summary>
        public List<AvisoPendiente> Pendientes { get; set; } = new();
    }

    /// <summary>Un aviso enviado: a quién, por qué evento, con qué mensaje y cuándo.</summary>
    private sealed class AvisoEnviado
    {
        public short Usuario { get; set; }

        public int Evento { get; set; }

        public string? MensajeId { get; set; }

        public DateTime Cuando { get; set; }

        public string Alias { get; set; } = string.Empty;
    }

    /// <summary>
    /// Media hora de margen antes de que expiren las 24 horas de Meta, para no enviar un mensaje que llega caducado.
    /// </summary>
    private static readonly TimeSpan VentanaAtencion = TimeSpan.FromHours(24) - TimeSpan.FromMinutes(30);

    /// <summary>Solo para que el fichero no crezca sin límite: más allá de esto ya nadie responderá.</summary>
    private static readonly TimeSpan VidaAviso = TimeSpan.FromDays(7);

    /// <summary>
    /// Cuánto dura un mensaje esperando su ventana antes de darse por perdido. Largo a propósito: se espera a que
    /// la persona escriba, y si no lo hace, lo que se quería decirle a estas alturas no siempre sigue siendo cierto.
    /// </summary>
    private static readonly TimeSpan VidaPendiente = TimeSpan.FromDays(7);

    public SelrovikWhatsAppVinculos()
    {
        _archivo = Path.Combine(FuncionesComunes.PUBLIC_PATH, "selrovik-whatsapp-vinculos.json");
        _vinculos = Cargar(_archivo);
        _archivoAvisos = Path.Combine(FuncionesComunes.PUBLIC_PATH, "selrovik-whatsapp-avisos.json");
        _carpetaPendientes = Path.Combine(FuncionesComunes.PUBLIC_PATH, "selrovik-whatsapp-pendientes");
        _avisos = CargarAvisos(_archivoAvisos);
    }

    /// <summary>
    /// El vínculo de este remitente, buscado por conversación o teléfono dentro de la empresa: un número
    /// solo tiene sentido dentro de la empresa que lo atendió.
    /// </summary>
    public SelrovikWhatsAppVinculo? Buscar(string alias, string? conversacion, string? telefono)
    {
        var tel = TelefonoWhatsAppDigitos(telefono);
        var canonico = SabioAPI.Services.WhatsApp.TelefonoWhatsApp.CanonizarDelCanal(telefono);
        // The canonical match is used only when the canonical form has at least 8 characters, so a
        // short or empty value cannot match stored numbers by accident.
        var conCanonico = canonico.Length >= 8;
        // A single lock guards links and alerts alike, and every list read and write happens
        // inside it. Phone normalisation runs before the lock is taken.
        using var _ = _candado.EnterScope();
        return _vinculos.FirstOrDefault(v => MismoAlias(v.Alias, alias)
            && ((!string.IsNullOrEmpty(conversacion) && string.Equals(v.Conversacion, conversacion, StringComparison.Ordinal))
                || (tel is not null && string.Equals(v.Telefono, tel, StringComparison.Ordinal))
                // El último recurso existe porque el número puede haberse guardado en otra forma; ver
                // TelefonoWhatsApp.Canonizar.
                || (conCanonico && string.Equals(SabioAPI.Services.WhatsApp.TelefonoWhatsApp.Canonizar(v.Telefono), canonico, StringComparison.Ordinal))));
    }

    /// <summary>El vínculo de un usuario concreto de Sabio, por si hay que avisarle desde cron.</summary>
    public SelrovikWhatsAppVinculo? DeUsuario(string alias, short usuario)
    {
        using var _ = _candado.EnterScope();
        return _vinculos.FirstOrDefault(v => MismoAlias(v.Alias, alias) && v.Usuario == usuario);
    }

    /// <summary>
    /// Deja un solo vínculo por usuario, conversación y número: el nuevo reemplaza a cualquiera que coincida en
    /// alguno de ellos dentro de la empresa.
    /// </summary>
    public SelrovikWhatsAppVinculo Vincular(string alias, short usuario, string telefono, string conversacion)
    {
        var tel = TelefonoWhatsAppDigitos(telefono);
        var nuevo = new SelrovikWhatsAppVinculo
        {
            Alias = alias.Trim().ToLowerInvariant(),
            Usuario = usuario,
            Telefono = tel,
            Conversacion = conversacion,
            Desde = DateTime.UtcNow,
        };
        using (_candado.EnterScope())
        {
            // A user, a conversation or a number in the same company keeps at most one link; any
            // earlier link sharing one of them is dropped before the new one is added.
            _vinculos.RemoveAll(v => MismoAlias(v.Alias, alias)
                && (v.Usuario == usuario
                    || string.Equals(v.Conversacion, conversacion, StringComparison.Ordinal)
                    || (tel is not null && string.Equals(v.Telefono, tel, StringComparison.Ordinal))));
            _vinculos.Add(nuevo);
            Guardar();
        }

        return nuevo;
    }

    // --- Los avisos -------------------------------------------------------------------------

    /// <summary>Apunta que este usuario acaba de escribir: de aquí sale la ventana de atención.</summary>
    public void AnotarEntrante(string alias, short usuario) => AnotarEntrante(alias, usuario, DateTime.UtcNow);

    /// <summary>Apunta la entrada con su hora; una más antigua que la ya anotada no cuenta.</summary>
    public void AnotarEntrante(string alias, short usuario, DateTime cuandoUtc)
    {
        var clave = Clave(alias, usuario);
        using var _ = _candado.EnterScope();
        // An equal or older timestamp is ignored, so the attention window only ever moves forward.
        if (_avisos.Entrantes.TryGetValue(clave, out var anterior) && anterior >= cuandoUtc)
        {
            return; // el webhook puede llegar fuera de orden; no se retrocede en la ventana
        }

        _avisos.Entrantes[clave] = cuandoUtc;
        GuardarAvisos();
    }

    /// <summary>
    /// Si la última entrada de este usuario todavía deja la ventana abierta; nulo si nunca ha escrito.
    /// </summary>
    public bool? VentanaAbierta(string alias, short usuario)
    {
        using var _ = _candado.EnterScope();
        if (!_avisos.Entrantes.TryGetValue(Clave(alias, usuario), out var desde))
        {
            return null;
        }

        // The window lasts 23.5 hours from the last incoming message. A message from 23h40m ago
        // already counts as closed.
        return DateTime.UtcNow - desde < VentanaAtencion;
    }

    /// <summary>
    /// Registra un aviso enviado con su evento y, si lo hay, el identificador del mensaje, para reconocer después
    /// a qué contesta la persona. Los avisos caducados y los que pasan del máximo se descartan.
    /// </summary>
    public void AnotarAviso(string alias, short usuario, int numero, string? mensajeId = null)
    {
        using var _ = _candado.EnterScope();
        var desde = DateTime.UtcNow - VidaAviso;
        // Expired alerts are pruned before the cap is applied, so the cap only trims live entries.
        _avisos.Avisos.RemoveAll(a => a.Cuando < desde);
        _avisos.Avisos.Add(new AvisoEnviado
        {
            Alias = alias.Trim().ToLowerInvariant(),
            Usuario = usuario,
            Evento = numero,
            MensajeId = string.IsNullOrWhiteSpace(mensajeId) ? null : mensajeId,
            Cuando = DateTime.UtcNow,
        });
        if (_avisos.Avisos.Count > MaxAvisos)
        {
            // The oldest alerts are at the front of the list, so these are the ones removed to
            // return to 1000.
            _avisos.Avisos.RemoveRange(0, _avisos.Avisos.Count - MaxAvisos);
        }

        GuardarAvisos();
    }

    /// <summary>
    /// El evento anunciado por el mensaje citado, o el del último aviso de los últimos <paramref name="vida"/>; nulo si
    /// no queda ninguno. La cita es más fiable que asumir que se responde al último aviso.
    /// </summary>
    public int? AvisoDe(string alias, short usuario, string? citado, TimeSpan vida)
    {
        var akey = alias.Trim().ToLowerInvariant();
        using var _ = _candado.EnterScope();
        var avisos = _avisos.Avisos.Where(x => x.Alias == akey && x.Usuario == usuario).ToList();
        if (!string.IsNullOrWhiteSpace(citado))
        {
            var cita = avisos.LastOrDefault(x => string.Equals(x.MensajeId, citado, StringComparison.Ordinal));
            // A quoted alert older than 7 days is ignored and the lookup falls back to the latest
            // alert within the caller's window.
            if (cita is not null && DateTime.UtcNow - cita.Cuando < VidaAviso)
            {
                return cita.Evento;
            }
        }

        var ultimo = avisos.LastOrDefault();
        // The fallback uses only the user's most recent alert; an older alert inside the window is
        // never returned here.
        return ultimo is not null && DateTime.UtcNow - ultimo.Cuando < vida ? ultimo.Evento : null;
    }

    /// <summary>
    /// Por si el mensaje no llega a salir: una ventana cerrada entre que se compone y se manda, un fallo del API, o un borrador
    /// que alguien descarta. Si dejara su entrada, el número pasaría a contestarse aunque de verdad no se le hubiera dicho nada.
    /// </summary>
    public void OlvidarAviso(string alias, short usuario, int numero)
    {
        var akey = alias.Trim().ToLowerInvariant();
        using var _ = _candado.EnterScope();
        // Every alert for this user and event is removed, not just the latest, and the file is
        // rewritten only when something was removed.
        if (_avisos.Avisos.RemoveAll(x => x.Alias == akey && x.Usuario == usuario && x.Evento == numero) > 0)
        {
            GuardarAvisos();
        }
    }

    /// <summary>
    /// Guarda el mensaje para el primer momento en que escriba la persona. Los documentos se escriben en disco y la
    /// ruta queda aquí; así su contenido no se mete en el fichero de avisos.
    /// </summary>
    public void GuardarPendiente(string alias, short usuario, string texto, IReadOnlyList<SabioAPI.Services.Agenda.AgendaAdjunto> archivos)
    {
        var adjuntos = new List<ArchivoPendiente>();
        try
        {
            // Files are written outside the lock so disk input and output does not block other
            // callers; the queue is changed only once the lock is held.
            Directory.CreateDirectory(_carpetaPendientes);
            foreach (var a in archivos ?? Array.Empty<SabioAPI.Services.Agenda.AgendaAdjunto>())
            {
                // A random name keeps two attachments with the same name from overwriting each
                // other; only the extension of the original name is kept.
                var ruta = Path.Combine(_carpetaPendientes, Guid.NewGuid().ToString("N") + Path.GetExtension(a.Nombre));
                File.WriteAllBytes(ruta, a.Contenido);
                adjuntos.Add(new ArchivoPendiente { Nombre = a.Nombre, Ruta = ruta });
            }
        }
        catch (Exception ex)
        {
            // El mensaje se guarda igual, con los archivos que sí se pudieron escribir.
            MyLogger.logger.Error(ex, "[Selrovik-WhatsApp] No se pudieron guardar los archivos pendientes del usuario {Usuario} (empresa {Alias})", usuario, alias);
        }

        using var _ = _candado.EnterScope();
        PurgarPendientes();
        _avisos.Pendientes.Add(new AvisoPendiente
        {
            Alias = alias.Trim().ToLowerInvariant(),
            Usuario = usuario,
            Texto = texto,
            Archivos = adjuntos,
            Cuando = DateTime.UtcNow,
        });
        GuardarAvisos();
    }

    /// <summary>Lo retira de la cola para mandarlo: el aviso se da por entregado antes de saber si WhatsApp acepta.</summary>
    public List<AvisoPendiente> TomarPendientes(string alias, short usuario)
    {
        var akey = alias.Trim().ToLowerInvariant();
        using var _ = _candado.EnterScope();
        PurgarPendientes();
        var tomados = _avisos.Pendientes.Where(p => p.Alias == akey && p.Usuario == usuario).ToList();
        if (tomados.Count == 0)
        {
            return tomados;
        }

        // Entries are removed and saved before anything is sent. If sending then fails, they are
        // not queued again.
        _avisos.Pendientes.RemoveAll(p => p.Alias == akey && p.Usuario == usuario);
        GuardarAvisos();
        return tomados;
    }

    public static void BorrarArchivo(ArchivoPendiente archivo)
    {
        try
        {
            if (File.Exists(archivo.Ruta))
            {
                File.Delete(archivo.Ruta);
            }
        }
        catch (Exception ex)
        {
            MyLogger.logger.Warning(ex, "[Selrovik-WhatsApp] No se pudo borrar el archivo pendiente {Ruta}", archivo.Ruta);
        }
    }

    /// <summary>Lo que ya nadie va a mandar se borra con sus archivos; si no, la carpeta crece para siempre.</summary>
    private void PurgarPendientes()
    {
        var caducado = DateTime.UtcNow - VidaPendiente;
        // The list is copied before removal because it is being changed during the loop;
        // attachment files are deleted first so none are left without an owner.
        foreach (var viejo in _avisos.Pendientes.Where(p => p.Cuando < caducado).ToList())
        {
            viejo.Archivos.ForEach(BorrarArchivo);
            _avisos.Pendientes.Remove(viejo);
        }
    }

    /// <summary>
    /// The key is lower-cased and trimmed, so "Acme " and "acme" share the same window.
    /// </summary>
    private static string Clave(string alias, short usuario) => $"{alias.Trim().ToLowerInvariant()}|{usuario}";

    /// <summary>Quita los vínculos de este usuario en la empresa; falso si no tenía ninguno.</summary>
    public bool Desvincular(string alias, short usuario)
    {
        using var _ = _candado.EnterScope();
        if (_vinculos.RemoveAll(v => MismoAlias(v.Alias, alias) && v.Usuario == usuario) == 0)
        {
            return false;
        }

        Guardar();
        return true;
    }

    /// <summary>
    /// Un código nuevo anula el anterior del mismo usuario: si se extravía uno no deja otro válido.
    /// El alias viaja en el código porque el canal no sabe de empresas: quien llega con él sí.
    /// </summary>
    public (string Codigo, DateTime Vence) NuevoCodigo(string alias, short usuario)
    {
        // Codes are handled with concurrent collections outside the main lock.
        Purgar();
        var retirados = _codigos.Where(kv => MismoAlias(kv.Value.Alias, alias) && kv.Value.Usuario == usuario).Select(kv => kv.Key).ToList();
        foreach (var c in retirados)
        {
            _codigos.TryRemove(c, out _);
        }

        var vence = DateTime.UtcNow + VidaCodigo;
        string codigo;
        do
        {
            // This gives six digits from a cryptographic source, with zero padding, so 42 becomes
            // "000042". If the code collides with a live one, the loop draws again.
            codigo = RandomNumberGenerator.GetInt32(0, 1000000).ToString("D6");
        }
        while (!_codigos.TryAdd(codigo, new CodigoPendiente(alias, usuario, vence)));

        return (codigo, vence);
    }

    /// <summary>
    /// Canjea un código por el usuario al que pertenece. Un código solo sirve para la empresa para la que se creó;
    /// cada intento fallido cuenta para bloquear el chat.
    /// </summary>
    public (string Alias, short Usuario)? Canjear(string alias, string codigo, string chat)
    {
        Purgar();
        // A blocked chat is refused before the code is looked at, so even a correct code is not
        // used up.
        if (Bloqueado(chat))
        {
            return null;
        }

        // A code is removed whenever it is presented, even if it has expired or belongs to another
        // company, so it cannot be tried twice.
        if (_codigos.TryRemove(codigo, out var pendiente) && pendiente.VenceUtc > DateTime.UtcNow && MismoAlias(pendiente.Alias, alias))
        {
            return (pendiente.Alias, pendiente.Usuario);
        }

        // Every failed attempt counts against the chat, including attempts with an expired code.
        var fallos = _fallos.GetOrAdd(chat, _ => new List<DateTime>());
        lock (fallos)
        {
            fallos.Add(DateTime.UtcNow);
        }

        return null;
    }

    public bool Bloqueado(string chat)
    {
        if (!_fallos.TryGetValue(chat, out var fallos))
        {
            return false;
        }

        lock (fallos)
        {
            // Only failures from the last hour count. Five failures inside that hour block the
            // chat until the oldest one falls outside the window.
            fallos.RemoveAll(f => DateTime.UtcNow - f > VentanaFallos);
            return fallos.Count >= MaxFallos;
        }
    }

    private static string? TelefonoWhatsAppDigitos(string? telefono)
        => SabioAPI.Services.WhatsApp.TelefonoWhatsApp.Normalizar(telefono);

    private static bool MismoAlias(string? a, string? b) => string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);

    private sealed record CodigoPendiente(string Alias, short Usuario, DateTime VenceUtc);

    private void Purgar()
    {
        var ahora = DateTime.UtcNow;
        foreach (var (c, pendiente) in _codigos)
        {
            if (pendiente.VenceUtc <= ahora)
            {
                _codigos.TryRemove(c, out _);
            }
        }
    }

    private static List<SelrovikWhatsAppVinculo> Cargar(string archivo)
    {
        try
        {
            // A missing file or a JSON null starts with an empty list; any read or parse error is
            // logged and also starts empty.
            return File.Exists(archivo)
                ? JsonSerializer.Deserialize<List<SelrovikWhatsAppVinculo>>(File.ReadAllText(archivo)) ?? new()
                : new();
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "[Selrovik-WhatsApp] No se pudo leer {Archivo}: se arranca sin vínculos", archivo);
            return new List<SelrovikWhatsAppVinculo>();
        }
    }

    private static EstadoAvisos CargarAvisos(string archivo)
    {
        try
        {
            return File.Exists(archivo)
                ? JsonSerializer.Deserialize<EstadoAvisos>(File.ReadAllText(archivo)) ?? new()
                : new();
        }
        catch (Exception ex)
        {
            // Se avisa y se sigue sin memoria de los avisos anteriores
            MyLogger.logger.Error(ex, "[Selrovik-WhatsApp] No se pudo leer {Archivo}: se arranca sin los avisos anteriores", archivo);
            return new EstadoAvisos();
        }
    }

    private void GuardarAvisos()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_archivoAvisos)!);
            // Writing to a temporary file and then moving it over the original keeps a crash
            // mid-write from leaving a half-written alerts file.
            var provisional = _archivoAvisos + ".tmp";
            File.WriteAllText(provisional, JsonSerializer.Serialize(_avisos, JsonOptions));
            File.Move(provisional, _archivoAvisos, overwrite: true);
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "[Selrovik-WhatsApp] No se pudo guardar {Archivo}", _archivoAvisos);
        }
    }

    private void Guardar()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_archivo)!);
            // The links file is written in place, without the temporary-file step used for alerts.
            File.WriteAllText(_archivo, JsonSerializer.Serialize(_vinculos, JsonOptions));
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "[Selrovik-WhatsApp] No se pudo guardar {Archivo}", _archivo);
        }
    }
}
