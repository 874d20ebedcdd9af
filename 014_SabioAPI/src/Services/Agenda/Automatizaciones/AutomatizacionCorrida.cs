namespace SabioAPI.Services.Agenda.Automatizaciones
{
    /// <summary>
    /// Los datos de una corrida de la automatización: qué regla, para quién, qué se le encargó,
    /// qué se encontró y qué la disparó.
    /// </summary>
    public sealed record AutomatizacionCorrida(
        string Codigo, string Titulo, int Usuario, string Encargo, string Hallazgo, string Disparo,
        bool AMano = false, string DecideSolo = null);

    /// <summary>
    /// Lo que se anota al empezar una corrida: el chat, su título y el motivo.
    /// </summary>
    public sealed record AutomatizacionCorridaInicio(string ChatId, string ChatTitulo, string Motivo);

    /// <summary>
    /// Lo que se anota al cerrar una corrida: si salió bien, el resumen y la respuesta.
    /// </summary>
    public sealed record AutomatizacionCorridaFin(
        string ChatId, bool Ok, string Resumen, string Respuesta,
        bool AMano = false, bool Detenida = false, int PorConfirmar = 0, bool SinNovedad = false);
}
