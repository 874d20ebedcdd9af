using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Comunes;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Services.Cubos;
using QuataTia.DTOs.Agenda;
using QuataTia.DTOs.Cubos;
using SabioDbContext;

namespace SabioAPI.Services.Agenda.Automatizaciones
{
    /// <summary>El servicio de las automatizaciones en la nube: la corrida del turno (vigilarlas, armar lo que corresponda,
    /// mandarlo a quien toque, dejar al día el estado de cada una y recordar si una no salió).</summary>
    public sealed partial class AutomatizacionesService : ServiceErrorBase, IAutomatizacionesService
    {
        /// <summary>Reserva las que se juntan, las arma y las manda en un solo envío; si queda una sola, o juntas pesan demasiado,
        /// cada una sale por su lado.</summary>
        private async Task MandarJuntasAsync(string alias, List<Pendiente> grupo, DateTime ahoraUtc, Action<DateTime?> anotar, CancellationToken ct)
        {
            // Only the turns this process manages to reserve go any further. A failed reservation
            // means someone else holds that turn, so it is skipped silently, with no retry noted.
            List<(Pendiente Pendiente, string Reserva)> reservados = [];
            foreach (Pendiente p in grupo)
            {
                string reserva = new Reserva(p.Clave, p.Intento, ahoraUtc).ToString();
                if (await ReservarAsync(alias, p.Fila.Empres, p.Fila.Codigo, p.Fila.Texto2, reserva, ct))
                {
                    reservados.Add((p, reserva));
                }
            }
            if (reservados.Count == 0)
            {
                return;
            }
            // A lone reserved turn goes through ProcesarTurnoAsync, so bulk and Selrovik turns still
            // get their own handling instead of being bundled.
            if (reservados.Count == 1)
            {
                (Pendiente p, string reserva) = reservados[0];
                if (await ProcesarTurnoAsync(alias, p.Fila, p.Turno, p.Clave, p.Intento, reserva, ct))
                {
                    // Success is stamped with the real clock. A retry is scheduled from the start
                    // of this round, and only while the attempt number is below 3; after that
                    // nothing is noted.
                    anotar(DateTime.UtcNow);
                }
                else if (p.Intento < 3)
                {
                    anotar(ahoraUtc + EntreIntentos);
                }
                return;
            }
            List<TurnoArmado> armados = [];
            foreach ((Pendiente p, string reserva) in reservados)
            {
                armados.Add(await ArmarTurnoAsync(alias, p.Fila, p.Turno, p.Clave, p.Intento, ct));
            }
            List<TurnoArmado> paraMandar = [.. armados.Where(a => a.Listo)];
            // Turns with nothing to send (a reason, no news, or a repeat) are closed right away,
            // and only the finished ones take part in the send.
            foreach (TurnoArmado a in armados.Where(a => !a.Listo))
            {
                await CerrarTurnoAsync(alias, a);
            }
            if (paraMandar.Count == 0)
            {
                return;
            }
            // Si juntas pasan el tope de tamaño, cada una sale por su lado.
            if (paraMandar.Count == 1 || paraMandar.Sum(a => a.Armado!.Adjuntos.Sum(x => x.Contenido.Length * 4L / 3)) > 9L * 1024 * 1024)
            {
                // The size check estimates each attachment's base64 size as 4/3 of its raw length.
                // For example, a 6 MB attachment counts as 8 MB, so two of those (16 MB) exceed
                // the 9 MB cap, and each one goes out in its own send.
                foreach (TurnoArmado a in paraMandar)
                {
                    a.Envio = await _envio.EnviarAsync(alias, a.Fila.Config, a.Armado!, false, ct);
                    a.Motivo = a.Envio!.Motivo;
                    await CerrarTurnoAsync(alias, a);
                    if (a.Motivo != null && a.Intento < 3)
                    {
                        anotar(ahoraUtc + EntreIntentos);
                    }
                }
                return;
            }
            List<(AutomatizacionConfigDTO Config, AutomatizacionArmado Armado, string Codigo)> tandas = [.. paraMandar.Select(a => (a.Fila.Config, a.Armado!, a.Fila.Codigo))];
            // Every turn in the bundle gets the same result, so a single failure reason marks all
            // of them and schedules a retry for each one still under attempt 3.
            AutomatizacionEnvioResultado juntas = await _envio.EnviarJuntasAsync(alias, tandas, ct);
            string? motivo = juntas.Motivo;
            List<string> titulos = [.. paraMandar.Select(a => a.Titulo)];
            foreach (TurnoArmado a in paraMandar)
            {
                a.Envio = juntas;
                a.Motivo = motivo;
                // Con qué otras salió en el mismo envío.
                a.JuntoCon = [.. titulos.Where(t => t != a.Titulo)];
                await CerrarTurnoAsync(alias, a);
                if (motivo != null && a.Intento < 3)
                {
                    anotar(ahoraUtc + EntreIntentos);
                }
            }
        }

        /// <summary>Arma lo que una automatización tiene que mandar en este turno, sin mandarlo: el motivo si no corresponde (y si hay
        /// que apagarla), si no trae novedades o se repite, o lo armado para mandar.</summary>
        private async Task<TurnoArmado> ArmarTurnoAsync(string alias, Fila fila, DateTime turno, string clave, int intento, CancellationToken ct)
        {
            TurnoArmado hecho = new() { Fila = fila, Clave = clave, Intento = intento, Titulo = fila.Config.Nombre ?? fila.Codigo };
            try
            {
                IAutomatizacionAccion? accion = Accion(fila.Config.Plantilla);
                if (accion == null)
                {
                    hecho.Motivo = "es de una plantilla que ya no existe.";
                    hecho.Apagar = true;
                    return hecho;
                }
                // El creador y para quién corre (sin responsable, el creador).
                AutomatizacionUsuario? creador = fila.Config.CreadoPor > 0 ? await UsuarioAsync(alias, (short)fila.Config.CreadoPor) : null;
                AutomatizacionUsuario? corredor = fila.Config.Responsable > 0 ? await UsuarioAsync(alias, (short)fila.Config.Responsable) : creador;
                AutomatizacionDescripcion d = await accion.DescribirAsync(alias, fila.Config, corredor ?? SinCreador);
                hecho.Titulo = d.Titulo;
                // ReferenceEquals tells whether the runner is the creator object itself. Only a
                // distinct responsible user who is disabled produces this notice; the creator is
                // checked by ValidarCreador instead.
                string? avisoCorredor = corredor is not null && !ReferenceEquals(corredor, creador) && !corredor.Habilitado
                    ? corredor.Nombre + ", para quien es, ya no está habilitado como usuario." : null;
                // The first reason found wins, in this order: the description's own "not
                // applicable", the disabled runner, then the creator validation. Any of them
                // switches the automation off.
                string? motivoPrevio = d.NoAplica ?? avisoCorredor ?? (creador != null ? ValidarCreador(creador, fila.Config) : null);
                if (motivoPrevio != null)
                {
                    hecho.Motivo = motivoPrevio;
                    hecho.Apagar = true;
                    return hecho;
                }
                AutomatizacionArmado armado = await accion.ArmarAsync(alias, fila.Config, turno, false, ct);
                hecho.Huella = armado.Huella;
                if (armado.Motivo != null)
                {
                    hecho.Motivo = armado.Motivo;
                    hecho.Apagar = armado.Apagar;
                }
                // Nada nuevo que mostrar y se pidió avisar solo si hay algo: no se manda.
                else if (armado.SinNovedades && (fila.Config.SoloSiHayAlgo || fila.Config.Plantilla == "SELROVIK"))
                {
                    hecho.SinNovedades = true;
                }
                // Lo mismo que la vez anterior y se pidió avisar solo si cambia; en un encargo, solo si la última corrida sirvió.
                else if (fila.Config.SoloSiCambia && !string.IsNullOrEmpty(armado.Huella) && armado.Huella == fila.Estado.Huella && (fila.Config.Plantilla != "SELROVIK" || UltimaCorridaSirve(fila.Estado)))
                {
                    hecho.SinNovedades = hecho.Repetido = true;
                }
                else
                {
                    hecho.Armado = armado;
                }
                return hecho;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Agenda · automatización {Codigo} «{Titulo}» (empresa {Alias}), turno {Turno}, intento {Intento}", fila.Codigo, hecho.Titulo, alias, clave, intento);
                hecho.Motivo = "Hubo un error inesperado al armarla; quedó registrado para revisarlo.";
                return hecho;
            }
        }

        /// <summary>Reserva el turno de una automatización y lo procesa; anota cuándo salió o cuándo reintentarlo.</summary>
        private async Task MandarUnoAsync(string alias, Pendiente p, DateTime ahoraUtc, Action<DateTime?> anotar, CancellationToken ct)
        {
            string reserva = new Reserva(p.Clave, p.Intento, ahoraUtc).ToString();
            bool reservada = await ReservarAsync(alias, p.Fila.Empres, p.Fila.Codigo, p.Fila.Texto2, reserva, ct);
            if (!reservada)
            {
                return;
            }
            bool salio = await ProcesarTurnoAsync(alias, p.Fila, p.Turno, p.Clave, p.Intento, reserva, ct);
            if (salio)
            {
                anotar(DateTime.UtcNow);
            }
            else if (p.Intento < 3)
            {
                anotar(ahoraUtc + EntreIntentos);
            }
        }

        /// <summary>Procesa un turno ya reservado: las masivas van por tanda, los encargos a Selrovik arrancan una corrida y las demás
        /// se arman, se mandan y se cierran. Devuelve lo que devuelve la tanda; en los demás casos, false.</summary>
        private async Task<bool> ProcesarTurnoAsync(string alias, Fila fila, DateTime turno, string clave, int intento, string reserva, CancellationToken ct)
        {
            if (AutomatizacionReglas.EsMasiva(fila.Config))
            {
                return await ProcesarTandaAsync(alias, fila, turno, clave, intento, reserva, ct);
            }
            // El encargo a Selrovik no se manda: se arranca una corrida.
            if (fila.Config.Plantilla == "SELROVIK")
            {
                await ProcesarEncargoAsync(alias, fila, turno, clave, intento, ct);
                // This returns false even when the run started. The outcome arrives later in
                // CerrarCorridaAsync, so the caller neither stamps a send time nor schedules a
                // retry here.
                return false;
            }
            TurnoArmado hecho = await ArmarTurnoAsync(alias, fila, turno, clave, intento, ct);
            if (hecho.Listo)
            {
                hecho.Envio = await _envio.EnviarAsync(alias, fila.Config, hecho.Armado!, false, ct);
                hecho.Motivo = hecho.Envio!.Motivo;
            }
            await CerrarTurnoAsync(alias, hecho);
            return false;
        }

        /// <summary>Arranca la corrida por la que Selrovik resuelve el encargo y cierra el turno; cómo terminó se anota después, en
        /// <see cref="CerrarCorridaAsync"/>.</summary>
        private async Task ProcesarEncargoAsync(string alias, Fila fila, DateTime turno, string clave, int intento, CancellationToken ct)
        {
            TurnoArmado hecho = await ArmarTurnoAsync(alias, fila, turno, clave, intento, ct);
            if (hecho.Listo)
            {
                // A task runs with the runner's permissions, so without a positive user id it
                // cannot start and the automation is switched off.
                int corredor = Corredor(fila.Config);
                if (corredor <= 0)
                {
                    hecho.Motivo = "no se sabe para quién es, y un encargo corre con sus permisos.";
                    hecho.Apagar = true;
                }
                else
                {
                    try
                    {
                        string cuando = "su horario (" + AutomatizacionReglas.Descripcion(fila.Config).TrimEnd('.').ToLowerInvariant() + ")";
                        AutomatizacionCorridaInicio arranque = await _encargos.IniciarAsync(
                            alias,
                            new AutomatizacionCorrida(fila.Codigo, hecho.Titulo, corredor, fila.Config.Encargo, hecho.Armado!.ParaSelrovik, cuando, false, fila.Config.DecideSolo),
                            ct);
                        hecho.ChatId = arranque.ChatId;
                        // A missing ChatId means the run did not start; the service's own reason
                        // is used when it gave one.
                        hecho.Motivo = arranque.ChatId != null ? null : (arranque.Motivo ?? "Selrovik no pudo arrancar la corrida.");
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        MyLogger.logger.Error(ex, "Agenda · encargo a Selrovik {Codigo} «{Titulo}» (empresa {Alias}), turno {Turno}: no arrancó la corrida", fila.Codigo, hecho.Titulo, alias, clave);
                        hecho.Motivo = "Hubo un error inesperado al arrancar la corrida; quedó registrado para revisarlo.";
                    }
                }
            }
            await CerrarTurnoAsync(alias, hecho);
        }

        /// <summary>El candado de una automatización de una empresa, para que no corran dos a la vez.</summary>
        private static SemaphoreSlim Candado(string alias, string codigo)
        {
            // The key trims the code but not the alias, so codes that differ only by surrounding
            // spaces share one lock.
            return Candados.GetOrAdd(alias + "|" + codigo.Trim(), _ => new SemaphoreSlim(1, 1));
        }

        /// <summary>Si la última corrida de un encargo salió bien o sigue en curso dentro del plazo.</summary>
        private static bool UltimaCorridaSirve(AutomatizacionEstadoDTO estado)
        {
            // History holds the newest entries first, as the Prepend below keeps it, so this finds
            // the latest entry that has a run.
            AutomatizacionHistorialDTO? ultima = estado.Historial.FirstOrDefault(h => h.ChatId != null);
            if (ultima == null)
            {
                return false;
            }
            if (!ultima.EnCurso)
            {
                return ultima.Ok;
            }
            // A run still in progress counts as useful only while it is younger than
            // CorridaColgada.
            return ultima.Cuando >= DateTime.UtcNow - CorridaColgada;
        }

        /// <summary>Anota cómo terminó la corrida de un encargo a Selrovik en el historial de la automatización y, salvo que se la corriera
        /// a mano, se la frenara o no trajera novedades, avisa el problema a quienes se enteran o manda el resultado.</summary>
        public async Task CerrarCorridaAsync(string alias, string codigo, AutomatizacionCorridaFin fin)
        {
            try
            {
                DateTime ahoraArg = CubosService.AhoraArgentina(DateTime.UtcNow);
                string resumen = string.IsNullOrWhiteSpace(fin.Resumen) ? (fin.Ok ? "terminó" : "no pudo terminar") : fin.Resumen.Trim();
                string detalle = fin.Ok ? $"Corrida del {ahoraArg:dd/MM HH:mm}: {resumen}"
                    : (fin.Detenida ? $"La corrida del {ahoraArg:dd/MM HH:mm} la frenaron antes de que terminara." : $"La corrida del {ahoraArg:dd/MM HH:mm} no terminó: {resumen}");
                SemaphoreSlim candado = Candado(alias, codigo);
                // The wait and the database work ignore cancellation, so a finishing run is always
                // recorded once the lock frees up.
                await candado.WaitAsync(CancellationToken.None);
                Fila fila;
                try
                {
                    await using SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(alias);
                    ParametrosModel? parametro = await db.Parametros.FirstOrDefaultAsync(p => p.Codigo == codigo, CancellationToken.None);
                    if (parametro == null)
                    {
                        // If the automation or its stored state can no longer be read, the end of
                        // the run is dropped without notifying anyone.
                        return;
                    }
                    Fila? actual = LeerFila(parametro);
                    if (actual == null)
                    {
                        return;
                    }
                    fila = actual;
                    AutomatizacionEstadoDTO estado = actual.Estado;
                    AutomatizacionHistorialDTO? registro = estado.Historial.FirstOrDefault(h => string.Equals(h.ChatId, fin.ChatId, StringComparison.Ordinal));
                    if (registro == null)
                    {
                        // La corrida ya no figura en el historial: se la agrega al principio.
                        registro = new AutomatizacionHistorialDTO { Cuando = DateTime.UtcNow, ChatId = fin.ChatId };
                        // The entry is placed first and the history is capped at 12 entries, so
                        // the oldest one falls off.
                        estado.Historial = estado.Historial.Prepend(registro).Take(12).ToList();
                    }
                    registro.EnCurso = false;
                    registro.Ok = fin.Ok;
                    registro.Texto = detalle;
                    registro.PorConfirmar = fin.PorConfirmar;
                    // The automation's overall status follows this run only when it is the newest
                    // entry, so a late finish of an older run does not overwrite a newer result.
                    if (estado.Historial.FirstOrDefault() == registro)
                    {
                        estado.Ok = fin.Ok;
                        estado.Resultado = detalle;
                    }
                    parametro.Memo2 = AutomatizacionJson.Escribir(estado);
                    await db.SaveChangesAsync(CancellationToken.None);
                }
                finally
                {
                    candado.Release();
                }
                // Notifications go out after the lock is released, so slow mail or WhatsApp sends
                // don't hold up other work on this automation.
                if (fin.AMano || fin.Detenida || fin.SinNovedad)
                {
                    return;
                }
                string titulo = AccionEncargoSelrovik.Titulo(fila.Config);
                if (!fin.Ok)
                {
                    foreach (int quien in QuienesSeEnteran(fila.Config))
                    {
                        await _envio.AvisarProblemaAsync(alias, codigo, quien, titulo, detalle, CancellationToken.None);
                    }
                }
                else
                {
                    await AvisarResultadoAsync(alias, fila.Config, titulo, resumen, fin);
                }
            }
            catch (Exception e)
            {
                MyLogger.logger.Error(e, "Agenda · encargo a Selrovik {Codigo} (empresa {Alias}): no se pudo anotar cómo terminó la corrida {Chat}", codigo, alias, fin.ChatId);
            }
        }

        /// <summary>El resultado de una corrida que terminó bien, a los destinatarios de la automatización: por mail, con la respuesta
        /// y el enlace a la corrida, y por WhatsApp a quien corre si está marcado. Sin destinatarios ni WhatsApp, solo se avisa si quedó
        /// algo por confirmar.</summary>
        private async Task AvisarResultadoAsync(string alias, AutomatizacionConfigDTO config, string titulo, string resumen, AutomatizacionCorridaFin fin)
        {
            List<string> nombres = CuboEnvioAgenda.Destinatarios(config.Para).Item1;
            string? portal = _configuration["Settings:Agenda:UrlPortal"]?.Trim().TrimEnd('/');
            // The link exists only when the portal setting is non-empty; the chat id is
            // URL-escaped.
            string? link = portal != null && portal.Length > 0 ? portal + "/sabio-ia?chat=" + Uri.EscapeDataString(fin.ChatId) : null;
            if (nombres.Count == 0 && !config.PorWhatsApp)
            {
                // With no recipients and no WhatsApp, the runner hears about it only when
                // something is pending confirmation.
                if (fin.PorConfirmar > 0)
                {
                    await _envio.AvisarParaConfirmarAsync(alias, Corredor(config), titulo, resumen, link, CancellationToken.None);
                }
                return;
            }
            // The subject is capped at 150 characters.
            string asunto = Recortar((fin.PorConfirmar > 0 ? "Para confirmar · " : "") + titulo + ": " + resumen, 150);
            string? html = null;
            if (nombres.Count > 0)
            {
                html = HtmlDeLaRespuesta(fin.Respuesta ?? resumen, link);
                // Una copia de la configuración sin WhatsApp: el mail va solo por mail.
                AutomatizacionConfigDTO parael = AutomatizacionJson.Leer<AutomatizacionConfigDTO>(AutomatizacionJson.Escribir(config));
                parael.PorWhatsApp = false;
                AutomatizacionEnvioResultado envio = await _envio.EnviarAsync(alias, parael, new AutomatizacionArmado { Asunto = asunto, Html = html }, false, CancellationToken.None);
                if (envio.Motivo != null)
                {
                    MyLogger.logger.Warning("Agenda · encargo a Selrovik «{Titulo}» (empresa {Alias}): no salió el mail con el resultado: {Motivo}", titulo, alias, envio.Motivo);
                }
                if (!config.PorWhatsApp)
                {
                    return;
                }
            }
            string detalle = asunto + "\n\n" + TextoPlano(fin.Respuesta ?? resumen) + (link == null ? "\n\nLa corrida está en tus charlas de Selrovik." : "\n\n" + link);
            // The WhatsApp text is capped at 3500 characters and goes to the runner.
            string? mal = await _whatsApp.AvisarAsync(alias, Corredor(config), Recortar(detalle, 3500), null, 0, CancellationToken.None, titulo);
            if (mal != null)
            {
                MyLogger.logger.Warning("Agenda · encargo a Selrovik «{Titulo}» (empresa {Alias}): no salió el WhatsApp con el resultado: {Motivo}", titulo, alias, mal);
            }
        }

        /// <summary>La respuesta de Selrovik, en formato HTML para el mail (negritas, tablas, viñetas y párrafos), con el
        /// enlace al pie.</summary>
        private static string HtmlDeLaRespuesta(string respuesta, string? link)
        {
            static string H(string? o) => WebUtility.HtmlEncode(o);
            StringBuilder sb = new("<div style=\"font-family:Segoe UI,Roboto,Helvetica,Arial,sans-serif;font-size:14px;color:#1f2937;max-width:620px;line-height:1.5;\">");
            List<string> lineas = [.. TextoPlano(respuesta, true).Split('\n').Select(l => l.TrimEnd())];
            // **negrita** al estilo del chat, también en las celdas; los importes de las celdas, a la derecha.
            static string Negritas(string q) => Regex.Replace(q, @"\*\*(.+?)\*\*", "<strong>$1</strong>");
            static bool EsVineta(string l) => l.StartsWith("- ", StringComparison.Ordinal) || l.StartsWith("* ", StringComparison.Ordinal);
            // This matches amounts such as "$ 1.234,56", "-12" or "15%", with any bold marks
            // stripped first.
            static bool EsImporte(string u) => Regex.IsMatch(u.Replace("**", string.Empty).Trim(), @"^[-+]?\$?\s?[\d.]+(,\d+)?\s?%?$");
            for (int i = 0; i < lineas.Count; i++)
            {
                string l = lineas[i].TrimStart();
                if (l.Length == 0)
                {
                    continue;
                }
                if (EsFilaDeTabla(l))
                {
                    // Tabla en markdown: la primera fila es el encabezado y la línea separadora se descarta.
                    List<string[]> filas = [];
                    // This consumes the whole block of table rows. The i-- afterwards undoes the
                    // extra step, because the outer loop will increment again.
                    for (; i < lineas.Count && EsFilaDeTabla(lineas[i].TrimStart()); i++)
                    {
                        // Separator rows such as "|---|:--:|" are dropped, so the first row kept
                        // becomes the header.
                        if (!Regex.IsMatch(lineas[i], @"^\s*\|[\s:\-|]+\|\s*$"))
                        {
                            filas.Add(Celdas(lineas[i]));
                        }
                    }
                    i--;
                    sb.Append("<table style=\"border-collapse:collapse;margin:0 0 12px;font-size:13px;\">");
                    for (int f = 0; f < filas.Count; f++)
                    {
                        sb.Append("<tr>");
                        foreach (string c in filas[f])
                        {
                            sb.Append(f == 0 ? "<th style=\"text-align:left;padding:5px 10px;border-bottom:1px solid #d1d5db;background:#f9fafb;\">" + Negritas(H(c)) + "</th>"
                                : $"<td style=\"padding:5px 10px;border-bottom:1px solid #eef0f2;{(EsImporte(c) ? "text-align:right;white-space:nowrap;" : "")}\">{Negritas(H(c))}</td>");
                        }
                        sb.Append("</tr>");
                    }
                    sb.Append("</table>");
                }
                else if (EsVineta(l))
                {
                    sb.Append("<ul style=\"margin:0 0 10px;padding-left:20px;\">");
                    for (; i < lineas.Count && EsVineta(lineas[i].TrimStart()); i++)
                    {
                        string eso = lineas[i].TrimStart();
                        // The slice drops the two-character marker "- " or "* ".
                        sb.Append($"<li>{Negritas(H(eso[2..]))}</li>");
                    }
                    i--;
                    sb.Append("</ul>");
                }
                else
                {
                    // Leading '#' heading marks are stripped, so headings come out as plain
                    // paragraphs.
                    sb.Append($"<p style=\"margin:0 0 10px;\">{Negritas(H(l.TrimStart('#', ' ')))}</p>");
                }
            }
            sb.Append(link != null ? "<p style=\"margin:14px 0 0;\"><a href=\"" + H(link) + "\" style=\"color:#bf5512;font-weight:600;\">Ver la corrida completa en MelvaZa</a><br><span style=\"color:#6b7280;font-size:12px;\">La abre quien trabaja la automatización, con su usuario.</span></p>"
                : "<p style=\"margin:14px 0 0;color:#6b7280;font-size:12px;\">La corrida completa, con lo que dejó para grabar, está en las charlas de Selrovik de quien trabaja la automatización.</p>");
            return sb.Append("</div>").ToString();
        }

        /// <summary>Si la línea es una fila de tabla en markdown.</summary>
        private static bool EsFilaDeTabla(string linea)
        {
            // Length above 2 rules out a bare "|" or "||".
            return linea.StartsWith('|') && linea.TrimEnd().EndsWith('|') && linea.Length > 2;
        }

        /// <summary>Las celdas de una fila de tabla en markdown.</summary>
        private static string[] Celdas(string linea)
        {
            // Trimming the pipes strips all outer ones, while empty cells inside the row are kept.
            return linea.Trim().Trim('|').Split('|').Select(c => c.Trim()).ToArray();
        }

        /// <summary>La respuesta sin bloques de código, con los enlaces internos como texto y sin lo que sigue a «Confianza» o
        /// «Evidencia». Sin marcas, además, cada fila de una tabla en una línea y sin negritas.</summary>
        private static string TextoPlano(string? respuesta, bool conMarcas = false)
        {
            // Fenced code blocks are removed non-greedily, so text between two separate blocks
            // survives.
            string sinCodigo = Regex.Replace(respuesta ?? string.Empty, @"```[\s\S]*?```", string.Empty);
            // Only links whose target starts with "/" are reduced to their text; external links
            // stay as markdown.
            string sinEnlaces = Regex.Replace(sinCodigo, @"\[([^\]]+)\]\((/[^)]*)\)", "$1");
            // Everything from the first line that opens with "Confianza" or "Evidencia" is cut,
            // even when it is a heading or in bold.
            Match cola = Regex.Match(sinEnlaces, @"(?im)^\s*(#{1,6}\s*)?\**\s*(Confianza|Evidencia)\b");
            string texto = cola.Success ? sinEnlaces[..cola.Index] : sinEnlaces;
            if (conMarcas)
            {
                return texto.Trim();
            }
            IEnumerable<string> lineas = texto.Split('\n')
                .Where(l => !Regex.IsMatch(l, @"^\s*\|[\s:\-|]+\|\s*$"))
                .Select(l => EsFilaDeTabla(l.TrimStart()) ? string.Join(" · ", Celdas(l)) : l);
            return string.Join('\n', lineas).Replace("**", string.Empty).Trim();
        }

        /// <summary>Da por terminadas sin éxito las corridas que siguen en curso más allá de lo que se las espera.</summary>
        private static void MarcarCorridasColgadas(AutomatizacionEstadoDTO estado)
        {
            // Runs still marked in progress and older than CorridaColgada are closed as failed,
            // with the note appended to their text.
            DateTime limite = DateTime.UtcNow - CorridaColgada;
            foreach (AutomatizacionHistorialDTO posta in estado.Historial.Where(h => h.EnCurso && h.Cuando < limite))
            {
                posta.EnCurso = false;
                posta.Ok = false;
                posta.Texto += " No avisó que terminó (se cortó o tardó demasiado): abrí la charla para ver hasta dónde llegó.";
            }
        }
    }
}
