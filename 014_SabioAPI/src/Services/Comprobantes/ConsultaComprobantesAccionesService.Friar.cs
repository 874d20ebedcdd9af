/*
 * Sends a voucher row to external services and imports a voucher as the origin of another, with
 * shared helpers for permission checks, change logging, claim reading and error DTOs.
 * EnviarFriarAsync reads the caller's alias from the request claims and loads the row context. It
 * then reads the APISAP and APIFRIAR parameters and may swap the branch number for an associate
 * code. Next it posts either a return (accounting table) or an order (other tables), and stores
 * the reply text in the row's Texto1. ImportarOrigenAsync runs the same alias and context checks,
 * then branches on the table kind to build a header DTO with its lines. Both public methods log
 * exceptions raised inside their try block and return a failed DTO instead of throwing.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using SabioDbContext;
using QuataTia.DTOs.Comprobantes.ConsultaComprobantes;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.ComprobantesNoCon;

namespace SabioAPI.Services.Comprobantes;

public partial class ConsultaComprobantesAccionesService : IConsultaComprobantesAccionesService
{
    /// <summary>
    /// Grants access when the general permission is held, otherwise checks a permission built from
    /// a prefix and the voucher code. For example, prefijo "ANU-" with compro " fa " checks
    /// "ANU-FA" and then "ANUFA".
    /// </summary>
    private async Task<bool> TienePermisoOEspecificoAsync(string alias, string general, string prefijo, string compro)
    {
        if (await _sistemaConfigService.TienePermisoAsync(alias, general))
        {
            return true;
        }

        // A null or blank voucher code leaves only the general permission, so this returns false
        // without any code-specific lookup.
        var codigo = (compro ?? string.Empty).Trim().ToUpperInvariant();
        if (string.IsNullOrEmpty(codigo))
        {
            return false;
        }

        if (await _sistemaConfigService.TienePermisoAsync(alias, prefijo + codigo))
        {
            return true;
        }

        // TrimEnd strips every trailing hyphen. When the prefix has none, both names are equal and
        // the second lookup is skipped by the short-circuit.
        var prefijoSinGuion = prefijo.TrimEnd('-') + codigo;
        return prefijoSinGuion != prefijo + codigo
               && await _sistemaConfigService.TienePermisoAsync(alias, prefijoSinGuion);
    }

    /// <summary>
    /// Number-edit permission is either the general MODINUMCOM or MODINUM plus the normalised code,
    /// so compro "fc" checks "MODINUMFC".
    /// </summary>
    private async Task<bool> TienePermisoNumeroAsync(string alias, string compro)
    {
        if (await _sistemaConfigService.TienePermisoAsync(alias, "MODINUMCOM"))
        {
            return true;
        }

        var codigo = (compro ?? string.Empty).Trim().ToUpperInvariant();
        return !string.IsNullOrEmpty(codigo)
               && await _sistemaConfigService.TienePermisoAsync(alias, "MODINUM" + codigo);
    }

    /// <summary>
    /// Records a change to a non-nullable field. A null enviado means the field was not sent, and
    /// an equal value is not a change. Otherwise the old value goes to viejos, the setter runs, and
    /// the new value goes to nuevos. For example, campo "Cencos" with actual 1 and enviado 3 adds
    /// "Cencos = 1" and "Cencos = 3".
    /// </summary>
    private static void AplicarCambio<T>(
        List<string> viejos,
        List<string> nuevos,
        string campo,
        T actual,
        T? enviado,
        Action<T?> asignar) where T : struct
    {
        if (enviado == null)
        {
            return;
        }

        if (EqualityComparer<T>.Default.Equals(actual, enviado.Value))
        {
            return;
        }

        viejos.Add(campo + " = " + actual.ToString());
        asignar(enviado);
        nuevos.Add(campo + " = " + enviado.Value.ToString());
    }

    /// <summary>
    /// Same as the overload above, but the current value may be null. A null current value counts
    /// as different from any sent value, and concatenating the null nullable writes "campo = " with
    /// nothing after it.
    /// </summary>
    private static void AplicarCambio<T>(
        List<string> viejos,
        List<string> nuevos,
        string campo,
        T? actual,
        T? enviado,
        Action<T?> asignar) where T : struct
    {
        if (enviado == null)
        {
            return;
        }

        if (actual != null && EqualityComparer<T>.Default.Equals(actual.Value, enviado.Value))
        {
            return;
        }

        viejos.Add(campo + " = " + actual);
        asignar(enviado);
        nuevos.Add(campo + " = " + enviado.Value.ToString());
    }

    /// <summary>
    /// Null becomes empty; a 300-character text with max 250 keeps its first 250 characters.
    /// </summary>
    private static string Truncar(string? valor, int max)
    {
        var s = valor ?? string.Empty;
        return s.Length <= max ? s : s.Substring(0, max);
    }

    private static bool EsTablaContable(string? tabla)
    {
        // Decides which branch the send and import paths take: the trimmed table name is compared
        // with TablaContables ignoring case.
        return string.Equals((tabla ?? string.Empty).Trim(), TablaContables, StringComparison.OrdinalIgnoreCase);
    }

    private static bool ContieneCodigo(string? lista, string codigo)
    {
        if (string.IsNullOrWhiteSpace(lista) || string.IsNullOrWhiteSpace(codigo))
        {
            return false;
        }

        // The list is searched as plain text, ignoring case, so a code also matches when it
        // appears inside a longer entry of the list.
        return lista.IndexOf(codigo.Trim(), StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// All three error builders share one shape: Success false, the same text in Mensaje and
    /// Detail, and StatusCode 400.
    /// </summary>
    private static ConsultaComprobanteRegenerarResponseDTO ErrorRegenerar(string detail)
    {
        return new ConsultaComprobanteRegenerarResponseDTO
        {
            Success = false,
            Mensaje = detail,
            Error = new ErrorModelDTO { ErrorTitle = "Error", StatusCode = 400, Detail = detail }
        };
    }

    /// <summary>
    /// Returns null when there is no HTTP context or no Alias claim; callers treat null as an
    /// unidentified company. The alias is lower-cased before use.
    /// </summary>
    private string? ObtenerAlias()
    {
        var http = _contextAccessor.HttpContext;
        var user = http?.User;
        var c = user?.Claims.FirstOrDefault(c => c.Type == "Alias");
        return c?.Value?.ToLower();
    }

    private short ObtenerUsuarioErp()
    {
        var http = _contextAccessor.HttpContext;
        var userId = http?.User?.Claims.FirstOrDefault(cl => cl.Type == "UserId")?.Value;
        // A missing UserId claim, or one that is not a number in short range, yields 0.
        return short.TryParse(userId, out var id) ? id : (short)0;
    }

    private static ConsultaComprobanteAccionResponseDTO OkAccion(string mensaje)
    {
        return new ConsultaComprobanteAccionResponseDTO { Success = true, Mensaje = mensaje };
    }

    private static ConsultaComprobanteAccionResponseDTO ErrorAccion(string detail)
    {
        return new ConsultaComprobanteAccionResponseDTO
        {
            Success = false,
            Mensaje = detail,
            Error = new ErrorModelDTO { ErrorTitle = "Error", StatusCode = 400, Detail = detail }
        };
    }

    public async Task<ConsultaComprobanteFriarResponseDTO> EnviarFriarAsync(ConsultaComprobanteFriarRequestDTO request)
    {
        var alias = ObtenerAlias();
        if (alias == null) return ErrorFriar("No se pudo identificar la empresa.");
        // The branch number must be positive. It is sent as the delivery address and is the
        // default associate number.
        if (request.NroSucursal <= 0) return ErrorFriar("Falta el número de sucursal Friar.");

        var ctx = await ObtenerContextoFilaAsync(alias, request.Asient, request.Tabla);
        if (ctx == null) return ErrorFriar("No encontramos el comprobante.");
        if (ctx.Error != null) return ErrorFriar(ctx.Error);

        try
        {
            var parametros = await _sistemaConfigService.GetParametrosAsync(alias);
            parametros.TryGetValue("APISAP", out var sap);
            parametros.TryGetValue("APIFRIAR", out var friar);
            // APISAP's Texto1 is the endpoint URL passed to PostSapAsync, so without it nothing
            // can be sent.
            if (sap == null || string.IsNullOrWhiteSpace(sap.Texto1))
            {
                return ErrorFriar("Falta la configuración de envío a Friar (APISAP).");
            }

            // The branch number stands in for the associate unless APIFRIAR has a URL and the
            // lookup finds a match; a failed lookup returns null and keeps the branch number.
            var nroAsociado = request.NroSucursal;
            if (friar != null && !string.IsNullOrWhiteSpace(friar.Texto1))
            {
                var resuelto = await ResolverAsociadoFriarAsync(friar, request.NroSucursal);
                if (resuelto != null) nroAsociado = resuelto.Value;
            }

            // Accounting-table rows go out as a return using the context's voucher code; all other
            // rows go out as an order read from the non-accounting tables.
            var texto = EsTablaContable(ctx.Tabla)
                ? await SendDevolucionAsync(alias, request.Asient, ctx.Compro, nroAsociado, request.NroSucursal, sap)
                : await EnviarPedidoFriarAsync(alias, request.Asient, sap, nroAsociado, request.NroSucursal);

            // A fresh context is opened after sending. Reply texts that begin with "Error: " are
            // stored too, because PostSapAsync returns error text instead of throwing.
            await using var db = _sabioDbContextFactory.CreateDbContext(alias);
            if (EsTablaContable(ctx.Tabla))
            {
                var m = await db.Movcontables.FirstOrDefaultAsync(x => x.Asient == request.Asient);
                if (m != null) m.Texto1 = Truncar(texto, 250);
            }
            else
            {
                var m = await db.Movnocontables.FirstOrDefaultAsync(x => x.Numint == request.Asient);
                if (m != null) m.Texto1 = Truncar(texto, 250);
            }
            // When the row is not found nothing is modified and the call still reports success.
            await db.SaveChangesAsync();

            // Success reflects only that the send finished without an exception; the endpoint's
            // own message, error text included, is returned in Mensaje and Texto1.
            return new ConsultaComprobanteFriarResponseDTO
            {
                Success = true,
                Mensaje = texto,
                Texto1 = texto
            };
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "ConsultaComprobantesAccionesService.EnviarFriarAsync");
            return ErrorFriar("No se pudo enviar el pedido a Friar. Intentá de nuevo o revisá la configuración.");
        }
    }

    /// <summary>
    /// Logs in with Memo1 and Memo2 as user and password, uses the returned token as a Bearer
    /// header, lists the associates, and returns the Codigo of the first one whose Numero equals
    /// the branch. Any failure, exception or missing match gives null.
    /// </summary>
    private static async Task<long?> ResolverAsociadoFriarAsync(ParametrosModel friar, long nroSucursal)
    {
        try
        {
            using var cli = new HttpClient();
            var loginBody = JsonSerializer.Serialize(new
            {
                user = friar.Memo1,
                password = friar.Memo2
            });
            // TrimEnd('/') lets the configured base URL end with or without a slash.
            var loginResponse = await cli.PostAsync(
                friar.Texto1!.TrimEnd('/') + "/api/accounts/login",
                new StringContent(loginBody, Encoding.UTF8, "application/json"));
            if (!loginResponse.IsSuccessStatusCode) return null;

            var loginJson = await loginResponse.Content.ReadAsStringAsync();
            using var loginDoc = JsonDocument.Parse(loginJson);
            if (!loginDoc.RootElement.TryGetProperty("token", out var tokenEl)) return null;

            cli.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", tokenEl.GetString());
            var asociadosResponse = await cli.GetAsync(friar.Texto1.TrimEnd('/') + "/api/asociados");
            if (!asociadosResponse.IsSuccessStatusCode) return null;

            var asociadosJson = await asociadosResponse.Content.ReadAsStringAsync();
            using var asociadosDoc = JsonDocument.Parse(asociadosJson);
            if (!asociadosDoc.RootElement.TryGetProperty("asociados", out var lista)
                || lista.ValueKind != JsonValueKind.Array)
            {
                return null;
            }

            foreach (var item in lista.EnumerateArray())
            {
                // Both capitalisations are accepted; an item with neither counts as 0. Zero never
                // matches, because EnviarFriarAsync requires a positive branch.
                var numero = item.TryGetProperty("Numero", out var nEl) ? nEl.GetInt64()
                    : item.TryGetProperty("numero", out var nEl2) ? nEl2.GetInt64()
                    : 0;
                if (numero != nroSucursal) continue;

                // Codigo must be a JSON string holding a whole number. When a matching item's code
                // cannot be parsed, the loop moves on to later items.
                if (item.TryGetProperty("Codigo", out var cEl) && long.TryParse(cEl.GetString(), out var c1)) return c1;
                if (item.TryGetProperty("codigo", out var cEl2) && long.TryParse(cEl2.GetString(), out var c2)) return c2;
            }
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "ConsultaComprobantesAccionesService.ResolverAsociadoFriarAsync");
        }
        return null;
    }

    /// <summary>
    /// Wraps the body as {"input": body}, adds Basic credentials only when a user is set, and
    /// reduces the reply to one text. Every returned string ends with a single space.
    /// </summary>
    private static async Task<string> PostSapAsync(
        string url,
        string user,
        string pass,
        object body)
    {
        var raiz = new { input = body };
        var jsonBody = JsonSerializer.Serialize(raiz);

        using var cli = new HttpClient();
        if (!string.IsNullOrWhiteSpace(user))
        {
            var credentials = Encoding.ASCII.GetBytes($"{user}:{pass ?? string.Empty}");
            cli.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(
                "Basic",
                Convert.ToBase64String(credentials));
        }

        var response = await cli.PostAsync(url, new StringContent(jsonBody, Encoding.UTF8, "application/json"));
        var responseContent = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            // A non-success status returns the raw reply prefixed with "Error: " rather than
            // throwing, so callers must read the text to detect failure.
            return "Error: " + responseContent + " ";
        }

        try
        {
            using var resultado = JsonDocument.Parse(responseContent);
            // RETURN.item may be an array or a single object. For an array, empty messages are
            // dropped and duplicates removed, and any message containing "se ha grabado" becomes
            // "OK.". So ["Pedido 12 se ha grabado", "Aviso", "Aviso"] gives "OK. Aviso ".
            if (resultado.RootElement.TryGetProperty("RETURN", out var ret)
                && ret.TryGetProperty("item", out var itemArray))
            {
                if (itemArray.ValueKind == JsonValueKind.Array)
                {
                    // Distinct runs before the replacement, so two different saved messages each
                    // become "OK." and both appear.
                    var partes = itemArray.EnumerateArray()
                        .Select(i => i.TryGetProperty("MESSAGE", out var m) ? m.GetString() : null)
                        .Where(s => !string.IsNullOrEmpty(s))
                        .Distinct()
                        .Select(s => s!.Contains("se ha grabado", StringComparison.OrdinalIgnoreCase) ? "OK." : s)
                        .ToList();
                    return string.Join(" ", partes) + " ";
                }
                else if (itemArray.TryGetProperty("MESSAGE", out var m))
                {
                    var texto = m.GetString() ?? "";
                    return (texto.Contains("se ha grabado", StringComparison.OrdinalIgnoreCase) ? "OK." : texto) + " ";
                }
            }
        }
        catch
        {
            // A success status with a body that is not valid JSON is still reported as an error.
            return "Error: " + responseContent + " ";
        }

        // Valid JSON without RETURN.item is returned as it came.
        return responseContent + " ";
    }

    private static ConsultaComprobanteFriarResponseDTO ErrorFriar(string detail)
    {
        return new ConsultaComprobanteFriarResponseDTO
        {
            Success = false,
            Mensaje = detail,
            Error = new ErrorModelDTO { ErrorTitle = "Error", StatusCode = 400, Detail = detail }
        };
    }

    public async Task<ConsultaComprobanteImportarOrigenResponseDTO> ImportarOrigenAsync(
        ConsultaComprobanteAccionRequestDTO request)
    {
        // Mirrors EnviarFriarAsync: the alias and the row context must be resolved before any
        // database work.
        var alias = ObtenerAlias();
        if (alias == null) return ErrorImportar("No se pudo identificar la empresa.");

        var ctx = await ObtenerContextoFilaAsync(alias, request.Asient, request.Tabla);
        if (ctx == null) return ErrorImportar("No encontramos el comprobante origen.");
        if (ctx.Error != null) return ErrorImportar(ctx.Error);

        try
        {
            await using var db = _sabioDbContextFactory.CreateDbContext(alias);
            if (EsTablaContable(ctx.Tabla))
            {
                return await ImportarDesdeContableAsync(db, request.Asient, ctx);
            }

            return await ImportarDesdeNoContableAsync(db, request.Asient, ctx);
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "ConsultaComprobantesAccionesService.ImportarOrigenAsync");
            return ErrorImportar("No se pudo importar el comprobante origen. Intentá de nuevo.");
        }
    }

    /// <summary>
    /// Importa un comprobante contable como origen: la misma forma que el no contable, leída de
    /// Movcontables/Detmovcontables, con la cuenta y el centro de costo de cada renglón resueltos
    /// por CompletarCuentaYCentroCostoRenglonesAsync.
    /// </summary>
    private static async Task<ConsultaComprobanteImportarOrigenResponseDTO> ImportarDesdeContableAsync(
        SabioDbContext.SabioDbContext db,
        int asient,
        FilaContexto ctx)
    {
        var cabDb = await db.Movcontables.AsNoTracking().FirstOrDefaultAsync(m => m.Asient == asient);
        if (cabDb is null)
        {
            return ErrorImportar("No encontramos el comprobante origen.");
        }

        // Child rows (Eshijo true) are left out, while a null Eshijo is kept; rows are ordered by
        // Reglon, so line order follows the stored line numbers.
        var detalleDb = await db.Detmovcontables.AsNoTracking()
            .Where(d => d.Asient == asient && d.Eshijo != true)
            .OrderBy(d => d.Reglon)
            .ToListAsync();

        // The same display rate is applied to the line prices and the header amounts, so both are
        // expressed in one currency.
        decimal tasa = TasaParaMostrar(cabDb.Moneda, cabDb.Tasa);
        var lineas = detalleDb.Select(d => MapearLinea(
            d.Codart,
            d.Descri,
            d.Cantid,
            EnMoneda(d.Preuni, tasa, 6),
            d.Descue,
            d.Iva,
            d.Strdes,
            d.Cosrep,
            cabDb.Fecha,
            d.Presen,
            d.Noimpr)).ToList();

        // Presentation is filled first; the account and cost centre step then works on the same
        // line objects and returns the cost centre used for the header.
        await CompletarPresentacionArticulosAsync(db, lineas);
        short cencos = await CompletarCuentaYCentroCostoRenglonesAsync(db, asient, detalleDb, lineas);

        // A blank Nrocom falls back to the internal number, e.g. asient 4512 gives "4512". This
        // value is only passed to OkImportar; the DTO keeps the stored Nrocom.
        string nrocom = string.IsNullOrWhiteSpace(cabDb.Nrocom) ? asient.ToString() : cabDb.Nrocom.Trim();
        var cab = new CabeceraComprobanteNoContableDTO
        {
            Compro = cabDb.Compro,
            Numint = cabDb.Asient,
            Nrocom = cabDb.Nrocom,
            Fecha = cabDb.Fecha,
            Fecven = cabDb.Fecven,
            Ctacte = cabDb.Ctacte,
            Moneda = cabDb.Moneda,
            Neto1 = EnMoneda(cabDb.Neto1, tasa),
            Neto2 = EnMoneda(cabDb.Neto2, tasa),
            Nograb = EnMoneda(cabDb.Nograb, tasa),
            Iva1 = EnMoneda(cabDb.Iva1, tasa),
            Iva2 = EnMoneda(cabDb.Iva2, tasa),
            Descue = EnMoneda(cabDb.Descue, tasa),
            Impint = EnMoneda(cabDb.Impint, tasa),
            Alicu1 = cabDb.Alicu1 ?? 0,
            Alicu2 = cabDb.Alicu2 ?? 0,
            Pordes = cabDb.Pordes ?? 0,
            Strdes = cabDb.Strdes,
            Texto1 = cabDb.Texto1,
            Texto2 = cabDb.Texto2,
            Canti1 = cabDb.Canti1 ?? 0,
            Canti2 = cabDb.Canti2 ?? 0,
            // The header takes the first line's resolved cost centre, or 1 when none was found.
            Cencos = cencos > 0 ? cencos : (short)1,
            Lispre = cabDb.Lispre,
            NroDespacho = cabDb.Nrodes,
            Observ = cabDb.Observ,
            Titula = cabDb.Titula,
            Tasa = cabDb.Tasa ?? 1m,
            Total = EnMoneda(cabDb.Total, tasa, 2)
        };
        cab.CantidadLineas = lineas.Count;

        // The voucher code from the row context wins over the one stored in the header; the
        // header's value is used only when the context has none.
        return OkImportar(ctx.Compro ?? cabDb.Compro, nrocom, true, cabDb.Forpag, cabDb.Titula, cab, lineas);
    }

    /// <summary>
    /// Envía un pedido no contable a SAP como orden de venta (la misma forma que el envío de pedidos
    /// de MelvaZa.Integraciones.BEIntegracionesFriar): cabecera, socios del asociado y la sucursal,
    /// observación y un ítem por renglón con cantidad.
    /// </summary>
    private async Task<string> EnviarPedidoFriarAsync(string alias, int numint, ParametrosModel sap, long nroAsociado, long nroSucursal)
    {
        await using var db = _sabioDbContextFactory.CreateDbContext(alias);
        var mov = await db.Movnocontables.AsNoTracking().FirstOrDefaultAsync(m => m.Numint == numint);
        if (mov == null)
        {
            return "No se encontro el pedido para enviar.";
        }

        // The inner join to Articulos drops lines whose article code has no article row. Unidades
        // is left-joined, so a missing unit gives a null name. Lines with a null or zero quantity
        // are excluded, and the rest keep their Orden sequence.
        var renglones = await (
            from d in db.Detmovnoconart.AsNoTracking()
            join a in db.Articulos.AsNoTracking() on d.Codart equals a.Codigo
            join u in db.Unidades.AsNoTracking() on a.Unidad equals u.Numero into us
            from u in us.DefaultIfEmpty()
            where d.Numero == numint && d.Cantid != null && d.Cantid != 0
            orderby d.Orden
            select new { d.Codart, Cantid = d.Cantid ?? 0m, Unidad = u != null ? u.Nombre : null })
            .ToListAsync();
        // This text is returned as the reply and stored in Texto1 by the caller, just like an
        // endpoint response.
        if (renglones.Count == 0)
        {
            return "El pedido no tiene renglones para enviar.";
        }

        // All four partner roles carry the associate number; only the last one also carries the
        // branch number as its address.
        var partners = new List<MelvaZa.Integraciones.PartnerItem>
        {
            new() { PARTN_ROLE = "AG", PARTN_NUMB = nroAsociado.ToString(), ITM_NUMBER = "0000000000" },
            new() { PARTN_ROLE = "RE", PARTN_NUMB = nroAsociado.ToString(), ITM_NUMBER = "0000000000" },
            new() { PARTN_ROLE = "RG", PARTN_NUMB = nroAsociado.ToString(), ITM_NUMBER = "0000000000" },
            new() { PARTN_ROLE = "WE", PARTN_NUMB = nroAsociado.ToString(), ITM_NUMBER = "0000000000", ADDRESS = nroSucursal.ToString() }
        };

        // Item numbers go 10, 20, 30..., padded to ten digits.
        var items = renglones.Select((r, i) => new MelvaZa.Integraciones.Item
        {
            ITM_NUMBER = ((i + 1) * 10).ToString("0000000000"),
            MATERIAL = r.Codart,
            PLANT = "F06",
            TARGET_QTY = Math.Round(r.Cantid, 3),
            TARGET_QU = (r.Unidad ?? string.Empty).ToLower().Contains('k') ? "KG" : "UN",
            ITEM_CATEG = "CPMN"
        }).ToList();

        // The purchase reference joins the voucher code and number with a hyphen, and a missing
        // date falls back to today.
        var data = new MelvaZa.Integraciones.ZBAPISalesOrderCreateFromData
        {
            ORDER_HEADER_IN = new()
            {
                DOC_TYPE = "ZVPI",
                SALES_ORG = "3000",
                DISTR_CHAN = "11",
                DIVISION = "00",
                PURCH_DATE = mov.Fecha ?? DateTime.Today,
                PURCH_NO_C = mov.Compro + "-" + mov.Nrocom
            },
            ORDER_HEADER_INX = new()
            {
                UPDATEFLAG = "E",
                DOC_TYPE = "X",
                SALES_ORG = "X",
                DISTR_CHAN = "X",
                DIVISION = "X",
                PURCH_DATE = "X",
                PURCH_NO_C = "X"
            },
            ORDER_PARTNERS = new() { item = partners },
            ORDER_TEXT = new()
            {
                item = new List<MelvaZa.Integraciones.OrderTextItem>
                {
                    new() { ITM_NUMBER = "0000000000", TEXT_ID = "0002", LANGU = "S", TEXT_LINE = mov.Observ }
                }
            },
            ORDER_ITEMS_IN = new() { item = items }
        };

        // Texto1 is the URL, and Memo1 and Memo2 are the Basic credentials; the reply text is
        // returned unchanged to EnviarFriarAsync.
        return await PostSapAsync(sap.Texto1, sap.Memo1, sap.Memo2, data);
    }
}
