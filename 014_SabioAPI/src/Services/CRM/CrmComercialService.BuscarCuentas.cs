/*
 * Searches accounts by free text for one alias after checking access there, matching internal
 * number, name substring in upper case, or digits inside the CUIT. It keeps at most twelve rows
 * ordered by name, then adds each row's type name from a lookup loaded once.
 */
using Comunes;
using Microsoft.EntityFrameworkCore;
using RalbeTia.Sdk;
using SabioAPI.Interfaces.CRM;
using QuataTia.DTOs.CRM;
using SabioDbContext;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SabioAPI.Services.CRM
{
    public partial class CrmComercialService : ServiceErrorBase, ICrmComercialService
    {
        /// <summary>Tope de resultados por defecto del buscador (recorta la cola de homónimos).</summary>
        public const int BusquedaCuentasTopDefault = 12;

        /// <inheritdoc/>
        public async Task<List<CuentaAgendaItemDTO>> BuscarCuentasAsync(string alias, string texto, CancellationToken ct = default)
        {
            await _acceso.ExigirUsarAsync(alias, ct);

            var q = (texto ?? string.Empty).Trim();
            // Text shorter than two characters returns an empty list before any database work.
            if (q.Length < 2)
                return new List<CuentaAgendaItemDTO>();

            await using var db = _dbFactory.CreateDbContext(alias);

            var patron = $"%{q.ToUpperInvariant()}%";
            var digitos = new string(q.Where(char.IsDigit).ToArray());
            // Example "#1234" gives numero 1234, digitos "1234" and patron "%#1234%"; text that
            // isn't an integer gives -1.
            var numero = int.TryParse(q.TrimStart('#'), out var n) ? n : -1;

            // The CUIT clause needs at least three digits.
            var cuentas = await db.Cuentas.AsNoTracking()
                .Where(c => c.Numint == numero
                         || (c.Nombre != null && EF.Functions.Like(c.Nombre!.ToUpper(), patron))
                         || (digitos.Length >= 3 && c.Cuit != null && c.Cuit.Contains(digitos)))
                .OrderBy(c => c.Nombre)
                .Take(BusquedaCuentasTopDefault)
                .Select(c => new { c.Numint, c.Nombre, c.Cuit, c.Tipo })
                .ToListAsync(ct);

            // ToDictionary throws if two types share a number.
            var tipos = (await db.Tipocuenta.AsNoTracking()
                .Select(t => new { t.Numero, t.Nombre })
                .ToListAsync(ct))
                .ToDictionary(t => (int)t.Numero, t => (t.Nombre ?? string.Empty).Trim());

            // An account whose type has no match gets an empty TipoNombre.
            return cuentas.Select(c => new CuentaAgendaItemDTO
            {
                Numint = c.Numint,
                Nombre = c.Nombre,
                Cuit = c.Cuit,
                TipoNombre = tipos.TryGetValue(c.Tipo, out var tn) ? tn : string.Empty,
            }).ToList();
        }
    }
}
