/*
 * Kinds of pending MFA step. None is zero, so a field left unset reads as None.
 */
namespace QuataTia.DTOs.Login;

public enum MfaPendingTipo
{
    None = 0,
    Enroll = 1,
    Verify = 2
}
