/*
 * Finds customer accounts and salespeople whose text fields match every search token and returns
 * them as external identities, each linked to an internal login when one exists. All user
 * number/login pairs are loaded first into a dictionary, then one filtered query per table takes
 * at most 15 rows, and each row's Permiso is looked up there. Customers precede salespeople in the
 * result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using RalbeTia.Sdk;
using SabioAPI.Interfaces;
using QuataTia.DTOs;
using QuataTia.DTOs.RalbeTia;
using SabioDbContext;

namespace SabioAPI.Services.Domain
{
    public sealed partial class UsuariosIAService : ServiceErrorBase, IUsuariosIAService
    {
        private static async Task<List<IdentidadExterna>> ObtenerIdentidadesExternasAsync(SabioDbContext.SabioDbContext db, string[] tokens, CancellationToken ct)
        {
            var salida = new List<IdentidadExterna>();
            var loginsInternos = await db.Usuarios.AsNoTracking().Select(u => new { u.Numero, u.Login }).ToListAsync(ct);
            // Numero must be unique or ToDictionary throws; null logins become empty strings.
            var loginPorNumero = loginsInternos.ToDictionary(x => x.Numero, x => (x.Login ?? "").Trim());
            var qc = db.Cuentas.AsNoTracking().AsQueryable();
            // Each token adds its own Where, so a row must contain every token in at least one
            // field. Columns are uppercased, so only uppercase tokens match regardless of case.
            // With no tokens there is no filter.
            foreach (var tok in tokens) qc = qc.Where(c => (c.Nombre != null && c.Nombre.ToUpper().Contains(tok)) || (c.Denomi != null && c.Denomi.ToUpper().Contains(tok)) || (c.Mail != null && c.Mail.ToUpper().Contains(tok)) || (c.Cuit != null && c.Cuit.ToUpper().Contains(tok)) || (c.Repres != null && c.Repres.ToUpper().Contains(tok)));
            var clientes = await qc.OrderBy(c => c.Nombre).Take(15).Select(c => new { c.Nombre, c.Denomi, c.Mail, c.Cuit, c.Permiso, c.Numero }).ToListAsync(ct);
            foreach (var c in clientes)
            {
                // A Permiso with no matching user number leaves LoginInterno null.
                var logIn = loginPorNumero.TryGetValue(c.Permiso, out var t) ? t : null;
                var nom = (c.Denomi ?? "").Trim();
                // A blank Denomi falls back to Nombre, e.g. Nombre "Acme", Numero 12 gives "Acme
                // (#12)".
                if (nom.Length == 0) nom = (c.Nombre ?? "").Trim();
                salida.Add(new IdentidadExterna { Tipo = "cliente", Etiqueta = $"{nom} (#{c.Numero})", Permiso = c.Permiso, LoginInterno = logIn, Mail = c.Mail });
            }
            var qv = db.Vendedores.AsNoTracking().AsQueryable();
            // Salespeople are matched on Nombre and Mail only.
            foreach (var tok in tokens) qv = qv.Where(v => (v.Nombre != null && v.Nombre.ToUpper().Contains(tok)) || (v.Mail != null && v.Mail.ToUpper().Contains(tok)));
            var vendedores = await qv.OrderBy(v => v.Nombre).Take(15).Select(v => new { v.Nombre, v.Mail, v.Permiso, v.Numero }).ToListAsync(ct);
            foreach (var v in vendedores)
            {
                var logIn = loginPorNumero.TryGetValue(v.Permiso, out var t) ? t : null;
                salida.Add(new IdentidadExterna { Tipo = "vendedor", Etiqueta = $"{(v.Nombre ?? "").Trim()} (#{v.Numero})", Permiso = v.Permiso, LoginInterno = logIn, Mail = v.Mail });
            }
            return salida;
        }
    }
}
