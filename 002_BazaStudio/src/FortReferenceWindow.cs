/*
 * Shows a searchable reference of language constructs and library functions: a search box, a tree
 * of matching cards grouped by their path, and a rich-text pane that renders the selected card.
 * Each change to the search text rebuilds the tree from FortReferenceCatalog. Selecting a leaf
 * node, by hand or by the automatic selection after a search, renders that card through ShowCard
 * and Write. The two fonts created here belong to the window and are released in Dispose.
 */
namespace Baza.Studio;

internal sealed class FortReferenceWindow : Form
{
    private readonly TextBox search = new()
    {
        PlaceholderText = UiLanguage.Localize("Например Excel, эксель, запрос HTTP"),
        Dock = DockStyle.Fill,
        AccessibleName = UiLanguage.Localize("Поиск по языку и библиотеке"),
    };

    private readonly TreeView tree = new()
    {
        Dock = DockStyle.Fill,
        HideSelection = false,
        AccessibleName = UiLanguage.Localize("Разделы справочника"),
    };

    private readonly RichTextBox details = new()
    {
        Dock = DockStyle.Fill,
        ReadOnly = true,
        DetectUrls = false,
        BorderStyle = BorderStyle.None,
        AccessibleName = UiLanguage.Localize("Карточка синтаксиса"),
    };

    private readonly Label status = new()
    {
        AutoSize = true,
        Padding = new Padding(5),
    };

    private readonly Font code = new("Consolas", 11F);
    /// <summary>
    /// Uses the family of the system message-box font when there is one, otherwise the generic
    /// sans-serif family, at 15 points bold.
    /// </summary>
    private readonly Font heading = new(SystemFonts.MessageBoxFont?.FontFamily ?? FontFamily.GenericSansSerif, 15F, FontStyle.Bold);

    internal FortReferenceWindow(string query)
    {
        Text = UiLanguage.Localize("Синтаксис «Форта»");
        ClientSize = new Size(950, 590);
        MinimumSize = new Size(620, 390);
        StartPosition = FormStartPosition.CenterParent;

        // Size is set before SplitterDistance so the 320-pixel distance is applied against the
        // window's width rather than the control's default size.
        SplitContainer split = new()
        {
            Dock = DockStyle.Fill,
            Size = ClientSize,
            SplitterDistance = 320,
        };
        split.Panel1.Controls.Add(tree);
        split.Panel2.Padding = new Padding(15, 8, 12, 8);
        split.Panel2.Controls.Add(details);

        TableLayoutPanel layout = new()
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(12),
            ColumnCount = 1,
            RowCount = 3,
        };
        // The search box and the match count take only the height they need, and the split view
        // gets all the remaining height.
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.Controls.Add(search, 0, 0);
        layout.Controls.Add(status, 0, 1);
        layout.Controls.Add(split, 0, 2);
        Controls.Add(layout);

        // The query is set before TextChanged is subscribed, so this assignment does not rebuild
        // the tree; the first rebuild happens in the Shown handler.
        search.Text = query;
        search.TextChanged += (_, _) => RefreshResults();
        search.KeyDown += (_, args) =>
        {
            // Only Enter and Down arrow move focus from the search box into the tree; suppressing
            // the key press stops the text box from also handling it.
            if (args.KeyCode != Keys.Return && args.KeyCode != Keys.Down)
            {
                return;
            }

            tree.Focus();
            args.SuppressKeyPress = true;
        };
        // Group nodes have no Tag, so selecting one passes null and shows the placeholder text.
        tree.AfterSelect += (_, args) => ShowCard(args.Node?.Tag as FortReferenceCard);
        ActiveControl = search;
        Shown += (_, _) =>
        {
            RefreshResults();
            search.SelectAll();
        };
    }

    /// <summary>
    /// Rebuilds the whole tree from the trimmed query and updates the match count; a query of only
    /// spaces is treated as empty.
    /// </summary>
    private void RefreshResults()
    {
        string query = search.Text.Trim();
        FortReferenceCard[] cards = FortReferenceCatalog.Search(
            FortReferenceCatalog.GetCards(UiLanguage.IsEnglish),
            query).ToArray();
        status.Text = cards.Length switch
        {
            0 => UiLanguage.Localize("Совпадений нет"),
            1 => UiLanguage.Localize("Найдено 1", "1 match"),
            _ => UiLanguage.Localize($"Найдено {cards.Length}", $"{cards.Length} matches"),
        };

        TreeNode? first = null;
        tree.BeginUpdate();
        try
        {
            tree.Nodes.Clear();
            foreach (FortReferenceCard card in cards)
            {
                TreeNodeCollection children = tree.Nodes;
                string[] path = card.Path;
                string[] displayPath = DisplayPath(card);
                for (int index = 0; index < path.Length; index++)
                {
                    // Group nodes are keyed by the raw path segment and labelled with the matching
                    // display segment, so cards that share a path prefix share its nodes. For a
                    // card with Path ["Excel", "Книга"], the leaf is added under Excel → Книга.
                    // DisplayPath must have at least as many entries as Path.
                    children = (children[path[index]] ?? children.Add(path[index], displayPath[index])).Nodes;
                }
                TreeNode node = children.Add(card.Signature);
                node.Tag = card;
                // Remembers the first leaf in result order, which is the node selected after a
                // non-empty search.
                first ??= node;
            }

            if (query.Length > 0 && first is not null)
            {
                tree.ExpandAll();
                // Setting SelectedNode raises AfterSelect, which renders the first matching card.
                tree.SelectedNode = first;
                first.EnsureVisible();
            }
            else
            {
                // With an empty query or no matches, only top-level groups are expanded and the
                // details pane shows the placeholder.
                foreach (TreeNode topLevel in tree.Nodes)
                {
                    topLevel.Expand();
                }
                ShowCard(null);
            }
        }
        finally
        {
            tree.EndUpdate();
        }
    }

    private void ShowCard(FortReferenceCard? card)
    {
        details.Clear();
        if (card is null)
        {
            details.Text = UiLanguage.Localize("Выберите конструкцию языка или функцию «Базовой».");
            return;
        }

        // Each block is written as a separate paragraph. Empty blocks are skipped by Write, and
        // the optional sections below appear only when they have content.
        Write(card.FullName, heading);
        Write(string.Join(" / ", DisplayPath(card)), Font);
        Write(card.Signature, code);
        Write(card.Description, Font);
        if (card.Targets is { Length: > 0 })
        {
            Write(UiLanguage.Localize("Цели сборки\r\n") + string.Join(", ", card.Targets), Font);
        }

        if (card.Failure is { Length: > 0 })
        {
            Write(UiLanguage.Localize("Ошибки и ограничения\r\n") + card.Failure, Font);
        }

        if (card.Example.Length > 0)
        {
            Write(UiLanguage.Localize("Пример"), Font);
            Write(card.Example, code);
        }

        // Moves the caret back to the start so a long card is shown from its heading rather than
        // from its last line.
        details.SelectionStart = 0;
        details.ScrollToCaret();
    }

    private static string[] DisplayPath(FortReferenceCard card)
        => card.PathLabels ?? card.Path;

    private void Write(string text, Font font)
    {
        if (text.Length == 0)
        {
            return;
        }

        // Placing the caret at the end before setting SelectionFont makes the appended text take
        // that font; every block is followed by a blank line.
        details.SelectionStart = details.TextLength;
        details.SelectionFont = font;
        details.AppendText(text + "\r\n\r\n");
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Only the two fonts created by this window are disposed; the form's own Font is left
            // alone.
            code.Dispose();
            heading.Dispose();
        }
        base.Dispose(disposing);
    }
}
