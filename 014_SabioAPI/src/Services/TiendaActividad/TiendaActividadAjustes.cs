using System.Collections.Concurrent;
using System.Text.Json;
using Comunes;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.TiendaActividad;
using SabioDbContext;

namespace SabioAPI.Services.TiendaActividad;

/// <summary>
/// Dónde se guardan los ajustes de la tienda: un registro de Parametros por empresa.
/// <para>
/// Los meses van en columnas numéricas y el resto (bandera, listados y mensaje) en un JSON en
/// una columna de texto. Si el JSON se estropea, se toman los de fábrica: los ajustes de la
/// tienda no tienen que frenarla nunca.
/// </para>
/// </summary>
public sealed class TiendaActividadAjustes
{
    /// <summary>
    /// El código con el que está en la tabla de parámetros.
    /// </summary>
    public const string Codigo = "B2BACTIVI";

    public const string MensajeDeFabrica = "Hola {cliente}: te quedaron {renglones} artículos en el carrito de la tienda ({importe}). Cuando quieras, entrá con tu usuario y confirmá el pedido.";

    // Solo memoria: se lee sin ir a la base
    private readonly ConcurrentDictionary<string, (TiendaAjustesDTO ajustes, DateTime leido)>
        _porEmpresa = new(StringComparer.OrdinalIgnoreCase);
    private static readonly TimeSpan Vigencia = TimeSpan.FromMinutes(1);
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Los ajustes de la empresa. No se toca la base a cada entrada de la tienda: se guardan un
    /// minuto.
    /// </summary>
    public async Task<TiendaAjustesDTO> LeerAsync(SabioDbContext.SabioDbContext db, string alias,
        CancellationToken ct = default)
    {
        // A cached entry lasts one minute from when it was read or saved. After that the row is
        // read again.
        if (_porEmpresa.TryGetValue(alias, out var guardado) && DateTime.Now - guardado.leido < Vigencia)
        {
            return guardado.ajustes;
        }

        // The query looks only at the parameter code, so every alias reads the same row.
        var fila = await db.Parametros.AsNoTracking()
            .Where(p => p.Codigo == Codigo)
            .Select(p => new { p.Numer1, p.Numer2, p.Memo1 })
            .FirstOrDefaultAsync(ct);

        var ajustes = new TiendaAjustesDTO();
        // With no row, the DTO keeps its own defaults.
        if (fila != null)
        {
            // Null columns fall back to 13 and 25 months. Values are clamped to 1..36 and 1..60,
            // and visits never keep less than events. For example, Numer1 40 and Numer2 10 give 36
            // and 36.
            ajustes.MesesEventos = Acotar((int)(fila.Numer1 ?? 13), 1, 36);
            ajustes.MesesVisitas = Math.Max(ajustes.MesesEventos,
                Acotar((int)(fila.Numer2 ?? 25), 1, 60));
            var extra = LeerExtra(fila.Memo1);
            ajustes.RegistrarVendedores = extra.RegistrarVendedores;
            ajustes.CuentasExcluidas = extra.CuentasExcluidas;
            ajustes.IpsExcluidas = extra.IpsExcluidas;
            ajustes.MensajeRecordatorio = extra.MensajeRecordatorio;
        }
        // Defaults are cached too, so a missing row is not looked up again for a minute.
        _porEmpresa[alias] = (ajustes, DateTime.Now);
        return ajustes;
    }

    public async Task<TiendaAjustesDTO> GrabarAsync(SabioDbContext.SabioDbContext db, string alias,
        TiendaAjustesDTO nuevos, CancellationToken ct = default)
    {
        // Input is cleaned before saving. Accounts must be positive, have no duplicates, and only
        // the first 500 are kept. IPs are trimmed, must be 1 to 45 characters, and only the first
        // 100 distinct ones are kept. A blank message becomes null, and any other message is
        // trimmed and cut to 2000 characters.
        var ajustes = new TiendaAjustesDTO
        {
            MesesEventos = Acotar(nuevos.MesesEventos, 1, 36),
            RegistrarVendedores = nuevos.RegistrarVendedores,
            CuentasExcluidas = nuevos.CuentasExcluidas.Where(c => c > 0).Distinct().Take(500).ToList(),
            IpsExcluidas = nuevos.IpsExcluidas
                .Select(i => i.Trim())
                .Where(i => i.Length is > 0 and <= 45) // una IP en texto: 45 letras le sobran
                .Distinct()
                .Take(100)
                .ToList(),
            MensajeRecordatorio = string.IsNullOrWhiteSpace(nuevos.MensajeRecordatorio)
                ? null
                : nuevos.MensajeRecordatorio.Trim()[..Math.Min(nuevos.MensajeRecordatorio.Trim().Length, 2000)],
        };
        // This uses the same rule as reading, so stored visit months are never below event months.
        ajustes.MesesVisitas = Math.Max(ajustes.MesesEventos, Acotar(nuevos.MesesVisitas, 1, 60));

        var fila = await db.Parametros.FirstOrDefaultAsync(p => p.Codigo == Codigo, ct);
        if (fila == null)
        {
            // La primera empresa de la base; 1 si no hay ninguna.
            var empres = await db.Empresas.AsNoTracking().Select(e => (short?)e.Numero).FirstOrDefaultAsync(ct) ?? 1;
            fila = new ParametrosModel
            {
                Empres = empres,
                Codigo = Codigo,
                Descri = "Tienda B2B: registro de actividad",
            };
            db.Parametros.Add(fila);
        }
        fila.Numer1 = ajustes.MesesEventos;
        fila.Numer2 = ajustes.MesesVisitas;
        fila.Memo1 = JsonSerializer.Serialize(new Extra
        {
            RegistrarVendedores = ajustes.RegistrarVendedores,
            CuentasExcluidas = ajustes.CuentasExcluidas,
            IpsExcluidas = ajustes.IpsExcluidas,
            MensajeRecordatorio = ajustes.MensajeRecordatorio,
        }, Json);
        fila.Fecha1 = DateTime.Now;
        await db.SaveChangesAsync(ct);

        // Refreshing the cache here means the next read within the minute returns what was just
        // saved.
        _porEmpresa[alias] = (ajustes, DateTime.Now);
        return ajustes;
    }

    /// <summary>
    /// Los ajustes que no entran en una columna: bandera, listados, mensaje.
    /// </summary>
    private sealed class Extra
    {
        /// <summary>
        /// This defaults to true, so JSON saved without the flag still records sellers.
        /// </summary>
        public bool RegistrarVendedores { get; set; } = true;
        public List<int> CuentasExcluidas { get; set; } = [];
        public List<string> IpsExcluidas { get; set; } = [];
        public string? MensajeRecordatorio { get; set; }
    }

    private static Extra LeerExtra(string? memo)
    {
        if (string.IsNullOrWhiteSpace(memo))
        {
            return new Extra();
        }
        try
        {
            // JSON text "null" deserializes to null and also falls back to defaults.
            return JsonSerializer.Deserialize<Extra>(memo, Json) ?? new Extra();
        }
        catch (JsonException ex)
        {
            MyLogger.logger.Warning(ex, "Tienda: los ajustes del registro ({Codigo}) tienen el JSON roto; se toman los de fábrica", Codigo);
            return new Extra();
        }
    }

    private static int Acotar(int valor, int minimo, int maximo) => Math.Clamp(valor, minimo, maximo);
}
