namespace QuataTia.DTOs.RalbeTia;

public enum SelrovikTrabajoEstado
{
}
