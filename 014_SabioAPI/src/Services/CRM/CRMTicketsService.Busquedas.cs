/*
 * Three account lookups that back ticket and scheduling screens. The two public searches read the
 * caller's alias from the current HTTP user and open a database context for that alias. Each then
 * filters Cuentas by name, CUIT or phone, keeps the first 12 by name, and adds the account-type
 * name looked up from Tipocuenta. Both return an empty list when there is no alias or the trimmed
 * text is shorter than 2 characters. The static phone helper works on a context the caller
 * supplies.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Extensions;
using QuataTia.DTOs.CRM;
using SabioDbContext;
using System.Text.Json;

namespace SabioAPI.Services.CRM
{
    // partial: búsquedas y utilidades compartidas (CRMTicketsService.Busquedas.cs).
    public partial class CRMTicketsService
    {
        // ------- Helpers de búsqueda -------
        // Devuelve el Numint de la primera cuenta cuyo móvil o teléfono (solo dígitos) contiene alguna de las variantes
        // (de al menos 8 dígitos). Si tipo es distinto de 0 solo se consideran cuentas de ese tipo. Devuelve 0 si no hay match.
        private static async Task<int> BuscarNumintPorVariantesTelefonoAsync(short tipo, SabioDbContext.SabioDbContext db, List<string> variantes)
        {
            // Only rows with at least one phone field are loaded. Digit stripping happens in
            // memory afterwards, so each call reads every such row, or every row of that type.
            var query = db.Cuentas.AsNoTracking()
                .Where(c => c.Movil != null || c.Telefo != null);
            if (tipo != 0)
                query = query.Where(c => c.Tipo == tipo);

            var candidatos = await query
                .Select(c => new { c.Numint, c.Movil, c.Telefo })
                .ToListAsync();

            // Variants are tried in list order, so the first variant that matches any account
            // decides the result, even if a later variant would match a different account.
            foreach (var variante in variantes)
            {
                // Null, empty and shorter-than-8 variants are skipped; if every variant is skipped
                // the method returns 0.
                if (string.IsNullOrEmpty(variante) || variante.Length < 8) continue;
                var match = candidatos.FirstOrDefault(c =>
                {
                    // Separators are removed before comparing, e.g. "+54 (11) 2233-4455" becomes
                    // "541122334455", which contains the variant "22334455".
                    var movil = new string((c.Movil ?? "").Where(char.IsDigit).ToArray());
                    var telefo = new string((c.Telefo ?? "").Where(char.IsDigit).ToArray());
                    return movil.Contains(variante) || telefo.Contains(variante);
                });
                if (match != null) return match.Numint;
            }
            return 0;
        }

        // Busca cuentas por nombre (LIKE %q%) y por CUIT (coincidencia exacta o sub-string con mínimo 3 dígitos).
        public async Task<List<CuentaAgendaItemDTO>> BuscarCuentasParaAgendarAsync(string? texto)
        {
            var alias = _httpContextAccessor.HttpContext?.User.GetAlias();
            if (string.IsNullOrEmpty(alias)) return new List<CuentaAgendaItemDTO>();

            var q = (texto ?? string.Empty).Trim();
            if (q.Length < 2) return new List<CuentaAgendaItemDTO>();

            using var db = _dbContextFactory.CreateDbContext(alias);
            // The type returned here is excluded below, so contact accounts never appear in
            // scheduling results.
            var tipoContacto = await AsegurarTipoContactoExisteAsync(db);
            var qUpper = q.ToUpperInvariant();
            // Example: "20-123" gives "20123"; with at least 3 digits it is also tried as a
            // substring of the stored CUIT.
            var qCuit = new string(q.Where(char.IsDigit).ToArray());

            var matches = await db.Cuentas.AsNoTracking()
                .Where(c => c.Numint != EmpresaIndefinidaId && c.Tipo != tipoContacto)
                .Where(c => (c.Nombre != null && c.Nombre.ToUpper().Contains(qUpper)) ||
                            (c.Cuit != null && c.Cuit.ToUpper().Contains(qUpper)) ||
                            (qCuit.Length >= 3 && c.Cuit != null && c.Cuit.Contains(qCuit)))
                .OrderBy(c => c.Nombre)
                .Take(12)
                .Select(c => new { c.Numint, c.Nombre, c.Cuit, c.Tipo, c.Movil })
                .ToListAsync();

            var tipos = await db.Tipocuenta.AsNoTracking()
                .Select(t => new { t.Numero, t.Nombre })
                .ToListAsync();
            // Keys are cast to int to match Tipo; a duplicate Numero would make ToDictionary
            // throw.
            var nombreTipo = tipos.ToDictionary(t => (int)t.Numero, t => t.Nombre ?? string.Empty);
            return matches.Select(c => new CuentaAgendaItemDTO(c.Numint, c.Nombre ?? string.Empty,
                c.Cuit ?? string.Empty, (int?)c.Tipo,
                nombreTipo.TryGetValue(c.Tipo, out var np) ? np : string.Empty,
                c.Movil ?? string.Empty)).ToList();
        }
    

        // Para abrir un ticket: cuentas y contactos por nombre, CUIT o teléfono.
        public async Task<List<CuentaAgendaItemDTO>> BuscarParaTicketAsync(string texto)
        {
            var alias = _httpContextAccessor.HttpContext?.User.GetAlias();
            if (string.IsNullOrEmpty(alias)) return new List<CuentaAgendaItemDTO>();

            var q = (texto ?? string.Empty).Trim();
            if (q.Length < 2) return new List<CuentaAgendaItemDTO>();

            using var db = _dbContextFactory.CreateDbContext(alias);
            var qUpper = q.ToUpperInvariant();
            // Example: "0351-555" gives "0351555". Digit matching is tried against both CUIT and
            // mobile, but only when at least 3 digits remain; Telefo is not searched.
            var qDigitos = new string(q.Where(char.IsDigit).ToArray());

            var matches = await db.Cuentas.AsNoTracking()
                .Where(c => c.Numint != EmpresaIndefinidaId)
                .Where(c => (c.Nombre != null && c.Nombre.ToUpper().Contains(qUpper)) ||
                            (qDigitos.Length >= 3 && c.Cuit != null && c.Cuit.Contains(qDigitos)) ||
                            (qDigitos.Length >= 3 && c.Movil != null && c.Movil.Contains(qDigitos)))
                .OrderBy(c => c.Nombre)
                .Take(12)
                .Select(c => new { c.Numint, c.Nombre, c.Cuit, c.Tipo, c.Movil })
                .ToListAsync();

            var tipos = await db.Tipocuenta.AsNoTracking()
                .Select(t => new { t.Numero, t.Nombre })
                .ToListAsync();
            var nombreTipo = tipos.ToDictionary(t => (int)t.Numero, t => t.Nombre ?? string.Empty);
            return matches.Select(c => new CuentaAgendaItemDTO(c.Numint, c.Nombre ?? string.Empty,
                c.Cuit ?? string.Empty, (int?)c.Tipo,
                nombreTipo.TryGetValue(c.Tipo, out var np) ? np : string.Empty,
                c.Movil ?? string.Empty)).ToList();
        }
    }
}
