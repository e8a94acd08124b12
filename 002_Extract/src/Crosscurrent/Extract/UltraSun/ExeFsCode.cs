namespace Crosscurrent.Extract.UltraSun;

public static class ExeFsCode
{
    public static byte[] Read(string romPath) => throw new NotImplementedException();
    public static byte[] Blz(byte[] data) => throw new NotImplementedException();
}
