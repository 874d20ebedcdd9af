namespace QuataTia.DTOs.Cuentas.ABM;

public class CuentaABMInscripcionAfipDTO
{
}
