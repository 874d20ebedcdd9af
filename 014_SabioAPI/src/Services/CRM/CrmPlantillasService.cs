/*
 * Keeps the CRM message templates and the business hours as one JSON document in the CRMPLANTIL
 * row of the parameters table for the company with the lowest number, and sends those templates
 * when a trigger fires. ObtenerConfigAsync reads that row, seeding defaults when it is missing,
 * and NormalizarEsquema brings older shapes up to version 2. GuardarConfigAsync normalizes,
 * validates and saves it. DispararAsync works on a ticket: it skips repeats by searching the
 * ticket's movements for a marker, and it posts both automatic and suggested messages through the
 * tickets service. DispararSinTicketAsync sends only automatic templates straight to a chat, and
 * it controls repeats through reservations held by the bandeja service.
 */
using System.Globalization;
using System.Linq.Expressions;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SabioAPI.Interfaces.CRM;
using SabioAPI.Services.WhatsApp;
using QuataTia.DTOs.CRM;
using SabioDbContext;
using static Comunes.MyLogger;

namespace SabioAPI.Services.CRM;

/// <summary>
/// Biblioteca de plantillas del CRM y el disparador que las manda.
///
/// Todo vive en un solo parámetro: CRMPLANTIL. El horario y las plantillas son
/// configuración del negocio, no una tabla propia.
/// </summary>
public class CrmPlantillasService : ServiceErrorBase, ICrmPlantillasService
{
    /// <summary>
    /// Key of the parameter row. It is looked up together with the company number from
    /// ResolverEmpresaAsync, so each alias holds one row per company.
    /// </summary>
    public const string CodigoParametro = "CRMPLANTIL";
    private const string DescripcionParametro = "Plantillas de mensajes del CRM";

    /// <summary>
    /// Marca que deja el servicio en la nota del ticket cuando una plantilla
    /// automática ya salió.
    /// </summary>
    private const string MarcaEnviada = "[[PLT:";
    /// <summary>
    /// Both markers are always closed with "]]" after the template Id. For example, "agente-toma"
    /// gives "[[PLT-SUG:agente-toma]]". Because of the closing brackets, a template with Id
    /// "saludo" does not match the marker of "saludo-inicial".
    /// </summary>
    public const string MarcaSugerida = "[[PLT-SUG:";

    private readonly ISabioDbContextFactory _dbContextFactory;
    private readonly ISistemaConfigService _sistemaConfig;
    /// <summary>
    /// Used to resolve the tickets, bandeja, chat client and attention services when each call
    /// runs. If one of them is not registered, the step that needs it is skipped without an error.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;

    public CrmPlantillasService(
        ISabioDbContextFactory dbContextFactory,
        ISistemaConfigService sistemaConfig,
        IServiceProvider serviceProvider)
    {
        _dbContextFactory = dbContextFactory;
        _sistemaConfig = sistemaConfig;
        _serviceProvider = serviceProvider;
    }

    /// <summary>
    /// The JSON is written compact because GuardarConfigAsync rejects anything longer than 20480
    /// characters, and indentation would count toward that limit.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpciones = new()
    {
        WriteIndented = false,
    };

    /// <summary>
    /// Returns a usable configuration in every case and does not throw for bad stored data. A blank
    /// alias returns defaults without touching the database. A missing row is seeded. An empty
    /// Memo1 or unreadable JSON returns defaults, and these defaults are not saved.
    /// </summary>
    public async Task<CrmPlantillasConfigDTO> ObtenerConfigAsync(string alias)
    {
        if (string.IsNullOrWhiteSpace(alias))
            return PorDefecto();

        using var db = _dbContextFactory.CreateDbContext(alias);

        var empresa = await ResolverEmpresaAsync(db);

        var parametro = await db.Parametros
            .AsNoTracking()
            .FirstOrDefaultAsync(p => p.Empres == empresa && p.Codigo == CodigoParametro);

        if (parametro is null)
            return await SembrarAsync(alias, db, empresa);

        // The defaults here are not written back. The row keeps its empty Memo1 until someone
        // saves.
        if (string.IsNullOrWhiteSpace(parametro.Memo1))
            return PorDefecto();

        try
        {
            var config = JsonSerializer.Deserialize<CrmPlantillasConfigDTO>(parametro.Memo1)
                         ?? PorDefecto();
            // The upgrade happens only in memory. A version 1 row stays version 1 in the database
            // until GuardarConfigAsync runs.
            NormalizarEsquema(config);
            return config;
        }
        catch (JsonException ex)
        {
            logger.Error(ex, "CrmPlantillas: el JSON del parámetro {Codigo} del alias {Alias} no se pudo leer", CodigoParametro, alias);
            return PorDefecto();
        }
    }

    /// <summary>
    /// Throws InvalidOperationException for a blank alias, for any validation failure or for
    /// oversized JSON. In each of these cases nothing is written.
    /// </summary>
    public async Task GuardarConfigAsync(string alias, CrmPlantillasConfigDTO config)
    {
        if (string.IsNullOrWhiteSpace(alias))
            throw new InvalidOperationException("No se pudo obtener el alias del usuario");
        ArgumentNullException.ThrowIfNull(config);

        // Normalizing must come before Validar. It turns legacy lunVie/sab/dom ranges into the
        // seven Dias entries that ValidarHorario checks, and it upgrades the Version that is
        // stored in Texto1.
        NormalizarEsquema(config);
        Validar(config);

        using var db = _dbContextFactory.CreateDbContext(alias);

        var empresa = await ResolverEmpresaAsync(db);

        // The caller's object is serialized after it has been normalized. The caller therefore
        // sees the same changes that get stored.
        var json = JsonSerializer.Serialize(config, JsonOpciones);
        // El parámetro es Varchar2(20480). Si no entran las plantillas no se
        // puede guardar y hay que decirlo, no truncar.
        if (json.Length > 20480)
            throw new InvalidOperationException("Las plantillas no entran en el parámetro: son más de 20.480 caracteres. Borrá alguna o acortá los textos.");

        var parametro = await db.Parametros
            .FirstOrDefaultAsync(p => p.Empres == empresa && p.Codigo == CodigoParametro);

        if (parametro is null)
        {
            // A new row gets only its key and description here. Memo1, Boole1 and Texto1 are
            // filled below, the same as for an existing row.
            parametro = new ParametrosModel
            {
                Empres = empresa,
                Codigo = CodigoParametro,
                Descri = DescripcionParametro,
            };
            db.Parametros.Add(parametro);
        }

        parametro.Memo1 = json;
        // Activo and Version are repeated in their own columns next to the JSON, so they can be
        // read without parsing Memo1.
        parametro.Boole1 = config.Activo;
        parametro.Texto1 = config.Version.ToString(CultureInfo.InvariantCulture);

        await db.SaveChangesAsync();
        // The cache is dropped only after the save succeeds. ObtenerConfigAsync itself reads the
        // table directly and does not depend on this cache.
        await _sistemaConfig.InvalidateParametrosCacheAsync(alias);
    }

    /// <summary>
    /// Matching ignores case. When the configuration is inactive, only "Manual" templates are still
    /// returned. The tiporelacion filter passes if the caller gives none or the template has none.
    /// "CambioEstado" also needs an exact estado match, so a null estado from the caller matches
    /// nothing. Results are sorted by Orden, then by Nombre.
    /// </summary>
    public async Task<List<CrmPlantillaDTO>> ResolverAsync(string alias, string disparador, int? estado = null, int? tiporelacion = null)
    {
        var config = await ObtenerConfigAsync(alias);

        if (!config.Activo && !string.Equals(disparador, "Manual", StringComparison.OrdinalIgnoreCase))
            return [];

        return config.Plantillas
            .Where(p => p.Activa
                     && string.Equals(p.Disparador, disparador, StringComparison.OrdinalIgnoreCase)
                     && (tiporelacion is null || p.Tiporelacion is null || p.Tiporelacion == tiporelacion)
                     && (!string.Equals(disparador, "CambioEstado", StringComparison.OrdinalIgnoreCase)
                         || (p.Estado is not null && p.Estado == estado)))
            .OrderBy(p => p.Orden)
            .ThenBy(p => p.Nombre, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Does nothing for a blank alias or a ticket number of zero or less. Every exception is logged
    /// and swallowed, so the caller's flow on the ticket is never interrupted.
    /// </summary>
    public async Task DispararAsync(
        string alias,
        string disparador,
        int ticketNumero,
        CrmPlantillaContexto contexto,
        int? estado = null,
        int? tiporelacion = null,
        int? cuenta = null,
        bool soloSugeridas = false)
    {
        if (string.IsNullOrWhiteSpace(alias) || ticketNumero <= 0)
            return;

        try
        {
            var disparables = await ResolverAsync(alias, disparador, estado, tiporelacion);
            if (disparables.Count == 0)
                return;

            // Resolved at call time. If no tickets service is registered, nothing is sent.
            var tickets = _serviceProvider.GetService<ICRMTicketsService>();
            if (tickets is null)
                return;

            // The configuration is read again here only to get the hours. DateTime.Now is local
            // server time, and the hours are compared against it.
            var config = await ObtenerConfigAsync(alias);
            var fueraDeHorario = EstaFueraDeHorario(config, DateTime.Now);

            foreach (var plantilla in disparables)
            {
                // Manual templates are only offered by ResolverAsync. The trigger never sends
                // them.
                if (string.Equals(plantilla.Envio, "manual", StringComparison.OrdinalIgnoreCase))
                    continue;

                // The hours restriction applies only to automatic sending. A suggested template
                // with SoloEnHorario is still posted outside business hours.
                if (plantilla.SoloEnHorario && fueraDeHorario
                    && string.Equals(plantilla.Envio, "automatico", StringComparison.OrdinalIgnoreCase))
                    continue;

                // A per-ticket repeat check that uses the markers left in the ticket's movements.
                // With UnaVezPor "siempre" it never blocks.
                if (await YaSeEnvioAsync(alias, ticketNumero, plantilla))
                    continue;

                // With soloSugeridas, an automatic template is skipped if the bandeja already
                // records it as sent in this account's cycle. When cuenta is null or zero this
                // check is skipped.
                if (soloSugeridas
                    && string.Equals(plantilla.Envio, "automatico", StringComparison.OrdinalIgnoreCase)
                    && cuenta is > 0
                    && YaSalioEnCiclo(alias, cuenta.Value, plantilla))
                    continue;

                // En la apertura de chat la repetición se controla por cuenta:
                // se reserva antes de mandar y se suelta si no salió.
                var reservada = false;
                if (EsAperturaDeChat(disparador) && cuenta is > 0)
                {
                    // The reservation is taken before sending. This way a second trigger for the
                    // same account, running while this send is still pending, cannot reserve the
                    // same template.
                    if (!TryReservarCiclo(null, alias, cuenta.Value, plantilla))
                        continue;
                    reservada = true;
                }

                var texto = Renderizar(plantilla.Texto, contexto);
                if (string.IsNullOrWhiteSpace(texto))
                {
                    // Whitespace-only output can result when every placeholder is empty. The
                    // reservation is released so the template can go out later.
                    if (reservada)
                        LiberarCiclo(null, alias, cuenta ?? 0, plantilla);
                    continue;
                }

                bool mando;
                if (string.Equals(plantilla.Envio, "automatico", StringComparison.OrdinalIgnoreCase))
                    mando = await tickets.EnviarMensajeAutomaticoAsync(alias, ticketNumero, texto, false);
                else
                    // La sugerida queda en el ticket con su marca, para que el
                    // agente la vea y decida si la manda.
                    mando = await tickets.EnviarMensajeAutomaticoAsync(
                        alias, ticketNumero,
                        $"{texto} {MarcaSugerida}{plantilla.Id}]]",
                        true);

                if (!mando)
                {
                    // When cuenta is null, reservada is never true. The "cuenta ?? 0" therefore
                    // always passes a positive account here.
                    if (reservada)
                        LiberarCiclo(null, alias, cuenta ?? 0, plantilla);
                }
                else
                {
                    // Confirms the reservation for the opening triggers once the message has been
                    // sent.
                    if (EsAperturaDeChat(disparador) && cuenta is > 0)
                        AnotarCiclo(null, alias, cuenta.Value, plantilla);

                    // La automática deja una nota con la marca: es lo que
                    // YaSeEnvioAsync busca para no repetirla.
                    if (string.Equals(plantilla.Envio, "automatico", StringComparison.OrdinalIgnoreCase))
                    {
                        // This note is posted only after the message itself succeeded. Its result
                        // is not checked, so if it fails the template can be sent again on the
                        // ticket.
                        await tickets.EnviarMensajeAutomaticoAsync(
                            alias, ticketNumero,
                            $"Plantilla enviada: {plantilla.Nombre} {MarcaEnviada}{plantilla.Id}]]",
                            true);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            logger.Error(ex, "CrmPlantillas: falló el disparador {Disparador} en el ticket {Ticket}", disparador, ticketNumero);
        }
    }

    /// <summary>
    /// Only these two triggers are limited per account in DispararAsync, because they fire when a
    /// chat opens.
    /// </summary>
    private static bool EsAperturaDeChat(string disparador)
        => string.Equals(disparador, "MensajeEntranteSinTicket", StringComparison.OrdinalIgnoreCase)
        || string.Equals(disparador, "FueraDeHorario", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Reserva la plantilla en su caja. Si es por chat va contra el chat; si no,
    /// por cuenta. Devuelve false si el mensaje ya había salido.
    /// </summary>
    private bool TryReservarCiclo(string? chatId, string alias, int cuenta, CrmPlantillaDTO plantilla)
    {
        var bandeja = _serviceProvider.GetService<IBandejaWhatsAppService>();
        if (bandeja is null)
            // Sin el servicio de bandeja no hay dónde guardar la marca: se manda.
            return true;

        return !string.IsNullOrWhiteSpace(chatId)
            ? bandeja.TryReservarPlantillaDeCiclo(alias, chatId, plantilla.Id, plantilla.UnaVezPor)
            : cuenta <= 0 || bandeja.TryReservarPlantillaDeCicloPorCuenta(alias, cuenta, plantilla.Id, plantilla.UnaVezPor);
    }

    /// <summary>
    /// Returns false when there is no bandeja service or no positive account, so nothing is skipped
    /// in those cases.
    /// </summary>
    private bool YaSalioEnCiclo(string alias, int cuenta, CrmPlantillaDTO plantilla)
    {
        var bandeja = _serviceProvider.GetService<IBandejaWhatsAppService>();
        return bandeja is not null && cuenta > 0
               && bandeja.PlantillaSalioEnElCicloPorCuenta(alias, cuenta, plantilla.Id);
    }

    /// <summary>
    /// Anota en la caja del chat, o de la cuenta, que la plantilla ya salió.
    /// </summary>
    private void AnotarCiclo(string? chatId, string alias, int cuenta, CrmPlantillaDTO plantilla)
    {
        var bandeja = _serviceProvider.GetService<IBandejaWhatsAppService>();
        if (bandeja is null)
            return;
        if (!string.IsNullOrWhiteSpace(chatId))
            bandeja.AnotarPlantillaDeCiclo(alias, chatId, plantilla.Id, plantilla.UnaVezPor);
        else if (cuenta > 0)
            bandeja.AnotarPlantillaDeCicloPorCuenta(alias, cuenta, plantilla.Id, plantilla.UnaVezPor);
    }

    /// <summary>Suelta la reserva si el mensaje no salió, para que vuelva a intentarse.</summary>
    private void LiberarCiclo(string? chatId, string alias, int cuenta, CrmPlantillaDTO plantilla)
    {
        var bandeja = _serviceProvider.GetService<IBandejaWhatsAppService>();
        if (bandeja is null)
            return;
        if (!string.IsNullOrWhiteSpace(chatId))
            bandeja.LiberarPlantillaDeCiclo(alias, chatId, plantilla.Id, plantilla.UnaVezPor);
        else if (cuenta > 0)
            bandeja.LiberarPlantillaDeCicloPorCuenta(alias, cuenta, plantilla.Id, plantilla.UnaVezPor);
    }

    /// <summary>
    /// Placeholders are matched ignoring case, so "{{Contacto}}" also works. A null value becomes
    /// empty. Unknown placeholders stay as written. For example, "Hola {{contacto}}!" with a null
    /// Contacto gives "Hola !", and leading or trailing spaces are trimmed at the end.
    /// </summary>
    public string Renderizar(string texto, CrmPlantillaContexto contexto)
    {
        if (string.IsNullOrWhiteSpace(texto))
            return "";

        return texto
            .Replace("{{contacto}}", contexto.Contacto ?? "", StringComparison.OrdinalIgnoreCase)
            .Replace("{{agente}}", contexto.Agente ?? "", StringComparison.OrdinalIgnoreCase)
            .Replace("{{empresa}}", contexto.Empresa ?? "", StringComparison.OrdinalIgnoreCase)
            .Replace("{{ticket}}", contexto.Ticket?.ToString(CultureInfo.InvariantCulture) ?? "", StringComparison.OrdinalIgnoreCase)
            .Trim();
    }

    /// <summary>
    /// Needs an alias, a chatId, and either a conversacionId or a telefono to address the send.
    /// Only automatic templates are sent. SoloEnHorario and the ticket markers are not checked, so
    /// repeats are limited only by the chat reservation.
    /// </summary>
    public async Task DispararSinTicketAsync(
        string alias,
        string disparador,
        string chatId,
        string? conversacionId,
        string? telefono,
        CrmPlantillaContexto contexto,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(alias) || string.IsNullOrWhiteSpace(chatId))
            return;
        if (string.IsNullOrWhiteSpace(conversacionId) && string.IsNullOrWhiteSpace(telefono))
            return;

        try
        {
            var disparables = await ResolverAsync(alias, disparador);
            var automaticas = disparables
                .Where(p => string.Equals(p.Envio, "automatico", StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (automaticas.Count == 0)
                return;

            // ParaAlias gives the client for this alias. A missing or disabled client sends
            // nothing.
            var zernio = _serviceProvider.GetService<SabioAPI.Services.WhatsApp.IZernioApiClient>()?.ParaAlias(alias);
            if (zernio is null || !zernio.Habilitado)
                return;

            foreach (var plantilla in automaticas)
            {
                // Sin ticket la repetición se controla por chat.
                if (!TryReservarCiclo(chatId, alias, 0, plantilla))
                    continue;

                var texto = Renderizar(plantilla.Texto, contexto);
                if (string.IsNullOrWhiteSpace(texto))
                {
                    LiberarCiclo(chatId, alias, 0, plantilla);
                    continue;
                }

                var atencionPlantilla = _serviceProvider.GetService<SabioAPI.Services.CRM.AgentesIA.ICrmAgentesIAAtencion>();
                // The attention service, when it is registered, receives the exact text before the
                // send is attempted. It is not called back if the send fails.
                atencionPlantilla?.VaASalir(alias, chatId, texto);

                var resultado = await zernio.EnviarTextoAsync(conversacionId, telefono, texto, null, null, ct);
                // A rejected send releases the chat reservation and logs the error returned by the
                // client. The loop then moves on to the next template.
                if (!resultado.Ok)
                {
                    LiberarCiclo(chatId, alias, 0, plantilla);
                    logger.Error("CrmPlantillas: WhatsApp rechazó la plantilla {Plantilla} del chat {Chat}: {Error}",
                        plantilla.Id, chatId, resultado.Error);
                    continue;
                }

                AnotarCiclo(chatId, alias, 0, plantilla);
            }
        }
        catch (Exception ex)
        {
            logger.Error(ex, "CrmPlantillas: falló el disparador {Disparador} del chat {Chat}", disparador, chatId);
        }
    }

    /// <summary>
    /// Both markers count. A suggested copy posted on the ticket therefore also blocks an automatic
    /// send of the same template, and the reverse is true too.
    /// </summary>
    private async Task<bool> YaSeEnvioAsync(string alias, int ticketNumero, CrmPlantillaDTO plantilla)
    {
        var marca = $"{MarcaEnviada}{plantilla.Id}]]";
        var marcaSugerida = $"{MarcaSugerida}{plantilla.Id}]]";

        // "siempre" never blocks, and the check returns without opening a database context.
        if (string.Equals(plantilla.UnaVezPor, "siempre", StringComparison.OrdinalIgnoreCase))
            return false;

        using var db = _dbContextFactory.CreateDbContext(alias);

        // Se busca la marca en el texto de los movimientos del ticket; la fecha
        // es la del movimiento.
        var query = db.Crm_Mov_Relaciones.AsNoTracking()
            .Join(db.Crm_Det_Mov_Relaciones.AsNoTracking(), mov => mov.Numero, det => det.Movrelacion, (mov, det) => new { mov, det })
            .Where(x => x.mov.Relacion == ticketNumero
                     && x.det.Texto != null
                     && (x.det.Texto.Contains(marca) || x.det.Texto.Contains(marcaSugerida)))
            .Select(x => x.mov.Fechahora);

        // "dia" counts only markers on movements dated from local midnight onward. Movements with
        // a null date are ignored. Any other value, such as "ticket", counts a marker on the
        // ticket at any time.
        if (string.Equals(plantilla.UnaVezPor, "dia", StringComparison.OrdinalIgnoreCase))
        {
            var desde = DateTime.Today;
            return await query.AnyAsync(f => f != null && f >= desde);
        }

        return await query.AnyAsync();
    }

    /// <summary>Dice si el momento cae fuera del horario de atención del día.</summary>
    public bool EstaFueraDeHorario(CrmPlantillasConfigDTO config, DateTime momento)
    {
        var dia = config.Horario?.Del(momento.DayOfWeek);
        if (dia is null || !dia.Abierto)
            return true;

        if (!TryParseHora(dia.Desde, out var desde) || !TryParseHora(dia.Hasta, out var hasta))
        {
            // Un horario ilegible se trata como si atendieran, para no mandar
            // avisos falsos.
            logger.Warning("CrmPlantillas: horario ilegible para el día {Dia} ({Desde}-{Hasta}), se asume abierto",
                momento.DayOfWeek, dia.Desde, dia.Hasta);
            return false;
        }

        var actual = momento.TimeOfDay;

        // Si "hasta" queda antes de "desde" la franja cruza la medianoche
        // (22:00-02:00): se está afuera antes de "desde" y desde "hasta".
        if (hasta <= desde)
            return actual < desde && actual >= hasta;

        return actual < desde || actual >= hasta;
    }

    /// <summary>
    /// Accepts only values from midnight up to, but not including, 24 hours. A value that TimeSpan
    /// reads as a day plus hours, such as "1.02:00", is rejected, and so is a negative one.
    /// </summary>
    private static bool TryParseHora(string? texto, out TimeSpan hora)
    {
        hora = default;
        if (string.IsNullOrWhiteSpace(texto))
            return false;
        if (!TimeSpan.TryParse(texto, CultureInfo.InvariantCulture, out hora))
            return false;
        return hora >= TimeSpan.Zero && hora < TimeSpan.FromDays(1);
    }

    /// <summary>
    /// Lleva un parámetro viejo al modelo nuevo.
    ///
    ///  1. El horario se deja en el formato de siete días.
    ///  2. Antes de la versión 2, en los dos saludos de apertura de chat
    ///     "una vez por día" pasa a ser "una vez por ticket".
    /// </summary>
    private static void NormalizarEsquema(CrmPlantillasConfigDTO config)
    {
        NormalizarHorario(config);

        if (config.Version >= 2)
            return;

        foreach (var plantilla in config.Plantillas)
        {
            var esDeApertura = string.Equals(plantilla.Id, "saludo-inicial", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(plantilla.Id, "fuera-de-horario", StringComparison.OrdinalIgnoreCase);
            // Only the two seeded opening templates are changed, found by their Id. Other
            // templates keep "dia".
            if (esDeApertura && string.Equals(plantilla.UnaVezPor, "dia", StringComparison.OrdinalIgnoreCase))
                plantilla.UnaVezPor = "ticket";
        }

        config.Version = 2;
    }

    /// <summary>
    /// El horario soporta dos formatos y acá se deja el de días.
    ///
    /// Viejo: lunVie / sab / dom, las franjas fijas. Si alguna vino, se
    /// convierte con los días que la franja abarcaba y se vacía.
    ///
    /// Nuevo: dias[], los siete, cada uno con su estado. Los días que falten se
    /// agregan cerrados, para que el formulario siempre reciba los siete.
    /// </summary>
    private static void NormalizarHorario(CrmPlantillasConfigDTO config)
    {
        config.Horario ??= new CrmHorarioAtencionDTO();
        var horario = config.Horario;

        // Ya viene el nuevo: se rellenan los días que falten y se ordena.
        if (horario.Dias.Count > 0)
        {
            foreach (var dia in Enumerable.Range(0, 7).Where(d => horario.Dias.All(x => x.Dia != d)))
                horario.Dias.Add(new CrmHorarioDiaDTO { Dia = dia, Abierto = false });

            horario.Dias = horario.Dias.OrderBy(d => d.Dia).ToList();
            return;
        }

        // The legacy format is used when any of the three ranges has text. A range that is blank
        // or unreadable then closes its days.
        var legado = new[] { horario.LunVie, horario.Sab, horario.Dom };
        if (legado.All(string.IsNullOrWhiteSpace))
        {
            // Sin franjas viejas: los días salen del modo.
            horario.Dias = CrmHorarioAtencionDTO.DiasDelModo(horario.Modo);
            return;
        }

        // DayOfWeek: 0 = domingo ... 6 = sábado.
        horario.Dias = Enumerable.Range(0, 7)
            .Select(dia =>
            {
                // Days 1 to 5 share the LunVie range. Sunday and Saturday each take their own.
                var franja = dia switch
                {
                    0 => horario.Dom,
                    6 => horario.Sab,
                    _ => horario.LunVie,
                };
                return DesdeFranjaLegada(dia, franja);
            })
            .ToList();

        // The legacy ranges are cleared after conversion. The next normalization then sees Dias
        // and leaves them as they are.
        horario.Modo = "personalizado";
        horario.LunVie = null;
        horario.Sab = null;
        horario.Dom = null;
    }

    /// <summary>
    /// "09:00-18:00" pasa a ser abierto con esas horas. Una franja ilegible
    /// cierra el día — no inventa un horario que nadie cargó.
    /// </summary>
    private static CrmHorarioDiaDTO DesdeFranjaLegada(int dia, string? franja)
    {
        // The range is split on '-' with the parts trimmed, so "9:00 - 18:00" gives Desde "09:00"
        // and Hasta "18:00". A null or blank range splits into one part, and the day is closed.
        var partes = (franja ?? "").Split('-', StringSplitOptions.TrimEntries);
        if (partes.Length != 2 || !TryParseHora(partes[0], out var desde) || !TryParseHora(partes[1], out var hasta))
            return new CrmHorarioDiaDTO { Dia = dia, Abierto = false };

        return new CrmHorarioDiaDTO
        {
            Dia = dia,
            Abierto = true,
            Desde = desde.ToString(@"hh\:mm", CultureInfo.InvariantCulture),
            Hasta = hasta.ToString(@"hh\:mm", CultureInfo.InvariantCulture),
        };
    }

    /// <summary>
    /// Inserts the default configuration as a new row. If the insert fails with DbUpdateException,
    /// the defaults are still returned and nothing is thrown.
    /// </summary>
    private async Task<CrmPlantillasConfigDTO> SembrarAsync(string alias, SabioDbContext.SabioDbContext db, short empresa)
    {
        var config = PorDefecto();

        try
        {
            db.Parametros.Add(new ParametrosModel
            {
                Empres = empresa,
                Codigo = CodigoParametro,
                Descri = DescripcionParametro,
                Memo1 = JsonSerializer.Serialize(config, JsonOpciones),
                Boole1 = config.Activo,
                Texto1 = config.Version.ToString(CultureInfo.InvariantCulture),
            });
            await db.SaveChangesAsync();
            await _sistemaConfig.InvalidateParametrosCacheAsync(alias);
        }
        catch (DbUpdateException ex)
        {
            // Si el parámetro no se pudo crear, probablemente porque ya existía,
            // no se falla. Se sigue con lo que hay.
            logger.Warning(ex, "CrmPlantillas: no se pudo crear el parámetro {Codigo} en {Alias}, probable duplicado", CodigoParametro, alias);
        }

        return config;
    }

    /// <summary>
    /// Picks the company with the lowest Numero. With no companies, FirstOrDefaultAsync gives 0.
    /// </summary>
    private static async Task<short> ResolverEmpresaAsync(SabioDbContext.SabioDbContext db)
    {
        var empresa = await db.Empresas
            .AsNoTracking()
            .OrderBy(e => e.Numero)
            .Select(e => e.Numero)
            .FirstOrDefaultAsync();
        return empresa;
    }

    /// <summary>
    /// Throws on the first problem found. Ids must be non-blank and unique without regard to case.
    /// Disparador, Envio and UnaVezPor must appear in their lists, matched ignoring case.
    /// CambioEstado needs an Estado above zero.
    /// </summary>
    private static void Validar(CrmPlantillasConfigDTO config)
    {
        ValidarHorario(config.Horario);

        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var plantilla in config.Plantillas)
        {
            if (string.IsNullOrWhiteSpace(plantilla.Id))
                throw new InvalidOperationException("Hay una plantilla sin identificador.");
            if (!ids.Add(plantilla.Id))
                throw new InvalidOperationException($"El identificador '{plantilla.Id}' está repetido.");
            if (string.IsNullOrWhiteSpace(plantilla.Texto))
                throw new InvalidOperationException($"La plantilla '{plantilla.Nombre}' no tiene texto.");
            if (!CrmPlantillaDisparadores.Todos.Contains(plantilla.Disparador, StringComparer.OrdinalIgnoreCase))
                throw new InvalidOperationException($"El disparador '{plantilla.Disparador}' no existe.");
            if (!CrmPlantillaEnvios.Todos.Contains(plantilla.Envio, StringComparer.OrdinalIgnoreCase))
                throw new InvalidOperationException($"El modo de envío '{plantilla.Envio}' no existe.");
            if (!CrmPlantillaRepeticiones.Todos.Contains(plantilla.UnaVezPor, StringComparer.OrdinalIgnoreCase))
                throw new InvalidOperationException($"La repetición '{plantilla.UnaVezPor}' no existe.");
            if (string.Equals(plantilla.Disparador, "CambioEstado", StringComparison.OrdinalIgnoreCase)
                && (plantilla.Estado is null or <= 0))
                throw new InvalidOperationException($"La plantilla '{plantilla.Nombre}' se dispara por cambio de estado pero no dice a qué estado.");
        }
    }

    /// <summary>
    /// Si el horario llega roto se rechaza acá en vez de guardarlo.
    /// </summary>
    private static void ValidarHorario(CrmHorarioAtencionDTO horario)
    {
        if (!CrmHorarioModos.Todos.Contains(horario.Modo, StringComparer.OrdinalIgnoreCase))
            throw new InvalidOperationException($"El modo de horario '{horario.Modo}' no existe.");

        var vistos = new HashSet<int>();
        foreach (var dia in horario.Dias)
        {
            if (dia.Dia is < 0 or > 6)
                throw new InvalidOperationException($"El día {dia.Dia} no es un día de la semana.");
            if (!vistos.Add(dia.Dia))
                throw new InvalidOperationException($"El día {NombreDia(dia.Dia)} está cargado dos veces.");

            if (!dia.Abierto)
                continue;

            if (!TryParseHora(dia.Desde, out var desde) || !TryParseHora(dia.Hasta, out var hasta))
                throw new InvalidOperationException($"El horario del {NombreDia(dia.Dia)} no se entiende. Usá HH:mm, por ejemplo 09:00.");
            if (desde == hasta)
                throw new InvalidOperationException($"El {NombreDia(dia.Dia)} abre y cierra a la misma hora. Si no se atiende, marcalo cerrado.");
        }
    }

    /// <summary>
    /// The fallback "día N" keeps error messages readable when an out-of-range day such as 9 is
    /// reported.
    /// </summary>
    private static string NombreDia(int dia) => dia switch
    {
        0 => "domingo",
        1 => "lunes",
        2 => "martes",
        3 => "miércoles",
        4 => "jueves",
        5 => "viernes",
        6 => "sábado",
        _ => $"día {dia}",
    };

    /// <summary>
    /// Builds a new object on every call, so callers can change it freely. Version 2 keeps
    /// NormalizarEsquema from rewriting the seeded UnaVezPor values. Only the two manual templates
    /// start active.
    /// </summary>
    private static CrmPlantillasConfigDTO PorDefecto()
    {
        var config = new CrmPlantillasConfigDTO
        {
            Version = 2,
            Activo = true,
        };
        config.Horario = new CrmHorarioAtencionDTO
        {
            Modo = "comercial",
            Dias = CrmHorarioAtencionDTO.DiasDelModo("comercial"),
        };
        config.Plantillas = new List<CrmPlantillaDTO>
        {
            new()
            {
                Id = "saludo-inicial",
                Nombre = "Saludo inicial",
                Texto = "¡Hola {{contacto}}! Gracias por escribirnos. Ya estamos viendo tu consulta.",
                Activa = false,
                Disparador = "MensajeEntranteSinTicket",
                Envio = "automatico",
                UnaVezPor = "ticket",
                Orden = 10,
            },
            new()
            {
                Id = "fuera-de-horario",
                Nombre = "Fuera de horario",
                Texto = "¡Hola {{contacto}}! Ahora estamos fuera del horario de atención. Te respondemos apenas abramos.",
                Activa = false,
                Disparador = "FueraDeHorario",
                Envio = "automatico",
                UnaVezPor = "ticket",
                Orden = 20,
            },
            new()
            {
                Id = "agente-toma",
                Nombre = "Se presenta el agente",
                Texto = "Hola {{contacto}}, soy {{agente}} y voy a estar viendo tu caso (ticket #{{ticket}}).",
                Activa = false,
                Disparador = "AgenteTomaTicket",
                Envio = "sugerido",
                UnaVezPor = "ticket",
                Orden = 30,
            },
            new()
            {
                Id = "pedir-datos",
                Nombre = "Pedir más datos",
                Texto = "Para poder ayudarte, ¿me pasás una captura del error y el nombre de la empresa?",
                Activa = true,
                Disparador = "Manual",
                Envio = "manual",
                UnaVezPor = "siempre",
                Orden = 40,
            },
            new()
            {
                Id = "en-eso-estamos",
                Nombre = "Seguimos trabajando",
                Texto = "Seguimos con tu caso. Apenas tengamos novedades te escribimos por acá.",
                Activa = true,
                Disparador = "Manual",
                Envio = "manual",
                UnaVezPor = "siempre",
                Orden = 50,
            },
        };
        return config;
    }
}
