/*
 * A searchable drop-down lists worksheet commands as a tree grouped by their menu path, narrows
 * them by typed words, and raises CommandChosen when a runnable command is picked. Prepare must
 * run before each showing: it takes the commands, notes the focused control to give back on close,
 * rebuilds the results and sizes the drop-down to the owner's DPI and screen. Each change to the
 * search text rebuilds the tree through UpdateResults, which ranks commands with Find and Words.
 * Keys from both the search box and the drop-down go through HandleKey. While no query is typed,
 * expanded groups are remembered so the plain tree reopens as it was left.
 */
using System.Text;

namespace AlriMex.UI;

/// <summary>
/// A drop-down that gives the keyboard back when it closes: under Mono one shut by Close keeps every
/// key (its keyboard capture) until an item click lets go of them, and the focus stays in its box.
/// </summary>
internal abstract class KeyboardReturningDropDown : ToolStripDropDown
{
	/// <summary>
	/// Innermost focused control found by NoteFocus; stays null until NoteFocus runs, and then
	/// nothing is refocused.
	/// </summary>
	private Control? focusBefore;

	/// <summary>Notes the control inside <paramref name="owner"/> that has the focus, to give it back on close.</summary>
	protected void NoteFocus(Control owner)
	{
		// Follows the ActiveControl chain down, for example form, active panel, text box, and
		// stops at the first control that is not a ContainerControl or has no active control.
		for(focusBefore = owner; focusBefore is ContainerControl { ActiveControl: { } active }; focusBefore = active) { }
	}

	protected override void OnClosed(ToolStripDropDownClosedEventArgs e)
	{
		base.OnClosed(e);
		// Raising an item click is what makes Mono let go of the keyboard, so a subclass must have
		// added at least one item before it closes.
		OnItemClicked(new ToolStripItemClickedEventArgs(Items[0]));
		if(focusBefore is { IsDisposed: false })
			focusBefore.Focus();
	}
}

internal sealed class WorksheetCommandPicker : KeyboardReturningDropDown
{
	private readonly TextBox search = new()
	{
		Name = "worksheetCommandSearch",
		AccessibleName = "Search methods",
		BorderStyle = BorderStyle.FixedSingle,
		Dock = DockStyle.Top
	};
	private readonly TreeView commands = new()
	{
		Name = "worksheetCommandResults",
		AccessibleName = "Methods",
		HideSelection = false,
		ShowNodeToolTips = true,
		ShowLines = false,
		FullRowSelect = true,
		BorderStyle = BorderStyle.None,
		Dock = DockStyle.Fill
	};
	private readonly LinkLabel help = new()
	{
		Text = "Search Help",
		// Sized to its text and anchored right: Mono draws a MiddleRight link's text off the label.
		TextAlign = ContentAlignment.MiddleLeft,
		AutoSize = true,
		Anchor = AnchorStyles.Right,
		Visible = false
	};
	private readonly ToolStripControlHost host;
	private readonly Label searchCaption = new() { Text = "Search methods", AutoSize = true };
	/// <summary>
	/// FullPath of each group node the user expanded while no query was typed; compared ordinally.
	/// </summary>
	private readonly HashSet<string> expanded = new(StringComparer.Ordinal);
	private readonly TableLayoutPanel panel = new()
	{
		ColumnCount = 1,
		RowCount = 4,
		BackColor = SystemColors.Window,
		TabStop = false
	};
	/// <summary>
	/// Commands from the last Prepare call; the tree is always rebuilt from these.
	/// </summary>
	private WorksheetCommand[] source = Array.Empty<WorksheetCommand>();
	/// <summary>
	/// True while UpdateResults rebuilds, so Expand and ExpandAll calls made there do not change
	/// the remembered set.
	/// </summary>
	private bool rebuilding;
	internal event Action<WorksheetCommand>? CommandChosen;
	internal event Action<string>? HelpSearchRequested;

	internal WorksheetCommandPicker()
	{
		AccessibleName = "Analyse worksheet";
		AutoSize = false;
		AutoClose = true;
		BackColor = SystemColors.Window;
		Renderer = new ToolStripSystemRenderer();
		panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
		panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
		panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
		// Only the tree row stretches; the caption, search box and help link rows take their own
		// height.
		panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
		panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
		panel.Controls.Add(searchCaption, 0, 0);
		panel.Controls.Add(search, 0, 1);
		panel.Controls.Add(commands, 0, 2);
		panel.Controls.Add(help, 0, 3);
		host = new ToolStripControlHost(panel)
		{
			AutoSize = false,
			ControlAlign = ContentAlignment.TopLeft,
			Margin = Padding.Empty,
			Padding = Padding.Empty
		};
		// The panel is the only item, so it is the Items[0] that OnClosed clicks.
		Items.Add(host);
		search.TextChanged += (_, _) => UpdateResults();
		search.KeyDown += (_, e) =>
		{
			// Handled keys are suppressed so they do not also reach the text box.
			if(HandleKey(e.KeyData))
				e.SuppressKeyPress = true;
		};
		commands.AfterExpand += (_, e) =>
		{
			// Only the unfiltered tree is recorded; filtered results are expanded by ExpandAll
			// instead.
			if(!rebuilding && String.IsNullOrWhiteSpace(search.Text))
				expanded.Add(e.Node.FullPath);
		};
		commands.AfterCollapse += (_, e) =>
		{
			if(!rebuilding && String.IsNullOrWhiteSpace(search.Text))
				expanded.Remove(e.Node.FullPath);
		};
		commands.NodeMouseClick += (_, e) =>
		{
			TreeViewHitTestInfo hit = commands.HitTest(e.Location);
			// Only left clicks on or right of a label choose; clicks on the indent or expand glyph
			// keep their normal behaviour.
			if(e.Button != MouseButtons.Left || (hit.Location & (TreeViewHitTestLocations.Label
				| TreeViewHitTestLocations.RightOfLabel)) == 0)
				return;
			commands.SelectedNode = e.Node;
			ChooseSelection();
		};
		help.LinkClicked += (_, _) =>
		{
			// The trimmed query is read before closing and then handed to the help handler.
			string text = search.Text.Trim();
			Close(ToolStripDropDownCloseReason.ItemClicked);
			HelpSearchRequested?.Invoke(text);
		};
	}

	internal void Prepare(WorksheetCommand[] available, Control owner, ToolStripItem button)
	{
		source = available;
		NoteFocus(owner);
		// Clearing non-empty text rebuilds through TextChanged; empty text gives no change to
		// raise it, so the rebuild is called directly.
		if(search.TextLength == 0)
			UpdateResults();
		else
			search.Clear();
		// Working area of the screen that holds the button, located through its parent strip or,
		// if it has none, the owner.
		Rectangle workArea = Screen.FromPoint((button.GetCurrentParent() ?? owner)
			.PointToScreen(button.Bounds.Location)).WorkingArea;
		Font = panel.Font = owner.Font;
		float dpi;
		using(Graphics graphics = owner.CreateGraphics())
			dpi = graphics.DpiX / 96f;
		int LogicalToDeviceUnits(int value) => (int)Math.Round(value * dpi);
		Padding = new Padding(1);
		panel.Padding = new Padding(LogicalToDeviceUnits(9));
		searchCaption.Margin = new Padding(0, 0, 0, LogicalToDeviceUnits(4));
		search.Margin = new Padding(0, 0, 0, LogicalToDeviceUnits(6));
		commands.Margin = Padding.Empty;
		commands.Indent = LogicalToDeviceUnits(18);
		// Rows are at least 23 logical pixels, or the font height plus 5 if taller: a 15-pixel
		// font at 96 DPI gives max(20, 23) = 23.
		commands.ItemHeight = Math.Max(panel.Font.Height + LogicalToDeviceUnits(5),
			LogicalToDeviceUnits(23));
		help.MinimumSize = new Size(0, LogicalToDeviceUnits(25));
		Size = new Size(Math.Min(workArea.Width, LogicalToDeviceUnits(420)),
			Math.Min(workArea.Height, LogicalToDeviceUnits(370)));
		// Host and panel fill the space inside the one-pixel border: 420 by 370 gives 418 by 368.
		host.Size = panel.Size = new Size(Width - Padding.Horizontal, Height - Padding.Vertical);
	}

	protected override void OnOpened(EventArgs e)
	{
		base.OnOpened(e);
		// Focus is deferred until opening has finished, and skipped if the drop-down has closed or
		// been disposed by then.
		BeginInvoke(new Action(() =>
		{
			if(Visible && !IsDisposed)
				search.Focus();
		}));
	}

	protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
	{
		// Keys can arrive as command keys or as dialog keys, so both routes are handled.
		return HandleKey(keyData) || base.ProcessCmdKey(ref msg, keyData);
	}

	protected override bool ProcessDialogKey(Keys keyData)
	{
		return HandleKey(keyData) || base.ProcessDialogKey(keyData);
	}

	private bool HandleKey(Keys key)
	{
		if(!Visible)
			return false;
		if(key == Keys.Escape)
		{
			Close(ToolStripDropDownCloseReason.Keyboard);
			return true;
		}
		// Enter on the help link is left to the link.
		if(key == Keys.Enter && !help.Focused)
		{
			ChooseSelection();
			return true;
		}
		if(key is Keys.Tab or (Keys.Tab | Keys.Shift))
		{
			// Tab cycles inside the panel from the focused control; when neither the search box
			// nor the tree has focus, the help link is taken as current.
			Control next = search.Focused ? search : commands.Focused ? commands : help;
			panel.SelectNextControl(next, key == Keys.Tab, true, true, true);
			return true;
		}
		if(!search.Focused || key is not (Keys.Up or Keys.Down))
			return false;
		// With no query, Up or Down moves focus into the tree at its first or last top-level node,
		// and the tree's own navigation takes over.
		if(String.IsNullOrWhiteSpace(search.Text))
		{
			if(commands.Nodes.Count > 0)
			{
				commands.SelectedNode = key == Keys.Down
					? commands.Nodes[0]
					: commands.Nodes[commands.Nodes.Count - 1];
				commands.Focus();
			}
			return true;
		}
		// With a query, focus stays in the search box and only visible runnable commands are
		// stepped through, clamped at both ends: three results with the last selected stay on it
		// after Down, and with none selected Up picks the last.
		TreeNode[] visible = Nodes(commands.Nodes).Where(IsAvailable).ToArray();
		if(visible.Length > 0)
		{
			int current = Array.IndexOf(visible, commands.SelectedNode);
			int next = current < 0
				? key == Keys.Down ? 0 : visible.Length - 1
				: current + (key == Keys.Down ? 1 : -1);
			commands.SelectedNode = visible[Math.Clamp(next, 0, visible.Length - 1)];
			commands.SelectedNode.EnsureVisible();
		}
		return true;
	}

	private void ChooseSelection()
	{
		TreeNode? node = commands.SelectedNode;
		if(node is null)
			return;
		if(node.Tag is WorksheetCommand command)
		{
			// A disabled command is ignored and the drop-down stays open.
			if(!command.CanRun)
				return;
			Close(ToolStripDropDownCloseReason.ItemClicked);
			CommandChosen?.Invoke(command);
		}
		else if(node.Nodes.Count > 0 && (!search.Focused || String.IsNullOrWhiteSpace(search.Text)))
			node.Toggle();
	}

	private void UpdateResults()
	{
		string[] query = Words(search.Text);
		bool filtering = query.Length > 0;
		rebuilding = true;
		commands.BeginUpdate();
		try
		{
			commands.Nodes.Clear();
			if(!filtering)
			{
				AddMethods(source, false);
				RestoreExpanded(commands.Nodes);
			}
			else
			{
				string phrase = String.Join(" ", query);
				WorksheetCommand[] matches = Find(source, query).ToArray();
				// Find returns rank order, so the exact name matches come first and TakeWhile
				// gathers just those.
				WorksheetCommand[] exact = matches.TakeWhile(command => String.Join(" ",
					Words(command.Name)) == phrase).ToArray();
				if(exact.Length > 0)
				{
					TreeNode parent = commands.Nodes.Add("Exact matches");
					foreach(var command in exact)
						parent.Nodes.Add(CommandNode(command, true));
				}
				AddMethods(matches.Skip(exact.Length), true);
				commands.ExpandAll();
			}
			if(commands.Nodes.Count == 0)
				commands.Nodes.Add(new TreeNode(filtering ? "No matching methods" : "No methods available")
				{
					ForeColor = SystemColors.GrayText
				});
			// Selects the first runnable visible command; otherwise the first top node when
			// unfiltered, and nothing when filtering, so Enter does nothing.
			commands.SelectedNode = Nodes(commands.Nodes).FirstOrDefault(IsAvailable)
				?? (filtering ? null : commands.Nodes[0]);
		}
		finally
		{
			commands.EndUpdate();
			rebuilding = false;
		}
		help.Visible = search.Text.Trim().Length > 0;
	}

	private void AddMethods(IEnumerable<WorksheetCommand> methods, bool showPath)
	{
		foreach(var command in methods)
		{
			// Walks each group name, creating a node keyed by that name if missing, so commands
			// with the same groups share nodes; the command goes under the last one.
			TreeNodeCollection collection = commands.Nodes;
			foreach(string group in command.Groups)
			{
				if(!collection.ContainsKey(group))
					collection.Add(group, group);
				collection = collection[group].Nodes;
			}
			collection.Add(CommandNode(command, showPath));
		}
	}

	private void RestoreExpanded(TreeNodeCollection nodes)
	{
		// Recurses only into nodes it re-expands, since a child can only be shown open under an
		// open parent.
		foreach(TreeNode node in nodes)
			if(expanded.Contains(node.FullPath))
			{
				node.Expand();
				RestoreExpanded(node.Nodes);
			}
	}

	/// <summary>
	/// Pre-order walk that descends only into expanded nodes, giving the rows on screen from top to
	/// bottom.
	/// </summary>
	private static IEnumerable<TreeNode> Nodes(TreeNodeCollection collection)
	{
		foreach(TreeNode node in collection)
		{
			yield return node;
			if(node.IsExpanded)
				foreach(var child in Nodes(node.Nodes))
					yield return child;
		}
	}

	private static bool IsAvailable(TreeNode node)
	{
		return node.Tag is WorksheetCommand command && command.CanRun;
	}

	private static TreeNode CommandNode(WorksheetCommand command, bool showPath)
	{
		// The menu path joins the label only in filtered results, where groups alone may not show
		// it; the tooltip always has it.
		return new TreeNode(showPath ? command.Name + "  (" + command.MenuPath + ")" : command.Name)
		{
			Tag = command,
			ForeColor = command.CanRun ? SystemColors.WindowText : SystemColors.GrayText,
			ToolTipText = command.MenuPath
		};
	}

	private static IEnumerable<WorksheetCommand> Find(WorksheetCommand[] source, string[] query)
	{
		string phrase = String.Join(" ", query);
		// Ranks: 0 name equals the query, 1 name starts with it, 2 each term prefixes a name word,
		// 3 some term only matches in the menu path or operation, else dropped. For "mean": "Mean"
		// 0, "Mean difference" 1, "Trimmed mean" 2. OrderBy keeps source order within a rank.
		return source
			.Select(command =>
			{
				string[] name = Words(command.Name);
				string nameText = String.Join(" ", name);
				if(nameText == phrase)
					return (command, rank: 0);
				if(nameText.StartsWith(phrase, StringComparison.Ordinal))
					return (command, rank: 1);
				if(Matches(name, query))
					return (command, rank: 2);
				string[] path = Words(command.MenuPath + " " + command.Operation);
				return (command, rank: Matches(name.Concat(path), query)
					? 3 : 4);
			})
			.Where(result => result.rank < 4)
			.OrderBy(result => result.rank)
			.Select(result => result.command);
	}

	private static bool Matches(IEnumerable<string> words, string[] query)
	{
		// Every term must be a prefix of some word.
		return query.All(term => words.Any(word => word.StartsWith(term, StringComparison.Ordinal)));
	}

	private static string[] Words(string text)
	{
		StringBuilder builder = new(text.Length);
		// Decomposing and dropping non-spacing marks folds accents, so "Café" yields "cafe";
		// letters and digits are lowercased and any other character splits words, so "t-Test
		// (paired)" becomes t, test, paired.
		string canonical = text.Normalize(NormalizationForm.FormD);
		for(int i = 0; i < canonical.Length; i++)
		{
			char c = canonical[i];
			if(System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c)
				!= System.Globalization.UnicodeCategory.NonSpacingMark)
				builder.Append(Char.IsLetterOrDigit(c) ? Char.ToLowerInvariant(c) : ' ');
		}
		return builder.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries);
	}
}

internal sealed record WorksheetCommand(ToolStripMenuItem Item, string Name, string[] Groups, string Operation)
{
	/// <summary>
	/// CanRun reads the menu item each time, so it follows that item's current state.
	/// </summary>
	internal string MenuPath => String.Join(" › ", this.Groups);
	internal bool CanRun => Item.Available && Item.Enabled;
}
