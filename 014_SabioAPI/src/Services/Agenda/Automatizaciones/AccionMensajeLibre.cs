using QuataTia.DTOs.Agenda;

namespace SabioAPI.Services.Agenda.Automatizaciones;

/// <summary>
/// Componedor desde cero («rellena y envía»): el asunto y el mensaje los escribe quien
/// diseña la regla. Cuando hay adjuntos, el armado delega en <see cref="AccionEnvioCombinado"/>.
/// </summary>
public sealed class AccionMensajeLibre(AccionEnvioCombinado combinado): IAutomatizacionAccion, IAutomatizacionPorDestinatario
{
    public string Plantilla => "LIBRE";

    /// <summary>
    /// Siempre aplica y admite el envío por destinatario.
    /// </summary>
    public Task<AutomatizacionPlantillaDTO?> CatalogoAsync(string alias, AutomatizacionUsuario usuario) =>
        Task.FromResult<AutomatizacionPlantillaDTO?>(new()
        {
            Codigo = Plantilla,
            Nombre = "Desde cero",
            Descripcion = "Escribís el asunto y el mensaje, elegís a quién y cuándo: una sola vez o que se repita. Si querés, le adjuntás cubos o informes.",
            Icono = "edit",
            Aplica = true,
            PorDestinatario = true,
        });

    public async Task<AutomatizacionDescripcion> DescribirAsync(string alias, AutomatizacionConfigDTO config, AutomatizacionUsuario usuario)
    {
        // El título es el Nombre; si está vacío, el Asunto; si también lo está, «Mensaje».
        var titulo = config.Nombre?.Trim() is { Length: > 0 } nombre ? nombre
            : config.Asunto?.Trim() is { Length: > 0 } asunto ? asunto
            : "Mensaje";

        // Con adjuntos, el detalle lo describe el envío combinado.
        if ((config.Items ?? []).Count is 0)
            return new(titulo, "Mensaje escrito por vos");
        // Here NoAplica comes only from the combined description; a message with no items always
        // applies.
        var adjunto = await combinado.DescribirAsync(alias, config, usuario);
        return new(titulo, "Mensaje con " + adjunto.Detalle, NoAplica: adjunto.NoAplica);
    }

    /// <summary>
    /// A shared send passes no recipient; ArmarParaAsync is the per-recipient form and feeds the
    /// same builder.
    /// </summary>
    public Task<AutomatizacionArmado> ArmarAsync(string alias, AutomatizacionConfigDTO config, DateTime turno, bool prueba, CancellationToken ct) =>
        ArmarConAsync(alias, config, turno, prueba, null, ct);

    public Task<AutomatizacionArmado> ArmarParaAsync(string alias, AutomatizacionConfigDTO config, AutomatizacionDestinatario destinatario,
        DateTime turno, bool prueba, CancellationToken ct) =>
        ArmarConAsync(alias, config, turno, prueba, destinatario, ct);

    /// <summary>
    /// Arma el envío con el asunto escrito (hasta 150 caracteres, marcado si es una prueba).
    /// </summary>
    private async Task<AutomatizacionArmado> ArmarConAsync(string alias, AutomatizacionConfigDTO config, DateTime turno, bool prueba,
        AutomatizacionDestinatario? destinatario, CancellationToken ct)
    {
        // The "[Prueba] " prefix counts toward the 150-character limit, so a test send keeps 9
        // fewer characters of the written subject. A null Asunto falls back to "Mensaje", but a
        // blank one stays empty.
        var compuesto = (prueba ? "[Prueba] " : string.Empty) + (config.Asunto?.Trim() ?? "Mensaje");
        var asunto = compuesto.Length > 150 ? compuesto[..150] : compuesto;

        // Sin adjuntos, el cuerpo es el que se escribió y nada más.
        if ((config.Items ?? []).Count is 0)
            return new() { Asunto = asunto, Html = Cuerpo(config.Mensaje, prueba) };

        // The destination is passed through, so per-recipient sends build their attachments for
        // that recipient.
        var armado = await combinado.ArmarConAsync(alias, config, turno, prueba, destinatario, ct);
        // Only a finished armado (no Motivo and no Progreso) gets the written subject; when the
        // combined send reports a reason or progress, its result passes through untouched.
        return armado.Motivo is null && armado.Progreso is null ? armado with { Asunto = asunto } : armado;
    }

    /// <summary>
    /// A null message produces an empty paragraph, not a missing one.
    /// </summary>
    private static string Cuerpo(string? mensaje, bool prueba)
    {
        var html = new System.Text.StringBuilder("<div style='font-family:Segoe UI,Arial,sans-serif;font-size:14px;color:#222;max-width:680px;line-height:1.5;'>");
        if (prueba)
            html.Append("<p style='padding:8px 10px;background:#fff7e0;border:1px solid #f0d58a;border-radius:6px;'>Esto es una <strong>prueba</strong> del envío.</p>");
        html.Append("<p style='margin:0;'>")
            .Append(System.Net.WebUtility.HtmlEncode(mensaje ?? string.Empty).Replace("\r\n", "\n").Replace("\n", "<br/>"))
            .Append("</p>");
        return html.Append("</div>").ToString();
    }
}
