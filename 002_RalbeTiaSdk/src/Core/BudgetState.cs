namespace RalbeTia.Sdk.Core;

/// <summary>Estado del presupuesto del turno.</summary>
public enum BudgetState
{
    Normal,
    Warning,
    Exhausted,
    Stop,
}
