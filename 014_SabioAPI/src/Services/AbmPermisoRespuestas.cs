namespace SabioAPI.Services
{
    /// <summary>
    /// Respuestas JSON de las comprobaciones de permisos del ABM.
    /// </summary>
    public static class AbmPermisoRespuestas
    {
        /// <summary>
        /// The motivo is expected to come from AbmPermisoGuard; a null motivo means the caller
        /// should not build this response.
        /// </summary>
        public static IResult Prohibido(string motivo)
        {
            return Results.Json(new { success = false, message = motivo }, statusCode: 403);
        }

        public static IResult SinEmpresa()
        {
            return Results.Json(new { success = false, message = "No se identificó la empresa del usuario." }, statusCode: 401);
        }
    }
}
