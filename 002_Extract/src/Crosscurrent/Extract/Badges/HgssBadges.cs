namespace Crosscurrent.Extract.Badges;

public static class HgssBadges
{
    public static (int, int, byte[])[] Johto(string romPath) => throw new NotImplementedException();
}
