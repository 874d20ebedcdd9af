/*
 * Marks a ResponseModelDTO as failed, sets its Error from the matching ServiceErrorBase factory
 * with the given message, and returns the same instance as its own type. A derived service can end
 * a method with a single return of one of these calls.
 */
using QuataTia.DTOs.DTOModels;

namespace SabioAPI.Services.Domain
{
    public abstract class TesoreriaBancosServiceBase : ServiceErrorBase
    {
        /// <summary>
        /// Generic T keeps the caller's concrete response type, so no cast is needed on return.
        /// </summary>
        protected static T FallarUnauthorized<T>(T response, string mensaje)
            where T : ResponseModelDTO
        {
            response.Success = false;
            response.Error = CreateUnauthorizedError(mensaje);
            return response;
        }

        protected static T FallarParametro<T>(T response, string mensaje)
            where T : ResponseModelDTO
        {
            response.Success = false;
            response.Error = CreateParameterError(mensaje);
            return response;
        }

        protected static T FallarNotFound<T>(T response, string mensaje)
            where T : ResponseModelDTO
        {
            response.Success = false;
            response.Error = CreateNotFoundError(mensaje);
            return response;
        }

        protected static T FallarGenerico<T>(T response, string mensaje)
            where T : ResponseModelDTO
        {
            response.Success = false;
            // Unlike the other helpers, this passes a null second argument and status code 500
            // explicitly.
            response.Error = CreateGenericError(mensaje, null, 500);
            return response;
        }
    }
}
