using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Comunes;
using CsvHelper;
using CsvHelper.Configuration;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Cubos;
using QuataTia.DTOs.DTOModels;
using SabioDbContext;
using SkiaSharp;

namespace SabioAPI.Services.Cubos;

public sealed partial class CubosService : ServiceErrorBase, ICubosService
{
    public async Task<CuboDetalleDTO> DetalleAsync(CuboDetalleRequestDTO request, CancellationToken cancellationToken)
    {
        var dto = new CuboDetalleDTO();
        try
        {
            // A missing query is replaced with an empty one, so PrepararAsync decides how to fail,
            // and any null among data, schema or layout returns its error.
            var (datos, esquema, layout, _, error) = await PrepararAsync(request.Consulta ?? new PivotConsultaRequestDTO(), cancellationToken);
            if (datos == null || esquema == null || layout == null) return Fallar(dto, error);

            var motor = new PivotMotor(datos, esquema, layout, MaxFilasPivot, MaxCeldasPivot);
            // Null row or column paths are treated as empty, which selects the rows for the totals
            // on that axis.
            var filas = motor.Renglones(request.Fila ?? new List<string>(), request.Columna ?? new List<string>());
            // Total counts every matching row, while only the first MaxRenglonesDetalle are turned
            // into text below.
            dto.Total = filas.Count;
            dto.Columnas = datos.Columnas.Select(c => new CuboDetalleColumnaDTO
            {
                Nombre = c.Nombre,
                Tipo = c.Tipo switch { CuboTipoColumna.Numero => "Numero", CuboTipoColumna.Fecha => "Fecha", _ => "Texto" }
            }).ToList();

            foreach (var indice in filas.Take(MaxRenglonesDetalle))
            {
                var renglon = new string[datos.Columnas.Count];
                for (var c = 0; c < renglon.Length; c++)
                {
                    renglon[c] = datos.Columnas[c] switch
                    {
                        CuboColumnaNumero n => double.IsNaN(n.Valores[indice]) ? null : n.Valores[indice].ToString("R", CultureInfo.InvariantCulture),
                        CuboColumnaFecha d => d.Dias[indice] < 0 ? null : DateOnly.FromDayNumber(d.Dias[indice]).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                        CuboColumnaDimension d => d.Etiquetas[d.Codigos[indice]],
                        _ => null
                    };
                }
                dto.Filas.Add(renglon);
            }

            return dto;
        }
        catch (Exception err)
        {
            // The log keeps the full cell path and the layout summary so the failing cell can be
            // rebuilt, while the user only sees a generic message.
            Registrar(err, "renglones de una celda",
                $"cubo {request.Consulta?.Cubo}, período {Periodo(request.Consulta?.Desde, request.Consulta?.Hasta)}, " +
                $"fila [{string.Join(" › ", request.Fila ?? new List<string>())}], columna [{string.Join(" › ", request.Columna ?? new List<string>())}], {Resumen(request.Consulta?.Layout)}");
            return Fallar(dto, CreateGenericError("No se pudieron traer los renglones de esa celda. Probá de nuevo. Si vuelve a pasar, avisale al administrador del sistema: el detalle quedó registrado.", err, 500));
        }
    }

    /// <summary>Corta el texto a lo sumo en esa cantidad de caracteres.</summary>
    private static string Recortar(string texto, int largo)
        => texto.Length <= largo ? texto : texto.Substring(0, largo);

    private string Origen()
    {
        var context = httpContextAccessor.HttpContext;
        // Each missing piece of the context shows as "?", so logging an error never fails for lack
        // of a request.
        var alias = ApiUseCaseAuthorization.GetAliasFromClaims(context) ?? "?";
        var usuario = context?.User?.Claims.FirstOrDefault(c => c.Type == "UserId")?.Value ?? "?";
        var caso = UseCaseHeaderReader.GetUseCaseContextCode(context) ?? "?";
        return $"empresa {alias}, usuario {usuario}, caso de uso {caso}";
    }

    /// <summary>
    /// Registra en el log la causa técnica junto con lo que se estaba consultando y quién invocó.
    /// </summary>
    private void Registrar(Exception ex, string operacion, string detalle)
        => MyLogger.logger.Error(ex, "Cubos OLAP · {Operacion}: {Detalle} ({Origen})", operacion, detalle, Origen());

    private static string Periodo(DateTime? desde, DateTime? hasta)
        => $"{desde?.ToString("dd/MM/yyyy") ?? "sin desde"} al {hasta?.ToString("dd/MM/yyyy") ?? "sin hasta"}";

    /// <summary>Resumen en texto del diseño para el aviso del log: qué marcaba cada zona.</summary>
    private static string Resumen(PivotLayoutDTO l)
    {
        if (l == null) return "diseño inicial";
        string Medida(PivotMedidaDTO m) => (m.Agregado == PivotAgregado.Contar ? "Cantidad Registros"
            : m.Agregado == PivotAgregado.Formula ? m.Titulo + " = " + m.Formula
            : $"{m.Agregado} {m.Campo}") + (m.MostrarComo == PivotMostrarComo.Ninguno ? "" : " como " + PivotMostrarComoTextos.Nombre(m.MostrarComo));
        var partes = new List<string>
        {
            "filas [" + string.Join(", ", l.Filas ?? new List<string>()) + "]",
            "columnas [" + string.Join(", ", l.Columnas ?? new List<string>()) + "]",
            "medidas [" + string.Join("; ", (l.Medidas ?? new List<PivotMedidaDTO>()).Where(m => m != null).Select(Medida)) + "]"
        };
        if (l.Filtros is { Count: > 0 }) partes.Add("filtros [" + string.Join("; ", l.Filtros.Where(f => f != null).Select(f => $"{f.Campo} {(f.Excluir ? "sin" : "sólo")} {f.Valores?.Count ?? 0}")) + "]");
        if (l.TopN is { Count: > 0 }) partes.Add("top [" + string.Join("; ", l.TopN.Where(t => t != null).Select(t => $"nivel {t.Nivel}: {(t.Menores ? "últimos" : "primeros")} {t.Cantidad}")) + "]");
        if (l.MostrarVacios) partes.Add("con períodos vacíos");
        // The summary is capped at 2000 characters to keep log entries bounded.
        return Recortar(string.Join(", ", partes), 2000);
    }

    private short UsuarioActual()
    {
        var id = httpContextAccessor.HttpContext?.User?.Claims.FirstOrDefault(c => c.Type == "UserId")?.Value;
        // A missing, unparsable, zero or negative UserId is recorded as user 1, so the audit
        // always gets a positive user number.
        return !short.TryParse(id, out var v) || v <= 0 ? (short)1 : v;
    }

    /// <summary>
    /// Deja en LOGS una anotación del caso de uso de la llamada. Si la anotación falla, se avisa al log técnico y se
    /// sigue igual.
    /// </summary>
    private async Task AuditarAsync(string alias, string obsolmedorn, int? numero, string texto)
    {
        try
        {
            using var db = contextFactory.CreateDbContext(alias);
            // The observation is cut to MaxFilasPrueba characters before it is written to LOGS.
            await eventLog.AppendLogForCurrentRequestAsync(db, UsuarioActual(), Recortar(obsolmedorn, MaxFilasPrueba), numero, texto);
        }
        catch (Exception ex)
        {
            MyLogger.logger.Warning(ex, "Cubos OLAP: no se pudo registrar en LOGS «{Obsolmedorn}» ({Origen})", obsolmedorn, Origen());
        }
    }

    /// <summary>
    /// Lee la clave «NroVista=» de los Params del caso de uso. Acepta varias claves separadas por coma, punto y coma
    /// o salto de línea; los valores se recortan. Null si no viene.
    /// </summary>
    private static int? LeerNroVista(string parame)
    {
        if (string.IsNullOrWhiteSpace(parame)) return null;
        // Empty pieces are dropped, so doubled separators or a CRLF do no harm. The first valid
        // NroVista wins, and a later duplicate is ignored.
        foreach (var parte in parame.Split(new[] { ',', ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
        {
            // The split stops at the first "=", so a value that itself holds "=" stays whole and
            // then fails int parsing.
            var par = parte.Split('=', 2);
            if (par.Length == 2 && string.Equals(par[0].Trim(), "NroVista", StringComparison.OrdinalIgnoreCase)
                && int.TryParse(par[1].Trim(), out var nro)) return nro;
        }
        return null;
    }

    /// <summary>El código de un cubo: «CUBO-00022».</summary>
    private static string CodigoAcceso(int numero)
        => $"{PrefijoCubo}{numero:00000}";

    /// <summary>
    /// Lista los cubos configurados (código con el prefijo y SQL cargado en Memo1), con la ayuda, el período y el
    /// diseño por defecto de su ficha de metadatos.
    /// </summary>
    private async Task<List<CuboResumenDTO>> CubosAsync(string alias)
    {
        var parametros = await sistemaConfig.GetParametrosAsync(alias);

        return parametros.Values
            .Where(p => p.Codigo.StartsWith(PrefijoCubo, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(p.Memo1))
            .OrderBy(p => p.Codigo, StringComparer.Ordinal)
            .Select(p =>
            {
                // Metadata lives in a separate parameter whose code comes from CodigoMeta. If it
                // is absent, help and default design stay null and the period is Ninguno.
                var meta = parametros.TryGetValue(CodigoMeta(p.Codigo), out var m) ? LeerMeta(m.Memo1) : null;
                return new CuboResumenDTO
                {
                    Codigo = p.Codigo.Trim(),
                    Descripcion = string.IsNullOrWhiteSpace(p.Descri) ? p.Codigo.Trim() : p.Descri.Trim(),
                    Ayuda = meta?.Descripcion,
                    Periodo = meta?.Periodo ?? CuboPeriodoSugerido.Ninguno,
                    DisenoPorDefecto = meta?.DisenoPorDefecto
                };
            })
            .ToList();
    }

    /// <summary>Busca en la tabla DETCUBOS por número.</summary>
    private async Task<DetcubosInfo> DisenoAsync(string alias, int numero)
    {
        using var db = contextFactory.CreateDbContext(alias);
        var fila = await db.Detcubos.AsNoTracking().FirstOrDefaultAsync(x => x.Numero == numero);
        return fila == null ? null : new DetcubosInfo(fila.Numero, fila.Cubo.Trim(), fila.Nombre.Trim(), fila.Diseno);
    }

    /// <summary>
    /// Clave estable de los datos del cubo: empresa + cubo + período + SQL. Mientras se navega sobre el mismo cubo
    /// la clave no cambia y el motor se reusa; un cambio de período o de SQL la cambia y se lee de nuevo.
    /// </summary>
    private async Task<(string Clave, string Sql, ErrorModelDTO Error)> ClaveAsync(string alias, string codigo, DateTime? desde, DateTime? hasta)
    {
        var parametros = await sistemaConfig.GetParametrosAsync(alias);
        // The code is matched without regard to case or surrounding spaces, and only among entries
        // that carry the cube prefix. If several match, the first in the dictionary's order wins.
        var parametro = parametros.Values.FirstOrDefault(p => string.Equals(p.Codigo.Trim(), codigo?.Trim(), StringComparison.OrdinalIgnoreCase) && p.Codigo.StartsWith(PrefijoCubo, StringComparison.OrdinalIgnoreCase));
        if (parametro == null || string.IsNullOrWhiteSpace(parametro.Memo1))
            return (null, null, CreateNotFoundError($"El cubo {codigo} no existe o no tiene la consulta SQL configurada. Avisale al administrador del sistema."));

        var sql = parametro.Memo1.Trim();
        var usaFechas = CuboSql.UsaFechas(sql);
        // The key joins alias, code, both dates and a hash of the SQL with a vertical bar. When
        // the SQL has no date placeholders the dates become "*", so every period shares one cached
        // load; a missing date becomes "-", which keeps it apart from a real date.
        var clave = string.Join('\u007c', alias, parametro.Codigo.Trim(), usaFechas ? desde?.ToString("yyyyMMdd") ?? "-" : "*", usaFechas ? hasta?.ToString("yyyyMMdd") ?? "-" : "*", HashEstable(sql));
        return (clave, sql, null);
    }

    /// <summary>
    /// Obtiene los datos del cubo en memoria con caché: la primera vez lee el SQL; las siguientes reusan los datos
    /// mientras no cambie la clave o se pida «recargar». Si la carga tarda más que la espera corta, devuelve el avance
    /// para que el navegador consulte hasta que termine.
    /// </summary>
    private async Task<Carga> DatosAsync(string alias, string codigo, DateTime? desde, DateTime? hasta, bool recargar, CancellationToken cancellationToken, bool esperarTodo = false)
    {
        var (clave, sql, error) = await ClaveAsync(alias, codigo, desde, hasta);
        if (error != null)
            return new Carga(null, false, error, null);
        // The cache decides from the key whether to start the loader or reuse an entry. existia
        // reports which happened, and it is passed on with the data.
        var entrada = datosCache.Obtener(clave, recargar,
            async (progreso, token) =>
            {
                await using var db = contextFactory.CreateDbContext(alias);
                // The connection comes from a context that belongs to this loader and is disposed
                // when the load ends, not when the request ends.
                return await CuboDatos.CargarAsync(db.Database.GetDbConnection(), sql, desde, hasta, MaxFilasCubo, progreso, token);
            },
            out var existia);

        // A load that has already finished, whether cached or fast, skips the wait, and its result
        // or error is read straight away.
        if (!entrada.Carga.IsCompleted)
        {
            try
            {
                // Espera corta para poder mostrar el avance; con esperarTodo se espera hasta que llega el resultado.
                await Task.WhenAny(entrada.Carga, Task.Delay(esperarTodo ? Timeout.InfiniteTimeSpan : EsperaCarga, cancellationToken));
            }
            catch (OperationCanceledException) { }
        }

        // Still running after the wait, so the answer carries rows read and elapsed seconds, e.g.
        // 12.34 s becomes 12.3, and the browser polls again with the same key.
        if (!entrada.Carga.IsCompleted)
            return new Carga(null, false, null, new CuboProgresoDTO
            {
                FilasLeidas = entrada.Progreso.FilasLeidas,
                Segundos = Math.Round((DateTime.UtcNow - entrada.Progreso.Inicio).TotalSeconds, 1)
            });

        try
        {
            // Awaiting a completed task rethrows its stored exception, so the catches below sort
            // out load failures that happened during an earlier request too.
            var datos = await entrada.Carga;
            return new Carga(datos, existia, null, null);
        }
        catch (CuboDemasiadoGrandeException e)
        {
            return new Carga(null, false, CreateParameterError(e.Message), null);
        }
        catch (OperationCanceledException)
        {
            return new Carga(null, false, CreateParameterError("La consulta del cubo se canceló."), null);
        }
        catch (DbException e)
        {
            // Any DbException that is not a Firebird one is labelled Postgres, so the log names
            // only these two engines.
            var motor = e is FirebirdSql.Data.FirebirdClient.FbException ? "Firebird" : "Postgres";
            // The SQL is cut to 4000 characters so that a long query does not swell the log entry.
            Registrar(e, "leer datos", $"el SQL del cubo {codigo} falló en {motor}, período {Periodo(desde, hasta)}. SQL: {Recortar(sql, 4000)}");
            return new Carga(null, false, CreateParameterError($"La consulta configurada del cubo {codigo} dio un error en la base de datos. Avisale al administrador del sistema para que revise el SQL del cubo. Detalle: {ObtenerMensajeUsuario(e)}"), null);
        }
    }
}
