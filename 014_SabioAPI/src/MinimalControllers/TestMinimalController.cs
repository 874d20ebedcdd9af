/*
 * Registers GET /test for Bearer callers in the Interno role. It runs the test service and returns
 * the whole response with 200 on success, or only its error with 400.
 */
using Microsoft.AspNetCore.Authorization;
using SabioAPI.Interfaces;

namespace SabioAPI.MinimalControllers
{
    public class TestMinimalController
    {
        public static void Map(WebApplication app)
        {
            app.MapGet("/test", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] (ITestService testService) =>
            {
                var response = testService.RealizarTest();
                return response.Success
                    ? Results.Ok(response)
                    : Results.BadRequest(response.Error);
            });
        }
    }
}
