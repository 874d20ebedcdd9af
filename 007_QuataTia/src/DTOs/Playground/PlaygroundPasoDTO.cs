namespace QuataTia.DTOs.Playground;

public class PlaygroundPasoDTO
{
}
