using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using Comunes;
using QuataTia.DTOs.Tiendanube;

namespace SabioAPI.Services.Tiendanube;

public static class TiendanubeVistaErp
{
    private static readonly CultureInfo Ar = CultureInfo.GetCultureInfo("es-AR");

    /// <summary>
    /// El importe con $ y separador de miles: sin decimales si es entero y con 2 decimales si no.
    /// </summary>
    public static string Pesos(decimal importe) =>
        "$ " + importe.ToString(importe % 1 == 0 ? "#,0" : "#,0.00", Ar);

    /// <summary>Los primeros 12 dígitos del comprobante → "nnnn-nnnnnnnn"; si son menos, el texto tal cual.</summary>
    public static string Nrocom(string nrocom)
    {
        string digitos = nrocom?.Trim();
        // Digits beyond the twelfth are dropped: "000312345678" gives "0003-12345678"; fewer than
        // 12 characters return the trimmed text, or empty for null.
        return digitos == null || digitos.Length < 12
            ? nrocom?.Trim() ?? string.Empty
            : digitos.Substring(0, 4) + "-" + digitos.Substring(4, 8);
    }
}

/// <summary>
/// El estado en el ERP de un pedido de Tiendanube.
/// </summary>
public sealed class TiendanubePedidoErp
{
    public long Id { get; set; }
    /// <summary>El número visible del pedido.</summary>
    public int Numero { get; set; }
    public TiendanubePedidoEnErp Estado { get; set; }
    public int Numint { get; set; }
    public string Comprobante { get; set; }
    public string Nrocom { get; set; }
    public int CuentaNumint { get; set; }
    public string Cuenta { get; set; }
    public int FacturaAsiento { get; set; }
    public string Factura { get; set; }
    public bool FacturaContado { get; set; }
    public string FacturaMail { get; set; }
    public DateTime? FacturaMailFecha { get; set; }
    public string Recibo { get; set; }
    public int ReciboAsiento { get; set; }
    public int NotaCreditoAsiento { get; set; }
    public string NotaCredito { get; set; }
    public string Problema { get; set; }
    public string QueHacer { get; set; }
    public DateTime? Grabado { get; set; }
    /// <summary>Cuándo se guardó el pedido por última vez.</summary>
    public DateTime Actualizado { get; set; }
    /// <summary>
    /// Case-insensitive so reservations keyed by item code match regardless of casing, and kept
    /// after JSON round-trips only if the deserializer reuses this instance.
    /// </summary>
    public Dictionary<string, decimal> Reservas { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<TiendanubeAjusteErp> Ajustes { get; set; } = new();
    public decimal ReembolsoAcreditado { get; set; }
}

/// <summary>
/// Un ajuste sobre un pedido: nota de crédito, factura o reembolso.
/// </summary>
public sealed class TiendanubeAjusteErp
{
    public const string NotaCredito = "nota-credito";
    public const string Factura = "factura";
    public const string Reembolso = "reembolso";
    public string Tipo { get; set; } = NotaCredito;
    public int Asiento { get; set; }
    public string Comprobante { get; set; } = string.Empty;
    public Dictionary<int, decimal> AplicadoA { get; set; } = new();
    public decimal Importe { get; set; }
    public decimal Aplicado { get; set; }
    public string Motivo { get; set; } = string.Empty;
    public DateTime Fecha { get; set; }
}

/// <summary>
/// El estado en el ERP de los pedidos de Tiendanube, uno por comercio, en memoria y guardado
/// en disco como JSON.
/// </summary>
public sealed class TiendanubePedidosMapa
{
    private readonly string _raiz = Path.Combine(FuncionesComunes.PUBLIC_PATH, "tiendanube", "pedidos");
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<long, TiendanubePedidoErp>> _enMemoria =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _turnos = new(StringComparer.OrdinalIgnoreCase);

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false
    };

    /// <summary>La marca con que se identifica el pedido.</summary>
    public static string Marca(long pedidoId) => $"(Tiendanube id {pedidoId})";

    public TiendanubePedidoErp Leer(string alias, long id) =>
        Todos(alias).GetValueOrDefault(id);

    /// <summary>Lo reservado por los pedidos todavía sin facturar, por mercadería.</summary>
    public Dictionary<string, decimal> Reservados(string alias)
    {
        // Case-insensitive keys so the same item written with different casing adds up in one
        // total, matching the comparer of Reservas.
        Dictionary<string, decimal> reservados = new(StringComparer.OrdinalIgnoreCase);
        // Only orders with no ERP internal number (Numint 0) count as reserved; once invoiced,
        // their Reservas are ignored even if still filled.
        foreach (TiendanubePedidoErp pedido in Todos(alias).Values.Where(p => p.Numint == 0 && p.Reservas.Count > 0))
        foreach ((string mercaderia, decimal cantidad) in pedido.Reservas)
            reservados[mercaderia] = reservados.GetValueOrDefault(mercaderia) + cantidad;
        return reservados;
    }

    /// <summary>
    /// The file is read only the first time an alias is asked for; afterwards memory is the source
    /// and the file is never reread.
    /// </summary>
    public ConcurrentDictionary<long, TiendanubePedidoErp> Todos(string alias) =>
        _enMemoria.GetOrAdd(alias, CargarDeDisco);

    public async Task GuardarAsync(string alias, TiendanubePedidoErp pedido,
        CancellationToken ct = default)
    {
        pedido.Actualizado = DateTime.Now;
        ConcurrentDictionary<long, TiendanubePedidoErp> todos = Todos(alias);
        // The in-memory map is updated before waiting for the per-store lock, so readers see the
        // change even if the file write later fails or is cancelled.
        todos[pedido.Id] = pedido;

        // One semaphore per store alias serializes file writes for that store; different stores
        // write in parallel.
        SemaphoreSlim turno = _turnos.GetOrAdd(alias, _ => new SemaphoreSlim(1, 1));
        await turno.WaitAsync(ct);
        try
        {
            Directory.CreateDirectory(_raiz);
            string archivo = Archivo(alias);
            // Each write serializes the whole store map, ordered by Id, so the file always holds
            // every order and not just this one.
            await File.WriteAllTextAsync(archivo + ".tmp",
                JsonSerializer.Serialize(todos.Values.OrderBy(p => p.Id), Json), ct);
            // Writing to a .tmp file and then moving it over the real one means a crash mid-write
            // leaves the previous file whole instead of a truncated JSON.
            File.Move(archivo + ".tmp", archivo, true);
        }
        catch (IOException ex)
        {
            // El pedido ya quedó actualizado en memoria; lo que se pierde es el dato entre reinicios.
            MyLogger.logger.Error(ex, "Tiendanube: no se pudo guardar el mapa de pedidos de {Alias}",
                alias);
        }
        finally
        {
            turno.Release();
        }
    }

    public void Borrar(string alias)
    {
        // The alias is dropped from memory before deleting the file, so a later read reloads from
        // disk if the delete failed.
        _enMemoria.TryRemove(alias, out _);
        try { File.Delete(Archivo(alias)); }
        catch (IOException ex)
        {
            MyLogger.logger.Error(ex, "Tiendanube: no se pudo borrar el mapa de pedidos de {Alias}",
                alias);
        }
    }

    private string Archivo(string alias) =>
        Path.Combine(_raiz, TiendanubeActividad.NombreSeguro(alias) + ".json");

    private ConcurrentDictionary<long, TiendanubePedidoErp> CargarDeDisco(string alias)
    {
        try
        {
            string archivo = Archivo(alias);
            if (File.Exists(archivo))
            {
                List<TiendanubePedidoErp> leidos =
                    JsonSerializer.Deserialize<List<TiendanubePedidoErp>>(File.ReadAllText(archivo), Json);
                if (leidos != null)
                    return new ConcurrentDictionary<long, TiendanubePedidoErp>(
                        leidos.ToDictionary(p => p.Id));
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            MyLogger.logger.Error(ex, "Tiendanube: no se pudo leer el mapa de pedidos de {Alias}", alias);
        }
        // A missing, unreadable or invalid-JSON file yields an empty map, and the next save then
        // overwrites that file with only what is in memory.
        return new ConcurrentDictionary<long, TiendanubePedidoErp>();
    }
}
