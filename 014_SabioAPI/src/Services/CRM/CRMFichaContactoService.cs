using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Extensions;
using SabioAPI.Interfaces.CRM;
using QuataTia.DTOs.CRM;
using SabioDbContext;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace SabioAPI.Services.CRM
{
    /// <summary>
    /// Ficha de un contacto: datos propios y las empresas asociadas, indicando si
    /// alguna tiene agendamiento.
    /// </summary>
    public partial class CRMFichaContactoService : ServiceErrorBase, ICRMFichaContactoService
    {
        private readonly ISabioDbContextFactory _dbContextFactory;
        private readonly IHttpContextAccessor _httpContextAccessor;

        private const int EmpresaIndefinidaId = 9999;
        private const string NombreTipoContacto = "Contacto";

        // Código de artículo: "ERP<puestos>P...". Ej.: "ERP10PS1P".
        private static readonly Regex TopePuestos = new Regex(@"ERP(\d+)P", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        // Alias de punto de venta: el texto entre paréntesis.
        private static readonly Regex AliasSucursal = new Regex(@"\(([^)]+)\)", RegexOptions.Compiled);

        public CRMFichaContactoService(ISabioDbContextFactory dbContextFactory, IHttpContextAccessor httpContextAccessor)
        {
            _dbContextFactory = dbContextFactory;
            _httpContextAccessor = httpContextAccessor;
        }

        public async Task<FichaContactoDTO> ObtenerAsync(int contactoNumint, string? telefono)
        {
            var dto = new FichaContactoDTO { ContactoNumint = contactoNumint, Telefono = telefono };

            string? alias = _httpContextAccessor.HttpContext?.User.GetAlias();
            // With no tenant alias, or with neither an id nor a phone, the empty card is returned
            // without touching the database.
            if (string.IsNullOrEmpty(alias) || (contactoNumint <= 0 && string.IsNullOrWhiteSpace(telefono)))
                return dto;

            // The context is created per tenant alias and disposed when the method ends.
            using var db = _dbContextFactory.CreateDbContext(alias);

            // 1) Persona: nombre y, si no vino por parámetro, telefono.
            bool esCuentaPropia = false;
            if (contactoNumint > 0)
            {
                var persona = await db.Cuentas.AsNoTracking()
                    .Where(c => c.Numint == contactoNumint)
                    .Select(c => new { c.Nombre, c.Movil, c.Telefo, c.Tipo })
                    .FirstOrDefaultAsync();

                if (persona != null)
                {
                    dto.ContactoNombre = persona.Nombre ?? string.Empty;
                    // A phone passed as a parameter is kept. The stored Movil, then Telefo, is
                    // used only when none was given.
                    dto.Telefono ??= persona.Movil ?? persona.Telefo;
                    short tipoContacto = await ObtenerTipoContactoAsync(db);
                    // A tipoContacto of 0 means the "Contacto" type was not found. In that case no
                    // account is treated as the contact's own.
                    esCuentaPropia = tipoContacto != 0 && persona.Tipo != tipoContacto
                        && contactoNumint != EmpresaIndefinidaId;
                }
            }

            // 2) Empresas a mostrar. Siempre se busca también por teléfono, aunque el
            //    contacto ya se haya resuelto por su número interno.
            var candidatos = await ResolverEmpresasCandidatasAsync(db, contactoNumint, dto.Telefono);

            // Si este contacto es una cuenta propia, esa cuenta se muestra siempre.
            if (esCuentaPropia)
                candidatos[contactoNumint] = false;

            // This can still be reached empty when there is no own account and no candidate passed
            // the filter.
            if (candidatos.Count == 0)
                return dto;

            dto.Empresas = await ArmarEmpresasAsync(db, candidatos);

            // La cuenta propia, primero.
            if (esCuentaPropia)
            {
                var propia = dto.Empresas.FirstOrDefault(e => e.Numint == contactoNumint);
                if (propia != null)
                {
                    propia.EsLaCuenta = true;
                    // Only the own account moves to the front. The others keep the order returned
                    // by ArmarEmpresasAsync.
                    dto.Empresas = new List<FichaEmpresaDTO> { propia }
                        .Concat(dto.Empresas.Where(e => !ReferenceEquals(e, propia)))
                        .ToList();
                }
            }

            // Agendado is true if any listed empresa is agendada.
            dto.Agendado = dto.Empresas.Any(e => e.Agendada);
            return dto;
        }

        /// <summary>
        /// Resuelve las empresas candidatas: las cuentas con el mismo teléfono y las
        /// cuentas en las que figuran como contacto las personas encontradas. Una
        /// empresa queda si tiene equipos no internos o si el contacto figura en ella.
        /// Mapea cada numint a si el contacto figura como contacto de esa cuenta.
        /// </summary>
        private static async Task<Dictionary<int, bool>> ResolverEmpresasCandidatasAsync(
            SabioDbContext.SabioDbContext db, int contactoNumint, string? telefono)
        {
            var personas = new HashSet<int>();
            if (contactoNumint > 0) personas.Add(contactoNumint);

            var hub = new HashSet<int>();

            if (!string.IsNullOrWhiteSpace(telefono))
            {
                var variantes = VariantesTelefono(telefono);
                if (variantes.Count > 0)
                {
                    // El tipo "Contacto" se lee de la configuración del CRM, nunca en duro.
                    short tipoContacto = await ObtenerTipoContactoAsync(db);

                    // Every account with a phone is loaded into memory. The comparison works on
                    // digits only, which the database query cannot express.
                    var cuentasConTelefono = await db.Cuentas.AsNoTracking()
                        .Where(c => c.Numint != EmpresaIndefinidaId
                            && (c.Movil != null || c.Telefo != null))
                        .Select(c => new { c.Numint, c.Movil, c.Telefo, c.Tipo })
                        .ToListAsync();

                    foreach (var c in cuentasConTelefono)
                    {
                        if (!CoincideTelefono(c.Movil, c.Telefo, variantes)) continue;
                        personas.Add(c.Numint);
                        // Las cuentas de tipo "Contacto" son personas, no empresas.
                        if (tipoContacto != 0 && c.Tipo == tipoContacto) continue;
                        hub.Add(c.Numint);
                    }
                }
            }

            // Cuentas en las que figura como contacto alguna de las personas encontradas.
            var personasList = personas.ToList();
            // The query is skipped for an empty list instead of sending an empty Contains.
            var propiedadIdsPersonas = personasList.Count == 0
                ? new List<int>()
                : await db.Crm_Contactos.AsNoTracking()
                    .Where(c => personasList.Contains(c.Contacto)
                        && c.Cuenta != c.Contacto && c.Cuenta != EmpresaIndefinidaId)
                    .Select(c => c.Cuenta)
                    .Distinct()
                    .ToListAsync();

            // Cuentas en las que figura como contacto la persona del evento.
            var propiedadIdsPropias = contactoNumint <= 0
                ? new List<int>()
                : await db.Crm_Contactos.AsNoTracking()
                    .Where(c => c.Contacto == contactoNumint
                        && c.Cuenta != c.Contacto && c.Cuenta != EmpresaIndefinidaId)
                    .Select(c => c.Cuenta)
                    .ToListAsync();

            var propias = propiedadIdsPropias.ToHashSet();

            // The event's own numint is always excluded here. It is added back only by the caller,
            // when it is a non-"Contacto" account.
            var posibles = propiedadIdsPersonas.Concat(hub)
                .Where(id => id > 0 && id != EmpresaIndefinidaId && id != contactoNumint)
                .Distinct()
                .ToList();

            if (posibles.Count == 0)
                return new Dictionary<int, bool>();

            // Cuentas con al menos un equipo no interno.
            var hubIds = await (from ev in db.Crm_Equipos_Events.AsNoTracking()
                                join eq in db.Crm_Equipos.AsNoTracking()
                                    on ev.Equipo_Id equals eq.Id
                                where eq.Intern != 1
                                      && posibles.Contains(ev.Cuenta)
                                select ev.Cuenta)
                .Distinct().ToListAsync();

            var hubIdSet = hubIds.ToHashSet();

            // An account stays only if it has a non-internal equipo or lists the contact. The
            // value is true just in the second case.
            return posibles
                .Where(id => hubIdSet.Contains(id) || propias.Contains(id))
                .ToDictionary(id => id, id => propias.Contains(id));
        }

        /// <summary>
        /// Cupo de una lista de líneas: sucursales (las de las líneas "SUC" más una si hay
        /// alguna otra línea con tope) y puestos (tope por cantidad de cada línea).
        /// </summary>
        private static (int Sucursales, int Puestos) CalcularCupo(
            IEnumerable<(string? Codart, string? Concep, decimal? Cantid)> lineas, List<(int, string)> sucursales)
        {
            int puestos = 0;
            int sucursalesSuc = 0;
            bool hayOtraLinea = false;
            foreach (var linea in lineas)
            {
                // Lines without an "ERP<n>P" code add neither puestos nor sucursales.
                int tope = LeerTopePuestos(linea.Codart);
                if (tope > 0)
                {
                    // A null quantity counts as 1, and a quantity below 1 is raised to 1.
                    // Math.Round uses banker's rounding, so 2.5 gives 2. For example, tope 10 with
                    // Cantid 2.4 adds 20 puestos.
                    int cantidad = (int)Math.Max(1m, Math.Round(linea.Cantid ?? 1m));
                    puestos += tope * cantidad;
                    if ((linea.Codart ?? "").Contains("SUC", StringComparison.OrdinalIgnoreCase))
                        sucursalesSuc += cantidad;
                    else
                        hayOtraLinea = true;
                }
            }
            // Any number of non-"SUC" lines add a single sucursal. For example, a "SUC" line with
            // quantity 2 plus two other capped lines gives 3 sucursales.
            return ((hayOtraLinea ? 1 : 0) + sucursalesSuc, puestos);
        }

        /// <summary>
        /// Todas las variantes de un teléfono para comparar contra Movil/Telefo: los
        /// dígitos tal cual, sin código de país y sin el 0 de la marcación
        /// local. Un teléfono más corto que 8 dígitos no identifica a nadie (evita
        /// que un «0» suelto matchee números que lo contienen).
        /// </summary>
        private static List<string> VariantesTelefono(string telefono)
        {
            string dig = SoloDigitos(telefono);
            // Fewer than 8 digits gives no variants, so the caller skips the phone search
            // entirely.
            if (dig.Length < 8) return new List<string>();

            var variantes = new List<string> { dig };

            string sinPais = dig;
            // "549" is checked before "54" because it also starts with "54". Stripping happens
            // only above 10 digits. For example, "5491123456789" becomes "1123456789", and
            // "541123456789" becomes "1123456789".
            if (dig.StartsWith("549") && dig.Length > 10) sinPais = dig[3..];
            else if (dig.StartsWith("54") && dig.Length > 10) sinPais = dig[2..];
            variantes.Add(sinPais);

            // The leading 0 is dropped only when more than 9 digits remain. For example,
            // "01123456789" adds "1123456789". This way a short local number never loses its first
            // digit.
            if (sinPais.StartsWith('0') && sinPais.Length > 9)
                variantes.Add(sinPais[1..]);

            // Both prefix cuts can leave a short string. Those are filtered out, and duplicates
            // appear when nothing was stripped.
            return variantes.Where(v => v.Length >= 8).Distinct().ToList();
        }

        private static string SoloDigitos(string? texto) =>
            new string((texto ?? "").Where(char.IsDigit).ToArray());

        /// <summary>El teléfono del contacto coincide con Movil o Telefo.</summary>
        private static bool CoincideTelefono(string? movil, string? telefo, List<string> variantes)
        {
            string movilDig = SoloDigitos(movil);
            string telefoDig = SoloDigitos(telefo);
            // The match is by substring, so a stored number with extra digits such as a country
            // code still matches a shorter variant.
            return variantes.Any(v => movilDig.Contains(v) || telefoDig.Contains(v));
        }

        /// <summary>
        /// Tipo de cuenta "Contacto", leído de la configuración del CRM: así el CRM
        /// decide, sin tocar código. Si no hay coincidencia devuelve 0.
        /// </summary>
        private static async Task<short> ObtenerTipoContactoAsync(SabioDbContext.SabioDbContext db)
        {
            var cfg = await db.Tipocuenta.AsNoTracking()
                .Select(t => new { t.Numero, t.Nombre })
                .ToListAsync();
            // If several types share the name, the first one read wins.
            var tipoContacto = cfg.FirstOrDefault(
                t => string.Equals((t.Nombre ?? "").Trim(), NombreTipoContacto, StringComparison.OrdinalIgnoreCase));
            return tipoContacto?.Numero ?? 0;
        }

        private static int LeerTopePuestos(string? codart)
        {
            if (string.IsNullOrWhiteSpace(codart)) return 0;
            var m = TopePuestos.Match(codart);
            // A digit group too large for int fails TryParse and counts as no cap.
            return m.Success && int.TryParse(m.Groups[1].Value, out int n) ? n : 0;
        }
    }
}
