namespace Crosscurrent.Extract.UltraSun;

/// <summary>PNG output for images built top-down (badges, icons); hands on to the shared writer.</summary>
internal static class PngOut
{
    public static void Write(string path, int w, int h, byte[] rgba) => Png.Write(path, w, h, rgba, bottomUp: false);
}
