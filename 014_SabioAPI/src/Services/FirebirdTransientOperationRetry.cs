/*
 * Runs an operation again after a fixed pause whenever it fails with what the retry strategy
 * classes as a transient connection failure; other exceptions propagate at once.
 */
namespace SabioAPI.Services;

/// <summary>
/// Reintenta una operación ante fallos transitorios de conexión, según la configuración del pool.
/// </summary>
public static class FirebirdTransientOperationRetry
{
    public static T Execute<T>(IConnectionPoolConfiguration pool, System.Func<T> operation)
    {
        if (pool.EfRetryMaxCount <= 0) return operation();

        // The pause is the same before every retry; a non-positive setting falls back to 2 seconds
        // (2000 ms).
        int delayMilisegundos = (pool.EfRetryMaxDelaySeconds > 0 ? pool.EfRetryMaxDelaySeconds : 2) * 1000;
        int intentosRestantes = pool.EfRetryMaxCount;
        while (true)
        {
            try
            {
                return operation();
            }
            catch (System.Exception ex)
                when (SabioFirebirdRetryExecutionStrategy.IsTransientConnectionFailure(ex))
            {
                // With a count of 3 the operation runs up to 4 times, and the last failure is
                // rethrown unchanged.
                if (intentosRestantes <= 0) throw;
                intentosRestantes--;
                System.Threading.Thread.Sleep(delayMilisegundos);
            }
        }
    }
}
