/*
 * Handles the POST login route. It first refuses a request whose user key, or user-plus-address
 * key, has too many recent 401 failures. Otherwise it calls the login service, updates the failure
 * counters, reports the outcome to the activity register and picks the HTTP status. The counters
 * live in one static dictionary shared by every request in the process.
 */
using Microsoft.AspNetCore.Mvc;
using SabioAPI.Interfaces;
using SabioAPI.MinimalControllers.CRM;
using SabioAPI.Services.TiendaActividad;

//Minimal controllers names. Use them like this "LoginMinimal"
namespace SabioAPI.MinimalControllers
{
    public class LoginMinimalController
    {
        public static void Map(WebApplication app)
        {
            #region controladors
            //LOGIN
            //Logs in a user with email and password
            app.MapPost("/cuenta/login", async ([FromBody] QuataTia.DTOs.Login.LoginDTO dto, ILoginService loginService,
                HttpContext http, [FromServices] ITiendaActividadRegistro tienda) =>
            {
                var ip = LandingDiagnosticoMinimalController.IpCliente(http);
                // This check runs before LoginModerno, so a blocked request never reaches the
                // login service or the activity register; it gets a 429 with the Rechazo body.
                if (LimiteDeLogin.Bloqueado(dto, ip))
                    return Results.Json(LimiteDeLogin.Rechazo(), statusCode: StatusCodes.Status429TooManyRequests);

                var response = await loginService.LoginModerno(dto);
                LimiteDeLogin.Anotar(dto, ip, response);
                RegistrarEnLaTienda(dto, response, http, tienda);
                // A failed response that still carries StringStatusMessage is returned as 200;
                // only failures without that message become 400.
                if (response.Success || !string.IsNullOrEmpty(response.StringStatusMessage)) return Results.Ok(response);
                return Results.BadRequest(response);
            });
            #endregion
        }

        private static void RegistrarEnLaTienda(QuataTia.DTOs.Login.LoginDTO dto,
            QuataTia.DTOs.Login.AuthenticationResponseDTO response, HttpContext http, ITiendaActividadRegistro tienda)
        {
            // A success is recorded only with a token and a positive userId, and a failure only
            // without StringStatusMessage; any other outcome records nothing. The failure reason
            // is Detail when it is non-empty, otherwise ErrorTitle, which may be null.
            if (dto.TIPOUSUARIO is not (1 or 2) || string.IsNullOrWhiteSpace(dto.ALIAS)) return;

            if (response.Success && !string.IsNullOrEmpty(response.Token) && response.userId > 0)
                tienda.RegistrarIngreso(http, dto.ALIAS, (short)dto.TIPOUSUARIO, response.userId);
            else if (!response.Success && string.IsNullOrEmpty(response.StringStatusMessage))
                tienda.RegistrarFallido(http, dto.ALIAS, (short)dto.TIPOUSUARIO, dto.NOMBRE,
                    response.Error?.Detail is { Length: > 0 } d ? d : response.Error?.ErrorTitle);
        }

        // Alineado con el portal: el login de clientes permite diez intentos por usuario y dirección.
        // Los fallidos vencen solos; una clave correcta borra rápido solo esa combinación exacta.
        private static class LimiteDeLogin
        {
            private const int TopePorUsuarioEIp = 10;
            /// <summary>
            /// This second cap counts failures for the same user key across all addresses.
            /// </summary>
            private const int TopePorUsuario = 50;
            /// <summary>
            /// The window starts at the first counted failure, not the last. For example, ten
            /// failures between 10:00 and 10:14 block the key until 10:15; after that the entry
            /// reads as expired and the next failure restarts the count at 1.
            /// </summary>
            private static readonly TimeSpan Ventana = TimeSpan.FromMinutes(15);
            private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, (int Intentos, DateTime Desde)> Cuentas = new();

            public static bool Bloqueado(QuataTia.DTOs.Login.LoginDTO dto, string ip)
                => Rechazos(Usuario(dto) + "|" + ip) >= TopePorUsuarioEIp || Rechazos(Usuario(dto)) >= TopePorUsuario;

            public static void Anotar(QuataTia.DTOs.Login.LoginDTO dto, string ip,
                QuataTia.DTOs.Login.AuthenticationResponseDTO response)
            {
                // Only a 401 error is counted, and other errors leave both keys untouched. A
                // success removes only the address-specific key, so the per-user total still runs
                // until its window ends.
                if (response.Error?.StatusCode == StatusCodes.Status401Unauthorized)
                {
                    Sumar(Usuario(dto) + "|" + ip);
                    Sumar(Usuario(dto));
                }
                else if (response.Success)
                    Cuentas.TryRemove(Usuario(dto) + "|" + ip, out _);
            }

            public static QuataTia.DTOs.Login.AuthenticationResponseDTO Rechazo() => new()
            {
                Success = false,
                Error = new QuataTia.DTOs.DTOModels.ErrorModelDTO
                {
                    StatusCode = StatusCodes.Status429TooManyRequests,
                    ErrorTitle = "https://httpstatuses.com/429",
                    Detail = "Demasiados intentos con datos incorrectos. Esperá 15 minutos o recuperá tu clave."
                }
            };

            /// <summary>
            /// For example, alias " Ana ", type 1 and a null NOMBRE give "ana|1|". Trimming and
            /// lowercasing make case and spacing variants share one count.
            /// </summary>
            private static string Usuario(QuataTia.DTOs.Login.LoginDTO dto)
                => $"{dto.ALIAS?.Trim().ToLowerInvariant()}|{dto.TIPOUSUARIO}|{dto.NOMBRE?.Trim().ToLowerInvariant()}";

            /// <summary>
            /// A missing or expired entry reads as 0; an expired entry stays stored until Sumar
            /// prunes or resets it.
            /// </summary>
            private static int Rechazos(string clave)
                => Cuentas.TryGetValue(clave, out var c) && DateTime.UtcNow - c.Desde < Ventana ? c.Intentos : 0;

            private static void Sumar(string clave)
            {
                var ahora = DateTime.UtcNow;
                // Pruning starts only above 20000 entries and drops only expired ones, so fresh
                // entries can keep the dictionary above that size.
                if (Cuentas.Count > 20000)
                    foreach (var (k, v) in Cuentas)
                        if (ahora - v.Desde >= Ventana) Cuentas.TryRemove(k, out _);
                Cuentas.AddOrUpdate(clave, (1, ahora),
                    (_, c) => ahora - c.Desde < Ventana ? (c.Intentos + 1, c.Desde) : (1, ahora));
            }
        }
    }
}
