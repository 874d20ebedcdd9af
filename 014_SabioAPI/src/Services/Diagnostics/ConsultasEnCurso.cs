using System.Collections.Concurrent;
using System.Data.Common;
using Comunes;
using FirebirdSql.Data.FirebirdClient;

namespace SabioAPI.Services.Diagnostics;

// Las consultas que se están ejecutando contra la base de datos, agrupadas por el pedido que las hizo.
// Cada comando se anuncia cuando empieza y se retira al terminar o fallar; cancelar un pedido cancela
// en la base los comandos que tiene en curso.
public static class ConsultasEnCurso {
    // El pedido en el que va el flujo del que se llama.
    private static readonly AsyncLocal<Pedido?> PedidoActual = new();
    // Los pedidos en curso.
    private static readonly ConcurrentDictionary<string, Pedido> PedidosActivos = new();
    // Los comandos en curso; cada comando es su clave.
    private static readonly ConcurrentDictionary<DbCommand, Comando> Comandos = new(ReferenceEqualityComparer.Instance);
    // La cadena de conexión de cada base Firebird vista.
    private static readonly ConcurrentDictionary<string, string> CadenasFirebird = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Soft cap: above this count, Empieza prunes only commands older than 30 minutes, so the count
    /// can stay above it.
    /// </summary>
    private const int MaxComandos = 5000;

    public sealed class Pedido {
        private readonly CancellationTokenSource _corte = new();

        public Pedido(string endpoint) {
            // Short id from the first 8 hex digits of a GUID. A repeated id would replace the
            // earlier entry in PedidosActivos.
            Id = Guid.NewGuid().ToString("N")[..8];
            Endpoint = endpoint;
            Inicio = DateTime.Now;
        }

        public string Id { get; }
        public string Endpoint { get; }
        public DateTime Inicio { get; }
        public string? UltimoError { get; set; }

        public CancellationToken Corte => _corte.Token;

        internal void Cancelar() => _corte.Cancel();
    }

    public sealed class Comando {
        public Comando(string? pedidoId, string origen, string baseDeDatos, string sql, int parametros, DateTime inicio) {
            PedidoId = pedidoId;
            Origen = origen;
            Base = baseDeDatos;
            Sql = sql;
            Parametros = parametros;
            Inicio = inicio;
        }

        public string? PedidoId { get; }
        public string Origen { get; }
        public string Base { get; }
        public string Sql { get; }
        public int Parametros { get; }
        public DateTime Inicio { get; }
        public bool Leyendo { get; set; }
        // El registro en el corte del pedido: cancela el comando en la base si el pedido se cancela.
        internal CancellationTokenRegistration Cancelacion { get; set; }
    }

    // Cubre el resto del flujo del que se llama.
    public static Pedido Empezar(string endpoint) {
        var pedido = new Pedido(endpoint);
        PedidoActual.Value = pedido;
        PedidosActivos[pedido.Id] = pedido;
        return pedido;
    }

    // Se llama cuando el pedido termino, cancelado o no.
    public static void Terminar(Pedido pedido) => PedidosActivos.TryRemove(pedido.Id, out _);

    public static void Cortar(Pedido pedido) {
        try {
            // Cancel runs the callbacks registered on the token, which call CancelarEnLaBase.
            // Their exceptions come back wrapped in an AggregateException.
            pedido.Cancelar();
        } catch (AggregateException ex) {
            MyLogger.logger.Warning(ex, "No se pudo cancelar en la base el SQL del pedido {Id} ({Endpoint})", pedido.Id, pedido.Endpoint);
        }
    }

    // Los pedidos en curso, el más viejo primero.
    public static List<Pedido> PedidosEnCurso() => PedidosActivos.Values.OrderBy(p => p.Inicio).ToList();

    public static List<Comando> Todos() => Comandos.Values.OrderBy(c => c.Inicio).ToList();

    public static string? CadenaFirebird(string baseDeDatos) => CadenasFirebird.GetValueOrDefault(baseDeDatos);

    internal static void Empieza(DbCommand comando) {
        if (Comandos.Count > MaxComandos) Podar();
        var pedido = PedidoActual.Value;
        // Checked before the command is registered, so a cancelled request starts no new command
        // and leaves nothing in Comandos.
        pedido?.Corte.ThrowIfCancellationRequested();

        var baseDeDatos = Base(comando);
        // Only non-empty strings are kept, and a later command on the same base overwrites the
        // earlier string.
        if (comando.Connection is FbConnection f && !string.IsNullOrEmpty(f.ConnectionString))
            CadenasFirebird[baseDeDatos] = f.ConnectionString;

        var registro = new Comando(pedido?.Id, pedido?.Endpoint ?? "en segundo plano", baseDeDatos,
            Recortar(comando.CommandText, 4000), comando.Parameters.Count, DateTime.Now);
        Comandos[comando] = registro;
        // Without a request there is nothing to register. The default registration makes the later
        // Dispose in Sacar a no-op.
        registro.Cancelacion = pedido?.Corte.Register(CancelarEnLaBase, comando)
            ?? default;
    }

    internal static void Lee(DbCommand comando) {
        if (Comandos.TryGetValue(comando, out var registro)) registro.Leyendo = true;
    }

    internal static void Termina(DbCommand comando) => Sacar(comando);

    /// <summary>
    /// The error is stored on the request of the current async flow, not on the one that started
    /// the command.
    /// </summary>
    internal static void Fallo(DbCommand comando, Exception error) {
        Sacar(comando);
        var pedido = PedidoActual.Value;
        if (pedido != null)
            pedido.UltimoError = $"{DateTime.Now:HH:mm:ss} · {error}{Environment.NewLine}SQL: {Recortar(comando.CommandText, 2000)}";
    }

    /// <summary>
    /// The key is "DataSource:Database". A command with no connection gives ":".
    /// </summary>
    public static string Base(DbCommand comando)
        => comando.Connection?.DataSource + ":" + comando.Connection?.Database;

    private static string Recortar(string? texto, int maximo)
        => texto == null ? "" : texto.Length > maximo ? texto[..maximo] + "…" : texto;

    // Los comandos que no se cerraron y han pasado media hora.
    private static void Podar() {
        var limite = DateTime.Now.AddMinutes(-30);
        foreach (var (comando, registro) in Comandos)
            if (registro.Inicio < limite) Sacar(comando);
    }

    private static void Sacar(DbCommand comando) {
        // TryRemove makes a repeated finish or failure harmless. Disposing the registration stops
        // a later cancel of the request from touching a command that already finished.
        if (Comandos.TryRemove(comando, out var registro))
            registro.Cancelacion.Dispose();
    }

    /// <summary>
    /// Cancel can throw if the command already finished or its connection closed. Those errors are
    /// dropped so the other callbacks still run.
    /// </summary>
    private static void CancelarEnLaBase(object? comando) {
        try {
            ((DbCommand)comando!).Cancel();
        } catch (InvalidOperationException) {
        } catch (DbException) {
        }
    }
}
