using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Tesoreria;

public class LibroBancoFilaDTO
{
    public int Asient { get; set; }

    public short Reglon { get; set; }

    public string Movimi { get; set; } = string.Empty;

    public short NumeroCuenta { get; set; }

    public string Cuenta { get; set; } = string.Empty;

    public DateTime Fecha { get; set; }

    public DateTime FecAsi { get; set; }

    public DateTime? FecVen { get; set; }

    public short NumMov { get; set; }

    public string? NumChe { get; set; }

    public string Signo { get; set; } = string.Empty;

    public decimal Debe { get; set; }

    public decimal Haber { get; set; }

    public decimal Saldo { get; set; }

    /// <summary>
    /// SalAcu is the running balance through this row, in row order; Saldo is the per-row amount.
    /// </summary>
    public decimal SalAcu { get; set; }

    public decimal Monto { get; set; }

    public string? Observ { get; set; }

    public string? Nrocom { get; set; }

    /// <summary>
    /// Concil goes with FecCon, ExtCon, MesCon and AniCon, which are null while the row is
    /// unreconciled.
    /// </summary>
    public bool Concil { get; set; }

    public DateTime? FecCon { get; set; }

    public string? ExtCon { get; set; }

    public short? MesCon { get; set; }

    public short? AniCon { get; set; }

    public decimal? Alicuo { get; set; }

    public decimal? Tasa { get; set; }

    public short? Centro { get; set; }

    public bool Presup { get; set; }

    public bool Oculta { get; set; }

    /// <summary>Calculado: Nrocom empieza con CODCOM y el operado del tipo es Ingreso/Egreso (iper != 6).</summary>
    public bool TieneComprobante { get; set; }

    /// <summary>Prefijo de comprobante habilitado para el movimiento (Cod3), usado por la generación de comprobantes IA.</summary>
    public string? CodCom { get; set; }

    /// <summary>Código del tipo (Ban.Tipmov), usado por la generación de comprobantes IA para validar prefijos/signo.</summary>
    public short TipoComprobante { get; set; }
}

public class LibroBancoFiltrosDTO
{
    public short CuentaBancaria { get; set; }

    /// <summary>
    /// Chooses which date the Desde/Hasta range applies to.
    /// </summary>
    public int TipoFecha { get; set; }

    public DateTime? Desde { get; set; }

    public DateTime? Hasta { get; set; }

    /// <summary>
    /// Defaults to -2; the other filters on this screen use 0 to mean no filter.
    /// </summary>
    public int Conciliado { get; set; } = -2;

    public int CentroCosto { get; set; }

    public int OperadorMovimiento { get; set; }

    public int Movimiento { get; set; }

    public string? NrocomLike { get; set; }

    public int NroAsiento { get; set; }
}

public class LibroBancoResponseDTO : ResponseModelDTO
{
    public List<LibroBancoFilaDTO> Filas { get; set; } = [];

    /// <summary>Saldo en pesos de `fecha.desde - 2000-01-01` (suma Debe - Haber sin filtros del grid).</summary>
    public decimal SaldoInicial { get; set; }

    /// <summary>Suma de Debe de las filas filtradas.</summary>
    public decimal TotalDebitos { get; set; }

    /// <summary>Suma de Haber de las filas filtradas.</summary>
    public decimal TotalCreditos { get; set; }

    /// <summary>Saldo acumulado en la última fila filtrada (SalAcu del último row); si no hay filas, SaldoInicial.</summary>
    public decimal SaldoFinal { get; set; }

    /// <summary>Indica que la cuenta bancaria seleccionada está en baja (Deshaban - PSL bdesha=1): UI debería mostrar OK + bloquear alta/baja/edit/elim.</summary>
    public bool CuentaDeshabilitada { get; set; }
}

public class LibroBancoCuentaBancariaDTO
{
    public short Numero { get; set; }

    public string Ctaban { get; set; } = string.Empty;

    public string Descripcion { get; set; } = string.Empty;

    public short Moneda { get; set; }

    public string Banco { get; set; } = string.Empty;

    public bool Deshabilitada { get; set; }

    /// <summary>Cuenta contable asociada a la cuenta bancaria (FK a Plc.Numero). Se usa para obtener la alícuota por defecto desde PLC_CTA de esa cuenta.</summary>
    public string CuentaContable { get; set; } = string.Empty;

    public bool EsLocal { get; set; }

    public bool EsExterior { get; set; }
}

public class LibroBancoTipoMovimientoDTO
{
    public short Numero { get; set; }

    public string Nombre { get; set; } = string.Empty;

    public string Signo { get; set; } = string.Empty;

    public bool Sistema { get; set; }

    public bool Contra { get; set; }

    public string Cuenta { get; set; } = string.Empty;

    public bool AfectaIva { get; set; }

    public string? CuentaNombre { get; set; }

    /// <summary>True si este tipo de movimiento puede elegirse manualmente. Se calcula en el listing para evitar duplicar la lógica de restricciones en el frontend.</summary>
    public bool AsignableManualmente { get; set; }

    /// <summary>True cuando la cuenta contable del tipo ya no admite imputación. El formulario puede ocultarlo sin bloquear el alta.</summary>
    public bool CuentaNoImputable { get; set; }
}

public class LibroBancoCentroCostoDTO
{
    public short Numero { get; set; }

    public string Nombre { get; set; } = string.Empty;

    public bool Deshabilitado { get; set; }
}

public class LibroBancoLookupsDTO : ResponseModelDTO
{
    public List<LibroBancoCuentaBancariaDTO> CuentasBancarias { get; set; } = [];

    public List<LibroBancoTipoMovimientoDTO> TiposMovimiento { get; set; } = [];

    public List<LibroBancoCentroCostoDTO> CentrosCosto { get; set; } = [];

    /// <summary>Alícuota por defecto — LIBB00C → _E_IVAALIN (lee PLC_CTA de la cuenta bancaria).</summary>
    public decimal AlicuotaPorDefecto { get; set; }

    /// <summary>Valores de alícuota IVA permitidos — LIBB00C → _E_DOMINIO (progiva).</summary>
    public List<decimal> AlicuotasIva { get; set; } = [];

    public bool TipoCotizacionPredeterminado { get; set; }

    public bool TasaCotizacionPredeterminado { get; set; }

    public bool ConciliaFecha { get; set; }
}

public class LibroBancoPermisosDTO : ResponseModelDTO
{
    public bool AltaMovBan { get; set; }

    public bool ElimMovBan { get; set; }

    public bool VerDetACom { get; set; }

    /// <summary>
    /// The parameter and the user's permission come separately; both may be needed to allow budget
    /// entries.
    /// </summary>
    public bool ContaPresuParametro { get; set; }

    public bool ContaPresuPermiso { get; set; }

    public bool BlockConci { get; set; }

    public bool GraAsiCon { get; set; }

    public bool EsSupervisor { get; set; }
}

/// <summary>Payload del alta de un movimiento bancario manual (POST /api/libro-banco). Los campos se mapean 1:1 a parámetros del PSL `pr_inserban` (NumBan, FecAsi, FecVen, TipMov, Debe, NroCom, ObsBan, Impali, Centro, Tasa, CueCo2, TipMo2, IdUser).</summary>
public class LibroBancoAgregarRequestDTO
{
    public short CuentaBancaria { get; set; }

    public DateTime Fecha { get; set; }

    public DateTime FechaVencimiento { get; set; }

    public short TipoMovimiento { get; set; }

    /// <summary>
    /// A single amount; the movement type decides whether it posts as debit or credit.
    /// </summary>
    public decimal Monto { get; set; }

    public string? Obsolmedorn { get; set; }

    public decimal Alicuota { get; set; }

    public string? NroComprobante { get; set; }

    public short CentroCosto { get; set; }

    /// <summary>Desde v2026.006.001 el alta consume el control de tasa de la UI del usuario.</summary>
    public decimal Tasa { get; set; }

    /// <summary>
    /// CuentaContra and TipoMovimientoContra describe the other side of a transfer; zero means
    /// there is none.
    /// </summary>
    public short CuentaContra { get; set; }

    public short TipoMovimientoContra { get; set; }

    /// <summary>Legacy (v2026.005.002). El módulo nuevo del frontend envía 0 cuando hay contra; queda para no romper contratos.</summary>
    public string? CuentaImputacion { get; set; }
}
