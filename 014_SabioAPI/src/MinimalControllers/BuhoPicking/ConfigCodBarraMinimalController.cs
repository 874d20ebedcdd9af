/*
 * Registers a GET endpoint that reads the barcode configuration from the injected service, with
 * the same 200 or 400 mapping as the provisioning endpoint.
 */
using Microsoft.AspNetCore.Mvc;
using SabioAPI.Interfaces;

namespace SabioAPI.MinimalControllers.BuhoPicking
{
    public static class ConfigCodBarraMinimalController
    {
        public static void Map(WebApplication app)
        {
           app.MapGet("/codbar/get",
                   [Microsoft.AspNetCore.Authorization.Authorize(
                        AuthenticationSchemes = "Bearer",
                        Roles = "Interno,Cliente,Vendedor")]
                async ([FromServices] IBarcodesConfigService _barcodesConfigService) =>

                {
                    var response = await _barcodesConfigService.ObtenerConfigDeCodBarAsync();

                    return response.Success ? Results.Ok(response)
                                           : Results.BadRequest(response.Error);

                });

        }


    }
}
