using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using SabioAPI.Services.Cubos;
using QuataTia.DTOs.Agenda;
using QuataTia.DTOs.Cubos;

namespace SabioAPI.Services.Agenda.Automatizaciones;

// ALERTA CUBO) La acción agendada "alerta sobre un cubo". No calcula nada distinto: reusa el compare de los Diseños de Cubos contra el mismo período del año anterior y, solo si alguna medida se movió más del porcentaje que eligió el usuario, le manda el mail con el Excel completo del diseño. Si nada se movió, el flujo sigue sin mandar nada: un aviso que avisa siempre no es un aviso.
public sealed class AccionAlertaCubo : IAutomatizacionAccion
{
    private static readonly CultureInfo Ar = CultureInfo.GetCultureInfo("es-AR");
    private static readonly AutomatizacionUsuario SinPermisos = new() { Nombre = "quien la creó", EsRoot = true, Habilitado = true };   //ALERTA CUBO) Al armar no hay usuario de la sesión: la descripción se pide con todos los permisos.

    private readonly AccionEnvioCubo Mail;            //ALERTA CUBO) Da el catálogo y la descripción del envío de un cubo, que la alerta reusa.
    private readonly ICubosService Cubos;

    public AccionAlertaCubo(AccionEnvioCubo cubo, ICubosService cubos) { Mail = cubo; Cubos = cubos; }

    public string Plantilla => "ALERTACUBO";

    public async Task<AutomatizacionPlantillaDTO> CatalogoAsync(string alias, AutomatizacionUsuario usuario)
    {
        var cubo = await Mail.CatalogoAsync(alias, usuario);
        return new AutomatizacionPlantillaDTO
        {
            Codigo = Plantilla, Nombre = "Alerta sobre un cubo", Icono = "trending-down",
            Descripcion = "Te avisa si alguna medida de un diseño cae (o sube) más de un porcentaje contra el mismo período del año anterior, y te manda el Excel completo de ese diseño.",
            Aplica = cubo.Aplica, NoAplica = cubo.NoAplica,
            EtiquetaPorcentaje = "Avisar si varía más de (%)",
            EsAviso = true,                           //ALERTA CUBO) Un aviso que se manda siempre no es aviso: por debajo del umbral el flujo queda ahí sin mandar nada.
        };
    }

    public async Task<AutomatizacionDescripcion> DescribirAsync(string alias, AutomatizacionConfigDTO config, AutomatizacionUsuario usuario)
    {
        var cubo = await Mail.DescribirAsync(alias, config, usuario);
        var lado = $"{cubo.Detalle.Replace(" en Excel", string.Empty)}: aviso si una medida cae{(config.IncluirSuperados ? " o sube" : string.Empty)} más del {config.Porcentaje} % contra el año anterior";
        return cubo with { Titulo = string.IsNullOrWhiteSpace(config.Nombre) ? "Alerta: " + cubo.Titulo : config.Nombre.Trim(), Detalle = lado };
    }

    public async Task<AutomatizacionArmado> ArmarAsync(string alias, AutomatizacionConfigDTO config, DateTime turno, bool prueba, CancellationToken ct)
    {
        // Uses the same window the scheduled run of the design uses, so the alert compares exactly
        // the period the Excel covers.
        var (desde, hasta) = CuboEnvioAgenda.Rango(config, turno);               //ALERTA CUBO) El mismo criterio de fechas que el task run programado del diseño: un período deslizante se lee a la hora del turno.
        var comparacion = await Cubos.CompararConAnioAnteriorAsync(alias, config.Diseno, desde, hasta, true, ct);
        // A comparison still running is passed on as in progress, so the turn is retried rather
        // than treated as no change.
        if (comparacion.Progreso is not null) return AutomatizacionArmado.EnProceso(comparacion.Progreso);
        if (comparacion.Motivo is not null) return AutomatizacionArmado.Falla(comparacion.Motivo, comparacion.SinDiseno);
        var umbral = config.Porcentaje;                                          //ALERTA CUBO) Sólo cuentan las medidas con valor anterior distinto de cero: contra cero no hay variación.
        // Variation is relative to the absolute prior value, so a negative base keeps the sign
        // meaning. Example: prior -200, current -260 gives -60/200*100 = -30 %.
        var movidas = comparacion.Medidas
            .Where(m => m.Actual.HasValue && m.Anterior is { } a && a != 0)
            .Select(m => (m.Nombre, m.Formato, Actual: m.Actual!.Value, Anterior: m.Anterior!.Value, Variacion: (m.Actual!.Value - m.Anterior!.Value) / Math.Abs(m.Anterior!.Value) * 100d))
            .Where(m => m.Variacion <= -umbral || (config.IncluirSuperados && m.Variacion >= umbral))
            .OrderBy(m => m.Variacion)
            .ToList();
        // Built with the all-permissions user because no session user exists while building the
        // run.
        var descripcion = await DescribirAsync(alias, config, SinPermisos);
        // With nothing moved, an empty listing is returned so the flow stops without a mail, yet
        // title and detail stay filled.
        if (movidas.Count == 0)
            return AccionAvisoListado.Armar(descripcion.Titulo, descripcion.Detalle,
                new AvisoListado(Array.Empty<AvisoColumna>(), Array.Empty<object[]>(), string.Empty), config, turno, prueba);
        // The design's Excel is built only after a measure is confirmed moved, so a quiet period
        // never pays for it.
        var envio = await Cubos.ArmarEnvioAsync(alias, config.Diseno, config, turno, prueba, ct);
        // A failed or still-running Excel build is returned as is, without the alert text.
        if (envio.Motivo is not null || envio.Progreso is not null) return envio;
        var bajas = movidas.Count(m => m.Variacion < 0);                         //ALERTA CUBO) Si no todas cayeron, la frase habla de variación y no sólo de caídas.
        // Mixed directions produce a neutral count phrase; only when every measure dropped does
        // the phrase name the worst one.
        var frase = bajas != movidas.Count
            ? $"{movidas.Count} medida{(movidas.Count == 1 ? string.Empty : "s")} con variación de más del {umbral} % contra el año anterior"
            : $"{bajas} medida{(bajas == 1 ? " cayó" : "s cayeron")} más del {umbral} % (la peor: {movidas[0].Nombre}, {movidas[0].Variacion:0.0} %)";
        var titulo = (prueba ? "[Prueba] " : string.Empty) + descripcion.Titulo + ": " + frase;
        var desdeY = $"{desde:dd/MM/yyyy} al {hasta:dd/MM/yyyy}";
        // The prior-year column shifts both dates back one year; 29/02 becomes 28/02 under
        // AddYears.
        var hastaY = $"{desde.AddYears(-1):dd/MM/yyyy} al {hasta.AddYears(-1):dd/MM/yyyy}";
        var filas = string.Join(string.Empty, movidas.Select(m =>
            $"<tr><td style='padding:5px 8px;border-bottom:1px solid #eee;'>{H(m.Nombre)}</td>" +
            $"<td style='padding:5px 8px;border-bottom:1px solid #eee;text-align:right;'>{H(m.Actual.ToString(m.Formato, Ar))}</td>" +
            $"<td style='padding:5px 8px;border-bottom:1px solid #eee;text-align:right;'>{H(m.Anterior.ToString(m.Formato, Ar))}</td>" +
            $"<td style='padding:5px 8px;border-bottom:1px solid #eee;text-align:right;'>{H($"{m.Variacion:+0.0;-0.0} %")}</td></tr>"));
        var aviso = "<div style='font-family:Segoe UI,Arial,sans-serif;font-size:14px;color:#222;max-width:760px;margin-bottom:16px;'>\r\n" +
            $"  <p style='margin:0 0 8px;'><strong>{H(frase)}</strong></p>\r\n" +
            "  <table style='border-collapse:collapse;width:100%;font-size:13px;'>\r\n" +
            $"    <tr>\r\n      <th style='text-align:left;padding:6px 8px;border-bottom:2px solid #ddd;color:#555;'>Medida</th>\r\n" +
            $"      <th style='text-align:right;padding:6px 8px;border-bottom:2px solid #ddd;color:#555;'>{H(desdeY)}</th>\r\n" +
            $"      <th style='text-align:right;padding:6px 8px;border-bottom:2px solid #ddd;color:#555;'>{H(hastaY)}</th>\r\n" +
            "      <th style='text-align:right;padding:6px 8px;border-bottom:2px solid #ddd;color:#555;'>Variación</th>\r\n    </tr>\r\n" +
            $"    {filas}\r\n  </table>\r\n" +
            "  <p style='margin:10px 0 0;color:#666;font-size:12px;'>El Excel adjunto es el diseño completo, con sus filtros, filas y columnas.</p>\r\n</div>\r\n";
        return envio with
        {
            Asunto = titulo.Length > 150 ? titulo[..150] : titulo,
            Html = aviso + envio.Html,                                       //ALERTA CUBO) El Excel se arma igual (adjunto, aviso de enviado o no): lo que cambia es el mensaje de arriba.
            SinNovedades = false,                                            //ALERTA CUBO) Con alguna medida movida siempre hay novedades que mandar.
        };
    }

    private static string H(string? t) => WebUtility.HtmlEncode(t ?? string.Empty);   //ALERTA CUBO) Los nombres y valores de las medidas vienen de la base y entran al HTML del mail.
}
