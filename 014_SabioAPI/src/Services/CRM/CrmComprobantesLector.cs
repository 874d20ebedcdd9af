/*
 * Reads payment receipts that customers send as images in CRM tickets and records them as transfer
 * collections. Callers enqueue (alias, ticket, detail) triples into a bounded in-memory channel,
 * and a background loop started in the constructor drains it one item at a time, each in its own
 * DI scope for that company. For each item it skips details already registered and companies
 * without a transfer account or enabled AI. It then works out which debt the receipt should pay,
 * sends the image and a JSON schema to the vision service, parses the reply, stores a CrmCobroDTO
 * in the registry and notifies the WhatsApp inbox of the ticket change. Failures are logged per
 * item, so the loop keeps running.
 */
using Comunes;
using Microsoft.EntityFrameworkCore;
using RalbeTia.Sdk.Configuration;
using SabioAPI.Interfaces.CRM;
using SabioAPI.Services.MercadoLibre;
using SabioAPI.Services.WhatsApp;
using SabioAPI.SabioIA.Services.Multimodal;
using System.Text.Json;
using System.Threading.Channels;
using QuataTia.DTOs.CRM;
using SabioAPI.SabioIA.Services.Empresas;

namespace SabioAPI.Services.CRM;

public sealed class CrmComprobantesLector : ICrmComprobantesLector
{
    private const string Modelo = "claude-haiku-5-5";

    /// <summary>
    /// Every property is required, but all except esTransferencia accept null, so unreadable fields
    /// come back as explicit nulls rather than missing keys. Extra properties are disallowed.
    /// </summary>
    private const string Esquema = """
        {"type":"object","additionalProperties":false,
         "required":["esTransferencia","importe","fecha","hora","operacion","origenNombre","origenCuit","destinoNombre","destinoAlias","destinoCbu","banco"],
         "properties":{
           "esTransferencia":{"type":"boolean"},
           "importe":{"type":["number","null"]},
           "fecha":{"type":["string","null"]},
           "hora":{"type":["string","null"]},
           "operacion":{"type":["string","null"]},
           "origenNombre":{"type":["string","null"]},
           "origenCuit":{"type":["string","null"]},
           "destinoNombre":{"type":["string","null"]},
           "destinoAlias":{"type":["string","null"]},
           "destinoCbu":{"type":["string","null"]},
           "banco":{"type":["string","null"]}}}
        """;

    /// <summary>
    /// The prompt asks for the formats the schema leaves open: an amount with a decimal point, a
    /// date as YYYY-MM-DD and a time as HH:MM. It asks for false and nulls when the image is not a
    /// payment receipt.
    /// </summary>
    private const string Pedido = """
        Un cliente de una empresa argentina mandó esta imagen por el chat de ventas. Decí si es el comprobante de una
        transferencia bancaria o de un pago desde una billetera (Mercado Pago, Ualá, un home banking, una app de banco) y,
        si lo es, copiá lo que dice: importe transferido (número, con punto decimal), fecha (AAAA-MM-DD), hora (HH:MM),
        número de operación o de comprobante, nombre y CUIT/CUIL de quien transfiere, nombre, alias y CBU/CVU de destino y
        el banco o la billetera. Lo que no se lee, null. No inventes ni completes datos. Si no es un comprobante de pago
        (una foto de un producto, una captura de otra cosa), esTransferencia = false y el resto null.
        """;

    /// <summary>
    /// Web defaults match property names case-insensitively with camelCase, so "esTransferencia" in
    /// the reply binds to EsTransferencia in the DTO.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly IServiceScopeFactory _scopes;
    /// <summary>
    /// Holds at most 200 pending reads. When it is full, a write drops the oldest queued item
    /// instead of waiting, so during a burst the earliest receipts are skipped without notice.
    /// </summary>
    private readonly Channel<(string Alias, int Ticket, int Detalle)> _fila =
        Channel.CreateBounded<(string, int, int)>(new BoundedChannelOptions(200)
        {
            FullMode = BoundedChannelFullMode.DropOldest
        });

    public CrmComprobantesLector(IServiceScopeFactory scopes)
    {
        _scopes = scopes;
        // Suppressing flow stops the long-lived loop from capturing the caller's ExecutionContext
        // and its AsyncLocal values. The discarded task ends only if the writer is completed,
        // which this class never does.
        using (System.Threading.ExecutionContext.SuppressFlow())
            _ = Task.Run(ProcesarAsync);
    }

    /// <summary>
    /// On a bounded channel in DropOldest mode, TryWrite succeeds while the channel is open, so the
    /// result is ignored.
    /// </summary>
    public void Encolar(string alias, int ticketNumero, int detalleNumero) =>
        _fila.Writer.TryWrite((alias, ticketNumero, detalleNumero));

    private async Task ProcesarAsync()
    {
        // Items are read strictly one after another, so two reads of the same detail never
        // overlap.
        await foreach (var (alias, ticket, detalle) in _fila.Reader.ReadAllAsync())
        {
            try
            {
                await LeerAsync(alias, ticket, detalle);
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed so that one bad receipt does not stop the
                // loop.
                MyLogger.logger.Warning(ex, "[CRM-Cobros] No se pudo leer el comprobante {Detalle} del ticket {Ticket} ({Alias})", detalle, ticket, alias);
            }
        }
    }

    private async Task LeerAsync(string alias, int ticket, int detalle)
    {
        // A new scope per item means scoped services are disposed after each receipt. The provider
        // bound to the alias serves every lookup below.
        await using var scope = _scopes.CreateAsyncScope();
        var sp = scope.ServiceProvider.UsarEmpresaIA(alias);

        var registro = sp.GetRequiredService<CrmCobrosRegistro>();
        // A detail that already has a collection is not read again, so enqueuing it twice stores
        // it once.
        if (registro.DelDetalle(alias, detalle) is not null)
            return;

        var reglas = await sp.GetRequiredService<MercadoPagoConexiones>().LeerReglasAsync(alias);
        if (reglas.CuentaTransferencias is null)
            return;

        var options = sp.GetRequiredService<IAgentOptionsResolver>().Current;
        if (!options.Enabled || !options.HasConfiguredApiKey())
            return;

        // When there is no debt to attribute, the image is never sent for analysis.
        var esperado = await EsperadoAsync(sp, alias, ticket);
        if (esperado is null)
            return;

        var archivo = sp.GetRequiredService<ICrmMediaStorageService>().ObtenerArchivo(alias, detalle);
        // The pattern deconstructs the stored file. A null result or a non-image type, such as a
        // PDF, ends processing.
        if (archivo is not var (stream, mimeType, fileName) ||
            !mimeType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
            return;

        byte[] bytes;
        // The source stream is disposed as soon as its bytes are in memory.
        await using (stream)
        {
            using var ms = new MemoryStream();
            await stream.CopyToAsync(ms);
            bytes = ms.ToArray();
        }
        if (bytes.Length == 0)
            return;

        var analisis = await sp.GetRequiredService<ISabioAIVisionAnalysisService>().AnalyzeImageAsync(new SabioAIImageAnalysisRequest
        {
            ImageBytes = bytes,
            MimeType = mimeType,
            FileName = fileName,
            RoleContext = "Cobros del CRM",
            TaskContext = "comprobante_transferencia",
            UserPrompt = Pedido,
            Detail = "auto",
            MaxTokens = 600,
            Model = Modelo,
            RespuestaLibre = true,
            EsquemaJson = Esquema
        });

        if (!analisis.Success)
            return;

        var leido = Leer(analisis.AnalysisText);
        // Both an unparseable reply and esTransferencia false end processing here.
        if (leido is not { EsTransferencia: true })
            return;

        var operacion = string.IsNullOrWhiteSpace(leido.Operacion) ? null : leido.Operacion.Trim();
        var venta = esperado.Venta;
        // With ticket 12 and detail 345, Id is "tr-345" and Referencia is "TR:12:345". Importe is
        // the expected debt when it is positive, otherwise the amount read, otherwise 0: expected
        // 0 and read 15000 gives 15000. Pagado always keeps the amount read.
        registro.Agregar(alias, new CrmCobroDTO
        {
            Id = $"tr-{detalle}",
            Referencia = $"TR:{ticket}:{detalle}",
            Medio = "transferencia",
            EsSaldo = venta is null,
            Venta = venta,
            Cuenta = esperado.Cuenta,
            CuentaNombre = esperado.CuentaNombre,
            Titulo = esperado.Titulo,
            Ticket = ticket,
            Importe = esperado.Importe > 0 ? esperado.Importe : leido.Importe ?? 0,
            Pagado = leido.Importe,
            Creado = DateTime.Now,
            Vence = esperado.Desde,
            Operacion = operacion,
            Detalle = detalle,
            Leido = leido
        });

        sp.GetRequiredService<IBandejaWhatsAppService>().AvisarCambioDeTicket(alias, ticket);
    }

    /// <summary>
    /// La deuda a la que se le atribuye el comprobante: la venta del ticket, un cobro de Mercado Pago pendiente de la
    /// cuenta, la venta en curso de otro ticket del contacto o, si no, el saldo vencido de la cuenta.
    /// </summary>
    private static async Task<Esperado?> EsperadoAsync(IServiceProvider sp, string alias, int ticket)
    {
        var embudo = sp.GetRequiredService<ICrmEmbudoService>();
        var venta = await embudo.VentaAsync(alias, ticket);
        // First choice is the ticket's own open, uncollected sale with a positive amount. Desde
        // falls back from the collection date, to the quote date, to 30 days ago.
        if (venta is { EsVenta: true, Cerrada: false, Cobrada: false, Importe: > 0 })
            return new Esperado(venta.Cuenta, venta.CuentaNombre, ticket, venta.Titulo, venta.Importe.Value,
                venta.Cobro?.Creado ?? venta.Presupuesto?.Fecha ?? DateTime.Today.AddDays(-30));

        var registro = sp.GetRequiredService<CrmCobrosRegistro>();
        // Second choice is a Mercado Pago collection for the same account from the last 30 days
        // that has no PagoId yet, newest first.
        var cobros = registro.Listar(alias, DateTime.Today.AddDays(-30), DateTime.Today)
            .Where(c => c.Cuenta == venta.Cuenta && c.PagoId is null && c.Medio == "mercadopago")
            .OrderByDescending(c => c.Creado)
            .ToList();
        var enCurso = await embudo.EnCursoAsync(alias, cobros.Where(c => c.Venta.HasValue).Select(c => c.Venta!.Value).Distinct().ToList());
        // A candidate qualifies when it has no sale or when its sale is still in progress.
        var cobro = cobros.FirstOrDefault(c => c.Venta is not { } v || enCurso.Contains(v));
        if (cobro is not null)
            return new Esperado(venta.Cuenta, venta.CuentaNombre, cobro.Venta, cobro.Titulo, cobro.Importe, cobro.Creado);

        await using (var db = sp.GetRequiredService<ISabioDbContextFactory>().CreateDbContext(alias))
        {
            // The ticket's account is used as the contact. If the ticket is not found, the default
            // 0 is used.
            var contacto = await db.Crm_Relaciones.AsNoTracking()
                .Where(r => r.Numero == ticket).Select(r => r.Cuenta).FirstOrDefaultAsync();

            // Third choice looks at the contact's 20 most recent other tickets with a positive
            // amount.
            var ticketsDelContacto = await db.Crm_Relaciones.AsNoTracking()
                .Where(r => r.Cuenta == contacto && r.Numero != ticket && r.Importe > 0)
                .OrderByDescending(r => r.Numero)
                .Select(r => r.Numero)
                .Take(20)
                .ToListAsync();
            var enCurso2 = await embudo.EnCursoAsync(alias, ticketsDelContacto);
            // FirstOrDefault on an int list yields 0 when none is in progress, which is why the
            // test is > 0.
            var ventaDelContacto = ticketsDelContacto.FirstOrDefault(enCurso2.Contains);
            if (ventaDelContacto > 0)
            {
                var otra = await embudo.VentaAsync(alias, ventaDelContacto);
                return new Esperado(otra.Cuenta, otra.CuentaNombre, ventaDelContacto, otra.Titulo,
                    otra.Importe ?? 0, otra.Presupuesto?.Fecha ?? DateTime.Today.AddDays(-30));
            }
        }

        // Last choice is the account's overdue balance, read inside the ComoUsuarioAsync callback
        // with the provider it passes in.
        var importe = await sp.GetRequiredService<MercadoLibreOperador>().ComoUsuarioAsync(alias, 0, async como =>
        {
            var saldo = await como.GetRequiredService<ICrmCobrosService>().SaldoAsync(alias, venta.Cuenta);
            return saldo.Vencido;
        });
        // A zero or negative overdue balance means nothing is owed, so the receipt is not
        // attributed.
        return importe <= 0 ? null
            : new Esperado(venta.Cuenta, venta.CuentaNombre, null, "Saldo de cuenta corriente", importe, DateTime.Today.AddDays(-30));
    }

    /// <param name="Venta"><see langword="null"/> cuando el comprobante es sobre el saldo de la cuenta y no sobre una venta del embudo.</param>
    private sealed record Esperado(int Cuenta, string? CuentaNombre, int? Venta, string Titulo, decimal Importe, DateTime Desde);

    private static CrmTransferenciaLeidaDTO? Leer(string? texto)
    {
        if (string.IsNullOrWhiteSpace(texto))
            return null;
        // Taking the text from the first '{' to the last '}' tolerates prose or code fences around
        // the JSON. For example, "```json {...} ```" yields "{...}".
        var inicio = texto.IndexOf('{');
        var fin = texto.LastIndexOf('}');
        // This covers a reply with no braces and one whose only closing brace comes before the
        // opening brace.
        if (inicio < 0 || fin <= inicio)
            return null;
        try
        {
            return JsonSerializer.Deserialize<CrmTransferenciaLeidaDTO>(texto[inicio..(fin + 1)], Json);
        }
        catch (JsonException)
        {
            // Malformed JSON yields null, which the caller treats as not a transfer.
            return null;
        }
    }
}
