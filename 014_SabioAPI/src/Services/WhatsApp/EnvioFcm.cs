namespace SabioAPI.Services.WhatsApp;

/*
 * El resultado de mandar un aviso.
 *
 *   Entregado     — FCM aceptó el aviso
 *   TokenVencido  — el token ya no sirve y hay que darlo de baja
 *   Detalle       — qué pasó, para el log y para el aviso
 */
public sealed record EnvioFcm(bool Entregado, bool TokenVencido, string Detalle);
