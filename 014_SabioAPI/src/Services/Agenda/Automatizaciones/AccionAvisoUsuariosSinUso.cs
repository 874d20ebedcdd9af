/*
 * Builds a notice listing users who can still log in but have created no receipts within a horizon
 * of days, returned as a table for the AccionAvisoListado base. ConsultarAsync loads the candidate
 * users and the distinct responsible numbers on receipts since the cutoff, then keeps the users
 * whose number is absent. It sorts supervisors first and adds a pluralized summary; the horizon
 * comes from the config or defaults to 60.
 */
using QuataTia.DTOs.Agenda;
using Microsoft.EntityFrameworkCore;

namespace SabioAPI.Services.Agenda.Automatizaciones
{
    /// <summary>
    /// Avisa qué usuarios siguen habilitados pero no generan comprobantes hace tiempo, para depurarlos.
    /// </summary>
    public sealed class AccionAvisoUsuariosSinUso : AccionAvisoListado
    {
        private const int DiasPorDefecto = 60;

        public AccionAvisoUsuariosSinUso(ISabioDbContextFactory dbFactory) : base(dbFactory) { }

        public override string Plantilla => "USRSINUSO";
        protected override string Nombre => "Usuarios con acceso sin uso";
        protected override string Descripcion => "Te avisa qué usuarios siguen habilitados pero no generan comprobantes hace tiempo, para revisar si deberían seguir entrando.";
        protected override string Icono => "user-x";
        protected override string[] Formularios => ["GestionUsuarios", "FrmUsuarios", "frmUsuarios", "FRMUSUARIOS"];
        protected override string NombrePantallas => "la gestión de usuarios";
        protected override string EtiquetaHorizonte => "Sin generar comprobantes hace (días)";

        protected override string Detalle(AutomatizacionConfigDTO config) =>
            $"Usuarios habilitados que no generaron comprobantes en los últimos {Dias(config)} días (quien sólo consulta también aparece)";

        /// <summary>
        /// A Horizonte of zero or below falls back to the default, so 0 gives 60 days and 30 gives
        /// 30.
        /// </summary>
        private static int Dias(AutomatizacionConfigDTO config) => config.Horizonte > 0 ? config.Horizonte : DiasPorDefecto;

        protected override async Task<AvisoListado> ConsultarAsync(string alias, AutomatizacionConfigDTO config, DateTime hoy, CancellationToken ct)
        {
            // Sin uso = habilitado y sin comprobantes desde el corte.
            await using var db = Db(alias);

            // Keeps rows whose Habili is not true (false or null) and whose Numero is above zero.
            var habilitados = await db.Usuarios.AsNoTracking()
                .Where(u => u.Habili != true && u.Numero > 0)
                .Select(u => new { u.Numero, u.Login, u.Nombre, u.Esroot })
                .ToListAsync(ct);

            // With a 60-day horizon, any receipt dated on or after hoy minus 60 days counts as
            // use. Any time part of hoy carries into the cutoff.
            var corte = hoy.AddDays(-Dias(config));
            // A hash set makes each user lookup below constant-time.
            var activos = (await db.V_Comprobantes_Base.AsNoTracking()
                .Where(v => v.Respon_Num != null && v.Fecha >= corte)
                .Select(v => v.Respon_Num!.Value)
                .Distinct()
                .ToListAsync(ct)).ToHashSet();

            // Supervisors come first because true sorts after false and the order is descending;
            // ties are ordered by login.
            var sinUso = habilitados
                .Where(u => !activos.Contains(u.Numero))
                .Select(u => new { u.Login, u.Nombre, Supervisor = u.Esroot == true })
                .OrderByDescending(u => u.Supervisor).ThenBy(u => u.Login)
                .ToList();

            var columnas = new List<AvisoColumna>
            {
                new("Usuario", AvisoTipoColumna.Texto),
                new("Nombre", AvisoTipoColumna.Texto),
                new("Supervisor", AvisoTipoColumna.Texto)
            };
            // Null logins or names become empty strings before trimming.
            var filas = sinUso.Select(u => new object[] { (u.Login ?? "").Trim(), (u.Nombre ?? "").Trim(), u.Supervisor ? "sí" : "no" }).ToList();
            var supervisores = sinUso.Count(u => u.Supervisor);
            // Three users including one supervisor give "3 usuarios habilitados sin uso (1
            // supervisor)". One user without supervisors gives "1 usuario habilitado sin uso".
            var resumen = $"{sinUso.Count} usuario{(sinUso.Count == 1 ? string.Empty : "s")} habilitado{(sinUso.Count == 1 ? string.Empty : "s")} sin uso"
                + (supervisores > 0 ? $" ({supervisores} supervisor{(supervisores == 1 ? string.Empty : "es")})" : string.Empty);

            return new AvisoListado(columnas, filas, resumen);
        }
    }
}
