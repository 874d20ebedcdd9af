/*
 * Builds mail suggestions for an agenda notice from the typed text and an optional client and
 * seller number, and adds a warning about the typed address itself. Linked client and seller
 * addresses come first, then users, clients and sellers whose name or mail contains the text.
 * AgregarOpcion drops repeats across all sources, and at most twelve options are returned. Client
 * and seller lookups run only when PuedeVincularAsync allows them. Every such call gets the same
 * dictionary. Any exception is logged and turned into a generic error on the returned DTO.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Agenda;
using QuataTia.DTOs.Cubos;
using SabioDbContext;
using Serilog;

namespace SabioAPI.Services.Agenda
{
    public sealed partial class AgendaService : ServiceErrorBase, IAgendaService
    {
        public async Task<AgendaMailsDTO> BuscarMailsAsync(string texto, int cliente, int vendedor)
        {
            var salida = new AgendaMailsDTO();

            try
            {
                // A null empresa stops the call with an unauthorized error before any database
                // context is opened.
                var (empresa, _) = Contexto();
                if (empresa == null)
                    return Fallar(salida, CreateUnauthorizedError("No se pudo identificar la empresa o el usuario."));

                if (!await PuedeDelegarAsync(empresa))
                    return salida; // cubo cerrado: no hay adónde ir ni qué decir

                using SabioDbContext.SabioDbContext ctx = dbFactory.CreateDbContext(empresa);

                // Null text becomes empty, is trimmed and is cut to 60 characters, so a
                // 75-character input keeps its first 60. The same value drives both the search and
                // the address warning.
                var q = (texto ?? string.Empty).Trim();
                if (q.Length > 60)
                    q = q.Substring(0, 60);

                // The same dictionary is passed to every PuedeVincularAsync call below, so all the
                // checks in one request share it.
                var ya = new Dictionary<AgendaVinculo, bool>();
                var opciones = new List<AgendaMailOpcionDTO>();

                if (cliente > 0 && await PuedeVincularAsync(
                    ctx, empresa, AgendaVinculo.Cliente, ya))
                {
                    var c = await ctx.Cuentas.AsNoTracking()
                        .Where(x => x.Numint == cliente && x.Tipo == 1)
                        .Select(x => new { x.Nombre, x.Mail })
                        .FirstOrDefaultAsync();
                    // When no account matches, c is null and null mail and name are passed on, so
                    // whether anything is added depends on MailValido.
                    AgregarOpcion(opciones, c?.Mail, c?.Nombre, "Cliente");
                }

                // The upper bound keeps the cast to short from wrapping: 40000 would otherwise
                // become a negative seller number.
                if (vendedor > 0 && vendedor <= short.MaxValue && await PuedeVincularAsync(
                    ctx, empresa, AgendaVinculo.Vendedor, ya))
                {
                    var v = await ctx.Vendedores.AsNoTracking()
                        .Where(x => x.Numero == (short)vendedor)
                        .Select(x => new { x.Nombre, x.Mail })
                        .FirstOrDefaultAsync();
                    AgregarOpcion(opciones, v?.Mail, v?.Nombre, "Vendedor");
                }

                // Shorter text searches nothing, so only the linked client and seller can appear.
                if (q.Length >= 2)
                {
                    // Only rows whose Habili is not true qualify. Eight users at most, ordered by
                    // name.
                    var ups = await ctx.Usuarios.AsNoTracking()
                        .Where(u => u.Habili != true && u.Email != null &&
                            (u.Nombre.Contains(q) || u.Email.Contains(q)))
                        .OrderBy(u => u.Nombre).Take(8)
                        .Select(u => new { u.Nombre, u.Email }).ToListAsync();
                    foreach (var x in ups) AgregarOpcion(opciones, x.Email, x.Nombre, "Usuario");

                    if (await PuedeVincularAsync(ctx, empresa, AgendaVinculo.Cliente, ya))
                    {
                        var cs = await ctx.Cuentas.AsNoTracking()
                            .Where(c => c.Tipo == 1 && c.Habili != true && c.Mail != null
                                && c.Mail != string.Empty && (c.Nombre.Contains(q) || c.Mail.Contains(q)))
                            .OrderBy(c => c.Nombre).Take(8)
                            .Select(c => new { c.Nombre, Mail = c.Mail }).ToListAsync();
                        foreach (var x in cs) AgregarOpcion(opciones, x.Mail, x.Nombre, "Cliente");
                    }

                    if (await PuedeVincularAsync(ctx, empresa, AgendaVinculo.Vendedor, ya))
                    {
                        var vs = await ctx.Vendedores.AsNoTracking()
                            .Where(v => v.Deshab != true && v.Mail != null
                                && v.Mail != string.Empty && (v.Nombre.Contains(q) || v.Mail.Contains(q)))
                            .OrderBy(v => v.Nombre).Take(6)
                            .Select(v => new { v.Nombre, Mail = v.Mail }).ToListAsync();
                        foreach (var x in vs) AgregarOpcion(opciones, x.Mail, x.Nombre, "Vendedor");
                    }
                }

                // Insertion order sets priority: linked client, linked seller, users, clients,
                // then sellers. With 8 users and 8 clients found, the cap drops every seller. On a
                // duplicate mail, the earlier source keeps its Tipo.
                salida.Opciones = opciones.Take(12).ToList();

                var (bien, aviso) = CuboEnvioAgenda.Destinatarios(q);
                // The warning is only worked out when the text parses to exactly one recipient and
                // contains '@'.
                if (bien.Count == 1 && q.Contains('@'))
                {
                    // Checks run in turn, and each later one runs only if the earlier ones left no
                    // warning. First the rule check, then a suggested domain correction, then a
                    // lookup of whether the domain exists.
                    salida.Aviso = AgendaReglas.RevisarMail(bien[0]);
                    if (salida.Aviso == null)
                    {
                        var quiso = AgendaReglas.CorregirDominio(bien[0]);
                        if (quiso != null)
                            salida.Aviso = $"¿Quisiste decir {quiso}?";
                    }
                    // Mail escrito a mano sin otro aviso: puede ser un dominio que no existe.
                    if (salida.Aviso == null &&
                        !await DominioExisteAsync(bien[0][(bien[0].IndexOf('@') + 1)..]))
                        salida.Aviso = "No encontramos ese dominio: revisá que esté bien escrito.";
                }

                return salida;
            }
            catch (Exception exc)
            {
                // Options already set on salida stay on the DTO that Fallar returns with the
                // error.
                Registrar(exc, "buscar mails para el aviso");
                return Fallar(salida, CreateGenericError(
                    "No se pudieron buscar los mails. Si vuelve a pasar, avisale al administrador.",
                    exc));
            }
        }

        /// <summary>Suma la opción si el mail es válido y no está ya en la lista.</summary>
        private static void AgregarOpcion(List<AgendaMailOpcionDTO> opciones, string? mail, string? nombre, string tipo)
        {
            if (MailValido(mail) is { } valido && !opciones.Any(o => string.Equals(o.Mail, valido, StringComparison.OrdinalIgnoreCase)))
                opciones.Add(new AgendaMailOpcionDTO { Mail = valido, Nombre = nombre?.Trim() ?? valido, Tipo = tipo });
        }
    }
}
