using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SabioAPI.Extensions;
using SabioAPI.Interfaces.CRM;

using QuataTia.DTOs.CRM;

namespace SabioAPI.Services.CRM
{
    /// <summary>
    /// Implementación limpia de ICRMTicketsService (cliente DevExtreme).
    /// Aísla a las pestañas del CRM del código legacy acoplado de CRMService.cs,
    /// cuyos métodos asumen columnas que no existen en la BD (Email, Entregado, Leido,
    /// Imagenbase64, Cuenta en Alicuotas_Iva, IDENTITY en Crm_Relaciones/Crm_Mov_Relaciones,
    /// GEN_ID sobre Crm_Contactos que no tiene esa columna) y desalineaban todos los ORMs.
    ///
    /// Respeta el criterio ya asentado para WhatsApp (ver docs/CRM-WhatsApp-Flujo-Tickets-y-Decisiones.md #9.m):
    /// en Crm_Relaciones el canal se persiste SIEMPRE en minúsculas ("mail" / "whatsapp")
    /// y nunca se confía en el enum C# de origen de datos para ese campo.
    /// </summary>
    public partial class CRMTicketsService : ICRMTicketsService
    {
        /// <summary>
        /// Crea el Contacto mínimo (aka cliente CRM) asociado a un teléfono de WhatsApp entrante.
        /// <para>
        /// Cada Contacto de Crm_Contactos es una cuenta CRM, con vínculo de cliente OPCIONAL: arranca como
        /// prospecto en Empresa 9999 y se le puede completar cuit/descripcion después.
        /// </para>
        /// <para>
        /// El tipo de cuenta es el tipo de contacto recibido y todos los campos obligatorios se toman de una
        /// cuenta existente (9999 como template) para no violar integridad referencial.
        /// </para>
        /// </summary>
        /// <param name="vincularIndefinida">
        /// Si es true, vincula el contacto nuevo a la 9999 (Indefinida) con el rol por defecto.
        /// </param>
        /// <returns>El número de la cuenta creada (para grabar el vínculo opcional en el ticket).</returns>
        private static async Task<int> CrearCuentaPersonaContactoAsync(
            SabioDbContext.SabioDbContext db,
            string telefono,
            string nombreContacto,
            short tipoContacto,
            bool vincularIndefinida)
        {
            // Template: leer todos los campos obligatorios de la 9999.
            var template = await db.Cuentas.AsNoTracking()
                .FirstOrDefaultAsync(c => c.Numint == EmpresaIndefinidaId);

            // Si la 9999 no existe, la creamos primero (con datos válidos)
            if (template == null)
            {
                // The helper returns nothing, so the template has to be read again after it runs.
                // The second null check covers the case where the helper returned early but the
                // row still cannot be read.
                await AsegurarCuentaFallbackAsync(db);
                template = await db.Cuentas.AsNoTracking()
                    .FirstOrDefaultAsync(c => c.Numint == EmpresaIndefinidaId);
                if (template == null)
                    throw new InvalidOperationException("No se pudo crear la cuenta template 9999.");
            }

            // Numint es INTEGER NOT NULL sin IDENTITY en CUENTAS, así que calculamos MAX+1 a mano
            var maxNumint = await db.Cuentas.MaxAsync(c => (int?)c.Numint) ?? 0;
            // Starts new numbers at 10000 at the lowest, so new accounts always sit above the 9999
            // template. For example, a max of 12 gives 10000, a max of 9999 gives 10000 and a max
            // of 10500 gives 10501. The number is MAX+1 read outside any lock or transaction, so
            // it is only as unique as the calls are serialized.
            int nuevoId = Math.Max(maxNumint + 1, 10000);

            db.Cuentas.Add(new SabioDbContext.CuentasModel
            {
                Numint = nuevoId,
                Tipo = tipoContacto,
                Numero = nuevoId,
                Nombre = ResolverNombreCuentaContacto(telefono, nombreContacto),
                Cuenta = template.Cuenta,
                Movil = telefono,
                // Campos obligatorios tomados de la 9999 para cumplir con las políticas de integridad referencial
                Locali = template.Locali,
                Zona = template.Zona,
                Activi = template.Activi,
                Identi = template.Identi,
                Regiva = template.Regiva,
                Regibr = template.Regibr,
                Reggan = template.Reggan,
                Congan = template.Congan,
                Vended = template.Vended,
                Catego = template.Catego,
                Aliibr = template.Aliibr,
                Moneda = template.Moneda,
                Permiso = template.Permiso
            });
            // The account is saved before the link row is added, so the Crm_Contactos row refers
            // to a Numint that already exists.
            await db.SaveChangesAsync();

            // Arranca como PROSPECTO: vínculo explícito a la 9999 con rol por defecto.
            // (Con el vínculo, el SELECT de contactos del cliente lo encuentra.)
            if (vincularIndefinida)
            {
                // The role is resolved before the link row is built. The link then always carries
                // a role.
                int rol = await RolPorDefectoAsync(db);
                db.Crm_Contactos.Add(new SabioDbContext.Crm_ContactosModel
                {
                    Cuenta = EmpresaIndefinidaId,   // cliente/CRM: la 9999 (Indefinida)
                    Contacto = nuevoId,       // el CONTACTO recién creado (persona)
                    Rol = rol
                });
                // This is a second, separate SaveChanges. If it fails, the account from the first
                // save stays in place without a link.
                await db.SaveChangesAsync();
            }

            // The new number is returned whether or not the link to 9999 was created.
            return nuevoId;
        }

        /// <summary>
        /// Crea siempre una CUENTA empresa nueva (jamás reutiliza una existente). Usada cuando la IA
        /// arma el ticket con una cuenta-empresa inventada por ella (<c>nombrevisible</c> sin
        /// <c>cuenta</c>, ver CrmWhatsAppHerramientas.RegistrarTicket). Tipo EMPRESA; el resto de campos
        /// obligatorios se copia de la 9999 como template, igual que la variante PERSONA.
        /// </summary>
        private static async Task<int> CrearCuentaEmpresaDesdeCeroAsync(SabioDbContext.SabioDbContext db, string nombre)
        {
            var template = await db.Cuentas.AsNoTracking()
                .FirstOrDefaultAsync(c => c.Numint == EmpresaIndefinidaId);
            if (template == null)
            {
                await AsegurarCuentaFallbackAsync(db);
                template = await db.Cuentas.AsNoTracking()
                    .FirstOrDefaultAsync(c => c.Numint == EmpresaIndefinidaId);
                if (template == null)
                    throw new InvalidOperationException("No se pudo crear la cuenta template 9999.");
            }

            var maxNumint = await db.Cuentas.MaxAsync(c => (int?)c.Numint) ?? 0;
            // Same numbering rule as the person variant: never below 10000, otherwise MAX+1.
            int nuevoId = Math.Max(maxNumint + 1, 10000);

            // Tipo 1 (Clientes, as the CUIT lookups read companies) is fixed here, while the person
            // variant takes its type from the caller.
            db.Cuentas.Add(new SabioDbContext.CuentasModel
            {
                Numint = nuevoId,
                Tipo = 1, // EMPRESA (cliente)
                Numero = nuevoId,
                Nombre = ResolverNombreCuentaContacto(null, nombre),
                Cuenta = template.Cuenta,
                // Sin Movil/Telefono: el teléfono pertenece a la persona (contacto), no a la empresa-cuenta.
                Locali = template.Locali,
                Zona = template.Zona,
                Activi = template.Activi,
                Identi = template.Identi,
                Regiva = template.Regiva,
                Regibr = template.Regibr,
                Reggan = template.Reggan,
                Congan = template.Congan,
                Vended = template.Vended,
                Catego = template.Catego,
                Aliibr = template.Aliibr,
                Moneda = template.Moneda,
                Permiso = template.Permiso
            });
            await db.SaveChangesAsync();

            return nuevoId;
        }

        /// <summary>
        /// Nombre real del contacto si lo tenemos; si no, uno legible derivado del teléfono.
        /// Recortado al tope de búsqueda.
        /// </summary>
        private static string ResolverNombreCuentaContacto(string telefono, string nombreContacto)
        {
            // A real name wins over the phone number. The name is sanitized first and then cut to
            // TopeBusqueda characters.
            if (!string.IsNullOrWhiteSpace(nombreContacto))
                return Recortar(SanitizarTextoFirebird(nombreContacto), TopeBusqueda);

            // The company variant passes a null phone, so a blank company name ends up as this
            // generic label.
            if (string.IsNullOrWhiteSpace(telefono))
                return "Contacto de WhatsApp";

            // Sin nombre real: el mínimo informativo es el teléfono.
            return "WhatsApp - " + telefono;
        }

        // Trunca a un largo máximo (no lanza si es menor).
        private static string Recortar(string texto, int largoMaximo)
            => texto.Length > largoMaximo ? texto.Substring(0, largoMaximo) : texto;

        /// <summary>
        /// Asegura la cuenta fallback 9999 (Empresa → Indefinida) para contactos sin vínculo.
        /// </summary>
        private static async Task AsegurarCuentaFallbackAsync(SabioDbContext.SabioDbContext db)
        {
            // The early return makes this idempotent: an existing 9999 row is never touched or
            // overwritten.
            if (await db.Cuentas.AnyAsync(c => c.Numint == EmpresaIndefinidaId))
                return;

            // Obtener los valores reales de cada tabla
            var cuentaPlan = await db.Plancuentas.Select(p => p.Cuenta).FirstOrDefaultAsync();
            // Only the chart of accounts is required to have a row. The other lookups below take
            // whatever the first row gives, or the type's default when the table is empty.
            if (string.IsNullOrEmpty(cuentaPlan))
                throw new InvalidOperationException("La tabla PLANCUENTAS está vacía.");

            var regiva = await db.Regiva.Select(r => r.Numero).FirstOrDefaultAsync();
            var regibr = await db.Regibr.Select(r => r.Numero).FirstOrDefaultAsync();
            var reggan = await db.Reggan.Select(r => r.Numero).FirstOrDefaultAsync();
            var congan = await db.Congan.Select(r => r.Numero).FirstOrDefaultAsync();
            var vended = await db.Vendedores.Select(v => v.Numero).FirstOrDefaultAsync();
            var catego = await db.Categorias.Select(c => c.Numero).FirstOrDefaultAsync();
            var aliibr = await db.Alicuotas_Ibr.Select(a => a.Numero).FirstOrDefaultAsync();
            var permiso = await db.Usuarios.Select(u => u.Numero).FirstOrDefaultAsync();

            // Tipo 1 and the fixed 1 values for Locali, Zona, Activi, Identi and Moneda are
            // written as they are, without being looked up.
            db.Cuentas.Add(new SabioDbContext.CuentasModel
            {
                Numint = EmpresaIndefinidaId,
                Tipo = 1,
                Numero = EmpresaIndefinidaId,
                Nombre = "WhatsApp - Template",
                Cuenta = cuentaPlan,
                Locali = 1,
                Zona = 1,
                Activi = 1,
                Identi = 1,
                Regiva = regiva,
                Regibr = regibr,
                Reggan = reggan,
                Congan = congan,
                Vended = vended,
                Catego = catego,
                Aliibr = aliibr,
                Moneda = 1,
                Permiso = permiso
            });

            await db.SaveChangesAsync();
        }

        /// <summary>
        /// Devuelve el código (smallint) del tipo de contacto a usar al crear un Contacto mínimo en Crm_Contactos.
        /// Se valida/crea el tipo CONTACTO (<c>ModoAgenteWhatsAppAutomatico.TipoContacto</c>) en la tabla
        /// TIPOCONTACTO y se usa ese código.
        /// </summary>
        private static async Task<short> AsegurarTipoContactoExisteAsync(SabioDbContext.SabioDbContext db)
        {
            // Valida/crea el tipo CONTACTO (idempotente). Si no se pudiera garantizar, fallamos con
            // mensaje claro en vez de crear un valor huérfano.
            int? codigo = await AsegurarTipoContacto(db);
            // The method fails loudly here instead of returning a code that TIPOCONTACTO does not
            // hold.
            if (codigo == null)
            {
                throw new InvalidOperationException(
                    $"No se pudo resolver el tipo de contacto \"{NombreTipoContacto}\": " +
                    "plan B (Sp_Tipo_Contacto_Get / Sp_Tipo_Contacto_Put) caído o sin lectura.");
            }
            // The narrowing cast assumes the code fits in a smallint.
            return (short)codigo.Value;
        }

        /// <summary>
        /// Resuelve el Contacto (persona) del ticket. <paramref name="cuentaId"/> es el
        /// <b>Numint del CONTACTO</b> (persona).
        /// <para>
        /// Se valida en <c>Crm_Contactos</c> que el Contacto pertenece a un cliente/CRM y se devuelve
        /// <c>(Cuenta: cliente, Contacto: <paramref name="cuentaId"/>)</c>. Si no hay vínculo previo
        /// se resuelve vía <c>ResolverPersonaPerteneciente</c>. Devuelve (0, 0) si no se envió id.
        /// </para>
        /// </summary>
        private static async Task<(int Cuenta, int Contacto)> ResolverContactoAsync(SabioDbContext.SabioDbContext db, int cuentaId)
        {
            // A zero or negative id means no contact was sent. No query runs and (0, 0) is
            // returned.
            if (cuentaId <= 0)
            {
                return (0, 0);
            }

            // 1. El id enviado ES el Contacto (persona): validar que pertenece a un
            //    cliente/CRM buscándolo en Crm_Contactos (contacto = id, fila con cuenta = cliente).
            var vinculo = await db.Crm_Contactos.AsNoTracking()
                .FirstOrDefaultAsync(c => c.Contacto == cuentaId);
            // If the contact has several link rows, the first one the query returns decides the
            // client.
            if (vinculo != null)
            {
                return (vinculo.Cuenta, cuentaId);
            }

            // 2. Sin vínculo previo: prospecto 9999 + vínculo automático.
            return await ResolverAsync(db, cuentaId);
        }

        /// <summary>
        /// Búsqueda simplificada de números de ticket en el CRM.
        /// Incluye coincidencias por número de ticket, nombre de cuenta, título,
        /// descripción y contenido de mensajes. Escapa caracteres LIKE.
        /// </summary>
        private static async Task<List<int>> BuscarTicketsAsync(SabioDbContext.SabioDbContext db, string texto)
        {
            IQueryable<SabioDbContext.Crm_RelacionesModel> q;

            // Text that parses as an integer only matches that ticket number. For example, "12"
            // does not find titles containing "12".
            if (int.TryParse(texto, out int num))
            {
                q = db.Crm_Relaciones
                    .AsNoTracking()
                    .Where(r => r.Numero == num);
            }
            else
            {
                // A null search text becomes empty, so the pattern is "%%" and every ticket
                // matches up to the cap. The text is sanitized and trimmed before it is wrapped in
                // wildcards.
                string escaped = CrmMediaStorageService.SanitizarFirebird(texto ?? "").Trim()
                    .Replace("%", "::%").Replace("_", "::_");
                string like = $"%{escaped}%";

                // The text is matched against the title, the description, the account name and
                // details hanging off the ticket's movements (a detail reaches its ticket only
                // through its movement). Nullable columns are coalesced to empty strings.
                q = db.Crm_Relaciones.AsNoTracking().Where(r =>
                    EF.Functions.Like(r.Titulo                              ?? "", like) ||
                    EF.Functions.Like(r.Descripcion                         ?? "", like) ||
                    db.Cuentas.Any(c => c.Numint == r.Cuenta && EF.Functions.Like(c.Nombre ?? "", like)) ||
                    db.Crm_Mov_Relaciones.Any(m => m.Relacion == r.Numero &&
                        db.Crm_Det_Mov_Relaciones.Any(d => d.Movrelacion == m.Numero &&
                            EF.Functions.Like(d.Texto ?? "", like)))
                );
            }

            // Newest first by ticket number, capped at TopeBusqueda, so older matches beyond the
            // cap are dropped.
            return await q
                .OrderByDescending(r => r.Numero)
                .Select(r => r.Numero)
                .Take(TopeBusqueda)
                .ToListAsync();
        }

        /// <summary>
        /// Implementación compartida de listado de tickets: toma los más recientes (hasta el tope)
        /// del IQueryable recibido y arma sus resúmenes.
        /// </summary>
        private static async Task<List<TicketResumenDTO>> ObtenerTodosInternoAsync(
            SabioDbContext.SabioDbContext db,
            int agenteIAId,
            IQueryable<SabioDbContext.Crm_RelacionesModel> relaciones)
        {
            // Only the newest TopeBusqueda tickets from the incoming query are summarized.
            var rel = await relaciones
                .OrderByDescending(r => r.Numero)
                .Take(TopeBusqueda)
                .ToListAsync();

            // An empty result returns early, without calling the summary helper.
            if (rel.Count == 0)
                return new List<TicketResumenDTO>();

            return await CrmTicketResumenQueryHelper.ConstruirResumenesAsync(
                db, rel, new CrmRelacionesBatchLookups());
        }

        /// <summary>
        /// Estadísticas operativas del CRM en una sola consulta: finalizados, por contestar
        /// (con al menos un movimiento de origen 4), atendiendo / no atendiendo según quién hizo
        /// el último movimiento, separados por canal: "whatsapp" = cuenta con TELEFONOS.Whatsapp = 'S',
        /// "mail" = el resto.
        /// </summary>
        private static async Task<CrmDashboardStatsDTO> ObtenerEstadisticasInternoAsync(
            SabioDbContext.SabioDbContext db, string alias)
        {
            // The INNER JOIN to AO drops tickets that have no movement at all. AO keeps one row
            // per ticket: its latest movement by FECHAHORA, with NUMERO breaking ties. E_HUMANO is
            // 1 only when the session alias matches an agent and that latest movement belongs to a
            // different agent. With an unknown alias, E_HUMANO is always 0. P is a single row:
            // FINALIZ is the smallest uppercased ESTADOS description starting with "FINALIZ". If
            // no such state exists, FINALIZ is null and every counter is 0. Channel is decided per
            // account: any TELEFONOS row with WHATSAPP = 'S' counts it as WhatsApp, and everything
            // else counts as mail.
            string sql = @"
SELECT
    COUNT(CASE WHEN POSITION(P.FINALIZ IN UPPER(E.DESCRIP)) > 0 THEN 1 END)                       AS FINALIZADOS,
    COUNT(CASE WHEN POSITION(P.FINALIZ IN UPPER(E.DESCRIP)) > 0 AND EXISTS(SELECT 1 FROM CRM_MOV_RELACIONES CMR WHERE CMR.RELACION = R.NUMERO AND CMR.ORIGEN = 4) THEN 1 END)    AS PORCONTESTAR,
    COUNT(CASE WHEN POSITION(P.FINALIZ IN UPPER(E.DESCRIP)) > 0 AND EXISTS(SELECT 1 FROM CRM_MOV_RELACIONES CMR WHERE CMR.RELACION = R.NUMERO AND CMR.ORIGEN = 4) AND COALESCE(AO.E_HUMANO,0) = 1 THEN 1 END) AS ATENDIENDO,
    COUNT(CASE WHEN POSITION(P.FINALIZ IN UPPER(E.DESCRIP)) > 0 AND EXISTS(SELECT 1 FROM CRM_MOV_RELACIONES CMR WHERE CMR.RELACION = R.NUMERO AND CMR.ORIGEN = 4) AND COALESCE(AO.E_HUMANO,0) = 0 THEN 1 END) AS NOATENDIENDO,
    COUNT(CASE WHEN POSITION(P.FINALIZ IN UPPER(E.DESCRIP)) > 0 AND (CASE WHEN EXISTS(SELECT 1 FROM TELEFONOS T WHERE T.CUENTA = A.NUMINT AND UPPER(TRIM(T.WHATSAPP)) = 'S') THEN 0 ELSE 1 END) = 1                       THEN 1 END) AS MAIL_TOTAL,
    COUNT(CASE WHEN POSITION(P.FINALIZ IN UPPER(E.DESCRIP)) > 0 AND EXISTS(SELECT 1 FROM CRM_MOV_RELACIONES CMR WHERE CMR.RELACION = R.NUMERO AND CMR.ORIGEN = 4) AND (CASE WHEN EXISTS(SELECT 1 FROM TELEFONOS T WHERE T.CUENTA = A.NUMINT AND UPPER(TRIM(T.WHATSAPP)) = 'S') THEN 0 ELSE 1 END) = 1 THEN 1 END) AS MAIL_PORCONTESTAR,
    COUNT(CASE WHEN POSITION(P.FINALIZ IN UPPER(E.DESCRIP)) > 0 AND EXISTS(SELECT 1 FROM CRM_MOV_RELACIONES CMR WHERE CMR.RELACION = R.NUMERO AND CMR.ORIGEN = 4) AND (CASE WHEN EXISTS(SELECT 1 FROM TELEFONOS T WHERE T.CUENTA = A.NUMINT AND UPPER(TRIM(T.WHATSAPP)) = 'S') THEN 0 ELSE 1 END) = 1 AND COALESCE(AO.E_HUMANO,0) = 1 THEN 1 END) AS MAIL_ATENDIENDO,
    COUNT(CASE WHEN POSITION(P.FINALIZ IN UPPER(E.DESCRIP)) > 0 AND EXISTS(SELECT 1 FROM CRM_MOV_RELACIONES CMR WHERE CMR.RELACION = R.NUMERO AND CMR.ORIGEN = 4) AND (CASE WHEN EXISTS(SELECT 1 FROM TELEFONOS T WHERE T.CUENTA = A.NUMINT AND UPPER(TRIM(T.WHATSAPP)) = 'S') THEN 0 ELSE 1 END) = 1 AND COALESCE(AO.E_HUMANO,0) = 0 THEN 1 END) AS MAIL_NOATENDIENDO,
    COUNT(CASE WHEN POSITION(P.FINALIZ IN UPPER(E.DESCRIP)) > 0 AND (CASE WHEN EXISTS(SELECT 1 FROM TELEFONOS T WHERE T.CUENTA = A.NUMINT AND UPPER(TRIM(T.WHATSAPP)) = 'S') THEN 1 ELSE 0 END) = 1                       THEN 1 END) AS WA_TOTAL,
    COUNT(CASE WHEN POSITION(P.FINALIZ IN UPPER(E.DESCRIP)) > 0 AND EXISTS(SELECT 1 FROM CRM_MOV_RELACIONES CMR WHERE CMR.RELACION = R.NUMERO AND CMR.ORIGEN = 4) AND (CASE WHEN EXISTS(SELECT 1 FROM TELEFONOS T WHERE T.CUENTA = A.NUMINT AND UPPER(TRIM(T.WHATSAPP)) = 'S') THEN 1 ELSE 0 END) = 1 THEN 1 END) AS WA_PORCONTESTAR,
    COUNT(CASE WHEN POSITION(P.FINALIZ IN UPPER(E.DESCRIP)) > 0 AND EXISTS(SELECT 1 FROM CRM_MOV_RELACIONES CMR WHERE CMR.RELACION = R.NUMERO AND CMR.ORIGEN = 4) AND (CASE WHEN EXISTS(SELECT 1 FROM TELEFONOS T WHERE T.CUENTA = A.NUMINT AND UPPER(TRIM(T.WHATSAPP)) = 'S') THEN 1 ELSE 0 END) = 1 AND COALESCE(AO.E_HUMANO,0) = 1 THEN 1 END) AS WA_ATENDIENDO,
    COUNT(CASE WHEN POSITION(P.FINALIZ IN UPPER(E.DESCRIP)) > 0 AND EXISTS(SELECT 1 FROM CRM_MOV_RELACIONES CMR WHERE CMR.RELACION = R.NUMERO AND CMR.ORIGEN = 4) AND (CASE WHEN EXISTS(SELECT 1 FROM TELEFONOS T WHERE T.CUENTA = A.NUMINT AND UPPER(TRIM(T.WHATSAPP)) = 'S') THEN 1 ELSE 0 END) = 1 AND COALESCE(AO.E_HUMANO,0) = 0 THEN 1 END) AS WA_NOATENDIENDO
FROM CRM_RELACIONES R
INNER JOIN CUENTAS A ON A.NUMINT = R.CUENTA
INNER JOIN ESTADOS E ON E.NUMERO = R.ESTADO
INNER JOIN (
    SELECT D.RELACION,
           CASE WHEN COALESCE(AR.NUMERO, 0) > 0 AND D.AGENTE <> AR.NUMERO THEN 1 ELSE 0 END AS E_HUMANO
    FROM (
        SELECT MM.RELACION, MM.AGENTE,
               ROW_NUMBER() OVER (PARTITION BY MM.RELACION ORDER BY MM.FECHAHORA DESC, MM.NUMERO DESC) AS RN
        FROM CRM_MOV_RELACIONES MM
    ) D
    LEFT JOIN AGENTES AR ON AR.ALIAS = @alias
    WHERE D.RN = 1
) AO ON AO.RELACION = R.NUMERO
CROSS JOIN (
    SELECT
        MIN(NUMERO) AS NUMERO,
        MIN(CASE WHEN UPPER(TRIM(DESCRIP)) LIKE 'FINALIZ%'  THEN UPPER(TRIM(DESCRIP)) END) AS FINALIZ
    FROM ESTADOS
) P;";

            // A null alias is sent as empty text, so the LEFT JOIN simply finds no agent.
            var param = new { alias = alias ?? string.Empty };
            var conn = db.Database.GetDbConnection();

            try
            {
                // The connection belongs to the context. It is opened only if closed and never
                // disposed here.
                if (conn.State != System.Data.ConnectionState.Open)
                    await conn.OpenAsync();

                // Las columnas del SQL no llevan los nombres del DTO: se pasa la de los finalizados,
                // la única que tiene su campo (las demás cuentan por canal y por quién atiende).
                var row = (IDictionary<string, object>?)await conn.QueryFirstOrDefaultAsync(sql, param);
                return row == null ? new CrmDashboardStatsDTO() : new CrmDashboardStatsDTO
                {
                    TicketsFinalizados = Convert.ToInt32(new Dictionary<string, object>(row, StringComparer.OrdinalIgnoreCase)["FINALIZADOS"])
                };
            }
            catch
            {
                // Any failure, including SQL errors, is swallowed and returns all-zero statistics.
                return new CrmDashboardStatsDTO();
            }
        }

        /// <summary>
        /// Inserta un ticket + su primer movimiento + (si hay mensaje inicial o apertura) su primer detalle
        /// en una transacción. Los números se toman con MAX(...)+1 bajo el candado del alias.
        /// Después guarda la cita y la apertura en el storage de media y dispara los avisos del ticket.
        /// El canal se persiste en minúsculas (<c>CrmCanalClave.Desde</c>); sin canal reconocido queda
        /// "whatsapp" si vino teléfono de WhatsApp, o "manual".
        /// </summary>
        private async Task<int> CrearTicketInternoAsync(
            SabioDbContext.SabioDbContext db,
            CrearTicketRequestDTO dto,
            string aliasForzado = null)
        {
            // Agente: si el consumer no lo manda (≤0), se completa con el id de agente IA.
            int agente = dto.Agente > 0 ? dto.Agente : ObtenerAgenteIAId();

            // El Agente es columna NOT NULL sin default en Crm_Relaciones: antes del INSERT
            // garantizamos que exista el agente del canal.
            if (dto.Agente <= 0)
            {
                // Runs only in the fallback case. It makes sure the channel agent row exists
                // before a NOT NULL Agente is inserted.
                await AsegurarAgenteDelCanalAsync(db);
            }

            // Vínculo de quién inicia la conversación
            var (vinculoCuenta, vinculoContacto) = await ResolverContactoAsync(db, dto.Cuenta);

            // Alias: el forzado por el caller o, si no vino, el del usuario de la sesión.
            string alias = string.IsNullOrWhiteSpace(aliasForzado)
                ? _httpContextAccessor.HttpContext?.User.GetAlias()
                : aliasForzado;

            int nextDetSidecar = 0;           // 0 = sin detalle; detalle guardado con movimiento
            string mensajeUtf8 = null;         // texto COMPLETO para escribir el JSON UTF-8
            var strategy = db.Database.CreateExecutionStrategy();

            // Numeración y persistencia corren bajo el candado exclusivo del alias.
            int numeroTicket;
            // The alias lock covers the whole transaction, including every MAX+1 read. Writes to
            // media storage and notices happen after the lock is released.
            using (await CrmNumeracionCandado.TomarAsync(alias ?? string.Empty))
            {
            // The execution strategy may run this lambda again after a transient failure. Each
            // attempt re-reads the MAX values inside its own transaction.
            numeroTicket = await strategy.ExecuteAsync(async () =>
            {
                await using var transaction = await db.Database.BeginTransactionAsync();
                try
                {
                    // For example, an empty table gives 1 and a max of 87 gives 88.
                    int nextRelacion = (await db.Crm_Relaciones.MaxAsync(r => (int?)r.Numero) ?? 0) + 1;

                    var nuevoTicket = new SabioDbContext.Crm_RelacionesModel
                    {
                        Numero = nextRelacion,
                        Titulo = dto.Titulo,
                        Descripcion = dto.Descripcion,
                        Tiporelacion = dto.Tiporelacion,
                        Estado = dto.Estado,
                        Cuenta = dto.Cuenta,
                        Motivo = dto.Motivo,
                        Agente = agente,
                        // Canal canónico en minúsculas (mail/whatsapp).
                        Canal = CrmCanalClave.Desde(dto.Canal)
                            ?? (string.IsNullOrWhiteSpace(dto.TelefonoWhatsApp) ? "manual" : "whatsapp"),
                        Origen = string.IsNullOrWhiteSpace(dto.Origen) ? null : Recortar(SanitizarTextoFirebird(dto.Origen), 120)
                    };
                    db.Crm_Relaciones.Add(nuevoTicket);

                    // The ticket is saved first so the movement that references nextRelacion can
                    // be inserted.
                    await db.SaveChangesAsync(); // Guardar para tener el ID

                    // 2. Movimiento
                    int nextMov = await db.Crm_Mov_Relaciones.MaxAsync(m => (int?)m.Numero) + 1 ?? 1;
                    var nuevoMov = new SabioDbContext.Crm_Mov_RelacionesModel
                    {
                        Numero = nextMov,
                        Relacion = nextRelacion,
                        Fechahora = DateTime.Now,
                        Estado = dto.Estado,
                        Cuenta = vinculoCuenta,
                        Contacto = vinculoContacto,
                        Agente = agente, // agente real (IA por defecto, humano si es registro manual), nunca 0
                        Origen = nextMov
                    };
                    db.Crm_Mov_Relaciones.Add(nuevoMov);
                    await db.SaveChangesAsync();

                    // Sin mensaje inicial ni apertura no hay detalle que grabar.
                    if (string.IsNullOrWhiteSpace(dto.MensajeInicial) && dto.Apertura == null)
                    {
                        await transaction.CommitAsync();
                        return nextRelacion;
                    }

                    // 3. Detalle (Mensaje)
                    int nextDet = await db.Crm_Det_Mov_Relaciones.MaxAsync(d => (int?)d.Numero) + 1 ?? 1;
                    // El texto que no entra en la columna se devuelve aparte para el sidecar UTF-8.
                    string fbTexto;
                    (fbTexto, mensajeUtf8) = FirebirdIso88591Text.SepararSidecar(dto.MensajeInicial);

                    var nuevoDet = new SabioDbContext.Crm_Det_Mov_RelacionesModel
                    {
                        Numero = nextDet,
                        Movrelacion = nextMov,
                        Tipomedia = 1, // mensaje-inicial-Texto-plano -> Comentario-interno
                        Texto = fbTexto
                    };
                    db.Crm_Det_Mov_Relaciones.Add(nuevoDet);
                    await db.SaveChangesAsync();

                    await transaction.CommitAsync();
                    // This is set only after the commit, so a rollback leaves it at 0 and no
                    // storage write follows.
                    nextDetSidecar = nextDet;
                    return nextRelacion;
                }
                catch
                {
                    await transaction.RollbackAsync();
                    throw;
                }
            });
            } // using CrmNumeracionCandado: el candado queda hasta confirmado el commit
            // The quote is stored only when a detail exists, an alias is known and the full text
            // is not empty.
            if (nextDetSidecar > 0 && !string.IsNullOrEmpty(alias) && !string.IsNullOrEmpty(mensajeUtf8))
            {
                await _mediaStorage.GuardarCitaWhatsAppAsync(alias, nextDetSidecar, null, null, mensajeUtf8);
            }

            // Detalle de la apertura (ticket + datos derivados) al lado de la cita.
            if (nextDetSidecar > 0 && !string.IsNullOrEmpty(alias))
            {
                var apertura = dto.Apertura;
                if (apertura != null)
                {
                    // The caller's opening object is changed in place to carry the final ticket
                    // and detail numbers.
                    apertura.TicketNumero = numeroTicket;
                    apertura.Detalle = nextDetSidecar;
                    await _mediaStorage.GuardarAperturaAsync(alias, nextDetSidecar, apertura);
                }
            }

            // Avisos "ticket creado" y, si el agente no es el del canal, "agente toma ticket".
            if (!string.IsNullOrEmpty(alias) && !dto.SinAvisos)
            {
                await DispararPlantillasAsync(alias, "TicketCreado", numeroTicket, agente, false);
                if (!EsAgenteCanal(agente))
                {
                    await DispararPlantillasAsync(alias, "AgenteTomaTicket", numeroTicket, agente, false);
                }
            }

            // This runs even when SinAvisos is set or the alias is null. Only the template notices
            // above depend on them.
            AvisarTicket(alias, numeroTicket);

            return numeroTicket;
        }

        /// <summary>
        /// Cabecera del ticket usada por iCRM, MCP y el panel: estado, motivo, tipo, cuenta (y la
        /// empresa a la que está agendado el contacto), agente asignado y último agente que escribió.
        /// </summary>
        public async Task<TicketDetalleDTO> ObtenerDetalleTicketAsync(int ticketNumero)
        {
            string alias = _httpContextAccessor.HttpContext?.User?.GetAlias();
            using var db = _dbContextFactory.CreateDbContext(alias);

            var detalle = await (
                from r in db.Crm_Relaciones.AsNoTracking()
                where r.Numero == ticketNumero
                join e in db.Crm_Estados.AsNoTracking() on r.Estado equals e.Numero into ej
                from e in ej.DefaultIfEmpty()
                join mo in db.Crm_Motivos.AsNoTracking() on r.Motivo equals mo.Numero into mj
                from mo in mj.DefaultIfEmpty()
                join t in db.Crm_Tipo_Relaciones.AsNoTracking() on r.Tiporelacion equals t.Numero into tj
                from t in tj.DefaultIfEmpty()
                join c in db.Cuentas.AsNoTracking() on r.Cuenta equals c.Numint into cj
                from c in cj.DefaultIfEmpty()
                join a in db.Crm_Agentes.AsNoTracking() on r.Agente equals a.Numero into aj
                from a in aj.DefaultIfEmpty()
                select new TicketDetalleDTO
                {
                    Numero = r.Numero,
                    Titulo = r.Titulo ?? "",
                    Descripcion = r.Descripcion ?? "",
                    Canal = r.Canal ?? "",
                    EstadoNumero = r.Estado,
                    EstadoNombre = e != null ? e.Nombre : "",
                    MotivoNumero = r.Motivo,
                    MotivoNombre = mo != null ? mo.Nombre : "",
                    Tiporelacion = r.Tiporelacion,
                    TiporelacionNombre = t != null ? t.Nombre : "",
                    CuentaNumint = r.Cuenta,
                    CuentaNombre = c != null ? c.Nombre : "",
                    CuentaTelefono = c != null ? (c.Movil ?? c.Telefo) : null,
                    AgenteNumero = r.Agente,
                    AgenteNombre = a != null ? a.Nombre : "",
                })
                .FirstOrDefaultAsync();
            if (detalle == null)
                return null;

            // La empresa a la que está agendado el contacto (vínculo en CRM_CONTACTOS).
            var empresa = await (
                from v in db.Crm_Contactos.AsNoTracking()
                where v.Contacto == detalle.CuentaNumint && v.Cuenta != detalle.CuentaNumint
                join c in db.Cuentas.AsNoTracking() on v.Cuenta equals c.Numint
                select new { c.Numint, c.Nombre })
                .FirstOrDefaultAsync();
            detalle.EmpresaNumint = empresa?.Numint;
            detalle.EmpresaNombre = empresa?.Nombre?.Trim();
            detalle.ContactoAgendado = empresa != null;

            // El último agente que escribió en el ticket, sin contar al agente del canal.
            int agenteCanal = ObtenerAgenteIAId();
            detalle.UltimoAgenteNombre = await (
                from m in db.Crm_Mov_Relaciones.AsNoTracking()
                where m.Relacion == ticketNumero && m.Agente != agenteCanal
                orderby m.Fechahora descending, m.Numero descending
                join a in db.Crm_Agentes.AsNoTracking() on m.Agente equals a.Numero
                select a.Nombre)
                .FirstOrDefaultAsync() ?? "";
            detalle.Titulo = SanitizarTextoFirebird(detalle.Titulo.Trim());
            detalle.Descripcion = SanitizarTextoFirebird(detalle.Descripcion);
            return detalle;
        }

        /// <summary>
        /// Historial de mensajes en formato chat bubbles, con el alias del usuario de la sesión.
        /// Sin alias devuelve una lista vacía.
        /// </summary>
        public async Task<List<MensajeChatDTO>> ObtenerMensajesAsync(int ticketNumero)
        {
            string alias = _httpContextAccessor.HttpContext?.User.GetAlias();
            // Without a session alias, no messages are returned at all.
            if (string.IsNullOrEmpty(alias))
                return new List<MensajeChatDTO>();

            return await ObtenerMensajesAsync(alias, ticketNumero);
        }

        /// <summary>
        /// Alias explícito para el flujo MCP: la conexión segura se resolvió antes de entrar al service y no debe
        /// depender del usuario que usa HttpContext en otros endpoints.
        /// </summary>
        public async Task<List<MensajeChatDTO>> ObtenerMensajesAsync(string alias, int ticketNumero)
        {
            using var db = _dbContextFactory.CreateDbContext(alias);
            var mensajes = await CrmTicketResumenQueryHelper.ProyectarHistorialMensajesAsync(db, ticketNumero, ObtenerAgenteIAId());

            // Recortar todos los mensajes posteriores al cierre del ticket
            mensajes = await RecortarMensajesPosterioresAlCierreAsync(db, ticketNumero, mensajes);

            // Si el detalle quedó guardado en disco, el helper lo dejó como placeholder (nombre de
            // archivo). Acá lo hidratamos leyendo el contenido real del archivo. Mismo criterio
            // para imagen/pdf/audio.
            if (!string.IsNullOrEmpty(alias))
            {
                foreach (var mensaje in mensajes)
                {
                    // El placeholder es el NOMBRE DE ARCHIVO (Texto) que dejó GuardarMediaAsync.
                    if (PareceNombreDeArchivo(mensaje.Texto))
                    {
                        string textoReal = _mediaStorage.LeerTextoMedia(alias, mensaje.Numero);
                        if (!string.IsNullOrWhiteSpace(textoReal))
                            mensaje.Texto = textoReal;
                    }

                    // Para el front, que lee la propiedad Imagenbase64 del DTO.
                    if (!string.IsNullOrWhiteSpace(mensaje.NombreArchivo) && mensaje.TipomediaNombre != null)
                    {
                        // Only these media types are inlined as base64. The comparison ignores
                        // case.
                        if (mensaje.TipomediaNombre.Equals("imagen", StringComparison.OrdinalIgnoreCase) ||
                            mensaje.TipomediaNombre.Equals("audio", StringComparison.OrdinalIgnoreCase) ||
                            mensaje.TipomediaNombre.Equals("pdf", StringComparison.OrdinalIgnoreCase) ||
                            mensaje.TipomediaNombre.Equals("documento", StringComparison.OrdinalIgnoreCase) ||
                            mensaje.TipomediaNombre.Equals("notificacion", StringComparison.OrdinalIgnoreCase))
                        {
                            byte[] bytes = _mediaStorage.LeerAdjunto(alias, mensaje.Numero);
                            // A missing or empty attachment leaves Imagenbase64 as it was.
                            if (bytes != null && bytes.Length > 0)
                            {
                                mensaje.Imagenbase64 = Convert.ToBase64String(bytes);
                            }
                        }
                    }
                }
            }

            return mensajes;
        }

        /// <summary>
        /// Si el ticket está en estado de cierre, devuelve solo los mensajes sin fecha o con fecha
        /// hasta 3 minutos después del último movimiento de cierre.
        /// </summary>
        private async Task<List<MensajeChatDTO>> RecortarMensajesPosterioresAlCierreAsync(
            SabioDbContext.SabioDbContext db, int ticketNumero, List<MensajeChatDTO> mensajes)
        {
            // Obtener el estado actual del ticket (no el movimiento, si no la tabla principal)
            var estado = await db.Crm_Relaciones
                .AsNoTracking()
                .Where(r => r.Numero == ticketNumero)
                .Select(r => (int?)r.Estado)
                .FirstOrDefaultAsync();

            // A missing ticket or a state that does not close it returns the list unchanged.
            if (estado == null || !await EsEstadoCierreAsync(db, estado.Value, null))
                return mensajes;

            // Buscar el último movimiento con estado de cierre
            DateTime? ultimoCierre = await db.Crm_Mov_Relaciones
                .AsNoTracking()
                .Where(m => m.Relacion == ticketNumero && m.Estado == estado.Value && m.Fechahora != null)
                .MaxAsync(m => (DateTime?)m.Fechahora);

            if (ultimoCierre == null)
                return mensajes;

            // There is a three-minute grace period. For example, a close at 10:00 keeps messages
            // up to and including 10:03, and undated messages are always kept.
            var limite = ultimoCierre.Value.AddMinutes(3);

            return mensajes
                .Where(m => m.FechaHora == null || m.FechaHora <= limite)
                .ToList();
        }

        /// <summary>
        /// Si el mensaje es de audio y su texto es todavía un placeholder, lo reemplaza por la
        /// transcripción guardada en disco (si ya existe).
        /// </summary>
        private void HidratarTranscripcionSiHaceFalta(QuataTia.DTOs.CRM.MensajeChatDTO m, string alias)
        {
            string tipo = (m.TipomediaNombre ?? string.Empty).Trim();
            // Empty text counts as an audio placeholder even when the type is not audio.
            bool esAudio = tipo.Contains("audio", StringComparison.OrdinalIgnoreCase) || EsPlaceholderAudio(m.Texto);
            if (!esAudio) return;
            // Real audio that already has a transcription is left alone.
            if (!EsPlaceholderAudio(m.Texto)) return;
            string leido = _mediaStorage.LeerTranscripcion(alias, m.Numero);
            if (!string.IsNullOrWhiteSpace(leido)) m.Texto = leido;
        }

        private static bool PareceNombreDeArchivo(string texto)
        {
            return !string.IsNullOrEmpty(texto)
                && texto.Length < 260
                && Path.HasExtension(texto);
        }

        /// <summary>
        /// Placeholder de audio: texto vacío o nombre de archivo con extensión de audio
        /// ("m_123.ogg", "media/m_123.mp3", ...).
        /// </summary>
        private static bool EsPlaceholderAudio(string texto)
        {
            // Blank text returns true. Non-blank text that is too long or has no extension returns
            // false.
            if (string.IsNullOrWhiteSpace(texto) || texto.Length >= 260 || !Path.HasExtension(texto)) return string.IsNullOrWhiteSpace(texto);

            string ext = Path.GetExtension(texto);
            return ext.Equals(".ogg", StringComparison.OrdinalIgnoreCase)
                || ext.Equals(".webm", StringComparison.OrdinalIgnoreCase)
                || ext.Equals(".mp3", StringComparison.OrdinalIgnoreCase)
                || ext.Equals(".wav", StringComparison.OrdinalIgnoreCase)
                || ext.Equals(".m4a", StringComparison.OrdinalIgnoreCase)
                || ext.Equals(".opus", StringComparison.OrdinalIgnoreCase)
                || ext.Equals(".aac", StringComparison.OrdinalIgnoreCase);
        }

        private void LeerSiEsComprobante(string alias, int ticketNumero, int detalleNumero, string tipomediaNombre, byte[] mediaBytes)
        {
            // Only non-empty images are queued for receipt reading. If the reader service is not
            // registered, nothing happens.
            if (mediaBytes == null || mediaBytes.Length <= 0 || !string.Equals(tipomediaNombre, "imagen", StringComparison.OrdinalIgnoreCase)) return;
            _serviceProvider.GetService<ICrmComprobantesLector>()?.Encolar(alias, ticketNumero, detalleNumero);
        }

        private void TranscribirSiEsAudio(string alias, int ticketNumero, int detalleNumero, string tipomediaNombre, byte[] mediaBytes)
        {
            // Only non-empty audio is queued for transcription. If the transcriber is not
            // registered, nothing happens.
            if (mediaBytes == null || mediaBytes.Length <= 0 || !string.Equals(tipomediaNombre, "audio", StringComparison.OrdinalIgnoreCase)) return;
            _serviceProvider.GetService<ICrmTranscriptor>()?.Encolar(alias, ticketNumero, detalleNumero);
        }
    }
}
