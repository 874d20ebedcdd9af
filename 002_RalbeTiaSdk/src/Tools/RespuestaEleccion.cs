namespace RalbeTia.Sdk.Tools;

/// <summary>
/// Lo que eligió la persona a la pregunta que abrió una tool.
/// </summary>
/// <remarks>
/// Esto trae lo que eligió; lo que de ello se aplica lo decide la tool.
/// </remarks>
/// <param name="Opciones">Los identificadores de lo que se eligió.</param>
/// <param name="Texto">
/// Un texto propio que escribió la persona, cuando ninguna de las opciones presentadas se ajustaba a
/// lo que quería.
/// </param>
public sealed record RespuestaEleccion(
    IReadOnlyList<string> Opciones,
    string? Texto = null);
