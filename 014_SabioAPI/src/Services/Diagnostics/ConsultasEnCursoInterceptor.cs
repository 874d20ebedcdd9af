/*
 * Reports each EF Core command's lifecycle to ConsultasEnCurso without changing how the command
 * runs, because every override hands back the result it receives. Reader commands go through three
 * stages: Empieza before execution, Lee once the reader exists, and Termina only when that reader
 * is disposed. Non-query and scalar commands skip the reading stage and go straight from Empieza
 * to Termina once they have executed. A cancelled command also ends with Termina, while a failed
 * one goes to Fallo with its exception. The sync and async overrides make the same calls.
 */
using System.Data.Common;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace SabioAPI.Services.Diagnostics;

// Anuncia en ConsultasEnCurso cada comando de EF: empieza al ejecutarse, lee mientras hay lector
// abierto, y se retira al terminar, cancelarse o fallar.
public sealed class ConsultasEnCursoInterceptor : DbCommandInterceptor {
    /// <summary>
    /// The only instance, since the constructor is private; it has no fields, so every context that
    /// registers it shares it with no per-context state.
    /// </summary>
    public static readonly ConsultasEnCursoInterceptor Instancia = new();

    private ConsultasEnCursoInterceptor() { }

    /// <summary>
    /// Handing back the incoming result unchanged lets EF execute the command as usual; this
    /// override only observes it.
    /// </summary>
    public override InterceptionResult<DbDataReader> ReaderExecuting(DbCommand command, CommandEventData eventData, InterceptionResult<DbDataReader> result) {
        ConsultasEnCurso.Empieza(command);
        return result;
    }

    /// <summary>
    /// The async overrides do no asynchronous work, so they return an already completed ValueTask
    /// or Task.
    /// </summary>
    public override ValueTask<InterceptionResult<DbDataReader>> ReaderExecutingAsync(DbCommand command, CommandEventData eventData, InterceptionResult<DbDataReader> result, CancellationToken cancellationToken = default) {
        ConsultasEnCurso.Empieza(command);
        return ValueTask.FromResult(result);
    }

    /// <summary>
    /// A reader command does not finish here because its rows are still being read; Termina waits
    /// for DataReaderDisposing.
    /// </summary>
    public override DbDataReader ReaderExecuted(DbCommand command, CommandExecutedEventData eventData, DbDataReader result) {
        ConsultasEnCurso.Lee(command);
        return result;
    }

    public override ValueTask<DbDataReader> ReaderExecutedAsync(DbCommand command, CommandExecutedEventData eventData, DbDataReader result, CancellationToken cancellationToken = default) {
        ConsultasEnCurso.Lee(command);
        return ValueTask.FromResult(result);
    }

    /// <summary>
    /// This is the only place a reader command reaches Termina after success, so it depends on the
    /// reader being disposed.
    /// </summary>
    public override InterceptionResult DataReaderDisposing(DbCommand command, DataReaderDisposingEventData eventData, InterceptionResult result) {
        ConsultasEnCurso.Termina(command);
        return result;
    }

    public override InterceptionResult<int> NonQueryExecuting(DbCommand command, CommandEventData eventData, InterceptionResult<int> result) {
        ConsultasEnCurso.Empieza(command);
        return result;
    }

    public override ValueTask<InterceptionResult<int>> NonQueryExecutingAsync(DbCommand command, CommandEventData eventData, InterceptionResult<int> result, CancellationToken cancellationToken = default) {
        ConsultasEnCurso.Empieza(command);
        return ValueTask.FromResult(result);
    }

    /// <summary>
    /// Non-query commands have no reader stage, so they finish as soon as they have executed.
    /// </summary>
    public override int NonQueryExecuted(DbCommand command, CommandExecutedEventData eventData, int result) {
        ConsultasEnCurso.Termina(command);
        return result;
    }

    public override ValueTask<int> NonQueryExecutedAsync(DbCommand command, CommandExecutedEventData eventData, int result, CancellationToken cancellationToken = default) {
        ConsultasEnCurso.Termina(command);
        return ValueTask.FromResult(result);
    }

    public override InterceptionResult<object> ScalarExecuting(DbCommand command, CommandEventData eventData, InterceptionResult<object> result) {
        ConsultasEnCurso.Empieza(command);
        return result;
    }

    public override ValueTask<InterceptionResult<object>> ScalarExecutingAsync(DbCommand command, CommandEventData eventData, InterceptionResult<object> result, CancellationToken cancellationToken = default) {
        ConsultasEnCurso.Empieza(command);
        return ValueTask.FromResult(result);
    }

    public override object? ScalarExecuted(DbCommand command, CommandExecutedEventData eventData, object? result) {
        ConsultasEnCurso.Termina(command);
        return result;
    }

    public override ValueTask<object?> ScalarExecutedAsync(DbCommand command, CommandExecutedEventData eventData, object? result, CancellationToken cancellationToken = default) {
        ConsultasEnCurso.Termina(command);
        return ValueTask.FromResult(result);
    }

    public override void CommandCanceled(DbCommand command, CommandEndEventData eventData)
        => ConsultasEnCurso.Termina(command);

    public override Task CommandCanceledAsync(DbCommand command, CommandEndEventData eventData, CancellationToken cancellationToken = default) {
        ConsultasEnCurso.Termina(command);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Failures go to Fallo with the exception instead of Termina.
    /// </summary>
    public override void CommandFailed(DbCommand command, CommandErrorEventData eventData)
        => ConsultasEnCurso.Fallo(command, eventData.Exception);

    public override Task CommandFailedAsync(DbCommand command, CommandErrorEventData eventData, CancellationToken cancellationToken = default) {
        ConsultasEnCurso.Fallo(command, eventData.Exception);
        return Task.CompletedTask;
    }
}
