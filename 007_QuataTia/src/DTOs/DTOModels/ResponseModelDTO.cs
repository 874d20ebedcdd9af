/*
 * Base response shape: Success starts true and Error starts null until set.
 */
namespace QuataTia.DTOs.DTOModels
{
    public class ResponseModelDTO : IResponseModelDTO
    {
        public virtual bool Success { get; set; } = true;
        public virtual ErrorModelDTO? Error { get; set; }
    }
}
