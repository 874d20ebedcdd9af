// LICENCE CHECK STAND-IN: the key-code check of the licensed "alta por legajo" option. No key code and
// no way to validate one is given by any file, so this check refuses every code (nothing passes that
// the real check would not pass) and no key is made. See README (stand-ins).
namespace SabioAPI.Services;

/// <summary>
/// Validación del código de sistema (kodigo) de la empresa.
/// </summary>
public static class WsalkodService
{
	/// <summary>
	/// Si el código de sistema habilita el alta por legajo. Sin un validador del código, siempre false.
	/// </summary>
	public static bool EsKodigoPrgale(string? kodigo) => false;
}
