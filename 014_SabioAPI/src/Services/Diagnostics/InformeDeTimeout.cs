using System.Security.Claims;
using System.Text;
using Comunes;

namespace SabioAPI.Services.Diagnostics;

/// <summary>
/// Lo que va en la nota del alerta de timeout: quién es el usuario, en qué
/// pedido quedó, y las consultas del pedido y de las demás que siguen en la
/// base. Del pedido muestra sólo dónde está cada una —esperando a la base o
/// ya leyendo las filas— sin llevar sus filas a ningún informe: lo
/// seleccionado puede ser enorme y cae ahí entero.
/// </summary>
public static class InformeDeTimeout
{
    private static readonly TimeSpan EsperaEstado = TimeSpan.FromSeconds(10);

    public static async Task<string> ArmarAsync(HttpContext context, ConsultasEnCurso.Pedido pedido, int minutos)
    {
        // Local time, the same clock as Inicio, so the "hace" subtractions add up.
        var ahora = DateTime.Now;
        var sb = new StringBuilder();

        var usuario = context.User;
        var alias = usuario.FindFirst("Alias")?.Value;
        var nombre = usuario.FindFirst(ClaimTypes.Name)?.Value ?? usuario.FindFirst("name")?.Value;
        var roles = string.Join(",", usuario.FindAll(ClaimTypes.Role).Select(r => r.Value));
        sb.AppendLine($"Timeout de {minutos} min en {pedido.Endpoint} (pedido {pedido.Id}, empezó {pedido.Inicio:HH:mm:ss}{(alias is null ? "" : $", alias {alias}")}{(nombre is null ? "" : $", usuario {nombre}")}{(roles.Length > 0 ? $", rol {roles}" : "")}).");

        var todos = ConsultasEnCurso.Todos();
        var suya = todos.Where(c => c.PedidoId == pedido.Id).ToList();

        // With no query in the database, bases is empty, so the other queries from every database
        // are listed and no server state is checked.
        if (suya.Count == 0)
        {
            sb.AppendLine("No tiene ninguna consulta en la base en este momento: está trabado fuera de la base (otra espera, una llamada externa o un bucle).");
        }
        else
        {
            sb.AppendLine("Sus consultas que siguen en la base:");
            foreach (var c in suya)
            {
                // Here the SQL goes in whole; in the other queries it is cut at 300.
                sb.AppendLine($"  - {Hace(ahora - c.Inicio)} en {c.Base}, {(c.Leyendo ? "leyendo las filas (la base ya contestó)" : "esperando a la base (no devolvió nada todavía: bloqueo o consulta pesada)")}, {c.Parametros} parámetros:{Environment.NewLine}    {c.Sql.ReplaceLineEndings(" ")}");
            }
        }

        if (pedido.UltimoError is not null)
        {
            sb.AppendLine($"Último error de base del pedido: {pedido.UltimoError}");
        }

        // Las demás consultas en curso, sobre todo las de la misma base: si
        // está la misma tabla donde espera este pedido, ahí está el bloqueo.
        var bases = suya.Select(c => c.Base).Distinct().ToList();
        // An empty bases means "all databases", not "none".
        var otras = todos.Where(c => c.PedidoId != pedido.Id && (bases.Count == 0 || bases.Contains(c.Base))).ToList();
        if (otras.Count > 0)
        {
            sb.AppendLine($"Al mismo tiempo, en {(bases.Count == 0 ? "las bases" : "la misma base")} ({otras.Count}):");
            // At most 25 are listed; the count shown in the header is the total.
            foreach (var c in otras.Take(25))
            {
                sb.AppendLine($"  - {Hace(ahora - c.Inicio)} · {c.Origen} · {(c.Leyendo ? "leyendo" : "esperando a la base")} · {Recortar(c.Sql.ReplaceLineEndings(" "), 300)}");
            }
            if (otras.Count > 25)
            {
                sb.AppendLine($"  … y {otras.Count - 25} más.");
            }
        }

        // One check per distinct database, in series: each one can take up to 10 s.
        foreach (var baseDeDatos in bases)
        {
            sb.AppendLine(await EstadoFirebirdAsync(baseDeDatos));
        }

        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Lo que el servidor dice de cómo está la base, para no investigar a
    /// ciegas: conexiones y una transacción que queda abierta. Si la base no
    /// contesta a tiempo, va un aviso y el alerta anda igual.
    /// </summary>
    private static async Task<string> EstadoFirebirdAsync(string baseDeDatos)
    {
        var cadena = ConsultasEnCurso.CadenaFirebird(baseDeDatos);
        if (cadena is null)
        {
            return $"Estado de {baseDeDatos}: no es Firebird o no hay con qué conectarse.";
        }

        try
        {
            // A single token for the whole check: the 10 s cover opening the connection and all
            // five reads together, not each one.
            using var corte = new CancellationTokenSource(EsperaEstado);
            await using var conexion = new FirebirdSql.Data.FirebirdClient.FbConnection(cadena);
            await conexion.OpenAsync(corte.Token);
            var info = new FirebirdSql.Data.FirebirdClient.FbDatabaseInfo(conexion);
            var conexiones = (await info.GetActiveUsersAsync(corte.Token)).Count;
            var masVieja = await info.GetOldestTransactionAsync(corte.Token);
            var masViejaActiva = await info.GetOldestActiveTransactionAsync(corte.Token);
            var snapshot = await info.GetOldestActiveSnapshotAsync(corte.Token);
            var proxima = await info.GetNextTransactionAsync(corte.Token);
            // Example: next 1500 and oldest active 1200 give "300 atrás". The larger the gap, the
            // longer that transaction has held things back.
            return $"Estado de {baseDeDatos}: {conexiones} conexiones; transacciones: más vieja {masVieja}, más vieja activa {masViejaActiva}, "
                + $"snapshot {snapshot}, próxima {proxima} (la activa más vieja va {proxima - masViejaActiva} atrás).";
        }
        catch (Exception ex)
        {
            // Catches everything, including the cancellation after 10 s, so the alert goes out
            // anyway with the warning.
            return $"Estado de {baseDeDatos}: no se pudo leer en {EsperaEstado.TotalSeconds:0} s ({ex.GetType().Name}: {ex.Message}).";
        }
    }

    /// <summary>
    /// t.Seconds is the seconds part, not the total: 125 s gives "hace 2 min 5 s".
    /// </summary>
    private static string Hace(TimeSpan t) => t.TotalMinutes >= 1 ? $"hace {(int)t.TotalMinutes} min {t.Seconds} s" : $"hace {t.Seconds} s";

    private static string Recortar(string texto, int maximo) => texto.Length <= maximo ? texto : texto[..maximo] + "…";
}
