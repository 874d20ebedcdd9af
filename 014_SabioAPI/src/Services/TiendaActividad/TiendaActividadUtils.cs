/*
 * Copies a TiendaPedidoErroresBd row field by field into the per-order error DTO or the per-day
 * error DTO. Banco is trimmed along the way.
 */
using QuataTia.DTOs.TiendaActividad;
using QuataTia.DTOs.TiendaAgent;

namespace SabioAPI.Services.TiendaActividad;

internal static class TiendaActividadUtils
{
    /// <summary>
    /// Always returns true, whatever the data.
    /// </summary>
    internal static bool HayDatos() => true;

    /// <summary>
    /// Named arguments from Pendiente on keep each value on the right parameter. A null Banco stays
    /// null.
    /// </summary>
    internal static TiendaPedidoErroresFilaDTO MapErrorPedido(TiendaPedidoErroresBd b) =>
        new(b.Id, b.Fecha, b.Error, b.Alias, b.Sitio, b.Banco?.Trim(), b.NumeroCta, b.NombreCta, b.Personal,
            b.Pendiente, Email: b.Email, Contacto: b.Contacto, Instalacion: b.Instalacion, Materia: b.Materia, Origen: b.Origen,
            Cotdef: b.Cotdef, Cotiz: b.Cotiz, Natlig: b.Natlig, Natsab: b.Natsab,
            Obs: b.Obs, Xcot: b.Xcot, Pass: b.Pass, Casos: b.Casos,
            Referencia: b.Referencia, Empresa: b.Empresa, Personal2: b.Personal2, Renglones: b.Renglones, Casos2: b.Casos2, Obs2: b.Obs2, Xcot2: b.Xcot2,
            Cond1: b.Cond1, Cond2: b.Cond2, Contacto2: b.Contacto2,
            Email2: b.Email2, Nombre2: b.Nombre2, Renov: b.Renov,
            InstalM: b.InstalM, InstalO: b.InstalO, ZuckerMailno: b.ZuckerMailno, VezPvu2: b.VezPvu2);

    /// <summary>
    /// The arguments are positional, so their order must match the TiendaPedidoErroresDia
    /// constructor. Swapping two parameters of the same type would still compile but would put
    /// values in the wrong fields.
    /// </summary>
    internal static TiendaPedidoErroresDia MapErroresPedidoGlobal(TiendaPedidoErroresBd b) =>
        new(b.Id, b.Fecha, b.Error, b.Alias, b.Sitio, b.Banco?.Trim(), b.NumeroCta, b.NombreCta, b.Personal,
            b.Pendiente, b.Email, b.Contacto, b.Instalacion, b.Materia, b.Origen,
            b.Cotdef, b.Cotiz, b.Natlig, b.Natsab, b.Obs, b.Xcot, b.Pass, b.Casos,
            b.Referencia, b.Empresa, b.Personal2, b.Renglones, b.Casos2, b.Obs2, b.Xcot2,
            b.Cond1, b.Cond2, b.Contacto2, b.Email2, b.Nombre2, b.Renov,
            b.InstalM, b.InstalO, b.ZuckerMailno, b.VezPvu2);
}
