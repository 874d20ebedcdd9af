namespace QuataTia.DTOs.DTOModels
{
    /// <summary>
    /// Lo que tienen en común las respuestas (ResponseModelDTO y los records de Búho V2):
    /// el resultado y el error.
    /// </summary>
    public interface IResponseModelDTO
    {
        bool Success { get; set; }
        ErrorModelDTO? Error { get; set; }
    }
}
