/*
 * Immutable news entry: title, date, tag and body, all strings.
 */
namespace Crosscurrent.Launcher;

public sealed record NewsItem(string Title, string Date, string Tag, string Body);
