/*
 * Options holder carrying a single settable path string.
 */
namespace SabioAPI;

public class PathBaseOptions
{
    public string Path { get; set; }
}
