namespace RalbeTia.Sdk.Core;

/// <summary>
/// Lo que el conductor le dice al bucle: si el avance estuvo para
/// dejarlo seguir y, si no, por qué le pide que no toque más tools.
///
/// No implica que el modelo vaya a obedecer: si después intenta una tool no-cierre,
/// el bucle (<see cref="AgentSession"/>) lo frena igual y le devuelve la
/// instrucción de escribir en un turno.
/// </summary>
public readonly record struct RevisionDeAvance(
    BudgetState Estado,
    string? Limite,
    bool Estirado,
    string? Atasco,
    // Pide cortar ya, sin esperar a la alarma.
    bool Cortar);
