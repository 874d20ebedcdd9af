namespace QuataTia.DTOs.Comprobantes;

// Solicita la validacion de la clave administrativa para un parametro del comprobante en edicion
public sealed record AutorizarClaveRequest(string Parametro, string Clave);

// Resultado de la validacion de la clave administrativa
public sealed record AutorizarClaveResponse(bool Valida, string? Mensaje);
