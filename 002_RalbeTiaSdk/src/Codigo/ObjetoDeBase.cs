namespace RalbeTia.Sdk.Codigo;

/// <summary>
/// Un objeto de la base (su nombre, tipo, texto, detalle y tabla), para que lo lea el agente.
///
/// Texto y Detalle vienen como existen en la base. No se resume nada antes de mirarlo.
/// </summary>
public sealed record ObjetoDeBase(string Nombre, string Tipo, string Texto, string Detalle, string Tabla)
{
    /// <summary>
    /// Filled on the first access to Lineas and then kept. The split is on '\n' only, so CRLF text
    /// leaves a '\r' at the end of each line.
    /// </summary>
    private string[]? _lineas;

    /// <summary>Las líneas del texto, para citarlo por su número.</summary>
    public string[] Lineas => _lineas ??= Texto.Split('\n');
}

/// <summary>
/// Lo que se leyó de la base, más por qué puede faltar. "No hay nada" sin más parece conclusión cuando puede ser
/// que no se pudo leer.
/// </summary>
public sealed record LecturaDeBase(IReadOnlyList<ObjetoDeBase> Objetos, string? Error);
