namespace SabioAPI.GlobalUsings;

/// <summary>
/// Valores del programa que todos los archivos leen sin calificar (<c>global using static</c>).
/// </summary>
public static partial class AppGlobals
{
}
