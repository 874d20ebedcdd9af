using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Comunes;
using Microsoft.EntityFrameworkCore;
using RalbeTia.Sdk.Configuration;
using RalbeTia.Sdk.Providers;

namespace SabioAPI.Services.Agenda;

/// <summary>Escribe avisos de agenda en lenguaje humano, usando el modelo auxiliar, o devuelve null (volver a plantilla).</summary>
public sealed partial class AgendaRedactor : IAgendaRedactor
{
    /// <summary>Tiempo máximo para que el modelo redacte: pasado esto, va el aviso de siempre.</summary>
    private static readonly TimeSpan Espera = TimeSpan.FromSeconds(6);

    /// <summary>Cuánto se recuerda el permiso de una persona antes de volver a preguntarlo: es caro de
    /// consultar y (casi) nunca cambia entre un minuto y el otro.</summary>
    private static readonly TimeSpan VidaPermiso = TimeSpan.FromMinutes(10);

    /// <summary>El celular es el aire del aviso: una o dos frases o no es un aviso de celular. Más que esto es
    /// el modelo hablándole a una oficina, no la notificación que alguien mira de reojo.</summary>
    private const int MaxCelular = 180;

    private static readonly CultureInfo Ar = CultureInfo.GetCultureInfo("es-AR");

    /// <summary>Permiso y vigencia de cada persona por empresa: mientras no vence, no se vuelve a consultar.</summary>
    private static readonly ConcurrentDictionary<(string Alias, short Usuario), (bool Permitido, DateTime Hasta)> Permisos = new();

    private sealed class Respuesta
    {
        public string Celular { get; set; }

        public string WhatsApp { get; set; }
    }

    private const int MaxWhatsApp = 700;

    private readonly IModelClient _modelos;
    private readonly IAgentOptionsResolver _opciones;
    private readonly ISistemaConfigService _sistemaConfig;
    private readonly ISabioDbContextFactory _dbFactory;

    public AgendaRedactor(IModelClient modelos, IAgentOptionsResolver opciones, ISistemaConfigService sistemaConfig, ISabioDbContextFactory dbFactory)
    {
        _modelos = modelos;
        _opciones = opciones;
        _sistemaConfig = sistemaConfig;
        _dbFactory = dbFactory;
    }

    public async Task<AgendaAvisoRedactado> RedactarAsync(string alias, short usuario, AgendaAvisoDatos datos, CancellationToken ct)
    {
        RalbeTiaOptions config = _opciones.Current;

        // With the agent off, no auxiliary model, or no key for it, the method returns null before
        // touching the database or the cache.
        if (!config.Enabled || string.IsNullOrWhiteSpace(config.Modelos.Auxiliar) || !config.TieneClavePara(config.Modelos.Auxiliar))
        {
            return null;
        }

        try
        {
            if (!await PuedeAsync(alias, usuario))
            {
                return null;
            }

            (string nombre, List<string> delUsuario) = await UsuarioAsync(alias, usuario, ct);
            string pedido = Pedido(datos, nombre);

            using CancellationTokenSource tope = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The deadline is linked to the caller's token, so either one stops the model call.
            tope.CancelAfter(Espera);

            ModelOneShotResult nota = await ModelOneShot.CompleteAsync(_modelos, new ModelRequest
            {
                Model = config.Modelos.Auxiliar,
                System = Instrucciones(delUsuario),
                Messages = new[] { ModelMessage.UserText(pedido) },
                MaxOutputTokens = 1200,
                ThinkingEffort = "low"
            }, tope.Token);

            // The request text is passed along so validation compares against exactly what the
            // model was shown.
            return Revisar(nota.Text, datos, pedido);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            MyLogger.logger.Warning("Agenda · Selrovik tardó más de {Segundos} s en redactar el aviso (empresa {Alias}): va el de siempre", Espera.TotalSeconds, alias);
            return null;
        }
        catch (Exception exc) when (exc is not OperationCanceledException)
        {
            MyLogger.logger.Warning(exc, "Agenda · Selrovik no pudo redactar el aviso (empresa {Alias}): va el de siempre", alias);
            return null;
        }
    }

    /// <summary>Sólo gasta tokens con quien tiene el permiso del agente de agenda.</summary>
    private async Task<bool> PuedeAsync(string alias, short usuario)
    {
        (string Alias, short Usuario) clave = (alias.Trim().ToLowerInvariant(), usuario);

        // The cache key lowercases and trims the alias, so "Demo " and "demo" share an entry. Two
        // concurrent misses may both query. The last write wins, which is harmless.
        if (Permisos.TryGetValue(clave, out (bool Permitido, DateTime Hasta) bien) && bien.Hasta > DateTime.UtcNow)
        {
            return bien.Permitido;
        }

        // If the capability code cannot be resolved, everyone is treated as not permitted.
        string codigo = SabioAPI.RalbeTia.RalbeTiaCapabilityCodes.Resolver("agent.agenda")?.Codigo;

        bool permitido = codigo is not null && await _sistemaConfig.TienePermisoDeUsuarioAsync(alias, usuario, codigo);

        // A denial is cached as well. A newly granted permission can take up to ten minutes to
        // take effect.
        Permisos[clave] = (permitido, DateTime.UtcNow + VidaPermiso);

        return permitido;
    }

    /// <summary>Nombre y lo que la persona le pidió a Selrovik (parámetro <c>AGINS</c> más su número). El aviso sale igual
    /// sin uno u otro: sin nombre y sin instrucciones, lo de siempre.</summary>
    private async Task<(string Nombre, List<string> Instrucciones)> UsuarioAsync(string alias, short usuario, CancellationToken ct)
    {
        using SabioDbContext.SabioDbContext bd = _dbFactory.CreateDbContext(alias);

        string nombreCompleto = await bd.Usuarios.AsNoTracking()
            .Where(u => u.Numero == usuario)
            .Select(u => u.Nombre)
            .FirstOrDefaultAsync(ct);

        // The parameter code pads the user number to five digits, so user 7 reads AGINS00007.
        string codigo = $"AGINS{usuario:00000}";

        string json = await bd.Parametros.AsNoTracking().Where(p => p.Codigo == codigo).Select(p => p.Memo1).FirstOrDefaultAsync(ct);

        var lista = new List<string>();

        if (!string.IsNullOrWhiteSpace(json))
        {
            try
            {
                // A JSON literal null deserializes to null, and it is replaced so the caller
                // always gets a list.
                lista = JsonSerializer.Deserialize<List<string>>(json) ?? new List<string>();
            }
            catch (JsonException)
            {
                // una lista rota no debe apagar el aviso: sale sin instrucciones propias
            }
        }

        // Only the first word of the full name is kept and title-cased in es-AR, so "  JUAN PEREZ"
        // becomes "Juan". An empty or missing name gives null, and the "Para:" line is omitted.
        string primero = nombreCompleto?.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();

        return (primero is null ? null : Ar.TextInfo.ToTitleCase(primero.ToLower(Ar)), lista);
    }

    /// <summary>Las instrucciones de siempre, más lo que esta persona le pidió a Selrovik que respete, si hay.</summary>
    private static string Instrucciones(IReadOnlyList<string> delUsuario)
    {
        var quien = new StringBuilder(
@"Sos Selrovik, el asistente del ERP MelvaZa. Le recordás a una persona algo de su agenda, como lo haría
un buen asistente que la conoce: cálido, directo y breve, en castellano rioplatense (de vos), sin
exagerar, sin adular y sin retar.

Reglas:
- Usá sólo los datos que te paso. No inventes nada: ni lugares, ni personas, ni horarios, ni tareas.
- En los DOS textos escribí la hora de inicio exactamente como viene en ""Hora a escribir"" (por
  ejemplo ""a las 10:00""), aunque también digas cuánto falta. No calcules otras horas ni otros días.
- No escribas links ni direcciones web: el link lo agrega el sistema.
- Si hay notas o tareas, nombrá lo importante en pocas palabras (no las copies enteras).
- Según el momento: ""previo"" = todavía no empezó (usá lo que falta); ""ahora"" = empieza ahora;
  ""insistencia"" = ya pasó y no lo marcó hecho: recordáselo con otras palabras, sin culpa.

Devolvé SÓLO un JSON, sin nada más: {""celular"": ""..."", ""whatsapp"": ""...""}
- celular: el texto de la notificación del celular. Una o dos frases, hasta 140 caracteres, sin
  asteriscos ni emojis. El título de la notificación ya muestra el nombre del evento: no hace falta
  repetirlo entero.
- whatsapp: el mensaje por WhatsApp. Hasta 4 frases, hasta 500 caracteres. Podés poner el nombre
  del evento en *negrita* (con asteriscos) y un emoji al principio, nada más.");

        // Blank entries are dropped and at most 20 are used. This keeps a long user list from
        // swamping the fixed rules before it.
        List<string> buenos = delUsuario.Where(i => !string.IsNullOrWhiteSpace(i)).Take(20).ToList();

        if (buenos.Count > 0)
        {
            quien.Append("\n\nLo que esta persona le pidió a Selrovik para su agenda (respetalo en el tono y la forma, sin romper las reglas):\n");

            foreach (string i in buenos)
            {
                quien.Append("- ").Append(i.Trim()).Append('\n');
            }
        }

        return quien.ToString();
    }

    /// <summary>Horas y día, ya cocidos: el modelo no calcula qué día es mañana ni cuánto falta.</summary>
    private static string Pedido(AgendaAvisoDatos d, string nombre)
    {
        var p = new StringBuilder();

        p.Append("Momento: ").Append(d.Momento switch
        {
            AgendaMomentoAviso.Ahora => "ahora",
            AgendaMomentoAviso.Insistencia => "insistencia",
            _ => "previo"
        }).Append('\n');

        if (nombre is not null)
        {
            p.Append("Para: ").Append(nombre).Append('\n');
        }

        p.Append("Evento: ").Append(d.Titulo).Append('\n');
        p.Append("Día: ").Append(DiaTexto(d.Cuando, d.Ahora)).Append('\n');
        p.Append("Empieza: ").Append(d.Cuando.ToString("HH:mm")).Append(" · termina: ").Append(d.Fin.ToString("HH:mm")).Append('\n');
        p.Append("Hora a escribir: ").Append(d.Cuando.ToString("HH:mm")).Append('\n');

        // This is rounded to whole minutes. A Previo notice whose start has already arrived gets
        // no "Falta" line, and Insistencia flips the sign to report elapsed time.
        var falta = (int)Math.Round((d.Cuando - d.Ahora).TotalMinutes);

        p.Append(d.Momento switch
        {
            AgendaMomentoAviso.Previo when falta > 0 => "Falta: " + Falta(falta) + "\n",
            AgendaMomentoAviso.Insistencia => "Pasaron: " + Falta(-falta) + " desde que empezó\n",
            _ => string.Empty
        });

        if (!string.IsNullOrWhiteSpace(d.Repeticion))
        {
            p.Append("Se repite: ").Append(d.Repeticion).Append('\n');
        }

        if (!string.IsNullOrWhiteSpace(d.Reunion))
        {
            p.Append("Es por: ").Append(d.Reunion).Append(" (el link lo agrega el sistema)\n");
        }

        if (!string.IsNullOrWhiteSpace(d.DeParte))
        {
            p.Append("Se lo mandó: ").Append(d.DeParte).Append('\n');
        }

        if (!string.IsNullOrWhiteSpace(d.Sobre))
        {
            p.Append("Es sobre: ").Append(d.Sobre).Append('\n');
        }

        if (!string.IsNullOrWhiteSpace(d.Notas))
        {
            // Notes are cut to 600 characters plus an ellipsis to bound the prompt size.
            p.Append("Notas:\n").Append(d.Notas.Length > 600 ? d.Notas.Substring(0, 600) + "…" : d.Notas).Append('\n');
        }

        return p.ToString();
    }

    private static string DiaTexto(DateTime cuando, DateTime ahora)
    {
        // Using es-AR keeps weekday names in Spanish, so they match DiasDeLaSemana when the reply
        // is checked.
        string nombre = cuando.ToString("dddd d/M", Ar);

        // The difference is taken between calendar dates, not elapsed hours. For example, 23:50
        // today to 00:10 tomorrow counts as "mañana".
        return (cuando.Date - ahora.Date).Days switch
        {
            0 => "hoy (" + nombre + ")",
            1 => "mañana (" + nombre + ")",
            -1 => "ayer (" + nombre + ")",
            _ => nombre
        };
    }

    private static string Falta(int minutos)
    {
        // Whole days drop the leftover hours: 1500 minutes reads "1 día". Below a day, hours and
        // minutes are shown: 125 reads "2 horas y 5 minutos".
        if (minutos >= 1440)
        {
            int dias = minutos / 1440;
            return $"{dias} {(dias == 1 ? "día" : "días")}";
        }

        // Exact hours omit the minutes part, so 120 minutes reads "2 horas".
        if (minutos >= 60)
        {
            int horas = minutos / 60;
            int resto = minutos % 60;
            return $"{horas} {(horas == 1 ? "hora" : "horas")}" + (resto > 0 ? $" y {resto} minutos" : string.Empty);
        }

        return $"{Math.Max(1, minutos)} {(minutos == 1 ? "minuto" : "minutos")}";
    }

    /// <summary>Revisa lo que devolvió el modelo: si no sirve, null y la notificación sale con la plantilla.</summary>
    private static AgendaAvisoRedactado Revisar(string crudo, AgendaAvisoDatos datos, string pedido)
    {
        string texto = (crudo ?? string.Empty).Trim();

        // The reply is cut from the first '{' to the last '}'. This tolerates a preamble or code
        // fences around the JSON. Anything without a brace pair is discarded.
        int abre = texto.IndexOf('{');
        int cierra = texto.LastIndexOf('}');

        if (abre < 0 || cierra <= abre)
        {
            return null;
        }

        Respuesta respuesta;

        try
        {
            // Matching is case-insensitive, so "Celular" or "WHATSAPP" keys still bind.
            respuesta = JsonSerializer.Deserialize<Respuesta>(texto[abre..(cierra + 1)], new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch (JsonException)
        {
            return null;
        }

        // Asterisks are stripped only from the phone text, because a notification shows them
        // literally. WhatsApp keeps them for bold.
        string celular = respuesta?.Celular?.Replace("*", string.Empty).Trim();
        string whatsApp = respuesta?.WhatsApp?.Trim();

        // Both texts are required. A reply with only one is discarded rather than mixed with the
        // template.
        if (string.IsNullOrEmpty(celular) || string.IsNullOrEmpty(whatsApp))
        {
            return null;
        }

        // These limits are looser than the 140 and 500 characters asked of the model. A slightly
        // long reply is still used, and only one clearly off target falls back to the template.
        if (celular.Length > MaxCelular || whatsApp.Length > MaxWhatsApp)
        {
            return null;
        }

        HashSet<int> permitidas = Horas(pedido);
        int ya = Normalizar(datos.Cuando.Hour, datos.Cuando.Minute);

        foreach (string texto2 in new[] { celular, whatsApp })
        {
            if (texto2.Contains("http", StringComparison.OrdinalIgnoreCase) || texto2.Contains("www.", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            HashSet<int> horas = Horas(texto2);

            // debe estar la hora real del evento y ninguna que no venga de los datos (el modelo no hace aritmética)
            if (!horas.Contains(ya) || horas.Any(h => !permitidas.Contains(h)))
            {
                return null;
            }

            // si el texto nombra un día de la semana, tiene que figurar en los datos
            var dias = DiasDeLaSemana().Matches(texto2).Select(m => Sin(m.Value)).ToHashSet();
            // Day names come from the request, which always carries the weekday through DiaTexto.
            // A reply naming any other weekday is rejected.
            var diasPedido = DiasDeLaSemana().Matches(pedido).Select(m => Sin(m.Value)).ToHashSet();

            if (dias.Any(d => !diasPedido.Contains(d)))
            {
                return null;
            }
        }

        return new AgendaAvisoRedactado(celular, whatsApp);
    }

    /// <summary>Horas presentes en un texto, ya cocidas a minutos (09:35 ≡ 9:35). Sirven para que <see cref="Revisar"/>
    /// exija que el texto nuevo mencione la hora (1) y no mencione ninguna que no esté en los datos (2), que el modelo
    /// no calcula.</summary>
    private static HashSet<int> Horas(string texto)
    {
        return HoraEnTexto().Matches(texto)
            .Select(m => Normalizar(int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value)))
            .ToHashSet();
    }

    private static int Normalizar(int hora, int minuto)
        => (hora * 60) + minuto;

    /// <summary>
    /// Only á and é are folded, which are the only accents the weekday pattern allows. That makes
    /// "sábado" and "sabado" count as the same day.
    /// </summary>
    private static string Sin(string texto)
        => texto.ToLowerInvariant().Replace('á', 'a').Replace('é', 'e');

    /// <summary>Horas tipo <c>9:35</c> o <c>09.35</c>, con minutos válidos.</summary>
    [GeneratedRegex(@"\b([01]?\d|2[0-3])[:.]([0-5]\d)\b")]
    private static partial Regex HoraEnTexto();

    /// <summary>Días de la semana, con o sin tildes.</summary>
    [GeneratedRegex(@"\b(lunes|martes|mi[eé]rcoles|jueves|viernes|s[aá]bado|domingo)\b", RegexOptions.IgnoreCase)]
    private static partial Regex DiasDeLaSemana();
}
