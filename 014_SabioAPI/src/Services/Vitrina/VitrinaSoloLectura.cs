using System.Data.Common;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace SabioAPI.Services.Vitrina;

/// <summary>
/// Lo que la vitrina no puede grabar: ni los cambios del contexto ni las sentencias que escriben.
/// </summary>
public static class VitrinaSoloLectura
{
    /// <summary>Se agrega a las opciones de la base solo en la vitrina.</summary>
    public static readonly SaveChangesInterceptor Cambios = new SinGuardar();

    /// <summary>Ídem, para lo que se escribe directo a la base.</summary>
    public static readonly DbCommandInterceptor Comandos = new SinEscribir();

    /// <summary>¿Este contexto lleva el guardia de la vitrina?</summary>
    public static bool Aplica(DbContext db)
        => db.GetService<IDbContextOptions>().FindExtension<Microsoft.EntityFrameworkCore.Infrastructure.CoreOptionsExtension>()
            ?.Interceptors?.Contains(Comandos) == true;
    private static readonly string[] Escrituras =
        ["INSERT", "UPDATE", "DELETE", "MERGE", "EXECUTE", "ALTER", "CREATE", "DROP", "RECREATE", "GRANT", "REVOKE", "SET GENERATOR"];

    /// <summary>
    /// Looks only at the first statement word after leading "--" line comments. A command that
    /// starts with SELECT passes even if it writes further on.
    /// </summary>
    public static bool Escribe(string sql)
    {
        // La sentencia puede llevar líneas de comentario antes; se saltan.
        var s = (sql ?? string.Empty).AsSpan().TrimStart();
        while (s.StartsWith("--"))
        {
            var salto = s.IndexOf('\n');
            // A comment with no line break swallows the whole text, and the empty result counts as
            // not writing.
            s = salto < 0 ? [] : s[(salto + 1)..].TrimStart();
        }

        foreach (var e in Escrituras)
            // La letra de la sentencia, sola: 'INSERT' no puede ser el comienzo de 'INSERTAR'.
            if (s.StartsWith(e, StringComparison.OrdinalIgnoreCase) && (s.Length == e.Length || !char.IsLetterOrDigit(s[e.Length])))
                return true;
        return false;
    }

    /// <summary>
    /// Saving reports 0 rows and empties the change tracker, so a retried save finds nothing to
    /// write.
    /// </summary>
    private sealed class SinGuardar : SaveChangesInterceptor
    {
        // El contexto del pedido no guarda nada: lo que tenía registrado se descarta,
        // y no queda ningún cambio que intentar grabar.
        public override InterceptionResult<int> SavingChanges(DbContextEventData eventData, InterceptionResult<int> result)
        {
            eventData.Context?.ChangeTracker.Clear();
            return InterceptionResult<int>.SuppressWithResult(0);
        }

        // La versión asíncrona, igual.
        public override ValueTask<InterceptionResult<int>> SavingChangesAsync(DbContextEventData eventData, InterceptionResult<int> result, CancellationToken cancellationToken = default)
        {
            eventData.Context?.ChangeTracker.Clear();
            return ValueTask.FromResult(InterceptionResult<int>.SuppressWithResult(0));
        }
    }

    /// <summary>
    /// Every non-query is suppressed without running and reports 0 rows, whatever its text. Readers
    /// and scalars run unless their text writes, in which case they throw.
    /// </summary>
    private sealed class SinEscribir : DbCommandInterceptor
    {
        // Lo que no devuelve filas no se manda; lo que se lee pasa, salvo que el texto escriba.
        public override InterceptionResult<int> NonQueryExecuting(DbCommand command, CommandEventData eventData, InterceptionResult<int> result)
            => InterceptionResult<int>.SuppressWithResult(0);

        public override ValueTask<InterceptionResult<int>> NonQueryExecutingAsync(DbCommand command, CommandEventData eventData, InterceptionResult<int> result, CancellationToken cancellationToken = default)
            => ValueTask.FromResult(InterceptionResult<int>.SuppressWithResult(0));

        /// <summary>
        /// Throwing, not suppressing: the caller expects rows and must learn that the statement was
        /// refused.
        /// </summary>
        public override InterceptionResult<DbDataReader> ReaderExecuting(DbCommand command, CommandEventData eventData, InterceptionResult<DbDataReader> result)
            => Escribe(command.CommandText)
                ? throw new InvalidOperationException(VitrinaSesion.MsgSoloLectura)
                : result;

        public override ValueTask<InterceptionResult<DbDataReader>> ReaderExecutingAsync(DbCommand command, CommandEventData eventData, InterceptionResult<DbDataReader> result, CancellationToken cancellationToken = default)
            => Escribe(command.CommandText)
                ? throw new InvalidOperationException(VitrinaSesion.MsgSoloLectura)
                : ValueTask.FromResult(result);

        public override InterceptionResult<object> ScalarExecuting(DbCommand command, CommandEventData eventData, InterceptionResult<object> result)
            => Escribe(command.CommandText)
                ? throw new InvalidOperationException(VitrinaSesion.MsgSoloLectura)
                : result;

        public override ValueTask<InterceptionResult<object>> ScalarExecutingAsync(DbCommand command, CommandEventData eventData, InterceptionResult<object> result, CancellationToken cancellationToken = default)
            => Escribe(command.CommandText)
                ? throw new InvalidOperationException(VitrinaSesion.MsgSoloLectura)
                : ValueTask.FromResult(result);
    }
}
