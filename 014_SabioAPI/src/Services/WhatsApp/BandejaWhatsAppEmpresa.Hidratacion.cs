#nullable enable
using System.Collections.Concurrent;
using System.Text.Json;
using Comunes;
using Microsoft.Extensions.DependencyInjection;
using SabioAPI.RalbeTia.WhatsApp;
using SabioAPI.Interfaces.CRM;
using SabioAPI.Services;
using SabioAPI.Services.CRM;
using QuataTia.DTOs.CRM;
using QuataTia.DTOs.WhatsApp;

namespace SabioAPI.Services.WhatsApp;

/// <summary>
/// Bandeja del módulo CRM de cada empresa. Mantiene una proyección en memoria, incremental y versionada de los chats.
/// </summary>
internal sealed partial class BandejaWhatsAppEmpresa : IBandejaWhatsAppService
{
    /// <summary>
    /// Abre o recupera el ticket CRM del chat cuando la respuesta llegó fuera de Sabio: la app de WhatsApp del
    /// negocio, desde su celular o WhatsApp Web. Si falla, el chat vuelve a quedar esperando atención.
    /// </summary>
    private async Task AsegurarTicketPorRespuestaExternaAsync(string alias, ChatEstado estado, ZernioWebhookMensajeDTO mensaje, bool esperabaAtencion, CancellationToken ct)
    {
        // Only a chat that was waiting for a reply needs a ticket. An outside reply to an already
        // answered chat changes nothing here.
        if (!esperabaAtencion) return;

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var crm = scope.ServiceProvider.GetRequiredService<ICRMTicketsService>();
            var zernio = Zernio(scope.ServiceProvider);
            var indice = await ObtenerIndiceAsync(alias, false, ct);
            var actual = Proyectar(alias, estado, indice);
            // The account comes from the stored link first, then from the CRM index, and only then
            // is looked up or created from the channel phone. It is linked again every time, so
            // the next reply skips the lookup.
            var cuentaId = _vinculos.ObtenerCuenta(alias, estado.Clave)
                ?? (actual.CuentaNumint > 0 ? (int?)actual.CuentaNumint : null)
                ?? await crm.BuscarOCrearCuentaContactoAsync(alias, TelefonoWhatsApp.DelCanal(estado.Telefono), estado.Nombre);
            _vinculos.Vincular(alias, estado.Clave, cuentaId);

            var agenteCanal = crm.ObtenerAgenteCanalWhatsAppId();
            var (ticketNumero, ticketNuevo) = await crm.ObtenerOCrearTicketDeChatAsync(
                alias, cuentaId, agenteCanal, estado.Nombre, NombrePlataforma(estado.Plataforma), estado.Origen,
                ClasificacionDe(scope.ServiceProvider, estado),
                conversacionId: estado.ConversacionId, contactoRed: IdEnLaRed(estado));

            // The earlier unanswered customer messages are carried only into a freshly opened
            // ticket. A reused ticket already holds them.
            if (ticketNuevo) await ArrastrarMensajesSinResponderAsync(alias, crm, zernio, estado, ticketNumero, cuentaId, ct);

            var contenido = ContenidoMensajeWhatsApp.Describir(mensaje);
            if (contenido != null) contenido = await ContenidoMensajeWhatsApp.ConNombreDelHistorialAsync(
                zernio, contenido, mensaje.ConversationId, mensaje.Id, mensaje.PlatformMessageId, ct);
            if (contenido is not null && !string.IsNullOrWhiteSpace(contenido.Texto))
            {
                var media = await WhatsAppMediaDescarga.DescargarAsync(zernio, contenido, ct);
                await crm.RegistrarMensajeHistoricoAsync(
                    alias, ticketNumero, contenido.Texto, cuentaId, true, agenteCanal,
                    mensaje.SentAt?.ToLocalTime(), mensaje.PlatformMessageId ?? mensaje.Id, mensaje.Metadata?.QuotedMessageId, mensaje.Id,
                    media, contenido.NombreArchivo ?? media?.NombreArchivo);
            }

            // El índice en caché ya no refleja el ticket recién abierto o actualizado.
            _indices.TryRemove(alias, out _);
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "[CRM-Bandeja] No se pudo abrir/actualizar el ticket por respuesta desde la app del negocio ({Chat})", estado.Clave);
            // Restoring the wait before rethrowing keeps the chat visible as pending, so a failed
            // ticket never hides an unanswered customer.
            estado.EsperaAtencion = true;
            throw;
        }
    }

    /// <summary>Revalida ante Zernio sin consumir la rueda de polls en lecturas redundantes o concurrentes.</summary>
    private async Task AsegurarHidratadoAsync(IZernioApiClient zernio, bool forzar, CancellationToken ct)
    {
        // This check runs before the semaphore so cached readers don't queue. It is repeated
        // inside because another caller may have refreshed while this one waited.
        if (!forzar && DateTime.UtcNow < _hidratacionVence) return;
        await _candadoHidratacion.WaitAsync(ct);
        try
        {
            if (!forzar && DateTime.UtcNow < _hidratacionVence) return;
            await HidratarAsync(zernio, ct);
            _hidratacionVence = DateTime.UtcNow.Add(VigenciaHidratacion);
        }
        catch (Exception ex)
        {
            // No degradar la bandeja por fallos intermitentes del proveedor o de la BD:
            // conservar la proyección y reintentar en vez de mostrar un estado vacío.
            MyLogger.logger.Error(ex, "[CRM-Bandeja] Falló la hidratación; se conserva la proyección");
            // After a failure the next attempt is pushed back only 15 seconds instead of the full
            // validity period, and the old projection stays in place.
            _hidratacionVence = DateTime.UtcNow.Add(TimeSpan.FromSeconds(15));
        }
        finally
        {
            _candadoHidratacion.Release();
        }
    }

    /// <summary>
    /// Trae las conversaciones de Zernio y actualiza el espejo local.
    /// </summary>
    private async Task HidratarAsync(IZernioApiClient zernio, CancellationToken ct)
    {
        var conversaciones = await zernio.ListarConversacionesAsync(ct);
        // An empty listing returns before anything changes, so a provider that answers with no
        // conversations cannot wipe the projection or the snapshot.
        if (conversaciones.Count == 0) return;

        // Estado previo de cada chat, para conservarlo cuando no hay mensajes nuevos.
        var esperaPrevia = _chats.ToDictionary(kv => kv.Key, kv => kv.Value.EsperaAtencion, StringComparer.OrdinalIgnoreCase);
        var fechaPrevia = _chats.ToDictionary(kv => kv.Key, kv => kv.Value.UltimoMensajeFecha, StringComparer.OrdinalIgnoreCase);
        var mioPrevio = _chats.ToDictionary(kv => kv.Key, kv => kv.Value.UltimoMensajeMio, StringComparer.OrdinalIgnoreCase);
        var nuevos = new Dictionary<string, ChatEstado>(StringComparer.OrdinalIgnoreCase);
        foreach (var conv in conversaciones)
        {
            var participante = conv.ParticipantId;
            if (string.IsNullOrWhiteSpace(participante)) continue;

            var plataforma = (conv.Platform ?? PlataformaWhatsApp).ToLowerInvariant();
            var telefono = EsWhatsApp(plataforma) ? TelefonoWhatsApp.Normalizar(participante) : null;
            var clave = ClaveDeChat(participante, telefono, plataforma);
            if (!nuevos.TryGetValue(clave, out var estado))
            {
                estado = new ChatEstado { Clave = clave, Telefono = telefono, Plataforma = plataforma };
                nuevos[clave] = estado;
            }

            estado.ConversacionId = conv.Id;
            estado.CuentaProveedor = conv.AccountId ?? estado.CuentaProveedor;
            estado.Telefono ??= telefono;
            // Las conversaciones de Messenger/Instagram pueden llegar sin foto en el listado
            // aunque el mismo participante ya tuvo una. Nunca se debe degradar ese avatar a la
            // inicial mientras Zernio no entregue una URL diferente.
            if (_chats.TryGetValue(clave, out var previo) && !string.IsNullOrWhiteSpace(previo.FotoUrl)) estado.FotoUrl = previo.FotoUrl;
            estado.FotoUrl ??= conv.ParticipantPicture;
            estado.SinLeer = conv.UnreadCount ?? 0;
            estado.Nombre = string.IsNullOrWhiteSpace(conv.ParticipantName) ? (telefono ?? participante) : conv.ParticipantName;
            // El origen ya conocido se conserva; si no, sale del anuncio de Meta o del comentario que abrió la conversación.
            estado.Origen = (_chats.TryGetValue(clave, out previo) && !string.IsNullOrWhiteSpace(previo.Origen)) ? previo.Origen
                : CrmOrigenLead.DeConversacion(conv.AdAttribution) ?? OrigenPorComentario(plataforma, participante, conv.ParticipantName);

            var fechaConv = conv.UpdatedTime?.ToLocalTime();
            // The previous preview is kept when the snapshot already has a newer date, or when the
            // listing's last message text matches the stored one after trimming. Equal text is
            // enough only while the listing reports no newer time.
            if (_chats.TryGetValue(clave, out var previoEstado)
                && (EsFechaMasNueva(previoEstado.UltimoMensajeFecha, fechaConv)
                    || (!EsFechaMasNueva(fechaConv, previoEstado.UltimoMensajeFecha)
                        && string.Equals((previoEstado.UltimoMensaje ?? string.Empty).Trim(), (conv.LastMessage ?? string.Empty).Trim(), StringComparison.Ordinal))))
            {
                // Messenger/Instagram a veces llegan con el UpdatedTime de creación aunque haya mensajes posteriores.
                // Si el snapshot ya tiene un mensaje más reciente, no se degrada al preview antiguo del listado.
                estado.UltimoMensaje = previoEstado.UltimoMensaje;
                estado.UltimoMensajeFecha = previoEstado.UltimoMensajeFecha;
                estado.UltimoMensajeMio = previoEstado.UltimoMensajeMio;
                estado.UltimoMensajeId = previoEstado.UltimoMensajeId;
            }
            else
            {
                estado.UltimoMensaje = conv.LastMessage;
                estado.UltimoMensajeFecha = fechaConv;
            }
            // Ciclo de plantillas, silencio, visto y rechazo son locales: no vienen del proveedor y se conservan entre polls.
            if (_chats.TryGetValue(clave, out var anterior))
            {
                // PlantillasCiclo is copied under _lockCiclo so the new list does not share the
                // instance that another thread may be changing.
                lock (_lockCiclo)
                {
                    var plantillas = anterior.PlantillasCiclo;
                    if (plantillas is { Count: > 0 }) estado.PlantillasCiclo = new List<string>(anterior.PlantillasCiclo!);
                }
                estado.SilenciadoHasta = anterior.SilenciadoHasta;
                estado.VistoHasta = anterior.VistoHasta;
                estado.Rechazado = anterior.Rechazado;
            }
        }

        // Una respuesta enviada desde la app del negocio parece idéntica a un mensaje nuevo sin leer. El listado de
        // Zernio no siempre publica una marca de "último mensaje era mío", así que consultamos ese chat puntual.
        var aInspeccionar = new List<ChatEstado>();
        foreach (var (clave, estado) in nuevos)
        {
            var habiaSnapshot = esperaPrevia.TryGetValue(clave, out var previaEspera);
            var fechaSnap = fechaPrevia.GetValueOrDefault(clave);
            // Captured before the concurrent lookup can move UltimoMensajeFecha forward, so the
            // comparison is against the listing date, not the real last message.
            var mensajeReciente = EsFechaMasNueva(estado.UltimoMensajeFecha, fechaSnap);
            // A chat counts as unchanged only if it was in the snapshot and its date did not move
            // forward. A chat never seen before always falls through to the unread or inspection
            // checks.
            if (habiaSnapshot && !mensajeReciente)
            {
                // Sin mensajes nuevos se conserva el estado del ciclo anterior.
                estado.EsperaAtencion = previaEspera;
                if (mioPrevio.TryGetValue(clave, out var mio)) estado.UltimoMensajeMio = mio;
                continue;
            }

            // Lo que tiene mensajes sin leer espera atención.
            if (estado.SinLeer > 0)
            {
                estado.EsperaAtencion = true;
                estado.UltimoMensajeMio = false;
                continue;
            }

            // Lo que parece mensaje nuevo puede ser la respuesta humana desde otro dispositivo: se difiere al
            // lote concurrente, que consulta el último mensaje real del chat antes de marcar espera.
            aInspeccionar.Add(estado);
        }

        var inspeccionados = aInspeccionar
            .OrderByDescending(e => e.UltimoMensajeFecha ?? DateTime.MinValue)
            .Take(TopeInspeccionUltimoMensaje)
            .ToList();
        var inspeccionadosSet = new HashSet<string>(inspeccionados.Select(e => e.Clave), StringComparer.OrdinalIgnoreCase);
        // Only the newest TopeInspeccionUltimoMensaje candidates reach the provider, four at a
        // time, so one poll costs a bounded number of calls however many chats look new. The rest
        // keep their earlier state in the loop below.
        await Parallel.ForEachAsync(inspeccionados, new ParallelOptions { MaxDegreeOfParallelism = 4, CancellationToken = ct },
            async (estado, token) =>
            {
                esperaPrevia.TryGetValue(estado.Clave, out var previaEspera);
                await ResolverEsperaPorUltimoMensajeAsync(
                    zernio, estado, esperaPrevia.ContainsKey(estado.Clave), previaEspera,
                    fechaPrevia.GetValueOrDefault(estado.Clave), token);
            });
        // Los chats que quedaron fuera del tope conservan el estado anterior; los nuevos no esperan atención.
        foreach (var estado in aInspeccionar)
        {
            if (inspeccionadosSet.Contains(estado.Clave)) continue;
            if (esperaPrevia.TryGetValue(estado.Clave, out var previaEspera))
            {
                estado.EsperaAtencion = previaEspera;
                if (mioPrevio.TryGetValue(estado.Clave, out var mio)) estado.UltimoMensajeMio = mio;
            }
            else estado.EsperaAtencion = false;
        }

        // Los chats que Zernio no trajo se conservan mientras sigan vigentes.
        foreach (var (clave, estado) in _chats)
        {
            if (nuevos.ContainsKey(clave)) continue;
            if (!SeConserva(estado)) continue;
            nuevos[clave] = estado;
        }

        // La misma conversación puede llegar por dos identidades distintas; se unifican antes de proyectar.
        FusionarChatsDeLaMismaConversacion(nuevos);

        // Primero los chats que se conservan; los demás, por fecha, hasta completar el tope.
        var conservados = nuevos.Values.Where(SeConserva).ToList();
        // Example: with TopeProyeccion 200 and 230 retained chats, Math.Max gives 0 and only the
        // retained ones survive, so the projection can exceed the cap.
        var recientes = nuevos.Values
            .Where(c => !SeConserva(c))
            .OrderByDescending(c => c.UltimoMensajeFecha ?? DateTime.MinValue)
            .Take(Math.Max(0, TopeProyeccion - conservados.Count))
            .ToList();
        // _chats is cleared and refilled without a lock, so concurrent readers such as
        // CompletarRespuestaAsync may briefly see an empty or partial dictionary.
        _chats.Clear();
        foreach (var chat in conservados.Concat(recientes)) _chats[chat.Clave] = chat;
        PersistirSnapshot();
        // The version is bumped only after the snapshot is written, so a client that rereads on
        // this event finds the new projection already in _chats.
        Interlocked.Increment(ref _version);
        Publicar(new BandejaEventoDTO { Version = Interlocked.Read(ref _version) });
    }

    /// <summary>
    /// Resuelve si el último mensaje visible del chat fue entrante (responder) o propio (respondido o en curso)
    /// consultando al proveedor solo el último mensaje real del chat. Preserva la espera previa ante una falla
    /// transitoria del proveedor.
    /// </summary>
    private static async Task ResolverEsperaPorUltimoMensajeAsync(IZernioApiClient zernio, ChatEstado estado, bool habiaSnapshot, bool previaEspera, DateTime? fechaSnap, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(estado.ConversacionId))
        {
            // Without a conversation id the provider cannot be asked. The chat waits only if it
            // already waited in the previous cycle, so a brand-new chat never waits here.
            estado.EsperaAtencion = habiaSnapshot && previaEspera;
            return;
        }
        try
        {
            var ultimo = await zernio.ObtenerUltimoMensajeAsync(estado.ConversacionId, ct);
            if (ultimo is null)
            {
                estado.EsperaAtencion = habiaSnapshot && previaEspera;
                return;
            }
            estado.UltimoMensajeMio = !ultimo.EsEntrante;
            // El último mensaje real es la fecha del chat: preview y orden de la bandeja alineados con el dispositivo.
            var fechaUltimo = ultimo.CreatedAt?.ToLocalTime();
            if (EsFechaMasNueva(fechaUltimo, estado.UltimoMensajeFecha)) estado.UltimoMensajeFecha = fechaUltimo;
            if (ultimo.EsEntrante)
            {
                // Espera atención si el chat es nuevo, ya esperaba o el mensaje es posterior al último conocido.
                estado.EsperaAtencion = !habiaSnapshot || previaEspera || EsFechaMasNueva(fechaUltimo, fechaSnap);
            }
            else
                // El último mensaje es propio: el chat ya fue respondido.
                estado.EsperaAtencion = false;
        }
        catch (Exception ex)
        {
            // Falla transitoria: se preserva la espera previa.
            MyLogger.logger.Error(ex, "[CRM-Bandeja] No se pudo leer el último mensaje de {Conversacion}", estado.ConversacionId);
            estado.EsperaAtencion = habiaSnapshot && previaEspera;
        }
    }

    private bool EsDeSelrovik(string? alias, string? conversacion, string? telefono)
    {
        // The lookup is resolved once and then cached in a field even though it comes from a scope
        // that is disposed right away. If GetService returns null, the lookup is retried on every
        // call.
        if (_vinculosSelrovik is null)
        {
            using var tmp = _scopeFactory.CreateScope();
            _vinculosSelrovik = tmp.ServiceProvider.GetService<SelrovikWhatsAppVinculos>();
        }
        return _vinculosSelrovik?.Buscar(alias, conversacion, telefono) is not null;
    }

    private async Task CompletarRespuestaAsync(BandejaRespuestaDTO respuesta, string alias, bool forzar, CancellationToken ct)
    {
        // An empty projection leaves Chats and Version as the caller set them, and the CRM index
        // is not read.
        if (_chats.IsEmpty) return;

        var indice = await ObtenerIndiceAsync(alias, forzar, ct);
        respuesta.Chats = _chats.Values
            // Se omiten de la proyección las conversaciones que reconoce SelrovikWhatsAppVinculos.
            .Where(estado => !EsDeSelrovik(alias, estado.ConversacionId, estado.Telefono))
            .Select(estado => Proyectar(alias, estado, indice))
            .OrderByDescending(chat => chat.UltimoMensajeFecha ?? DateTime.MinValue)
            .ToList();
        respuesta.Version = Interlocked.Read(ref _version);
    }

    private void CargarSnapshot()
    {
        try
        {
            // A missing, empty or unreadable file leaves _chats as it was. Load errors are only
            // logged, so startup goes on with no snapshot.
            if (!File.Exists(_archivoSnapshot)) return;
            var json = File.ReadAllText(_archivoSnapshot);
            var datos = JsonSerializer.Deserialize<List<ChatSnapshot>>(json);
            if (datos == null || datos.Count == 0) return;
            foreach (var dato in datos)
            {
                if (!string.IsNullOrWhiteSpace(dato.Clave))
                {
                    _chats[dato.Clave] = dato.AEstado();
                    // Se recuerda la cuenta del proveedor de cada conversación restaurada.
                    ZernioApiClient.RecordarCuenta(dato.ConversacionId, dato.CuentaProveedor);
                }
            }
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "[CRM-Bandeja] No se pudo leer {Archivo}", _archivoSnapshot);
        }
    }

    private void PersistirSnapshot()
    {
        // The lock keeps two concurrent writes from interleaving in the same file. A write failure
        // is only logged, and the in-memory state remains valid.
        lock (_lockSnapshot)
        {
            try
            {
                // The snapshot applies the same rule as the projection: every retained chat first,
                // then the newest others until TopeProyeccion.
                var activos = _chats.Values.Where(SeConserva).ToList();
                var recientes = _chats.Values
                    .Where(c => !SeConserva(c))
                    .OrderByDescending(c => c.UltimoMensajeFecha ?? DateTime.MinValue)
                    .Take(Math.Max(0, TopeProyeccion - activos.Count));
                var datos = activos.Concat(recientes).Select(ChatSnapshot.Desde).ToList();
                var directorio = Path.GetDirectoryName(_archivoSnapshot);
                if (!string.IsNullOrEmpty(directorio) && !Directory.Exists(directorio)) Directory.CreateDirectory(directorio);
                File.WriteAllText(_archivoSnapshot, JsonSerializer.Serialize(datos, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "[CRM-Bandeja] No se pudo guardar {Archivo}", _archivoSnapshot);
            }
        }
    }

    /// <summary>
    /// Clave del chat en la bandeja: para WhatsApp, el teléfono canonizado con
    /// <see cref="TelefonoWhatsApp.CanonizarDelCanal"/> o, sin teléfono, el participante con prefijo.
    /// Para Messenger, Instagram u otra red se antepone su plataforma al identificador del participante.
    /// </summary>
    private static string ClaveDeChat(string participante, string? telefono, string plataforma = PlataformaWhatsApp)
    {
        // A WhatsApp chat with a phone is keyed only by the canonical number, so the same number
        // from different participant ids lands on one key.
        if (EsWhatsApp(plataforma))
            return telefono is null
                ? PrefijoSinTelefono + participante
                : TelefonoWhatsApp.CanonizarDelCanal(telefono);
        return plataforma + ":" + participante;
    }

    /// <summary>Identificador de la conversación en la red social.</summary>
    private static string IdEnLaRed(ChatEstado estado) => CrmAnuncios.IdEnLaRed(estado.Clave, estado.Telefono);
}
