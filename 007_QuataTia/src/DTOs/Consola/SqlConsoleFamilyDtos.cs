using System.ComponentModel.DataAnnotations;

namespace QuataTia.DTOs.Consola;

public enum SqlConsoleEngine
{
    /// <summary>
    /// Engine values travel as numbers; keep them fixed.
    /// </summary>
    Firebird = 0,
    PostgreSql = 1,
    PostgreSQL = PostgreSql
}

public enum SqlObjectKind
{
    Table = 0,
    View = 1,
    Procedure = 2,
    Trigger = 3,
    Generator = 4,
    Function = 5
}

/// <summary>
/// Acciones de la SQL IA: un prompt por acción, no un solo prompt genérico.
/// Explicar y Analizar no tienen cuadro de escritura propio — leen del editor.
/// </summary>
public enum SqlIaAccion
{
    /// <summary>
    /// Each action has its own prompt; Explicar and Analizar read from the editor.
    /// </summary>
    Generar = 0,
    Corregir = 1,
    Explicar = 2,
    Optimizar = 3,
    Analizar = 4
}
