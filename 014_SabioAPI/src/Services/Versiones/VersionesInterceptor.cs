using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace SabioAPI.Services.Versiones;

/// <summary>
/// Antes de cada <c>SaveChanges</c>, si hay una version en curso, le anota los
/// cambios del contexto que se va a guardar.
/// </summary>
public sealed class VersionesInterceptor : SaveChangesInterceptor
{
    /// <summary>La instancia unica que se engancha con <c>AddInterceptors</c>.</summary>
    public static readonly VersionesInterceptor Instancia = new();

    private VersionesInterceptor() { }

    public override InterceptionResult<int> SavingChanges(DbContextEventData eventData, InterceptionResult<int> result)
    {
        Anotar(eventData);
        return base.SavingChanges(eventData, result);
    }

    public override ValueTask<InterceptionResult<int>> SavingChangesAsync(
        DbContextEventData eventData, InterceptionResult<int> result, CancellationToken cancellationToken = default)
    {
        // Recording happens synchronously before the base call, so the values are taken while the
        // tracker still holds its pre-save states.
        Anotar(eventData);
        return base.SavingChangesAsync(eventData, result, cancellationToken);
    }

    static void Anotar(DbContextEventData eventData)
    {
        var archivo = VersionEnCurso.Actual;

        // La version de este flujo asincronico, no la del proceso entero.
        if (archivo != null && eventData.Context != null) archivo.Anotar(eventData.Context);
    }
}
