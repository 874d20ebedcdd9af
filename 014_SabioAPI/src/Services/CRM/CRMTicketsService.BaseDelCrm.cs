using Comunes;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SabioAPI.Interfaces.CRM;
using SabioAPI.Services;
using SabioAPI.Services.WhatsApp;
using SabioDbContext;
using QuataTia.DTOs.CRM;
using QuataTia.DTOs.WhatsApp;
using System.Collections.Concurrent;
using System.Linq;

namespace SabioAPI.Services.CRM;

public partial class CRMTicketsService : ICRMTicketsService
{
    private static readonly ConcurrentDictionary<(string, int), byte> NombresYaBuscados = new();

    private async Task AsegurarAgenteDelCanalAsync(SabioDbContext.SabioDbContext db)
    {
        var agente = ObtenerAgenteIAId();
        if (await db.Crm_Agentes.AsNoTracking().AnyAsync(a => a.Numero == agente))
            return;

        // Usuario preferido: vendeweb (el usuario dedicado de la API); si no está, cualquiera que exista;
        // si ni siquiera hay usuarios, no se crea el agente.
        var usuarioId = await db.Usuarios.AsNoTracking().Where(u => u.Login == "vendeweb").Select(u => (short?)u.Numero)
            .FirstOrDefaultAsync()
            ?? await db.Usuarios.AsNoTracking().OrderBy(u => u.Numero).Select(u => (short?)u.Numero).FirstOrDefaultAsync();
        // With no users at all the agent is not created, and the next call checks again.
        if (usuarioId == null)
            return;

        db.Crm_Agentes.Add(new Crm_AgentesModel
        {
            Numero = agente,
            Nombre = "Agente Selrovik",
            Usuario = usuarioId.Value
        });
        await db.SaveChangesAsync();
    }

    private static async Task<int> RolPorDefectoAsync(SabioDbContext.SabioDbContext db)
    {
        // Ensures at least one role exists, so the query normally returns a real number; it
        // returns 0 only if the table is still empty.
        await AsegurarBaseDelCrmAsync(db);
        return await db.Crm_Roles.Select(r => r.Numero).FirstOrDefaultAsync();
    }

    /// <summary>
    /// Devuelve el número del motivo "Sin asignar" del tipo de relación indicado, creándolo si no
    /// existe. Solo estructura (no toca ni sobreescribe el catálogo comercial que ya cargó el cliente);
    /// hace falta para que el asistente IA pueda clasificar un caso todavía ambiguo y para que
    /// operaciones pueda recategorizarlo después.
    /// </summary>
    internal static async Task<int> AsegurarMotivoSinAsignarAsync(SabioDbContext.SabioDbContext db, int tipoRelacion)
    {
        var existeDelTipo = await db.Crm_Motivos.AsNoTracking()
            .Where(m => m.Nombre == NombreMotivoSinAsignar && m.Tiporelacion == tipoRelacion)
            .Select(m => m.Numero)
            .FirstOrDefaultAsync();
        // Zero is taken as "not found", since FirstOrDefaultAsync returns 0 for an int when
        // nothing matches.
        if (existeDelTipo != 0) return existeDelTipo;

        // Mismo nombre en otro tipo de relación: es un "Sin asignar" válido igual y se reusa.
        var existeGenerico = await db.Crm_Motivos.AsNoTracking()
            .Where(m => m.Nombre == NombreMotivoSinAsignar)
            .Select(m => m.Numero)
            .FirstOrDefaultAsync();
        if (existeGenerico != 0) return existeGenerico;

        // Next number is max + 1, or 1 on an empty table. Two concurrent callers can read the same
        // max and both try to insert the same number.
        var next = (await db.Crm_Motivos.MaxAsync(m => (int?)m.Numero) ?? 0) + 1;
        db.Crm_Motivos.Add(new Crm_MotivosModel()
        {
            Numero = next,
            Nombre = NombreMotivoSinAsignar,
            Tiporelacion = tipoRelacion
        });
        await db.SaveChangesAsync();
        return next;
    }

    /// <summary>
    /// Repone el rol "Contacto", el tipo de media texto y el tipo de relación "Soporte" con sus
    /// estados cuando faltan; sin ellos no se puede crear ningún ticket.
    /// </summary>
    internal static async Task AsegurarBaseDelCrmAsync(SabioDbContext.SabioDbContext db)
    {
        var hayRoles = await db.Crm_Roles.AnyAsync();
        if (!hayRoles)
        {
            // The role is created with a fixed number 1 only when the table has no roles at all.
            db.Crm_Roles.Add(new Crm_RolesModel() { Numero = 1, Nombre = NombreTipoContacto });
            await db.SaveChangesAsync();
        }

        // Tipo de media 1 = texto.
        var hayTipoMedia = await db.Crm_Tipomedia.AnyAsync(t => t.Numero == 1);
        if (!hayTipoMedia)
        {
            db.Crm_Tipomedia.Add(new Crm_TipomediaModel() { Numero = 1, Nombre = "texto" });
            await db.SaveChangesAsync();
        }

        // Tipo de relación "Soporte" con sus estados, solo si todavía no hay ningún tipo de relación.
        var hayTipoRelacion = await db.Crm_Tipo_Relaciones.AnyAsync();
        // Only an empty table gets "Soporte" and its states; if any relation type exists, no
        // states are added here, even if "Soporte" itself is missing.
        if (hayTipoRelacion)
            return;

        db.Crm_Tipo_Relaciones.Add(new Crm_Tipo_RelacionesModel() { Numero = 1, Nombre = "Soporte" });
        await db.SaveChangesAsync();

        // Estados del ticket de soporte, en orden: "Nuevo, Pendiente, Finalizado".
        var proximoEstado = (await db.Crm_Estados.MaxAsync(e => (int?)e.Numero) ?? 0) + 1;
        foreach (var nombreEstado in new[] { "Nuevo", "Pendiente", "Finalizado" })
        {
            // Tiporelacion 1 matches the "Soporte" row inserted just above with Numero = 1.
            db.Crm_Estados.Add(new Crm_EstadosModel() { Numero = proximoEstado++, Nombre = nombreEstado, Tiporelacion = 1 });
        }
        await db.SaveChangesAsync();
    }

    private async Task CompletarNombresDesdeElCanalAsync(SabioDbContext.SabioDbContext db, string alias, int ticketNumero, List<MensajeChatDTO> mensajes)
    {
        var sinNombre = mensajes.Where(m => m.TipomediaNombre == "documento" && !m.EsNotaInterna
            && !string.IsNullOrEmpty(m.PlatformMessageId) && string.IsNullOrWhiteSpace(m.NombreArchivo)
            && !NombresYaBuscados.ContainsKey((alias, m.Numero))).ToList();
        if (sinNombre.Count == 0) return;
        try
        {
            var cuenta = await db.Crm_Relaciones.AsNoTracking().Where(r => r.Numero == ticketNumero).Select(r => r.Cuenta).FirstOrDefaultAsync();
            var (numeroWa, _) = await ResolverDestinoWhatsAppAsync(db, alias, cuenta);
            var canal = _serviceProvider.GetService<IZernioApiClient>()?.ParaAlias(alias);
            // Without a channel client or a WhatsApp number the method returns quietly, before any
            // key is recorded, so those messages are tried again on the next call.
            if (canal == null || numeroWa == null) return;
            var historial = await canal.ListarMensajesAsync(numeroWa, TopeBusqueda);
            foreach (var m in sinNombre)
            {
                // The key is recorded before the history lookup, so a document whose name is not
                // found is not searched again for the lifetime of the process; the set is static
                // and shared by every request.
                NombresYaBuscados.TryAdd((alias, m.Numero), 0);
                var nombre = ContenidoMensajeWhatsApp.NombreEnHistorial(historial, new[] { m.PlatformMessageId });
                if (nombre == null) continue;
                m.NombreArchivo = nombre;
                // The name is sanitized and cut to 200 characters only for the database; the DTO
                // keeps the full name from the history.
                var grabar = Recortar(SanitizarTextoFirebird(nombre.Trim()), 200);
                // ExecuteUpdateAsync writes straight to the database, bypassing the change
                // tracker, so no SaveChangesAsync is needed.
                await db.Crm_Det_Mov_Relaciones.Where(d => d.Numero == m.Numero).ExecuteUpdateAsync(u => u.SetProperty(d => d.Archivo, grabar));
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            MyLogger.logger.Warning(ex, "[CRM] No se pudieron completar los nombres de los adjuntos del ticket #{Ticket}", ticketNumero);
        }
    }

    // Firebird no acepta caracteres de fuera del charset WIN1252: se reemplazan comillas tipográficas,
    // guiones largos, puntos suspensivos y el espacio duro; los demás símbolos no ASCII de la categoría
    // "otro símbolo" se aplanan a un espacio.
    private static string SanitizarTextoFirebird(string texto)
    {
        if (string.IsNullOrEmpty(texto)) return texto;
        var sb = new System.Text.StringBuilder(texto.Length);
        foreach (var c in texto)
        {
            // Each character maps to exactly one character, so the output length always equals the
            // input length.
            sb.Append(c switch
            {
                '“' or '”' => '"',
                '‘' or '’' => '\'',
                '—' => '-',
                '–' => '-',
                '…' => '.',
                '\u00A0' => ' ',
                _ when c > 127 && char.GetUnicodeCategory(c) == System.Globalization.UnicodeCategory.OtherSymbol => ' ',
                _ when char.IsSurrogate(c) => ' ',
                _ => c
            });
        }
        return sb.ToString();
    }

    // Si el mensaje responde a otro, se quita el prefijo de cita del cuerpo; si no queda texto,
    // se deja el original.
    private static string TextoSinCitaCosmetica(string texto, string? replyToPlatformMessageId)
    {
        if (string.IsNullOrWhiteSpace(texto) || string.IsNullOrWhiteSpace(replyToPlatformMessageId)) return texto;
        var sinPrefijo = MensajeChatCita.CuerpoSinPrefijo(texto);
        // If stripping the quote prefix leaves only whitespace, the original text is kept so the
        // message body is never empty.
        return !string.IsNullOrWhiteSpace(sinPrefijo) ? sinPrefijo : texto;
    }
}
