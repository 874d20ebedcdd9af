namespace QuataTia.DTOs.Login;

public enum MfaPendingTipo
{
}
