namespace Crosscurrent.Extract.UltraSun;

public static class CodeBin
{
    public sealed class CryTable(byte[] code)
    {
        public int? Find(int species, int form) => throw new NotImplementedException();
        public uint[] Row(int row) => throw new NotImplementedException();
    }
}
