/*
 * Keeps a map from slot id to file path, starting from Sources.Load, and fills it from dropped
 * files, the file picker or a folder scan. Each path is checked with Sources.Identify off the UI
 * thread, and only matches are written back and saved. Slots whose file currently matches are held
 * in verdicts, and messages for slots that don't are held in problems. Render rebuilds every card
 * from these three maps and raises Changed each time. Extract runs the extractor for one
 * generation and keeps its progress in a Job keyed by id, so any redraw during the run rebuilds
 * the progress row from that job.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Crosscurrent.Extract;
using Crosscurrent.Extract.Roster;

namespace Crosscurrent.Launcher;

/// <summary>The drop zone and the source cards. Each card names its game and
/// lists the files to drop for it.</summary>
public partial class SourcesPage : UserControl
{
	/// <summary>
	/// Raised with a one-line message for the user after adds, misses, extraction results and
	/// roster failures.
	/// </summary>
	public event Action<string>? Notify;

	/// <summary>The sources changed — the page above should refresh its checks.</summary>
	public event Action? Changed;

	/// <summary>
	/// The same dictionary as paths, seen read-only, so readers see every later add.
	/// </summary>
	public IReadOnlyDictionary<string, string> Paths => paths;
	/// <summary>
	/// Saved back through Sources.Save after any add that matched at least one file.
	/// </summary>
	private readonly Dictionary<string, string> paths = Sources.Load();
	/// <summary>
	/// Starts empty, so until Refresh or Add runs, no slot counts as present even if a path was
	/// loaded.
	/// </summary>
	private readonly Dictionary<string, SourceResult> verdicts = new();
	/// <summary>
	/// Message per slot id, shown on its row instead of the slot's detail text; cleared when a file
	/// matches that slot.
	/// </summary>
	private readonly Dictionary<string, string> problems = new();

	public SourcesPage()
	{
		InitializeComponent();

		Zone.AddHandler(DragDrop.DragEnterEvent, (_, e) =>
		{
			e.DragEffects = DragDropEffects.Copy;
			DropZone.Opacity = 1;
		});
		// Copy is set on enter and again on every over event so the zone keeps accepting the drop.
		Zone.AddHandler(DragDrop.DragOverEvent, (_, e) => e.DragEffects = DragDropEffects.Copy);
		Zone.AddHandler(DragDrop.DragLeaveEvent, (_, _) => DropZone.Opacity = 0);
		Zone.AddHandler(DragDrop.DropEvent, (_, e) =>
		{
			DropZone.Opacity = 0;
			// Items with no local path are dropped by OfType, and drag data with no files gives an
			// empty list.
			var files = e.Data.GetFiles()?.Select(f => f.TryGetLocalPath()).OfType<string>().ToList()
				?? new List<string>();
			// No preferred slot, so a single missed file gives a message but marks no row.
			_ = Add(files, null);
		});

		// First draw, before any Refresh, shows every required slot as missing.
		Render();
	}

	/// <summary>Re-check what's in each slot, in the background.</summary>
	public async Task Refresh()
	{
		// Every slot is identified off the UI thread on a snapshot of the paths, taken here. The
		// results are then merged back here on the calling thread.
		var snapshot = paths.ToList();
		// All stored paths are identified together on the thread pool, keyed by the same slot ids.
		foreach (var (id, v) in await Task.Run(() => snapshot.ToDictionary(p => p.Key, p => Sources.Identify(p.Value))))
		{
			// A verdict counts only if the file still identifies as this same slot; a file that
			// now matches a different slot is a miss here.
			if (v.Slot?.Id == id)
				verdicts[id] = v;
			else
			{
				verdicts.Remove(id);
				// The stored path is kept either way. A missing file gets the not-found text; a
				// file that exists gets Identify's problem, or the generic mismatch text if it
				// gave none.
				problems[id] = File.Exists(paths[id]) ? v.Problem ?? "Doesn't match any more." : "File not found — did it move?";
			}
		}
		Render();
	}

	// ── rendering ───────────────────────────────────────────────

	private bool Has(SourceSlot s) => verdicts.ContainsKey(s.Id);

	/// <summary>Draw the cards.</summary>
	/// <param name="fresh">The slot just added, if any. Its card's badge gets a
	/// pop; an ordinary redraw doesn't.</param>
	private void Render(string? fresh = null)
	{
		// Every card and row is rebuilt as new controls; a running Job gets fresh Fill and Label
		// in ExtractRow, so progress keeps drawing into the current row.
		Cards.Children.Clear();
		var ready = 0;
		foreach (var g in Sources.Groups)
		{
			// A group is complete when each non-optional slot has a verdict; a group with only
			// optional slots counts as complete, since All on no items is true.
			var complete = g.Slots.Where(x => !x.Optional).All(Has);
			if (complete) ready++;
			Cards.Children.Add(Card(g, complete, fresh));
		}
		// With 2 of 3 groups complete this reads "2 OF 3 READY" in yellow; only all groups ready
		// turns it green.
		SumText.Text = $"{ready} OF {Sources.Groups.Length} READY";
		SumText.Foreground = Brush.Parse(ready == Sources.Groups.Length ? "#5BE89A" : "#FFD45C");
		SumChip.Background = Brush.Parse(ready == Sources.Groups.Length ? "#3343E08B" : "#33FFB627");
		Changed?.Invoke();
	}

	private Control Card(SourceGroup g, bool done, string? fresh)
	{
		var accent = Brush.Parse(g.Accent);
		var body = new StackPanel { Spacing = 5 };
		foreach (var s in g.Slots) body.Children.Add(Row(s));

		var root = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto,Auto"), Margin = new Thickness(16, 13) };
		var head = new Grid
		{
			ColumnDefinitions = new ColumnDefinitions("*,Auto"),
			Children =
			{
				new StackPanel
				{
					Children =
					{
						new TextBlock { Text = g.Label, FontSize = 11, FontWeight = FontWeight.Bold, LetterSpacing = 1.6, Foreground = accent },
						new TextBlock { Text = g.Region, FontSize = 18, FontWeight = FontWeight.Bold, Foreground = Brushes.White },
					},
				},
			},
		};
		var badge = Badge(done, 26);
		Grid.SetColumn(badge, 1);
		head.Children.Add(badge);
		// The badge pops when fresh is the group id or one of its slot ids, even if the group is
		// still incomplete.
		if (g.Id == fresh || (fresh != null && g.Slots.Any(s => s.Id == fresh))) _ = Pop(badge);
		root.Children.Add(head);

		var scroll = new ScrollViewer
		{
			Content = body,
			Margin = new Thickness(0, 9, 0, 6),
			VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
		};
		Grid.SetRow(scroll, 1);
		root.Children.Add(scroll);

		var foot = new StackPanel
		{
			Orientation = Avalonia.Layout.Orientation.Horizontal,
			Spacing = 6,
			Children =
			{
				new Avalonia.Controls.PathIcon
				{
					Width = 12, Height = 12,
					Foreground = done ? Brush.Parse("#5BE89A") : Brush.Parse("#6F8DB5"),
					Data = Avalonia.Media.StreamGeometry.Parse(done
						? "M9 16.2L4.8 12l-1.4 1.4L9 19 21 7l-1.4-1.4L9 16.2z"
						: "M18 8h-1V6c0-2.8-2.2-5-5-5S7 3.2 7 6v2H6c-1.1 0-2 .9-2 2v10c0 1.1.9 2 2 2h12c1.1 0 2-.9 2-2V10c0-1.1-.9-2-2-2zm-6 9c-1.1 0-2-.9-2-2s.9-2 2-2 2 .9 2 2-.9 2-2 2zm3.1-9H8.9V6c0-1.7 1.4-3.1 3.1-3.1s3.1 1.4 3.1 3.1v2z"),
				},
				new TextBlock { Text = g.Unlocks, FontSize = 11, Foreground = Brush.Parse(done ? "#9FE7BF" : "#8FA9CE"), TextWrapping = Avalonia.Media.TextWrapping.Wrap, MaxWidth = 190 },
			},
		};
		Grid.SetRow(foot, 2);
		root.Children.Add(foot);

		// The extraction row shows only on complete groups whose first slot has a Gen; the group
		// id then serves as the key for jobs, paths and the extractor.
		if (g.Slots[0].Gen != null && done)
		{
			var ex = ExtractRow(g.Id);
			Grid.SetRow(ex, 3);
			root.Children.Add(ex);
		}

		return new Border
		{
			Classes = { "card" },
			Margin = new Thickness(0, 0, 12, 12),
			Child = new Grid { Children = { new Border { Height = 3, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top, Background = accent, Opacity = done ? 1 : .45 }, root } },
		};
	}

	/// <summary>
	/// Progress state that outlives redraws: Pct is a percentage, and Fill and Label point at the
	/// controls of the row drawn most recently, null until it is drawn.
	/// </summary>
	private sealed class Job
	{
		public double Pct;
		public readonly CancellationTokenSource Cts = new();
		public Border? Fill;
		public TextBlock? Label;
		public string Text = "Starting…";
	}

	/// <summary>Passes each progress report straight to a callback.</summary>
	private sealed class Relay : IProgress<ExtractEvent>
	{
		/// <summary>
		/// Unlike Progress&lt;T&gt;, this calls back on whatever thread reports, with no post to
		/// the UI thread.
		/// </summary>
		private readonly Action<ExtractEvent> report;

		public Relay(Action<ExtractEvent> report) => this.report = report;

		public void Report(ExtractEvent v) => report(v);
	}

	private Control ExtractRow(string gen)
	{
		var host = new Panel { Margin = new Thickness(0, 8, 0, 0), Height = 30 };
		// While a job runs, the row shows its label, a track and a cancel button in place of the
		// extract button.
		if (jobs.TryGetValue(gen, out var job))
		{
			var track = new Border
			{
				Height = 6, CornerRadius = new CornerRadius(3), Background = Brush.Parse("#33FFFFFF"),
				ClipToBounds = true, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Bottom,
				Margin = new Thickness(0, 0, 60, 3),
			};
			job.Fill = new Border { Height = 6, Width = 0, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left, CornerRadius = new CornerRadius(3), Background = (IBrush)Application.Current!.FindResource("Cyan")! };
			track.Child = job.Fill;
			job.Label = new TextBlock { Text = job.Text, FontSize = 10.5, Foreground = Brush.Parse("#B5CBE6"), TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top, Margin = new Thickness(0, 0, 60, 0) };
			var cancel = new Button { Classes = { "flat", "soft" }, Height = 24, Padding = new Thickness(10, 0), CornerRadius = new CornerRadius(8), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, Content = new TextBlock { Text = "Cancel", FontSize = 11 } };
			// Cancel only signals the token; the job is removed and the row redrawn once
			// Extractor.Run returns.
			cancel.Click += (_, _) => job.Cts.Cancel();
			host.Children.Add(job.Label);
			host.Children.Add(track);
			host.Children.Add(cancel);
			// The track may have no width yet, so the bar is sized again once the row is attached.
			track.AttachedToVisualTree += (_, _) => Apply(job, track);
			return host;
		}
		// An up-to-date generation gets a Re-extract button that passes force; the button is
		// disabled when the extractor isn't available.
		var have = Extractor.UpToDate(gen, paths[gen]);
		var btn = new Button
		{
			Classes = { "flat", have ? "soft" : "solid" },
			Height = 28,
			Padding = new Thickness(12, 0),
			CornerRadius = new CornerRadius(8),
			IsEnabled = Extractor.Available,
			Content = new TextBlock { Text = have ? "Re-extract" : "Extract everything", FontSize = 11.5, FontWeight = FontWeight.SemiBold, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center },
		};
		btn.Click += (_, _) => _ = Extract(gen, force: have);

		var note = new TextBlock
		{
			Text = have ? "✓ Extracted" : Extractor.Available ? "Not extracted yet" : "Extractor not in this build",
			FontSize = 11,
			Foreground = Brush.Parse(have ? "#5BE89A" : "#8FA9CE"),
			VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
		};
		host.Children.Add(note);
		host.Children.Add(btn);
		btn.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right;
		return host;
	}

	private static void Apply(Job j, Border track)
	{
		if (j.Fill == null || j.Label == null) return;
		// Bar width is track width times Pct/100: a 240-wide track at 25 gives 60; an unmeasured
		// track uses 180, giving 45.
		j.Fill.Width = Math.Max(0, (track.Bounds.Width > 0 ? track.Bounds.Width : 180) * j.Pct / 100);
		j.Label.Text = j.Text;
	}

	private readonly Dictionary<string, Job> jobs = new();

	/// <summary>Run the extractor for one generation, with the card showing it.</summary>
	public async Task<int> Extract(string gen, bool force = false, bool roster = true)
	{
		// Returns -1 without starting if this generation already has a job or no path is stored,
		// so a second click does nothing.
		if (jobs.ContainsKey(gen) || !paths.TryGetValue(gen, out var path)) return -1;
		var job = jobs[gen] = new Job();
		// Drawn after the job is registered so the card switches to its progress row at once.
		Render();
		// An empty starting event, so the final message falls back to generic text if no report
		// ever arrives.
		var last = new ExtractEvent("", null, 0, null, null, 0, null);
		var label = Sources.Groups.First(g => g.Id == gen).Region;
		// Progress<T> created on the UI thread posts each report back to it, so job and controls
		// are updated there.
		var prog = new Progress<ExtractEvent>(ev =>
		{
			last = ev;
			job.Pct = ev.Pct;
			// With Kind "audio", Pct 42.3 and Item "x" the label reads "Audio  ·  42%  ·  x"; an
			// Item equal to Kind isn't repeated.
			var what = ev.Kind is { Length: > 0 } k ? char.ToUpperInvariant(k[0]) + k[1..] + "  ·  " : "";
			job.Text = ev.Event == "kind" ? $"{what}{ev.Pct:0}%  ·  starting"
				: ev.Item is { Length: > 0 } it && ev.Item != ev.Kind ? $"{what}{ev.Pct:0}%  ·  {it}" : $"{what}{ev.Pct:0}%";
			if ((job.Fill?.Parent as Border) is { } track) Apply(job, track);
		});
		var code = await Extractor.Run(gen, Sources.Slots.First(x => x.Id == gen).Gen!, path, prog, job.Cts.Token, force);
		// The roster is rebuilt only on success and only when roster is true; OnExtractAll passes
		// false and rebuilds once itself.
		if (code == 0 && roster) await RebuildRoster();
		// Removed before Render so the card goes back to its button.
		jobs.Remove(gen);
		Render();
		// 0 reports "already extracted" if the last event was a skip; 130 means cancelled, 7
		// unsupported, and any other code shows the last event's message or the code.
		Notify?.Invoke(code switch
		{
			0 => last.Event == "skip" ? $"{label} was already extracted." : $"{label} extracted.",
			130 => $"{label} extraction cancelled.",
			7 => $"{label} isn't supported yet — coming in a later update.",
			_ => last.Message ?? $"{label} extraction failed (code {code}).",
		});
		return code;
	}

	private async void OnExtractAll(object? s, Avalonia.Interactivity.RoutedEventArgs e)
	{
		var any = false;
		// Takes groups whose first slot has a Gen and a verdict; this checks only the first slot,
		// not the whole group.
		foreach (var g in Sources.Groups.Where(g => g.Slots[0].Gen != null && Has(g.Slots[0])))
		{
			if (Extractor.UpToDate(g.Id, paths[g.Id])) continue;
			// Generations run one after another, and any becomes true if at least one returns 0.
			any |= await Extract(g.Id, roster: false) == 0;
		}
		// One roster rebuild at the end, not one per game.
		if (any) await RebuildRoster();
	}

	/// <summary>Rebuild the species pack under the cache root, in-process and
	/// in the background.</summary>
	private async Task RebuildRoster()
	{
		// Holds the last report; Relay overwrites it from the background thread while Roster.Run
		// works.
		var buf = new ExtractEvent("", null, 0, null, null, 0, null);
		var code = await Task.Run(() => Roster.Run(AppPaths.CacheRoot,
			new Relay(ev => buf = ev)));
		// Codes 0 and 2 both pass without a message.
		if (code is not (0 or 2))
			Notify?.Invoke(buf.Message ?? $"Couldn't build the species pack (code {code}).");
	}

	// ── a card row, with its checkmark ──────────────────────────

	private Control Row(SourceSlot s)
	{
		var have = Has(s);
		problems.TryGetValue(s.Id, out var problem);
		// Second line is the file name when present, else the stored problem, else the slot's
		// detail.
		var sub = have ? Path.GetFileName(paths[s.Id]) : problem ?? s.Detail;
		// Green for present, orange for a problem, blue-grey for not yet given.
		var subColor = have ? "#9FE7BF" : problem == null ? "#8FA9CE" : "#FFB38A";

		var info = new StackPanel
		{
			VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
			Children =
			{
				new TextBlock { Text = s.Name, FontSize = 12.5, FontWeight = FontWeight.SemiBold, Foreground = Brushes.White, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis },
				new TextBlock { Text = sub, FontSize = 10.5, Foreground = Brush.Parse(subColor), TextWrapping = problem == null ? Avalonia.Media.TextWrapping.NoWrap : Avalonia.Media.TextWrapping.Wrap, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis, MaxLines = 3 },
			},
		};
		if (have) ToolTip.SetTip(info, paths[s.Id]);

		var pick = new Button
		{
			Classes = { "flat", "soft" }, Height = 26, Padding = new Thickness(10, 0), CornerRadius = new CornerRadius(8),
			Content = new TextBlock { Text = have ? "Change" : "Browse", FontSize = 11, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center },
		};
		pick.Click += async (_, _) => await Pick(s);

		var tick = Badge(have, 20);
		tick.Margin = new Thickness(0, 0, 9, 0);
		// The tick stays in column 0 by default; only info and pick are moved.
		var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), Children = { tick, info, pick } };
		Grid.SetColumn(info, 1);
		Grid.SetColumn(pick, 2);
		return new Border { Classes = { "src" }, Child = grid };
	}

	/// <summary>
	/// Half the size as corner radius makes a circle; a check when ok, a bar when not.
	/// </summary>
	private static Border Badge(bool ok, double size) => new()
	{
		Width = size, Height = size, CornerRadius = new CornerRadius(size / 2),
		VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
		Background = Brush.Parse(ok ? "#3343E08B" : "#26FFFFFF"),
		Child = new Avalonia.Controls.PathIcon
		{
			Width = size * .55, Height = size * .55,
			Foreground = Brush.Parse(ok ? "#5BE89A" : "#6F8DB5"),
			Data = Avalonia.Media.StreamGeometry.Parse(ok ? "M9 16.2L4.8 12l-1.4 1.4L9 19 21 7l-1.4-1.4L9 16.2z" : "M6 10h12v4H6z"),
		},
	};

	/// <summary>A quiet scale-pop for the badge a slot just earned.</summary>
	private static Task Pop(Border b)
	{
		b.RenderTransformOrigin = Avalonia.RelativePoint.Center;
		// Starts at 0.4 scale about the centre and is tweened back to 1 through Motion.Lerp.
		var t = new Avalonia.Media.ScaleTransform(.4, .4);
		b.RenderTransform = t;
		return Motion.Tween(b, 520, Motion.OutBack, p => t.ScaleX = t.ScaleY = Motion.Lerp(.4, 1, p));
	}

	private async Task Pick(SourceSlot slot)
	{
		var sp = TopLevel.GetTopLevel(this)?.StorageProvider;
		if (sp == null) return;
		var files = await sp.OpenFilePickerAsync(new FilePickerOpenOptions
		{
			Title = slot.Name,
			AllowMultiple = false,
			FileTypeFilter =
			[
				new FilePickerFileType(slot.Detail) { Patterns = slot.Patterns },
				FilePickerFileTypes.All,
			],
		});
		// The picked slot is passed on only so a miss can be noted on its row; a match is filed
		// under whatever slot Identify returns.
		if (files.Count > 0 && files[0].TryGetLocalPath() is { } p)
			await Add(new[] { p }, slot);
	}

	// ── scanning a folder is the easy path ──────────────────────

	private async void OnScan(object? s, Avalonia.Interactivity.RoutedEventArgs e)
	{
		var sp = TopLevel.GetTopLevel(this)?.StorageProvider;
		if (sp == null) return;
		var dirs = await sp.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = "Folder with your game dumps" });
		if (dirs.Count == 0 || dirs[0].TryGetLocalPath() is not { } dir) return;
		// Patterns with the leading '*' stripped, so "*.abc" becomes ".abc", matched as a
		// case-insensitive suffix.
		var exts = Sources.Slots.SelectMany(sl => sl.Patterns).Select(p => p.TrimStart('*')).Distinct().ToArray();
		// Walks at most two folder levels down, skipping unreadable ones, on the thread pool.
		var files = await Task.Run(() => Directory
			.EnumerateFiles(dir, "*", new EnumerationOptions { RecurseSubdirectories = true, MaxRecursionDepth = 2, IgnoreInaccessible = true })
			.Where(f => exts.Any(x => f.EndsWith(x, StringComparison.OrdinalIgnoreCase)))
			.ToList());
		// Misses stay quiet here; one message is shown only when nothing in the folder matched.
		if (await Add(files, null, quietMisses: true) == 0)
			Notify?.Invoke("No supported dumps found in that folder.");
	}

	/// <summary>Identify each path and file it under its slot. Returns how many
	/// matched.</summary>
	private async Task<int> Add(IReadOnlyList<string> files, SourceSlot? preferred, bool quietMisses = false)
	{
		// Identification runs on the thread pool; results keep the input order.
		var results = await Task.Run(() => files.Select(f => (f, v: Sources.Identify(f))).ToList());
		string? added = null;
		foreach (var (f, v) in results.Where(x => x.v.Slot != null))
		{
			// A later file for the same slot overwrites an earlier one, and added ends as the last
			// matched slot, so only that card's badge pops.
			paths[v.Slot!.Id] = f;
			verdicts[v.Slot.Id] = v;
			problems.Remove(v.Slot.Id);
			added = v.Slot.Id;
		}
		var n = results.Count(x => x.v.Slot != null);
		// Nothing is saved or redrawn when no file matched.
		if (n > 0) { Sources.Save(paths); Render(added); }
		if (n == 1) Notify?.Invoke(results.First(x => x.v.Slot != null).v.Slot!.Name + " added.");
		else if (n > 1) Notify?.Invoke($"{n} source files added.");
		else if (!quietMisses && results.Count == 1)
		{
			// Say what's wrong with the file rather than a blanket 'not supported'.
			var why = results[0].v.Problem ?? "That doesn't look like a supported dump.";
			// A problem is stored only when a single file was given with a preferred slot, as Pick
			// does.
			if (preferred != null) problems[preferred.Id] = why;
			Notify?.Invoke(why);
			if (preferred != null) Render();
		}
		else if (!quietMisses && results.Count > 1) Notify?.Invoke("None of those matched.");
		return n;
	}
}
