/*
 * Holds the launcher's news entries and shows the selected one in a reader pane. A release adds a
 * patch-notes entry at index 0, posts replace all other entries, and each change rebinds the list
 * and selects the first entry, which fills the reader through the selection handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Media;

namespace Crosscurrent.Launcher;

public partial class NewsPage : UserControl
{
    private readonly List<NewsItem> items = new();

    public NewsPage()
    {
        InitializeComponent();
        Refill();
    }

    /// <summary>
    /// Each notes line is trimmed, blank lines are dropped, and each remaining line gets a bullet,
    /// with a blank line between bullets.
    /// </summary>
    public void SetRelease(Manifest m)
        => Set(0, new NewsItem(string.IsNullOrWhiteSpace(m.Title) ? "v" + m.Version : "v" + m.Version + " — " + m.Title,
            m.Date ?? "", "PATCH NOTES", string.Join("\n\n", (m.Notes ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(l => "•  " + l))));

    public void SetPosts(IEnumerable<NewsItem> posts)
    {
        items.RemoveAll(i => i.Tag != "PATCH NOTES");
        items.AddRange(posts);
        Refill();
    }

    private void Set(int index, NewsItem item)
    {
        // Removing by tag first keeps at most one patch-notes entry.
        items.RemoveAll(i => i.Tag == item.Tag);
        items.Insert(index, item);
        Refill();
    }

    private void Refill()
    {
        List.ItemsSource = items.ToList();
        Empty.IsVisible = items.Count == 0;
        Reader.IsVisible = items.Count > 0;
        if (items.Count > 0)
        {
            List.SelectedIndex = 0;
        }
    }

    private void OnSelect(object? s, SelectionChangedEventArgs e)
    {
        if (List.SelectedItem is not NewsItem it)
        {
            return;
        }

        ReaderTagText.Text = it.Tag;
        ReaderTitle.Text = it.Title;
        ReaderDate.Text = it.Date;
        ReaderBody.Text = it.Body;
        Reader.Offset = new Avalonia.Vector(0, 0);
        var tr = Motion.EnsureTranslateTransform(Reader);
        // Fades the reader in while sliding it from 14 units right; at p = 0.5 the offset is 7.
        Motion.Tween(Reader, 420, Motion.OutQuint, p =>
        {
            Reader.Opacity = p;
            tr.X = 14 * (1 - p);
        });
    }
}
