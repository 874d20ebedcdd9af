namespace RalbeTia.Sdk.Evaluation;

/// <summary>Qué FAMILIA de herramienta es una llamada: DATOS de BD, ESQUEMA del diseño congelado o lectura del CÓDIGO del
/// sistema NO son documentación.</summary>
public enum ToolLogKind
{
    /// <summary>
    /// Order is not referenced by the shown code; Clasificar picks a kind by name or capability,
    /// and anything unmatched falls through to Datos.
    /// </summary>
    Documentacion,
    Especialista,
    Codigo,
    Esquema,
    Datos,
}

/// <summary>Traza de UNA llamada a herramienta del motor: el INSUMO DETERMINISTA con el que se verifica el envelope del
/// modelo.</summary>
public sealed record ToolLogEntry(
    string Tool,
    ToolLogKind Kind,
    string Args,
    string Result,
    bool IsError,
    string Perfil,
    bool DejoTarjeta = false,
    bool Escribe = false);
