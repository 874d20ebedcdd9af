using RalbeTia.Sdk.Permissions;

namespace RalbeTia.Sdk.Tools;

/// <summary>
/// Puerta por la que puede pasar una <b>escritura</b> contra una empresa que no es la de la sesión.
/// </summary>
public interface IEscrituraEnOtraEmpresa
{
    /// <summary>
    /// Si este principal puede siquiera intentar la operación.
    /// </summary>
    bool Permite(AgentPrincipal principal);

    /// <summary>
    /// Ejecuta la escritura contra la empresa destino.
    /// </summary>
    Task<ToolResult> EjecutarAsync(
        ToolDescriptor tool,
        ToolExecutionContext context,
        Func<Task<ToolResult>> ejecutar,
        CancellationToken cancellationToken);

    /// <summary>
    /// Si la tool indicada es de esta sesión. Por defecto, no.
    /// </summary>
    bool EsDeLaSesion(string tool) => false;
}
