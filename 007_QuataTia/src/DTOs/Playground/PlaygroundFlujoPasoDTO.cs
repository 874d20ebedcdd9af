namespace QuataTia.DTOs.Playground;

public class PlaygroundFlujoPasoDTO
{
}
