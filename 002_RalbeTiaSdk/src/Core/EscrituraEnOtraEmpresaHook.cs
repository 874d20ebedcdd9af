using RalbeTia.Sdk.Permissions;
using RalbeTia.Sdk.Tools;

namespace RalbeTia.Sdk.Core;

/// <summary>
/// Ningún agente escribe en otra empresa, salvo lo que el producto conectó (<see cref="IEscrituraEnOtraEmpresa"/>,
/// ADR-0014): el resto analiza empresas ajenas y estudia arreglos, pero las soluciones van al chat y
/// nunca se aplican sin que alguien esté ahí para leerlas (ADR-0012 regla 5).
///
/// Una herramienta es escritura si su categoría lo dice.
/// </summary>
public sealed class EscrituraEnOtraEmpresaHook(IEscrituraEnOtraEmpresa? otraEmpresa = null) : IToolHook
{
    public ValueTask<string?> AntesAsync(ToolHookContext contexto, CancellationToken cancellationToken)
    {
        var principal = contexto.Ejecucion.Principal;

        // Blocked only when all four hold: a write tool, a consulted foreign company, and neither
        // the session-tool nor the principal exception applies. A null otraEmpresa leaves no
        // exceptions.
        var prohibida = contexto.Tool.Category == ToolCategory.Escritura
                          && principal.ConsultaOtraEmpresa
                          && otraEmpresa?.EsDeLaSesion(contexto.Tool.Name) != true
                          && otraEmpresa?.Permite(principal) != true;

        // A non-null string blocks the call and is what the agent is told; null lets it run.
        return new ValueTask<string?>(prohibida
            ? "Esta acción graba datos: sólo se puede hacer en la empresa de tu sesión, no en la empresa de consulta."
            : null);
    }
}
