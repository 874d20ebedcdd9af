/*
 * Builds an iCalendar text feed of one user's agenda alerts for company alias, but only after the
 * supplied key matches one derived from the alias, the user number and a per-user number stored in
 * Parametros. Rejected input, a failed key check, a missing user row or any exception all yield
 * null, so callers cannot tell these cases apart.
 */
using Comunes;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Agenda;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace SabioAPI.Services.Agenda
{
    public sealed partial class AgendaService : ServiceErrorBase, IAgendaService
    {
        public async Task<string> IcsAsync(string alias, int usuario, string clave, string urlPortal)
        {
            // The upper bound lets the later cast to short keep the value; valid numbers run from
            // 1 to 32767.
            if (usuario <= 0 || usuario > short.MaxValue || string.IsNullOrWhiteSpace(alias) || string.IsNullOrWhiteSpace(clave))
                return null;

            try
            {
                // The number is zero-padded to five digits, so user 42 looks up PrefijoIcs
                // followed by "00042".
                string codigo = $"{PrefijoIcs}{usuario:00000}";

                using SabioDbContext.SabioDbContext db = dbFactory.CreateDbContext(alias);

                // GetValueOrDefault turns a missing row or null Numer1 into 0 instead of throwing.
                int clavemaestra = (int)(await db.Parametros.AsNoTracking()
                    .Where(p => p.Codigo == codigo)
                    .Select(p => p.Numer1)
                    .FirstOrDefaultAsync()).GetValueOrDefault();

                byte[] esperada = System.Text.Encoding.ASCII.GetBytes(Clave(alias, usuario, clavemaestra));

                // FixedTimeEquals returns false when the lengths differ, and its running time does
                // not depend on where the bytes differ.
                if (!CryptographicOperations.FixedTimeEquals(esperada, System.Text.Encoding.ASCII.GetBytes(clave)))
                    return null;

                //
                // Sello OK: ahora sí leemos la fila del usuario.
                //
                short u = (short)usuario;

                var usuarioModel = await db.Usuarios.AsNoTracking().Where(x => x.Numero == u).Select(x => new { x.Nombre, x.Habili }).FirstOrDefaultAsync();

                if (usuarioModel == null || usuarioModel.Habili == true)
                    return null;

                bool crm = UsaCrm(alias);

                // Date drops the time of day, so the window starts at midnight 30 days back.
                var desde = Ahora().Date.AddDays(-30);

                // An alert is kept if it is under 100 complete (null counts as 0) or is due on or
                // after that midnight.
                var alertas = await db.Alertas.AsNoTracking().Where(a =>
                        a.Usuari == u &&
                        (a.Priori == Marca || (crm && (a.Priori == MarcaCrmTicket || a.Priori == MarcaCrmAlerta))) &&
                        ((a.Comple ?? 0m) < 100m || a.Vencim >= desde))
                    .ToListAsync();

                //
                // El nombre de quien creó cada alerta se resuelve aparte, sólo entre los creadores.
                //
                List<short> creadores = alertas.Select(f => f.Propie).Distinct().ToList();

                // Loads the names of all creators in one query rather than one query per alert.
                var creadoresModels = await db.Usuarios.AsNoTracking().Where(x => creadores.Contains(x.Numero)).Select(x => new { x.Numero, x.Nombre }).ToListAsync();

                // OfType drops alerts for which Mapear returns null.
                var items = alertas.Select(a => Mapear(a, usuario, alias)).OfType<AgendaItemDTO>().ToList();

                foreach (var i in items)
                {
                    i.CreadoPorNombre = creadoresModels.FirstOrDefault(n => n.Numero == i.CreadoPor)?.Nombre?.Trim();
                }

                return AgendaIcs.Calendario("Agenda de Sabio", items, urlPortal);
            }
            catch (Exception e)
            {
                //
                // Hacia quien mira el calendario no se distingue el fallo de un sello inválido.
                //
                MyLogger.logger.Warning(e, "Agenda · no se pudo armar el calendario de {Usuario} (empresa {Alias})", usuario, alias);

                return null;
            }
        }
    }
}
