/*
 * Provides the private helpers and two public address operations behind the account
 * create/edit/delete screens, plus a lookup of a CUIT in an external PostgreSQL gross-income
 * (IIBB) register. Account rows move through three mappers: DTO to new entity, DTO onto an
 * already-loaded entity, and entity back to DTO. The entity-to-DTO mapper also feeds the audit
 * text builders, which write a full dump on insert and delete and a sorted before/after diff on
 * edit. Uniqueness checks on number and CUIT take the edited row's NUMINT so the row does not
 * count as its own duplicate. The address methods open a per-company context from the JWT alias
 * and log new addresses through the use-case event log.
 */
using System.Net.Mail;
using System.Security.Claims;
using System.Text;
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Cuentas.ABM;
using SabioDbContext;

namespace SabioAPI.Services
{
    public partial class CuentasService : ServiceErrorBase, ICuentasService
    {
        /// <summary>
        /// Fills the display-only name fields of the DTO with one AsNoTracking query per lookup. A
        /// lookup that finds no row leaves that field at whatever the DTO already holds, and a null
        /// name becomes an empty string. Locality and transport names are looked up only for Tipo
        /// 0, and the seller name only for Tipo 1 with a positive Vended.
        /// </summary>
        private static async Task EnriquecerNombresDetalleAsync(SabioDbContext.SabioDbContext db, CuentasModel c, CuentaABMDetalleDTO dto)
        {
            if (c.Tipo == 0)
            {
                var loc = await db.Localidades.AsNoTracking().FirstOrDefaultAsync(x => x.Numero == c.Locali);
                if (loc != null)
                    dto.LOCALI_NOMBRE = loc.Nombre ?? "";
            }

            // A null Locent is treated as 0, so accounts without a delivery address skip the three
            // dependent queries.
            if ((c.Locent ?? 0) > 0)
            {
                // Only the owning account and locality are projected, because they are the keys
                // for the next two lookups.
                var entrega = await db.Domicilios.AsNoTracking()
                    .Where(d => d.Numero == c.Locent)
                    .Select(d => new { d.Cuenta, d.Locali })
                    .FirstOrDefaultAsync();
                if (entrega != null)
                {
                    dto.LOCENT_CUENTA = entrega.Cuenta;
                    // The delivery address may belong to another account, so that account's name
                    // is fetched by its NUMINT.
                    var cuenta = await db.Cuentas.AsNoTracking().FirstOrDefaultAsync(x => x.Numint == entrega.Cuenta);
                    if (cuenta != null)
                        dto.LOCENT_NOMBRE = cuenta.Nombre ?? "";
                    var locEntrega = await db.Localidades.AsNoTracking().FirstOrDefaultAsync(x => x.Numero == entrega.Locali);
                    if (locEntrega != null)
                        dto.LOCENT_LOCALI_NOM = locEntrega.Nombre ?? "";
                }
            }

            if (c.Tipo == 0)
            {
                var tr = await db.Transportes.AsNoTracking().FirstOrDefaultAsync(x => x.Cuenta == c.Transp);
                if (tr != null)
                    dto.TRANSP_NOMBRE = tr.Nombre ?? "";
            }

            if (c.Tipo == 1 && c.Vended > 0)
            {
                // The seller is itself a row in Cuentas, matched by NUMINT rather than by Numero.
                var v = await db.Cuentas.AsNoTracking().FirstOrDefaultAsync(x => x.Numint == c.Vended);
                if (v != null)
                    dto.VENDED_NOMBRE = v.Nombre ?? "";
            }
        }

        /// <summary>
        /// Returns true when another account of the same Tipo already uses this Numero. A number of
        /// 0 or less is never reported as taken.
        /// </summary>
        private static async Task<bool> NumeroOcupadoAsync(SabioDbContext.SabioDbContext db, short tipo, int numero, int numIntExcluir)
        {
            if (numero <= 0) return false;
            var q = db.Cuentas.AsNoTracking().Where(x => x.Tipo == tipo && x.Numero == numero);
            // On an edit the caller passes the row's own NUMINT so the row is not counted against
            // itself. On an insert 0 or less disables the exclusion.
            if (numIntExcluir > 0)
                q = q.Where(x => x.Numint != numIntExcluir);
            return await q.AnyAsync();
        }

        /// <summary>
        /// Counts other accounts of the same Tipo with this CUIT, excluding the edited row the same
        /// way NumeroOcupadoAsync does. A blank CUIT returns 0 without querying.
        /// </summary>
        private static async Task<int> ContarCuitDuplicadoAsync(SabioDbContext.SabioDbContext db, string cuit, short tipo, int numIntExcluir)
        {
            if (string.IsNullOrWhiteSpace(cuit)) return 0;
            // Only the incoming value is trimmed, and the stored Cuit column is compared as it is,
            // so stored values with spaces or hyphens do not match.
            var c = cuit.Trim();
            var q = db.Cuentas.AsNoTracking().Where(x => x.Cuit == c && x.Tipo == tipo);
            if (numIntExcluir > 0)
                q = q.Where(x => x.Numint != numIntExcluir);
            return await q.CountAsync();
        }

        /// <summary>
        /// Reads the "UserId" claim of the current request and returns 0 when there is no context,
        /// no claim, or a value that does not parse as a short. For example, "40000" is out of
        /// range and gives 0.
        /// </summary>
        private short TryGetUsuariFromJwt()
        {
            var claim = _contextAccessor.HttpContext?.User?.Claims
                .FirstOrDefault(c => c.Type == "UserId");
            object usr = claim?.Value;
            if (!short.TryParse(usr?.ToString(), out var u))
                return 0;
            return u;
        }

        /// <summary>
        /// Builds a new entity from the DTO for an insert. A null NOMBRE becomes an empty string
        /// and a blank CUENTA gets the fixed default shown. LOCENT is kept only when positive, so 0
        /// or a negative value is stored as null. The password is not mapped here; AplicarPasswd
        /// sets it.
        /// </summary>
        private static CuentasModel MapDetalleToEntity(CuentaABMDetalleDTO d)
        {
            var e = new CuentasModel
            {
                Numint = d.NUMINT,
                Tipo = d.TIPO,
                Numero = d.NUMERO,
                Nombre = d.NOMBRE ?? string.Empty,
                Denomi = d.DENOMI,
                Catego = d.CATEGO,
                Activi = d.ACTIVI,
                Domici = d.DOMICI,
                Barrio = d.BARRIO,
                Zona = d.ZONA,
                Locali = d.LOCALI,
                Codpos = d.CODPOS,
                Telefo = d.TELEFO,
                Fax = d.FAX,
                Movil = d.MOVIL,
                Repres = d.REPRES,
                Www = d.WWW,
                Mail = d.MAIL,
                Respon = d.RESPON,
                Regiva = d.REGIVA,
                Identi = d.IDENTI,
                Cuit = d.CUIT,
                Ingbru = d.INGBRU,
                Regibr = d.REGIBR,
                Aliibr = d.ALIIBR,
                Congan = d.CONGAN,
                Reggan = d.REGGAN,
                Noperc = d.NOPERC,
                Nropro = d.NROPRO,
                Fecalt = d.FECALT,
                Fecnac = d.FECNAC,
                Transp = d.TRANSP,
                Banco = d.BANCO,
                Cbu = d.CBU,
                Cuenta = string.IsNullOrWhiteSpace(d.CUENTA) ? "100000000000" : d.CUENTA!,
                Limcta = d.LIMCTA,
                Minimocompra = d.MINIMOCOMPRA,
                Costoflete = d.COSTOFLETE,
                Locent = d.LOCENT is > 0 ? d.LOCENT : null,
                Habili = d.HABILI,
                Causa = d.CAUSA,
                Moneda = d.MONEDA,
                Nrocai = d.NROCAI,
                Feccai = d.FECCAI,
                Vended = d.VENDED,
                Permiso = d.PERMISO,
                Activo = d.ACTIVO,
                Numer1 = d.NUMER1,
                Numer2 = d.NUMER2,
                Boole1 = d.BOOLE1,
                Boole2 = d.BOOLE2,
                Texto1 = d.TEXTO1,
                Texto2 = d.TEXTO2,
                Fecha1 = d.FECHA1,
                Fecha2 = d.FECHA2,
                Monto1 = d.MONTO1,
                Monto2 = d.MONTO2,
                Observ = d.OBSERV
            };
            return e;
        }

        /// <summary>
        /// Copies the DTO onto a tracked entity for an edit, leaving Numint untouched so the key
        /// never changes. NOMBRE, CUENTA and LOCENT act as "keep current" when null or blank, and
        /// every other field is overwritten, including with null.
        /// </summary>
        private static void MapDetalleOntoEntity(CuentaABMDetalleDTO d, CuentasModel e)
        {
            e.Tipo = d.TIPO;
            e.Numero = d.NUMERO;
            e.Nombre = d.NOMBRE ?? e.Nombre;
            e.Denomi = d.DENOMI;
            e.Catego = d.CATEGO;
            e.Activi = d.ACTIVI;
            e.Domici = d.DOMICI;
            e.Barrio = d.BARRIO;
            e.Zona = d.ZONA;
            e.Locali = d.LOCALI;
            e.Codpos = d.CODPOS;
            e.Telefo = d.TELEFO;
            e.Fax = d.FAX;
            e.Movil = d.MOVIL;
            e.Repres = d.REPRES;
            e.Www = d.WWW;
            e.Mail = d.MAIL;
            e.Respon = d.RESPON;
            e.Regiva = d.REGIVA;
            e.Identi = d.IDENTI;
            e.Cuit = d.CUIT;
            e.Ingbru = d.INGBRU;
            e.Regibr = d.REGIBR;
            e.Aliibr = d.ALIIBR;
            e.Congan = d.CONGAN;
            e.Reggan = d.REGGAN;
            e.Noperc = d.NOPERC;
            e.Nropro = d.NROPRO;
            e.Fecalt = d.FECALT;
            e.Fecnac = d.FECNAC;
            e.Transp = d.TRANSP;
            e.Banco = d.BANCO;
            e.Cbu = d.CBU;
            if (!string.IsNullOrWhiteSpace(d.CUENTA))
                e.Cuenta = d.CUENTA;
            e.Limcta = d.LIMCTA;
            e.Minimocompra = d.MINIMOCOMPRA;
            e.Costoflete = d.COSTOFLETE;
            // A null LOCENT keeps the stored delivery address, while 0 or a negative value clears
            // it to null. CompararDetalleParaLog uses the same HasValue test, so the audit diff
            // stays consistent with this rule.
            if (d.LOCENT.HasValue)
                e.Locent = d.LOCENT is > 0 ? d.LOCENT : null;
            e.Habili = d.HABILI;
            e.Causa = d.CAUSA;
            e.Moneda = d.MONEDA;
            e.Nrocai = d.NROCAI;
            e.Feccai = d.FECCAI;
            e.Vended = d.VENDED;
            e.Permiso = d.PERMISO;
            e.Activo = d.ACTIVO;
            e.Numer1 = d.NUMER1;
            e.Numer2 = d.NUMER2;
            e.Boole1 = d.BOOLE1;
            e.Boole2 = d.BOOLE2;
            e.Texto1 = d.TEXTO1;
            e.Texto2 = d.TEXTO2;
            e.Fecha1 = d.FECHA1;
            e.Fecha2 = d.FECHA2;
            e.Monto1 = d.MONTO1;
            e.Monto2 = d.MONTO2;
            e.Observ = d.OBSERV;
        }

        /// <summary>
        /// Maps the entity back to the detail DTO. A null Numero becomes 0. This is the form used
        /// for responses and for the audit dumps.
        /// </summary>
        private static CuentaABMDetalleDTO MapEntityToDetalle(CuentasModel c)
        {
            return new CuentaABMDetalleDTO
            {
                NUMINT = c.Numint,
                TIPO = c.Tipo,
                NUMERO = c.Numero ?? 0,
                NOMBRE = c.Nombre,
                DENOMI = c.Denomi,
                CATEGO = c.Catego,
                ACTIVI = c.Activi,
                DOMICI = c.Domici,
                BARRIO = c.Barrio,
                ZONA = c.Zona,
                LOCALI = c.Locali,
                CODPOS = c.Codpos,
                TELEFO = c.Telefo,
                FAX = c.Fax,
                MOVIL = c.Movil,
                REPRES = c.Repres,
                WWW = c.Www,
                MAIL = c.Mail,
                RESPON = c.Respon,
                REGIVA = c.Regiva,
                IDENTI = c.Identi,
                CUIT = c.Cuit,
                INGBRU = c.Ingbru,
                REGIBR = c.Regibr,
                ALIIBR = c.Aliibr,
                CONGAN = c.Congan,
                REGGAN = c.Reggan,
                NOPERC = c.Noperc,
                NROPRO = c.Nropro,
                FECALT = c.Fecalt,
                FECNAC = c.Fecnac,
                TRANSP = c.Transp,
                BANCO = c.Banco,
                CBU = c.Cbu,
                CUENTA = c.Cuenta,
                LIMCTA = c.Limcta,
                MINIMOCOMPRA = c.Minimocompra,
                COSTOFLETE = c.Costoflete,
                LOCENT = c.Locent,
                HABILI = c.Habili,
                CAUSA = c.Causa,
                MONEDA = c.Moneda,
                NROCAI = c.Nrocai,
                FECCAI = c.Feccai,
                VENDED = c.Vended,
                PERMISO = c.Permiso,
                PASSWD = c.Passwd,
                ACTIVO = c.Activo,
                NUMER1 = c.Numer1,
                NUMER2 = c.Numer2,
                BOOLE1 = c.Boole1,
                BOOLE2 = c.Boole2,
                TEXTO1 = c.Texto1,
                TEXTO2 = c.Texto2,
                FECHA1 = c.Fecha1,
                FECHA2 = c.Fecha2,
                MONTO1 = c.Monto1,
                MONTO2 = c.Monto2,
                OBSERV = c.Observ
            };
        }

        /// <summary>
        /// Sets a new password only when the request flags a change and supplies a non-empty plain
        /// value that differs from passwdAnterior. Otherwise the entity keeps its current Passwd
        /// and Activo.
        /// </summary>
        private static void AplicarPasswd(CuentasModel entity, CuentaABMGrabarRequestDTO request, string? passwdAnterior)
        {
            if (!request.PasswdCambio || string.IsNullOrEmpty(request.PasswdPlano))
                return;
            if (passwdAnterior != null && request.PasswdPlano == passwdAnterior)
                return;
            entity.Passwd = EncriptadorWS.EncriptarCadena(request.PasswdPlano);
            // After a password change, Activo is also set to a fixed far-future date.
            entity.Activo = new DateTime(2100, 1, 1);
        }

        /// <summary>
        /// Turns a mail-validation error into a user message. It strips the "Error en la casilla"
        /// prefix in any case and flattens line breaks. For example, "Error en la casilla x@\r\n"
        /// becomes "El correo no es válido (x@). …". A blank input, or one that is empty after
        /// cleaning, gets the generic text.
        /// </summary>
        private static string MensajeMailInvalido(string? errMail)
        {
            if (string.IsNullOrWhiteSpace(errMail))
                return "El correo no es válido. Si hay varios, separalos con punto y coma.";
            var cleaned = errMail
                .Replace("Error en la casilla", "", StringComparison.OrdinalIgnoreCase)
                .Replace("\r", " ")
                .Replace("\n", " ")
                .Trim();
            if (!string.IsNullOrWhiteSpace(cleaned))
                return "El correo no es válido (" + cleaned + "). Si hay varios, separalos con punto y coma.";
            return "El correo no es válido. Si hay varios, separalos con punto y coma.";
        }

        /// <summary>
        /// Audit text for an insert: a header line, then every field through ToAuditLines. TrimEnd
        /// drops the newline that AppendLine leaves at the end.
        /// </summary>
        private static string ArmarObservLogAlta(CuentasModel e)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"Se agregó cuenta NUMINT={e.Numint} CUIT={e.Cuit} NOMBRE={e.Nombre}");
            sb.AppendLine(MapEntityToDetalle(e).ToAuditLines());
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Audit text for an edit: a header, then a block of old values and a block of new values.
        /// Both blocks list the same changed fields in key order, so the lines pair up. When
        /// nothing tracked changed, only the header is written.
        /// </summary>
        private static string ArmarObservLogModificacion(CuentaABMDetalleDTO antes, CuentaABMDetalleDTO despues, CuentasModel e)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"Se modificó cuenta NUMINT={e.Numint} CUIT={e.Cuit} NOMBRE={e.Nombre}");
            var diffs = CompararDetalleParaLog(antes, despues);
            if (diffs.Count > 0)
            {
                sb.AppendLine("Datos anteriores:");
                foreach (var (campo, par) in diffs.OrderBy(x => x.Key))
                    sb.AppendLine($"  {campo} = {par.Antes}");
                sb.AppendLine("Datos nuevos:");
                foreach (var (campo, par) in diffs.OrderBy(x => x.Key))
                    sb.AppendLine($"  {campo} = {par.Nuevo}");
            }
            return sb.ToString().TrimEnd();
        }

        private static string ArmarObservLogEliminacion(CuentaABMDetalleDTO cuenta)
        {
            // The delete entry is built from the DTO loaded before removal, with a literal CRLF
            // between the header and the field dump.
            return $"Se eliminó cuenta NUMINT={cuenta.NUMINT} CUIT={cuenta.CUIT} NOMBRE={cuenta.NOMBRE}\r\n{cuenta.ToAuditLines()}";
        }

        /// <summary>
        /// Compares a fixed subset of fields by their ToString text and returns only those that
        /// differ, keyed by name without case sensitivity. Fields not listed here never appear in
        /// the edit log.
        /// </summary>
        private static Dictionary<string, (string Antes, string Nuevo)> CompararDetalleParaLog(CuentaABMDetalleDTO antes, CuentaABMDetalleDTO despues)
        {
            var dict = new Dictionary<string, (string, string)>(StringComparer.OrdinalIgnoreCase);

            void Add(string campo, object? va, object? vn)
            {
                // Null and empty compare as equal, so a field going from null to "" is not logged.
                // The comparison is ordinal, so a change in letter case is logged.
                var sa = va?.ToString() ?? "";
                var sn = vn?.ToString() ?? "";
                if (!string.Equals(sa, sn, StringComparison.Ordinal))
                    dict[campo] = (sa, sn);
            }

            Add("NOMBRE", antes.NOMBRE, despues.NOMBRE);
            Add("DENOMI", antes.DENOMI, despues.DENOMI);
            Add("TIPO", antes.TIPO, despues.TIPO);
            Add("NUMERO", antes.NUMERO, despues.NUMERO);
            Add("CUIT", antes.CUIT, despues.CUIT);
            Add("MAIL", antes.MAIL, despues.MAIL);
            Add("DOMICI", antes.DOMICI, despues.DOMICI);
            Add("LIMCTA", antes.LIMCTA, despues.LIMCTA);
            Add("MINIMOCOMPRA", antes.MINIMOCOMPRA, despues.MINIMOCOMPRA);
            Add("COSTOFLETE", antes.COSTOFLETE, despues.COSTOFLETE);
            Add("HABILI", antes.HABILI, despues.HABILI);
            Add("ZONA", antes.ZONA, despues.ZONA);
            Add("LOCALI", antes.LOCALI, despues.LOCALI);
            // LOCENT is compared only when the new value is set, because MapDetalleOntoEntity
            // leaves it unchanged when null. A missing old value counts as 0, so null before and 0
            // after logs nothing.
            if (despues.LOCENT.HasValue)
                Add("LOCENT", antes.LOCENT.GetValueOrDefault(), despues.LOCENT);
            Add("VENDED", antes.VENDED, despues.VENDED);
            Add("OBSERV", antes.OBSERV, despues.OBSERV);
            return dict;
        }

        /// <summary>
        /// Looks up the current register entries for a CUIT in the external PostgreSQL database and
        /// maps each one to a display DTO. Any failure, including a CUIT shorter than 11 digits
        /// after removing hyphens, is swallowed and returns an empty list.
        /// </summary>
        public async Task<List<CuentaABMPadronIibbItemDTO>> ObtenerPadronIibbPorCuitABMAsync(string cuit)
        {
            var lista = new List<CuentaABMPadronIibbItemDTO>();
            try
            {
                // The CUIT is split into the three columns the register stores. For example,
                // "20-12345678-9" becomes "20123456789", which gives d1 "20", d_medio "12345678"
                // and d3 "9".
                string cl = cuit.Replace("-", "").Trim();
                string d1 = cl.Substring(0, 2);
                string dmedio = cl.Substring(2, 8);
                string d3 = cl.Substring(10, 1);
                await using var args = new Npgsql.NpgsqlConnection("Server=formosaingresos.gob.ar;Port=5432;Database=padron_iibb;User Id=YOUR_USER;Password=YOUR_PASSWORD;");
                await using var cmd = new Npgsql.NpgsqlCommand();
                // Only entries with no closing date (fecha_emision_hasta IS NULL) are selected, so
                // only the open entries for the taxpayer are returned.
                cmd.CommandText = "select pib.id_padron_iibb from public.contribuyente c join public.padron_iibb pib on pib.id_contribuyente = c.id_contribuyente where c.d1 = @d1 and c.d_medio = @d_medio and c.d3 = @d3 and pib.fecha_emision_hasta IS NULL";
                cmd.Parameters.AddWithValue("d1", d1);
                cmd.Parameters.AddWithValue("d_medio", dmedio);
                cmd.Parameters.AddWithValue("d3", d3);
                cmd.Connection = args;
                await args.OpenAsync();
                await using var reader = await cmd.ExecuteReaderAsync();
                // The ids are buffered and the first reader is closed before any detail query
                // runs. An Npgsql connection can have only one open reader at a time, and the
                // detail commands reuse the same connection.
                var ids = new List<string>();
                while (await reader.ReadAsync())
                    ids.Add(reader.GetString(0));
                await reader.CloseAsync();
                foreach (var idPadronIibb in ids)
                {
                    await using var citem = new Npgsql.NpgsqlCommand();
                    // One detail query per id joins address, locality, province, zone, office and
                    // fund data. The CASE expression derives a state label from whether id_alta
                    // and id_baja are null.
                    citem.CommandText = "select (pib.d_p)::varchar as tipo, to_char(pib.fecha_emision_desde, 'dd/mm/yyyy') as fechade, to_char(pib.fecha_emision_hasta, 'dd/mm/yyyy') as fechastr, pib.codigo_postal, pib.calle, pib.numero, pib.piso, pib.depto, loc.nombre as locali, pro.provincia_nombre as provi, z.abreviacion as zona, cen.id_central, cen.nombre, cja.id_caja, cja.max_exenciones as limexen, cja.nombre, pib.alicuota, pib.alicuota_lq_monotributo as alimoni, contrib.d1, contrib.d_medio, contrib.d3, pib.alcance_desde as regdesde, pib.alcance_hasta as reghasta, pib.alcance_coeficiente_multilateral as coimult, pib.alcance_regimen_comun as regcomu, pib.exencion_desde as exendesde, pib.exencion_hasta as exenhasta, pib.exencion_porcentaje_exencion as exenporc, pib.exencion_imp_referencia as exenrefe, pib.exencion_cantidad_exenciones as exencant, pib.caracter, c.razon_social as nombre_fantasia, case when pib.id_alta is not null and pib.id_baja is null then 'ACTIVO' when pib.id_alta is null and pib.id_baja is not null then 'VIGENTE' when pib.id_alta is not null and pib.id_baja is not null then 'ACTIVO REDUCIDO' when pib.id_alta is null and pib.id_baja is null then 'CESE' else 'ERROR' end as estado from public.padron_iibb pib inner join public.contribuyente contrib on contrib.id_contribuyente = pib.id_contribuyente inner join public.contribuyente_razon_social c on c.id_razon_social = pib.id_razon_social inner join public.localidad loc on loc.id_localidad = pib.id_localidad inner join public.caja cja on cja.id_caja = pib.id_caja inner join public.central cen on cen.id_central = cja.id_central inner join public.provincia pro on pro.id_provincia = loc.id_provincia inner join public.zona_repartidor z on z.id_zona_repartidor = loc.id_zona_repartidor where pib.id_padron_iibb = @id_padron_iibb";
                    citem.Connection = args;
                    citem.Parameters.AddWithValue("id_padron_iibb", idPadronIibb);
                    await using var reader2 = await citem.ExecuteReaderAsync();
                    while (await reader2.ReadAsync())
                        lista.Add(new CuentaABMPadronIibbItemDTO
                        {
                            TIPO = reader2.IsDBNull(0) ? null : reader2.GetString(0).Trim(),
                            FECHADES = reader2.IsDBNull(1) ? null : reader2.GetString(1).Trim(),
                            FECHAHST = reader2.IsDBNull(2) ? null : reader2.GetString(2).Trim(),
                            CP = reader2.IsDBNull(3) ? null : reader2.GetString(3).Trim(),
                            DIRECCION = reader2.IsDBNull(4) ? null : reader2.GetString(4).Trim(),
                            NUMCALLE = reader2.IsDBNull(5) ? null : reader2.GetString(5).Trim(),
                            PISO = reader2.IsDBNull(6) ? null : reader2.GetString(6).Trim(),
                            DEPTO = reader2.IsDBNull(7) ? null : reader2.GetString(7).Trim(),
                            LOCALIDAD = reader2.IsDBNull(8) ? null : reader2.GetString(8).Trim(),
                            PROVINCIA = reader2.IsDBNull(9) ? null : reader2.GetString(9).Trim(),
                            ZONA = reader2.IsDBNull(10) ? null : reader2.GetString(10).Trim(),
                            ID_CENTRAL = reader2.GetInt32(11),
                            N_CENTRAL = reader2.IsDBNull(12) ? null : reader2.GetString(12).Trim(),
                            ID_CAJA = reader2.GetInt32(13),
                            LIM_EXEN = reader2.GetInt32(14).ToString("F2"),
                            N_CAJA = reader2.IsDBNull(15) ? null : reader2.GetString(15).Trim(),
                            ALICUOTA = reader2.GetDecimal(16).ToString("F2") + "%",
                            ALI_MONOT = reader2.GetDecimal(17).ToString("F2") + "%",
                            CUIT = (reader2.GetString(18) + reader2.GetString(19) + reader2.GetString(20)).Trim(),
                            REG_DESDE = reader2.IsDBNull(21) ? null : reader2.GetString(21).Trim(),
                            REG_HASTA = reader2.IsDBNull(22) ? null : reader2.GetString(22).Trim(),
                            COEF_MULT = reader2.IsDBNull(23) ? null : reader2.GetString(23).Trim(),
                            REG_COMUN = reader2.IsDBNull(24) ? null : reader2.GetString(24).Trim(),
                            EXEN_DESDE = reader2.IsDBNull(25) ? null : reader2.GetString(25).Trim(),
                            EXEN_HASTA = reader2.IsDBNull(26) ? null : reader2.GetString(26).Trim(),
                            EXEN_PORC = reader2.IsDBNull(27) ? null : reader2.GetString(27).Trim(),
                            EXEN_REFE = reader2.IsDBNull(28) ? null : reader2.GetString(28).Trim(),
                            EXEN_CANT = reader2.IsDBNull(29) ? null : reader2.GetString(29).Trim(),
                            CARACTER = reader2.IsDBNull(30) ? null : reader2.GetString(30).Trim(),
                            NOMB_FANTA = reader2.IsDBNull(31) ? null : reader2.GetString(31).Trim(),
                            ESTADO = reader2.IsDBNull(32) ? null : reader2.GetString(32).Trim(),
                        });
                    await reader2.CloseAsync();
                }
                await args.CloseAsync();
            }
            catch (Exception)
            {
                // Entries already added before the failure are dropped, so callers get either all
                // entries or none.
                lista.Clear();
            }
            return lista;
        }

        /// <summary>
        /// Drops the time of day, for example 14:30 on a date becomes midnight of that date.
        /// </summary>
        private static DateTime NormalizarFechaSoloDiaAbm(DateTime fecha) => fecha.Date;

        /// <summary>
        /// Removes hyphens and surrounding spaces. Null or blank input gives "" rather than null.
        /// </summary>
        private static string NormalizarCuitAbm(string? cuit) =>
            !string.IsNullOrWhiteSpace(cuit) ? cuit.Replace("-", "", StringComparison.Ordinal).Trim() : "";

        /// <summary>
        /// Keeps only the first non-space character, for example " ab" gives "a". Blank input gives
        /// null.
        /// </summary>
        private static string? UnCaracter(string? valor) =>
            !string.IsNullOrWhiteSpace(valor) ? valor.Trim()[..1] : null;

        /// <summary>
        /// Next address number is the current maximum plus one. The cast to int? makes an empty
        /// table return null instead of throwing, so the first number is 1.
        /// </summary>
        private static async Task<int> ObtenerProximoNumeroDomicilioAsync(SabioDbContext.SabioDbContext db)
        {
            var maxNum = await db.Domicilios.MaxAsync(d => (int?)d.Numero);
            return (maxNum ?? 0) + 1;
        }

        /// <summary>
        /// Picks a transport for a new address. It uses a positive transport from any of the
        /// account's existing addresses, with no ordering, and otherwise falls back to the lowest
        /// transport Cuenta. When no transports exist, it returns 0.
        /// </summary>
        private static async Task<int> ResolverTranspDomicilioAsync(SabioDbContext.SabioDbContext db, int cuentaNumInt)
        {
            var transpDom = await db.Domicilios.AsNoTracking()
                .Where(d => d.Cuenta == cuentaNumInt && d.Transp > 0)
                .Select(d => (int?)d.Transp)
                .FirstOrDefaultAsync();
            if (transpDom.HasValue && transpDom.Value > 0)
                return transpDom.Value;
            return await db.Transportes.AsNoTracking().OrderBy(t => t.Cuenta).Select(t => t.Cuenta).FirstOrDefaultAsync();
        }

        /// <summary>
        /// Writes a child-record change to the use-case event log under the account's permission
        /// profile. If no profile is found, it uses "ABMCUENTAS". If no "MODI" code can be derived
        /// from it, nothing is logged and no error is raised.
        /// </summary>
        private async Task RegistrarLogHijoCuentaAsync(SabioDbContext.SabioDbContext db, int numInt, string? cuit, string obsolmedorn)
        {
            var perfil = numInt > 0
                ? await CuentasAbmPermisos.DeCuentaAsync(db, numInt)
                : "ABMCUENTAS";
            if (string.IsNullOrEmpty(perfil))
                perfil = "ABMCUENTAS";
            var codigo = ObjAbmPermisos.DerivarCodigo("MODI", perfil);
            if (string.IsNullOrEmpty(codigo))
                return;
            await _useCaseEventLogService.AppendLogWithUseCaseCodeAsync(db, TryGetUsuariFromJwt(), codigo, obsolmedorn, numInt, cuit);
        }

        /// <summary>
        /// Lists an account's addresses ordered by name, with one extra query per address for its
        /// locality name. A missing alias or a NUMINT of 0 or less returns an empty list without
        /// touching the database.
        /// </summary>
        public async Task<List<CuentaABMDomicilioItemDTO>> ObtenerDomiciliosCuentaABMAsync(int numInt)
        {
            var lista = new List<CuentaABMDomicilioItemDTO>();
            var alias = TryGetAliasFromJwt();
            if (string.IsNullOrEmpty(alias) || numInt <= 0)
                return lista;
            try
            {
                var db = _sabioDbContextFactory.CreateDbContext(alias);
                await using (db)
                {
                    var rows = await db.Domicilios.AsNoTracking()
                        .Where(d => d.Cuenta == numInt)
                        .OrderBy(d => d.Nombre)
                        .ToListAsync();
                    foreach (var d in rows)
                    {
                        string loca = "";
                        var loc = await db.Localidades.AsNoTracking().FirstOrDefaultAsync(x => x.Numero == d.Locali);
                        if (loc != null)
                            loca = loc.Nombre ?? "";
                        lista.Add(new CuentaABMDomicilioItemDTO
                        {
                            NUMERO = d.Numero,
                            CUENTA = d.Cuenta,
                            NOMBRE = d.Nombre ?? "",
                            LOCALI = d.Locali,
                            LOCALI_NOMBRE = loca,
                            TRANSP = d.Transp,
                            CODPOS = d.Codpos ?? "",
                            DOMICI = d.Domici ?? "",
                            BARRIO = d.Barrio ?? "",
                            TELEFO = d.Telefo ?? "",
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged, and addresses already added before the failure are still
                // returned.
                MyLogger.logger.Error(ex, "Error en ObtenerDomiciliosCuentaABMAsync");
            }
            return lista;
        }

        /// <summary>
        /// Updates an existing address when item.NUMERO is positive, or inserts a new one
        /// otherwise. Alias, input and account checks run in that order, each returning a failed
        /// response. DOMICI is the only text field that must be filled.
        /// </summary>
        public async Task<CuentaABMResponseDTO> GrabarDomicilioCuentaABMAsync(int numInt, CuentaABMDomicilioItemDTO item)
        {
            CuentaABMResponseDTO response = new CuentaABMResponseDTO();
            string? alias = TryGetAliasFromJwt();
            if (string.IsNullOrEmpty(alias))
            {
                response.Success = false;
                response.Error = CreateUnauthorizedError("No se pudo identificar la empresa.");
                return response;
            }
            if (numInt <= 0 || item == null || string.IsNullOrWhiteSpace(item.DOMICI))
            {
                response.Success = false;
                response.Error = CreateParameterError("Datos de domicilio incompletos.");
                return response;
            }
            try
            {
                SabioDbContext.SabioDbContext db = _sabioDbContextFactory.CreateDbContext(alias);
                await using (db)
                {
                    bool existeCuenta = await db.Cuentas.AsNoTracking().AnyAsync(c => c.Numint == numInt);
                    if (!existeCuenta)
                    {
                        response.Success = false;
                        response.Error = CreateNotFoundError("No se encontró la cuenta.");
                        return response;
                    }
                    if (item.NUMERO > 0)
                    {
                        // Matching on both Numero and Cuenta means an address number that belongs
                        // to another account is reported as not found.
                        var dom = await db.Domicilios.FirstOrDefaultAsync(d => d.Numero == item.NUMERO && d.Cuenta == numInt);
                        if (dom == null)
                        {
                            response.Success = false;
                            response.Error = CreateNotFoundError("No se encontró el domicilio.");
                            return response;
                        }
                        dom.Nombre = item.NOMBRE;
                        dom.Domici = item.DOMICI;
                        dom.Barrio = item.BARRIO;
                        // A LOCALI of 0 or less keeps the stored locality, while the text fields
                        // are overwritten as sent, including with null. The transport is never
                        // changed on update.
                        dom.Locali = item.LOCALI > 0 ? item.LOCALI : dom.Locali;
                        dom.Codpos = item.CODPOS;
                        dom.Telefo = item.TELEFO;
                        response.Success = true;
                        response.Mensaje = "Domicilio guardado.";
                        await db.SaveChangesAsync();
                    }
                    else
                    {
                        // Every new address needs a transport. When none can be resolved, the
                        // insert is refused before a number is allocated.
                        var transp = await ResolverTranspDomicilioAsync(db, numInt);
                        if (transp <= 0)
                        {
                            response.Success = false;
                            response.Error = CreateParameterError("No hay un transporte para asociar el domicilio. Cargá uno en el maestro de transportes.");
                            return response;
                        }
                        int nuevoNumero = await ObtenerProximoNumeroDomicilioAsync(db);
                        db.Domicilios.Add(new DomiciliosModel
                        {
                            Numero = nuevoNumero,
                            Cuenta = numInt,
                            Nombre = item.NOMBRE,
                            Domici = item.DOMICI,
                            Barrio = item.BARRIO,
                            Locali = item.LOCALI > 0 ? item.LOCALI : 1,
                            Codpos = item.CODPOS,
                            Telefo = item.TELEFO,
                            Transp = transp
                        });
                        await db.SaveChangesAsync();
                        // The log is written only after SaveChangesAsync succeeds, so a failed
                        // insert leaves no log entry.
                        await RegistrarLogHijoCuentaAsync(db, numInt, null,
                            item.NUMERO > 0
                                ? $"Se modificó el domicilio {item.DOMICI} de la cuenta {numInt}."
                                : $"Se agregó el domicilio {item.DOMICI} a la cuenta {numInt}.");
                        response.Success = true;
                        response.Mensaje = "Domicilio guardado.";
                    }
                }
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error en GrabarDomicilioCuentaABMAsync");
                response.Success = false;
                response.Error = CreateGenericError("No se pudo guardar el domicilio.", ex);
                // The generic error built from the exception is passed to
                // CompletarMensajeRespuesta before it is returned.
                CompletarMensajeRespuesta(response);
                return response;
            }
            return response;
        }
    }
}
