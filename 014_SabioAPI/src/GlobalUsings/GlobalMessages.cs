namespace SabioAPI.GlobalUsings;

/// <summary>
/// Mensajes del programa que todos los archivos leen sin calificar (<c>global using static</c>).
/// </summary>
public static partial class GlobalMessages
{
}
