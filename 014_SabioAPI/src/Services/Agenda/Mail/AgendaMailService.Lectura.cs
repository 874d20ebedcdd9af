/*
 * Loads a user's saved mail settings and ordering memory from the per-alias Parametros table, and
 * finds which account owns a mail address. Both readers first check their in-memory cache (Filas
 * or Memorias) and use it only while its expiry is in the future; otherwise they join the row's
 * Memo1 and Memo2 text and decrypt it. LeerMemoriaAsync may call LeerAsync to fill in an account
 * id. Decryption, JSON and format errors all give empty results instead of exceptions.
 */
using Microsoft.EntityFrameworkCore;

using QuataTia.DTOs.Agenda;
using SabioDbContext;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace SabioAPI.Services.Agenda.Mail
{
    public sealed partial class AgendaMailService : ServiceErrorBase, IAgendaMailService
    {
        /// <summary>
        /// Passing fresca as true skips the cache. A missing row and an unreadable one both return
        /// an empty Guardado, so callers cannot tell them apart.
        /// </summary>
        private async Task<Guardado> LeerAsync(string alias, int usuario, bool fresca = false)
        {
            var clave = $"{alias}|{usuario}";
            try
            {
                if (!fresca && Filas.TryGetValue(clave, out var fila) && fila.Item2 > DateTime.UtcNow)
                    return JsonSerializer.Deserialize<Guardado>(fila.Item1) ?? new Guardado();

                // The write marker is read before the database query, so the check before caching
                // can tell whether a save happened during this read.
                var grabacion = Grabaciones.GetValueOrDefault(clave);
                using var contexto = dbFactory.CreateDbContext(alias);
                var codigo = Codigo(usuario);
                var parametro = await contexto.Parametros.AsNoTracking()
                    .Where(x => x.Codigo == codigo)
                    .Select(x => new { x.Memo1, x.Memo2 })
                    .FirstOrDefaultAsync();

                // The stored text is split across two memo columns and must be joined in Memo1
                // then Memo2 order. With no row, both are null and the result is empty.
                var cifrado = string.Concat(parametro?.Memo1 ?? string.Empty, parametro?.Memo2 ?? string.Empty);
                if (string.IsNullOrWhiteSpace(cifrado))
                    return new Guardado();

                var json = oauth.Descifrar(cifrado, UsoCifrado, Atadura(alias, usuario));
                var guardado = JsonSerializer.Deserialize<Guardado>(json) ?? new Guardado();
                // Subscriptions are indexed even when the result is not cached.
                IndexarSuscripciones(alias, usuario, guardado);
                // Sólo se deja en memoria si nadie grabó mientras se leía.
                if (Grabaciones.GetValueOrDefault(clave) == grabacion)
                    EnMemoria(clave, json);
                return guardado;
            }
            catch (Exception ex) when (ex is CryptographicException || ex is JsonException || ex is FormatException)
            {
                return new Guardado();
            }
        }

        private async Task<MemoriaOrden> LeerMemoriaAsync(string alias, int usuario, bool fresca = false)
        {
            var clave = $"{alias}|{usuario}";
            // A cache hit passes a null account because the cached text is the serialized result
            // of an earlier MemoriaOrden.
            if (!fresca && Memorias.TryGetValue(clave, out var memoria) && memoria.Item2 > DateTime.UtcNow)
                return MemoriaDe(memoria.Item1, null);

            MemoriaOrden orden;
            try
            {
                using var contexto = dbFactory.CreateDbContext(alias);
                var codigo = CodigoMemoria(usuario);
                var parametro = await contexto.Parametros.AsNoTracking()
                    .Where(x => x.Codigo == codigo)
                    .Select(x => new { x.Memo1, x.Memo2 })
                    .FirstOrDefaultAsync();

                var texto = string.Concat(parametro?.Memo1 ?? string.Empty, parametro?.Memo2 ?? string.Empty).Trim();
                if (texto.Length == 0)
                {
                    orden = new MemoriaOrden();
                }
                else
                {
                    // Text starting with '{' is used as plain JSON. Any other text is decrypted
                    // with the memory purpose and binding.
                    var json = texto.StartsWith('{') ? texto : oauth.Descifrar(texto, UsoMemoria, AtaduraMemoria(alias, usuario));
                    string cuenta = null;
                    // For JSON that EsMemoriaNueva rejects, the first saved account id is passed
                    // to MemoriaDe.
                    if (json.StartsWith('{') && !EsMemoriaNueva(json))
                    {
                        var guardado = await LeerAsync(alias, usuario, false);
                        cuenta = guardado.Cuentas.FirstOrDefault()?.Id;
                    }
                    orden = MemoriaDe(json, cuenta);
                }
            }
            catch (Exception ex) when (ex is CryptographicException || ex is JsonException || ex is FormatException)
            {
                orden = new MemoriaOrden();
            }

            // Results are cached even when empty or after an error, so the database is not read
            // again until VidaFila passes.
            Memorias[clave] = (JsonSerializer.Serialize(orden), DateTime.UtcNow + VidaFila);
            return orden;
        }

        public async Task<MailQuienDTO> QuienAsync(string direccion)
        {
            var dto = new MailQuienDTO() { Success = true };
            var (alias, usuario) = Contexto();
            if (alias == null)
                return Fallar(new MailQuienDTO(), ServiceErrorBase.CreateUnauthorizedError("No se pudo identificar la empresa o el usuario."));

            // Invalid addresses and addresses over 120 characters return a successful DTO with
            // nothing found.
            var dir = (direccion ?? string.Empty).Trim().ToLowerInvariant();
            if (!MailReglas.DireccionValida(dir) || dir.Length > 120)
                return dto;

            using var context = dbFactory.CreateDbContext(alias);
            if (!await VeCuentasAsync(context, alias, usuario, CancellationToken.None))
                return dto;

            var candidatas = await context.Cuentas.AsNoTracking()
                .Where(x => x.Mail != null && x.Mail.ToLower().Contains(dir))
                .OrderBy(x => x.Tipo)
                .ThenBy(x => x.Numint)
                .Select(x => new { x.Numint, x.Tipo, x.Nombre, x.Telefo, x.Cuit, x.Mail })
                .Take(60)
                .ToListAsync();

            // A Mail field can hold several addresses separated by commas, semicolons or spaces.
            // The first candidate with an exact case-insensitive match wins.
            var cuenta = candidatas.FirstOrDefault(x => x.Mail
                .Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Any(m => m.Trim().ToLowerInvariant() == dir));
            if (cuenta == null)
                return dto;

            dto.Encontrado = true;
            dto.Numero = cuenta.Numint;
            dto.Nombre = cuenta.Nombre?.Trim();
            dto.Tipo = cuenta.Tipo switch
            {
                1 => "Cliente",
                2 => "Proveedor",
                _ => "Cuenta"
            };
            dto.Telefono = cuenta.Telefo?.Trim();
            dto.Cuit = cuenta.Cuit?.Trim();
            return dto;
        }
    }
}
