namespace SabioAPI.RalbeTia;

/// <summary>Datos del contexto del asistente que varias piezas comparten.</summary>
public static class RalbeTiaContext
{
    /// <summary>Cómo se nombra una pantalla ante el operador: su rótulo con el código entre corchetes,
    /// o solo el código si no tiene rótulo.</summary>
    public static string NombrePantalla(string codigo, string label)
    {
        var c = (codigo ?? "").Trim();
        var l = (label ?? "").Trim();
        return l.Length == 0 ? c : $"{l} [{c}]";
    }
}
