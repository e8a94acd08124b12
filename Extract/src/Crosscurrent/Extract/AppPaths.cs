namespace Crosscurrent.Extract;

/// <summary>Where Crosscurrent keeps its data: the user's application-data folder + Crosscurrent
/// (the game's AppData/Roaming/Crosscurrent is linked to it), with the extract cache below.</summary>
public static class AppPaths
{
    public static string Dir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "Crosscurrent");

    public static string CacheRoot => Path.Combine(Dir, "cache");

    public static string CacheDir(string game) => Path.Combine(CacheRoot, game);
}
