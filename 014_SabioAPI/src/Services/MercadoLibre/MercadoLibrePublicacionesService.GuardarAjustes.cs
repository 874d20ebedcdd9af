/*
 * Validates a company's Mercado Libre rules, saves them, and reports the outcome in a
 * MercadoLibreAjustesDTO. GuardarAjustesAsync checks these in order: the company alias, a
 * connected account, the Problema check on the rules, the collection bank account with its receipt
 * and cash box, and the invoice voucher's rule against the ERP order table. The first failure goes
 * into the DTO through Fallar and is returned without saving. After saving, it compares the old
 * and new rules to decide whether linked listings are queued again, then logs the activity and
 * fills catalogs and a message.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.MercadoLibre;

namespace SabioAPI.Services.MercadoLibre;

public sealed partial class MercadoLibrePublicacionesService : ServiceErrorBase, IMercadoLibrePublicacionesService
{
    public async Task<MercadoLibreAjustesDTO> GuardarAjustesAsync(MercadoLibreReglasDTO reglas, CancellationToken ct = default)
    {
        MercadoLibreAjustesDTO dto = new();
        string alias = Alias();

        if (alias == null)
        {
            Fallar(dto, CreateUnauthorizedError("No se pudo identificar la empresa."));
            return dto;
        }

        MercadoLibreConexion cuenta = await conexiones.LeerAsync(alias, ct);

        if (cuenta == null)
        {
            Fallar(dto, CreateParameterError("Conectá primero la cuenta de Mercado Libre."));
            return dto;
        }

        string problema = Problema(reglas);

        if (problema != null)
        {
            Fallar(dto, CreateParameterError(problema));
            return dto;
        }

        // The receipt and cash box checks sit inside this block, so they are skipped when no
        // collection bank account is set.
        if (reglas.CuentaBancariaCobro is { } nroBanco)
        {
            // This context is disposed when the block ends, and later steps open their own
            // contexts for the same alias.
            await using SabioDbContext.SabioDbContext banco = dbFactory.CreateDbContext(alias);

            bool existeBanco = await banco.Cuebancos.AsNoTracking().AnyAsync(b => b.Numero == nroBanco, ct);

            if (!existeBanco)
            {
                Fallar(dto, CreateParameterError($"La cuenta bancaria {nroBanco} no existe en el ERP."));
                return dto;
            }

            if (!string.IsNullOrWhiteSpace(reglas.ComprobanteCobro))
            {
                bool esCobro = await banco.Comprobantes.AsNoTracking().AnyAsync(
                    c => c.Codigo == reglas.ComprobanteCobro && c.Tabla == "MOVCONTABLES" && c.Tipo == 4, ct);

                if (!esCobro)
                {
                    Fallar(dto, CreateParameterError($"El comprobante {reglas.ComprobanteCobro} no es un recibo de cobro del ERP."));
                    return dto;
                }
            }

            if (reglas.CajaCobro is { } nroCaja)
            {
                bool existeCaja = await banco.Cajas.AsNoTracking().AnyAsync(c => c.Numero == nroCaja, ct);

                if (!existeCaja)
                {
                    Fallar(dto, CreateParameterError($"La caja {nroCaja} no existe en el ERP."));
                    return dto;
                }
            }
        }

        if (!string.IsNullOrWhiteSpace(reglas.ComprobanteFactura))
        {
            await using SabioDbContext.SabioDbContext otro = dbFactory.CreateDbContext(alias);

            string tabla = await MercadoLibreVentasErp.ComprobantePedidoAsync(otro, reglas, ct);

            // A null table skips the rule check, so the invoice voucher is accepted without one.
            if (tabla != null)
            {
                List<string> reglasDeEsa = await MercadoLibreVentasErp.ReglasComprobantesAsync(otro, ct);

                if (!MercadoLibreVentasErp.HayRegla(reglasDeEsa, tabla, reglas.ComprobanteFactura))
                {
                    Fallar(dto, CreateParameterError(MercadoLibreVentasErp.FaltaRegla(tabla, reglas.ComprobanteFactura)));
                    return dto;
                }
            }
        }

        // The previous rules are read before the save so the comparison below sees the old values;
        // reading them after the save would never find a change.
        MercadoLibreReglasDTO anteriores = MercadoLibreVinculos.Reglas(await conexiones.LeerReglasAsync(alias, ct));

        await conexiones.GuardarReglasAsync(alias, JsonSerializer.Serialize(reglas, Json), ct);
        // This runs on every save, even when nothing changed, and marks the alias active unless
        // Manda is Nada.
        activas.Marcar(alias, reglas.Manda != MercadoLibreManda.Nada);

        // Only what DePublicar keeps is compared, as serialized JSON, so a change outside that
        // projection does not queue listings again.
        bool cambio = JsonSerializer.Serialize(DePublicar(anteriores), Json) != JsonSerializer.Serialize(DePublicar(reglas), Json);

        // For example, switching Manda to Nada never queues listings, even when the compared
        // projection differs.
        if (cambio && reglas.Manda != MercadoLibreManda.Nada)
        {
            salida.EncolarTodo(alias);
        }

        // The detail names the user, or "Un usuario" when Usuario() returns null, and adds the
        // catch-up sentence under the same condition that queued the listings.
        actividad.Registrar(alias, new MercadoLibreActividadDTO
        {
            Sentido = MercadoLibreSentido.Interno,
            Resultado = MercadoLibreResultado.Info,
            Que = "Reglas grabadas",
            Detalle = $"{Usuario() ?? "Un usuario"} grabó las reglas: {TextoManda(reglas.Manda)}." +
                      (cambio && reglas.Manda != MercadoLibreManda.Nada ? " Las publicaciones vinculadas se ponen al día solas." : string.Empty)
        });

        // The DTO returns the rules as submitted, not as reread from storage.
        dto.Reglas = reglas;
        await using SabioDbContext.SabioDbContext db = dbFactory.CreateDbContext(alias);
        await ObtenerCatalogosAsync(dto, db, ct);

        dto.Mensaje = reglas.Manda == MercadoLibreManda.Nada
            ? "Listo: el ERP sólo trae las ventas."
            : "Listo: las publicaciones vinculadas se ponen al día solas.";

        return dto;
    }
}
