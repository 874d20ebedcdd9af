using System.Globalization;
using System.Text;
using Comunes;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using SabioAPI.Interfaces.CRM;
using SabioAPI.RalbeTia;
using QuataTia.DTOs.CRM;
using QuataTia.DTOs.GestionUsuarios;
using QuataTia.DTOs.RalbeTia;
using SabioDbContext;

namespace SabioAPI.Services;

/// <summary>
/// Busca lo que pasó en el sistema en los logs, unificando los 3 lugares donde quedaron:
/// la tabla LOGS de la empresa (actividad de usuarios), Graylog (errores .NET y de la API)
/// y los archivos de log del servidor (trazas de integraciones: api-de-terceros, etc.).
/// </summary>
public sealed class LogsAgenteService : ServiceErrorBase, ILogsAgenteService
{
    private readonly IGestionUsuariosService _gestionUsuarios;
    private readonly ISabioDbContextFactory _dbFactory;
    private readonly IGraylogSearchService _graylog;
    private readonly Microsoft.Extensions.Configuration.IConfiguration _configuration;

    /// <summary>Máximo de líneas que aporta cada fuente, antes de unificar.</summary>
    private const int MaxPorFuente = 40;

    /// <summary>Lo que se lee como máximo de cada archivo de log (la cola, donde están los errores recientes).</summary>
    private const long MaxBytesPorArchivo = 20 * 1024 * 1024;

    /// <summary>Largo máximo de cada línea que se le devuelve al agente (todo el resto ocupa tokens).</summary>
    private const int MaxMensaje = 600;

    /// <summary>Largo máximo de un registro de log de integración sumando sus líneas de continuación.</summary>
    private const int MaxTextoCompleto = 8_000;

    public LogsAgenteService(IGestionUsuariosService gestionUsuarios, ISabioDbContextFactory dbFactory,
        IGraylogSearchService graylog, Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        _gestionUsuarios = gestionUsuarios;
        _dbFactory = dbFactory;
        _graylog = graylog;
        _configuration = configuration;
    }

    /// <inheritdoc />
    public async Task<LogsAgenteResultadoDTO> BuscarAsync(LogsAgentePedidoDTO pedido, string aliasDatos,
        string? aliasSesion, CancellationToken ct)
    {
        var resultado = new LogsAgenteResultadoDTO();
        // An empty list after trimming means every source is searched.
        var pedidas = pedido.Fuentes
            .Select(f => f.Trim().ToLowerInvariant())
            .Where(f => f.Length > 0)
            .ToHashSet();
        // Graylog and the server files hold all companies' data, so they are only searched for the
        // cross-company session; the company table is always allowed.
        var equipo = EmpresasConsultaCruzada.Permite(_configuration, aliasSesion);

        if (Elegida("base"))
            await BuscarEnBaseAsync(pedido, aliasDatos, resultado, ct).ConfigureAwait(false);

        if (Elegida("graylog"))
        {
            if (!equipo)
                resultado.Avisos.Add("Graylog mezcla todas las empresas: sólo lo ve la sesión del Equipo Sabio.");
            else if (!_graylog.Habilitado)
                resultado.Avisos.Add("Graylog no está configurado en este servidor (Settings:Graylog).");
            else
                await BuscarEnGraylogAsync(pedido, resultado, ct).ConfigureAwait(false);
        }

        if (Elegida("archivo"))
        {
            if (!equipo)
                resultado.Avisos.Add("Los archivos de log del servidor mezclan todas las empresas: sólo los ve la sesión del Equipo Sabio.");
            else
                BuscarEnArchivos(pedido, resultado, ct);
        }

        // Sources are appended one after another, so the final sort is what merges them newest
        // first.
        resultado.Items = resultado.Items.OrderByDescending(i => i.Hora).ToList();
        return resultado;

        bool Elegida(string fuente) => pedidas.Count == 0 || pedidas.Contains(fuente);
    }

    /// <summary>El código del usuario por login o por nombre (las personas llaman a un usuario por su nombre, no por su login).</summary>
    private async Task<string?> ResolverUsuarioAsync(string empresa, string pista, CancellationToken ct)
    {
        // A numeric hint is taken as the user code directly without checking it exists; values
        // outside the short range fall through to the name lookup.
        if (short.TryParse(pista, out var codigo))
            return codigo.ToString(CultureInfo.InvariantCulture);

        await using var db = _dbFactory.CreateDbContext(empresa);
        // All users are loaded and matched in memory so the comparison ignores case regardless of
        // the database collation.
        var usuarios = await db.Usuarios.AsNoTracking()
            .Select(u => new { u.Numero, u.Login, u.Nombre }).ToListAsync(ct).ConfigureAwait(false);

        // An exact login match wins over partial matches on name or login.
        var exacto = usuarios.FirstOrDefault(u => string.Equals(u.Login?.Trim(), pista, StringComparison.OrdinalIgnoreCase));
        if (exacto != null)
            return exacto.Numero.ToString(CultureInfo.InvariantCulture);

        var parecidos = usuarios.Where(u => (u.Nombre ?? "").Contains(pista, StringComparison.OrdinalIgnoreCase) ||
                                            (u.Login ?? "").Contains(pista, StringComparison.OrdinalIgnoreCase)).ToList();
        return parecidos.Count == 1 ? parecidos[0].Numero.ToString(CultureInfo.InvariantCulture) : null;
    }

    /// <summary>Actividad de usuarios: login, alta, baja, exportación, cambio de datos de una fila, ingreso de datos.</summary>
    private async Task BuscarEnBaseAsync(LogsAgentePedidoDTO pedido, string empresa, LogsAgenteResultadoDTO resultado,
        CancellationToken ct)
    {
        try
        {
            string? coduser = null;
            if (!string.IsNullOrWhiteSpace(pedido.Usuario))
            {
                // A name that matches several users resolves to null, and then the source returns
                // no rows rather than mixing people.
                coduser = await ResolverUsuarioAsync(empresa, pedido.Usuario.Trim(), ct).ConfigureAwait(false);
                if (coduser == null)
                {
                    resultado.Avisos.Add($"En la tabla LOGS no hay un usuario \"{pedido.Usuario.Trim()}\" (por login ni por nombre).");
                    // Reported as zero rows so the caller still sees the source was consulted.
                    resultado.Consultadas.Add("base 0");
                    return;
                }
            }

            var paginado = await _gestionUsuarios.ConsultarLogsPaginadoAsync(empresa, new LogFiltroDTO
            {
                Usuari = coduser,
                Casous = string.IsNullOrWhiteSpace(pedido.Pantalla) ? null : pedido.Pantalla.Trim().ToUpperInvariant(),
                Observ = string.IsNullOrWhiteSpace(pedido.Texto) ? null : pedido.Texto.Trim(),
                FechaDesde = pedido.Desde.Date,
                FechaHasta = pedido.Hasta.Date,
                PageSize = MaxPorFuente * 5,
            }, ct).ConfigureAwait(false);

            // La fecha se guarda como timestamp a medianoche: el filtro de horario se aplica acá.
            var items = paginado.Items
                .Select(l => new LogAgenteItemDTO
                {
                    Fuente = "base",
                    Hora = ConHora(l.Fecha, l.Hora),
                    Usuario = l.Nombre,
                    Pantalla = string.IsNullOrWhiteSpace(l.Descri) ? l.Casous : $"{l.Casous} {l.Descri}",
                    Origen = string.IsNullOrWhiteSpace(l.Winnet) ? null : l.Winnet,
                    Mensaje = Recortar(l.Observ),
                })
                .Where(i => i.Hora >= pedido.Desde && i.Hora <= pedido.Hasta)
                .Take(MaxPorFuente).ToList();

            resultado.Items.AddRange(items);
            resultado.Consultadas.Add($"base {items.Count}");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            MyLogger.logger!.Warning(ex, "LogsAgenteService: no se pudo leer la tabla LOGS de {Alias}", empresa);
            resultado.Avisos.Add($"No se pudo leer la tabla LOGS: {ex.Message}");
        }
    }

    /// <summary>Graylog: errores de la API .NET y de los PCs (todo lo que mande GELF).</summary>
    private async Task BuscarEnGraylogAsync(LogsAgentePedidoDTO pedido, LogsAgenteResultadoDTO resultado,
        CancellationToken ct)
    {
        try
        {
            // Las fechas con que opera el agente son hora de Montevideo.
            var paginado = await _graylog.BuscarAsync(new CrmLogFiltroDTO
            {
                Cliente = string.IsNullOrWhiteSpace(pedido.Cliente) ? null : pedido.Cliente.Trim(),
                Usuario = string.IsNullOrWhiteSpace(pedido.Usuario) ? null : pedido.Usuario.Trim(),
                Texto = string.IsNullOrWhiteSpace(pedido.Texto) ? null : pedido.Texto.Trim(),
                Desde = DateTime.SpecifyKind(pedido.Desde.AddHours(3), DateTimeKind.Utc),
                Hasta = DateTime.SpecifyKind(pedido.Hasta.AddHours(3), DateTimeKind.Utc),
                SoloProblemas = pedido.SoloProblemas,
                Limit = MaxPorFuente,
            }, ct).ConfigureAwait(false);

            if (!string.IsNullOrWhiteSpace(paginado.Error))
            {
                resultado.Avisos.Add("Graylog: " + paginado.Error);
                return;
            }

            var items = paginado.Items.Select(l => new LogAgenteItemDTO
            {
                Fuente = "graylog",
                Hora = DateTime.SpecifyKind(l.Timestamp, DateTimeKind.Utc).AddHours(-3),
                Nivel = l.Nivel.ToString(),
                Usuario = l.Usuario,
                Pantalla = string.IsNullOrWhiteSpace(l.Aplicacion) ? l.Producto : l.Aplicacion,
                Origen = string.Join(" · ", new[] { l.Cliente, l.Base, l.Origen }.Where(x => !string.IsNullOrWhiteSpace(x))),
                Mensaje = Recortar(l.Mensaje),
            }).ToList();

            resultado.Items.AddRange(items);
            resultado.Consultadas.Add($"graylog {items.Count} de {paginado.Total}");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            MyLogger.logger!.Warning(ex, "LogsAgenteService: falló la búsqueda en Graylog");
            resultado.Avisos.Add($"Graylog no respondió: {ex.Message}");
        }
    }

    /// <summary>
    /// Archivos de log del servidor: <c>log-AAAAMMDD.txt</c>. Son los que deja la integración con el proveedor (Serilog),
    /// que guarda el detalle de cada llamada a su sistema, además de la petición HTTP completa de la API.
    /// </summary>
    private static void BuscarEnArchivos(LogsAgentePedidoDTO pedido, LogsAgenteResultadoDTO resultado, CancellationToken ct)
    {
        var carpeta = Path.Combine(System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows)
            ? FuncionesComunes.LOCAL_PATH : FuncionesComunes.PUBLIC_PATH, "logs");

        if (!Directory.Exists(carpeta))
        {
            resultado.Avisos.Add("No hay carpeta de logs en este servidor.");
            return;
        }

        // El día del nombre del archivo alcanza para no abrir archivos que quedan fuera del período.
        var desdeDia = pedido.Desde.Date;
        var hastaDia = pedido.Hasta.Date;
        var archivos = Directory.GetFiles(carpeta, "log-*.txt")
            .Select(a => (Ruta: a, Dia: DiaDelArchivo(a)))
            .Where(a => a.Dia != null && a.Dia >= desdeDia && a.Dia <= hastaDia)
            .OrderByDescending(a => a.Dia).ThenByDescending(a => a.Ruta, StringComparer.Ordinal)
            .ToList();

        var encontrados = new List<LogAgenteItemDTO>();

        foreach (var archivo in archivos)
        {
            ct.ThrowIfCancellationRequested();
            // Lines are written oldest first, so reversing gives newest first and the MaxPorFuente
            // cut keeps the most recent matches.
            foreach (var (item, texto) in Enumerable.Reverse(LeerArchivo(archivo.Ruta))) // más recientes primero
            {
                if (item.Hora < pedido.Desde || item.Hora > pedido.Hasta) continue;
                // Only these level names count as problems; lines with any other level text are
                // skipped when SoloProblemas is set.
                if (pedido.SoloProblemas && item.Nivel is not ("Warning" or "Error" or "Fatal")) continue;
                if (!Contiene(item.Usuario, pedido.Usuario) || !Contiene(item.Origen, pedido.Cliente)) continue;
                // The text filter runs on the full joined record, before trimming, so matches
                // inside continuation lines are found.
                if (!string.IsNullOrWhiteSpace(pedido.Texto) &&
                    !texto.ToString().Contains(pedido.Texto.Trim(), StringComparison.OrdinalIgnoreCase)) continue;

                item.Mensaje = Recortar(texto.ToString());
                encontrados.Add(item);
                if (encontrados.Count >= MaxPorFuente) break;
            }
            // Stops opening more files once the limit is reached.
            if (encontrados.Count >= MaxPorFuente) break;
        }

        resultado.Items.AddRange(encontrados);
        resultado.Consultadas.Add($"archivo {encontrados.Count} ({archivos.Count} archivo(s))");
    }

    /// <summary>
    /// Lee un archivo de log de integración. Cada registro arranca con <c>FECHA-Y-HORA|NIVEL|MAQUINA|USUARIO|TERMINAL|</c>;
    /// las líneas de más (respuestas de varias líneas del proveedor) se unen al registro anterior.
    /// </summary>
    private static List<(LogAgenteItemDTO Item, StringBuilder Texto)> LeerArchivo(string ruta)
    {
        var registros = new List<(LogAgenteItemDTO Item, StringBuilder Texto)>();

        // Sharing ReadWrite and Delete lets the file be read while the logger still appends to it
        // or rotates it.
        using var fs = new FileStream(ruta, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        // When the file exceeds the byte cap only its tail is read, so the first line read may
        // start mid-record; it fails the header parse and is dropped because no record has been
        // opened yet.
        if (fs.Length > MaxBytesPorArchivo)
            fs.Seek(-MaxBytesPorArchivo, SeekOrigin.End);

        using var reader = new StreamReader(fs, Encoding.UTF8);
        (LogAgenteItemDTO Item, StringBuilder Texto)? actual = null;

        while (reader.ReadLine() is { } linea)
        {
            // Splitting into at most 6 parts keeps any '|' inside the message in the last part.
            var partes = linea.Split('|', 6);
            if (partes.Length == 6 &&
                DateTime.TryParseExact(partes[0], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var hora))
            {
                actual = (new LogAgenteItemDTO
                {
                    Fuente = "archivo",
                    Hora = hora,
                    Nivel = partes[1].Trim(),
                    Usuario = Campo(partes[3]),
                    Origen = Campo(partes[4]),
                }, new StringBuilder(partes[5].Trim()));
                registros.Add(actual.Value);
            }
            else if (actual != null && actual.Value.Texto.Length < MaxTextoCompleto && !string.IsNullOrWhiteSpace(linea))
                actual.Value.Texto.Append(" ⏎ ").Append(linea.Trim());
        }

        return registros;
    }

    private static DateTime? DiaDelArchivo(string ruta)
    {
        var nombre = Path.GetFileNameWithoutExtension(ruta); // log-AAAAMMDD
        // The name must be at least 12 characters ("log-" plus 8 digits); files with an
        // unparseable day are skipped entirely.
        return nombre.Length >= 12 && DateTime.TryParseExact(nombre.Substring(4, 8), "yyyyMMdd",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var dia) ? dia : (DateTime?)null;
    }

    /// <summary>La fecha viene aparte y la hora en <c>hora</c> (con o sin segundos).</summary>
    private static DateTime ConHora(DateTime fecha, string? hora)
    {
        // Only the last space-separated token is used, so values like "10:15 AM" or a leading date
        // still yield "10:15"; the AM/PM marker is ignored.
        var partes = (hora ?? string.Empty).Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries).LastOrDefault()?.Split(':');
        if (partes == null || partes.Length < 2 ||
            !int.TryParse(partes[0], out var h) || !int.TryParse(partes[1], out var m) || h > 23 || m > 59)
            return fecha;
        // Seconds are optional; missing or invalid seconds become 0, e.g. "9:05" gives 09:05:00.
        return fecha.Date + new TimeSpan(h, m, partes.Length > 2 && int.TryParse(partes[2], out var s) && s < 60 ? s : 0);
    }

    /// <summary>En el log la IP / el usuario / el PC vacíos quedan como "null" y el guión, como espacios.</summary>
    private static string? Campo(string valor)
    {
        var limpio = valor.Trim();
        // Blank fields and the literal "null" both become null so filters and output treat them as
        // absent.
        return limpio.Length == 0 || limpio == "null" ? null : limpio;
    }

    private static bool Contiene(string? valor, string? filtro)
        => string.IsNullOrWhiteSpace(filtro) || (valor ?? "").Contains(filtro.Trim(), StringComparison.OrdinalIgnoreCase);

    private static string Recortar(string? texto)
    {
        var linea = (texto ?? string.Empty).ReplaceLineEndings(" ").Trim();
        // Line breaks become spaces so each item stays on one line; longer text is cut at
        // MaxMensaje and marked with an ellipsis.
        return linea.Length <= MaxMensaje ? linea : linea[..MaxMensaje] + "…";
    }
}
