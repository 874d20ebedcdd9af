using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.CRM;

namespace SabioAPI.Services.CRM
{
    // partial: la fila de cada empresa de la ficha (CRMFichaContactoService.Empresas.cs).
    public partial class CRMFichaContactoService
    {
        /// <summary>
        /// Una fila por empresa candidata (numint → si el contacto está agendado en ella), por
        /// nombre: estado comercial (V_CRM_EQUIPOS), plan activo de DETPLANESFAC (total mensual,
        /// servicios, cupo contratado y próximo vencimiento), puestos y sucursales usados por sus
        /// equipos no internos, su último acceso y sus accesos remotos.
        /// EnEmpresasAdmin queda en false: ninguna tabla ni consulta del árbol da Empresas_Admin.
        /// </summary>
        private static async Task<List<FichaEmpresaDTO>> ArmarEmpresasAsync(SabioDbContext.SabioDbContext db, Dictionary<int, bool> candidatos)
        {
            var ids = candidatos.Keys.ToList();
            var cuentas = await db.Cuentas.AsNoTracking().Where(c => ids.Contains(c.Numint))
                .Select(c => new { c.Numint, c.Nombre, c.Cuit }).ToListAsync();
            var estados = await db.V_Crm_Equipos.AsNoTracking().Where(e => ids.Contains(e.Numint) && e.Nro_Estado != null)
                .Select(e => new { e.Numint, e.Nro_Estado, e.Estado_Comercial }).ToListAsync();
            // Los planes parados se excluyen con la regla "Parado IS NULL OR Parado == 0".
            var planes = await db.Detplanesfac.AsNoTracking().Where(d => ids.Contains(d.Ctacte) && (d.Parado == null || d.Parado == 0))
                .Select(d => new { d.Ctacte, d.Codart, d.Concep, d.Cantid, d.Monto, d.Fecven }).ToListAsync();
            var uso = await (from ev in db.Crm_Equipos_Events.AsNoTracking()
                             join eq in db.Crm_Equipos.AsNoTracking() on ev.Equipo_Id equals eq.Id
                             where eq.Intern != 1 && ids.Contains(ev.Cuenta)
                             select new { ev.Cuenta, ev.Equipo_Id, ev.Sucursal, ev.Fechahora, eq.Nombre }).ToListAsync();
            var remotos = await db.Crm_Documentos.AsNoTracking().Where(d => ids.Contains(d.Cuenta) && d.Nombre == "Accesos remotos.json")
                .Select(d => new { d.Cuenta, d.Data }).ToListAsync();

            var hoy = DateTime.Today;
            var empresas = new List<FichaEmpresaDTO>();
            foreach (var c in cuentas.OrderBy(c => (c.Nombre ?? "").Trim()))
            {
                var estado = estados.FirstOrDefault(e => e.Numint == c.Numint);
                var plan = planes.Where(p => p.Ctacte == c.Numint).ToList();
                var equipos = uso.Where(u => u.Cuenta == c.Numint).ToList();
                // Alias de cada sucursal usada: el texto entre paréntesis del nombre de un equipo suyo.
                var sucursales = equipos.GroupBy(u => u.Sucursal)
                    .Select(g => (g.Key, g.Select(u => AliasSucursal.Match(u.Nombre ?? "")).Where(m => m.Success).Select(m => m.Groups[1].Value.Trim()).FirstOrDefault() ?? ""))
                    .ToList();
                var (sucursalesContratadas, puestosContratados) = CalcularCupo(plan.Select(p => ((string?)p.Codart, (string?)p.Concep, p.Cantid)), sucursales);
                int puestos = equipos.Select(u => u.Equipo_Id).Distinct().Count();
                empresas.Add(new FichaEmpresaDTO
                {
                    Numint = c.Numint,
                    Nombre = (c.Nombre ?? "").Trim(),
                    Cuit = c.Cuit?.Trim(),
                    NroEstado = estado?.Nro_Estado ?? 0,
                    EstadoComercial = estado?.Estado_Comercial ?? "Sin Estado",
                    Agendada = candidatos[c.Numint],
                    TotalMensual = plan.Sum(p => (p.Cantid ?? 0m) * (p.Monto ?? 0m)),
                    ServiciosActivos = plan.Count,
                    SucursalesUsadas = sucursales.Count,
                    SucursalesContratadas = sucursalesContratadas,
                    PuestosActivos = puestos,
                    PuestosContratados = puestosContratados,
                    // Sin cupo contratado no hay exceso que marcar.
                    ExcedeSucursales = sucursalesContratadas > 0 && sucursales.Count > sucursalesContratadas,
                    ExcedePuestos = puestosContratados > 0 && puestos > puestosContratados,
                    ProximoVencimiento = plan.Where(p => p.Fecven >= hoy).Min(p => p.Fecven),
                    UltimoAcceso = equipos.Max(u => u.Fechahora),
                    Remotos = CrmAccesosRemotosParser.Parsear(remotos.FirstOrDefault(r => r.Cuenta == c.Numint)?.Data),
                });
            }
            return empresas;
        }
    }
}
