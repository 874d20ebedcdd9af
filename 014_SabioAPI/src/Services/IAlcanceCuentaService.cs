namespace SabioAPI.Services
{
    /// <summary>
    /// Alcance de cuenta de un usuario según <c>VEN.ALCANCE</c>/<c>ALCANCE2</c>/<c>CTACLI</c>
    /// (TOD/PRO/CLI): qué cuentas ve en los listados y clientes. Ortogonal a <c>NIVEL</c>.
    /// TOD = todas; CLI = una (su <c>CTACLI</c>); PRO = varias (<c>USUCUE</c>).
    /// </summary>
    public interface IAlcanceCuentaService
    {
        /// <summary>
        /// ¿El usuario logueado ve la cuenta dada por su ABM de permisos? TOD-ALL ve
        /// todas; con permiso pero sin CTACLI no ve nada (se niega sin consultar).
        /// Un usuario sin ABM ve todo. Es el punto único por el que pasa todo read de
        /// un cliente por id directo al DAO: si algún read milabm acepta un cliente
        /// por parámetro sin filtrar por este alcance, un POSTAL con ABM lo lee igual.
        /// No confundir con el ámbito de consumo (<c>canCallTool</c>): eso una tool,
        /// esto la información que devuelve.
        /// </summary>
        Task<bool> PuedeVerCuentaAsync(int cuenta, CancellationToken cancellationToken = default);

        /// <summary>Cuenta propia del usuario logueado, o null si no tiene.</summary>
        int? CuentaPropia();

        /// <summary>Vendedor del usuario logueado, o null si no hay.</summary>
        short? VendedorLogueado();
    }
}
