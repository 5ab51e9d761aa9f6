/*
 * Renders a LogBuffer as a rich text document inside the templated RichTextBox named PART_Editor,
 * one Paragraph per LogLine. Setting Lines moves the change subscription to the new buffer and
 * rebuilds the document. After that, Add notifications append paragraphs, Remove-at-front
 * notifications drop leading paragraphs, and any other change rebuilds from scratch.
 * AppendLineBlock picks one of three layouts per line: command echoes starting with "$ ", system
 * notices matched by prefix, and ordinary output, which may be split into key and value. Every
 * path that adds lines ends with one coalesced scroll to the end, and a plain click raises
 * InputFocusRequested.
 */
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace TorvaLin.UI.Controls;

public sealed class CyberTerminalView : System.Windows.Controls.Control
{
    // FrozenBrushes — reutilizables sin coste en cada línea
    private static readonly System.Windows.Media.SolidColorBrush CmdBgBrush =
        Freeze(System.Windows.Media.Color.FromArgb(30, 0, 229, 255));
    private static readonly System.Windows.Media.SolidColorBrush CmdBorderBrush =
        Freeze(System.Windows.Media.Color.FromArgb(184, 0, 229, 255));
    private static readonly System.Windows.Media.SolidColorBrush TimeBrush =
        Freeze(System.Windows.Media.Color.FromRgb(110, 153, 137));
    private static readonly System.Windows.Media.SolidColorBrush OutTextBrush =
        Freeze(System.Windows.Media.Color.FromRgb(242, 255, 249));
    private static readonly System.Windows.Media.SolidColorBrush KeyBrush =
        Freeze(System.Windows.Media.Color.FromRgb(122, 236, 255));
    private static readonly System.Windows.Media.SolidColorBrush NoticeBrush =
        Freeze(System.Windows.Media.Color.FromRgb(152, 214, 190));
    private static readonly System.Windows.Media.SolidColorBrush WarnBrightBrush =
        Freeze(System.Windows.Media.Color.FromRgb(255, 194, 71));
    private static readonly System.Windows.Media.SolidColorBrush ErrBrightBrush =
        Freeze(System.Windows.Media.Color.FromRgb(255, 71, 110));

    /// <summary>
    /// Freezing makes the brush immutable, which lets the static instances be shared by every Run
    /// of every instance; the same brush object is returned after freezing.
    /// </summary>
    private static System.Windows.Media.SolidColorBrush Freeze(System.Windows.Media.Color c)
    {
        var b = new System.Windows.Media.SolidColorBrush(c);
        b.Freeze();
        return b;
    }

    /// <summary>
    /// The change callback moves the CollectionChanged subscription from the old buffer to the new
    /// one and then rebuilds the whole document.
    /// </summary>
    public static readonly DependencyProperty LinesProperty =
        DependencyProperty.Register(nameof(Lines), typeof(LogBuffer), typeof(CyberTerminalView),
            new PropertyMetadata(null, OnLinesChanged));

    public LogBuffer? Lines
    {
        get => (LogBuffer?)GetValue(LinesProperty);
        set => SetValue(LinesProperty, value);
    }

    /// <summary>
    /// Null until OnApplyTemplate finds PART_Editor; every method that touches the document returns
    /// early while it is null.
    /// </summary>
    private System.Windows.Controls.RichTextBox? _editor;
    /// <summary>
    /// True while a scroll-to-end callback is queued, so a burst of appended lines queues only one.
    /// </summary>
    private bool _scrollPending;

    public CyberTerminalView()
    {
        SetResourceReference(StyleProperty, typeof(CyberTerminalView));
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        // The template can be applied more than once; the handler is removed from the previous
        // editor so a replaced editor no longer raises InputFocusRequested.
        if (_editor != null)
            _editor.PreviewMouseLeftButtonUp -= Editor_PreviewMouseLeftButtonUp;
        _editor = GetTemplateChild("PART_Editor") as System.Windows.Controls.RichTextBox;
        if (_editor != null)
        {
            // Drops the FlowDocument's default page padding so the paragraphs' own margins alone
            // set the spacing.
            _editor.Document.PagePadding = new Thickness(0);
            _editor.PreviewMouseLeftButtonUp += Editor_PreviewMouseLeftButtonUp;
            AttachContextMenu(_editor);
            // Lines may have been set before the template existed, when change notifications were
            // ignored, so the whole buffer is rendered here.
            RebuildDocument();
        }
    }

    /// Menú contextual con "Copiar" y "Seleccionar todo".
    private void AttachContextMenu(System.Windows.Controls.RichTextBox editor)
    {
        var menu = new ContextMenu();
        if (TryFindResource("Menu") is Style menuStyle) menu.Style = menuStyle;

        var copyItem = new MenuItem();
        copyItem.Click += (_, _) => editor.Copy();

        var selectAllItem = new MenuItem();
        selectAllItem.Click += (_, _) => editor.SelectAll();

        // Header text and enabled state are recomputed on every opening: Copy is enabled only with
        // a non-empty selection, Select all only when the document has paragraphs.
        menu.Opened += (_, _) =>
        {
            copyItem.Header = TorvaLin.Shared.Text.T("t.con.sel.copy");
            copyItem.IsEnabled = !editor.Selection.IsEmpty;
            selectAllItem.Header = TorvaLin.Shared.Text.T("t.con.sel.all");
            selectAllItem.IsEnabled = editor.Document.Blocks.Count > 0;
        };

        menu.Items.Add(copyItem);
        menu.Items.Add(selectAllItem);
        editor.ContextMenu = menu;
    }

    /// <summary>
    /// The view only signals the request; subscribers decide what receives focus.
    /// </summary>
    public event System.Action? InputFocusRequested;

    private void Editor_PreviewMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Selección vacía (clic simple, no arrastre) → pide foco a la barra de comandos
        if (_editor != null && _editor.Selection.IsEmpty) InputFocusRequested?.Invoke();
    }

    private static void OnLinesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var v = (CyberTerminalView)d;
        if (e.OldValue is LogBuffer oldBuf) oldBuf.CollectionChanged -= v.Lines_CollectionChanged;
        if (e.NewValue is LogBuffer newBuf) newBuf.CollectionChanged += v.Lines_CollectionChanged;
        v.RebuildDocument();
    }

    private void Lines_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (_editor == null) return;
        // Added lines are appended in order, then the document is trimmed from the front to at
        // most 2100 paragraphs, a cap separate from the buffer's own limit.
        if (e.Action == NotifyCollectionChangedAction.Add && e.NewItems != null)
        {
            foreach (var item in e.NewItems)
                if (item is LogLine line) AppendLineBlock(line);
            while (_editor.Document.Blocks.Count > 2100)
            {
                var first = _editor.Document.Blocks.FirstBlock;
                if (first == null) break;
                _editor.Document.Blocks.Remove(first);
            }
            ScrollToBottomSoon();
        }
        else if (e.Action == NotifyCollectionChangedAction.Remove && e.OldStartingIndex == 0 && e.OldItems != null)
        {
            for (int i = 0; i < e.OldItems.Count; i++)
            {
                var first = _editor.Document.Blocks.FirstBlock;
                if (first == null) break;
                _editor.Document.Blocks.Remove(first);
            }
        }
        else
        {
            // Replace, Move, Reset and removals away from the front cannot be mapped onto
            // paragraphs directly, so the document is rebuilt.
            RebuildDocument();
        }
    }

    private void RebuildDocument()
    {
        if (_editor == null) return;
        // Clears and re-renders every buffer line in order; with no buffer the document stays
        // empty.
        _editor.Document.Blocks.Clear();
        var lines = Lines;
        if (lines != null) foreach (var line in lines) AppendLineBlock(line);
        ScrollToBottomSoon();
    }

    private void AppendLineBlock(LogLine line)
    {
        if (_editor == null) return;
        // The first paragraph gets no top margin so the document starts flush with the editor.
        bool isFirst = _editor.Document.Blocks.Count == 0;
        var text = line.Text ?? "";
        // A command echo: the two-character "$ " marker is stripped, so "$ adb devices" shows "adb
        // devices" after the time stamp and a prompt glyph, in a paragraph with a left border and
        // tinted background.
        if (text.StartsWith("$ ", System.StringComparison.Ordinal))
        {
            var cmd = text.Substring(2);
            var pBlock = new System.Windows.Documents.Paragraph
            {
                Margin = new System.Windows.Thickness(0, isFirst ? 0 : 9, 0, 4),
                Padding = new System.Windows.Thickness(10, 4, 10, 4),
                Background = CmdBgBrush,
                BorderBrush = CmdBorderBrush,
                BorderThickness = new System.Windows.Thickness(3, 0, 0, 0),
                LineHeight = 21
            };
            pBlock.Inlines.Add(new System.Windows.Documents.Run($"[{line.Time}]  ") { Foreground = TimeBrush, FontSize = 13 });
            pBlock.Inlines.Add(new System.Windows.Documents.Run("❯ ") { Foreground = Palette.Neon, FontWeight = FontWeights.Bold, FontSize = 15 });
            pBlock.Inlines.Add(new System.Windows.Documents.Run(cmd) { Foreground = Palette.Cyan, FontWeight = FontWeights.Bold, FontSize = 15.5 });

            _editor.Document.Blocks.Add(pBlock);
        }
        else
        {
            // Anotaciones de sistema ("● ADB listo para SDK 37…", "● Salida de la terminal copiada…")
            // → fila-badge cian, NO eco seleccionable en verde brillante.
            if (IsSystemNotice(text))
            {
                var noticeBlock = new System.Windows.Documents.Paragraph
                {
                    Margin = new System.Windows.Thickness(0, isFirst ? 0 : 4, 0, 3),
                    LineHeight = 20
                };
                // The dot colour follows Kind; Info and any other kind fall to the default.
                var noticeColor = line.Kind switch
                {
                    TorvaLin.Agent.LogKind.Success => Palette.Neon,
                    TorvaLin.Agent.LogKind.Warning => WarnBrightBrush,
                    TorvaLin.Agent.LogKind.Error => ErrBrightBrush,
                    _ => Palette.Cyan,
                };
                noticeBlock.Inlines.Add(new System.Windows.Documents.Run($"[{line.Time}] ") { Foreground = TimeBrush, FontSize = 13 });
                noticeBlock.Inlines.Add(new System.Windows.Documents.Run("● ") { Foreground = noticeColor, FontSize = 13.5 });
                // Notice text uses the notice brush for every kind except Success.
                noticeBlock.Inlines.Add(new System.Windows.Documents.Run(text) { Foreground = line.Kind == TorvaLin.Agent.LogKind.Success ? Palette.Neon : NoticeBrush, FontSize = 14 });
                _editor.Document.Blocks.Add(noticeBlock);
                // Notices never go through the key/value split below.
                return;
            }

            var pBlockOut = new System.Windows.Documents.Paragraph
            {
                Margin = new System.Windows.Thickness(6, 1, 0, 1),
                LineHeight = 20.5,
            };
            // Only Info and Success lines are split into key and value. Warning and Error lines
            // keep one colour for the whole text.
            if ((line.Kind == TorvaLin.Agent.LogKind.Info || line.Kind == TorvaLin.Agent.LogKind.Success)
                && TrySplitKeyValue(text, out var keyWithSep, out var val))
            {
                pBlockOut.Inlines.Add(new System.Windows.Documents.Run(keyWithSep) { Foreground = KeyBrush });
                // Only Success values are drawn semi-bold; Info values stay normal weight.
                pBlockOut.Inlines.Add(new System.Windows.Documents.Run(val) { Foreground = line.Kind == TorvaLin.Agent.LogKind.Success ? Palette.Neon : System.Windows.Media.Brushes.White, FontWeight = line.Kind == TorvaLin.Agent.LogKind.Success ? FontWeights.SemiBold : FontWeights.Normal });
            }
            else
            {
                // Unsplit text gets one colour per Kind, and Error lines are also drawn semi-bold.
                var color = line.Kind switch
                {
                    TorvaLin.Agent.LogKind.Success => Palette.Neon,
                    TorvaLin.Agent.LogKind.Warning => WarnBrightBrush,
                    TorvaLin.Agent.LogKind.Error => ErrBrightBrush,
                    _ => OutTextBrush
                };
                var r = new System.Windows.Documents.Run(text) { Foreground = color };
                if (line.Kind == TorvaLin.Agent.LogKind.Error)
                {
                    r.FontWeight = FontWeights.SemiBold;
                }
                pBlockOut.Inlines.Add(r);
            }

            _editor.Document.Blocks.Add(pBlockOut);
        }
    }

    // Prefijos de estado que la app emite como anotaciones del sistema (no eco del dispositivo).
    private static bool IsSystemNotice(string s) =>
        s.StartsWith("ADB listo para ", System.StringComparison.Ordinal) ||
        s.StartsWith("Fastboot listo para ", System.StringComparison.Ordinal) ||
        s.StartsWith("ADB ready for ", System.StringComparison.Ordinal) ||
        s.StartsWith("Fastboot ready for ", System.StringComparison.Ordinal) ||
        s.StartsWith("Terminal ADB y Fastboot", System.StringComparison.Ordinal) ||
        s.StartsWith("ADB & Fastboot terminal", System.StringComparison.Ordinal) ||
        s.StartsWith("Salida de la terminal", System.StringComparison.Ordinal) ||
        s.StartsWith("Terminal output copied", System.StringComparison.Ordinal) ||
        s.StartsWith("Preparando Android", System.StringComparison.Ordinal) ||
        s.StartsWith("Preparing official Android", System.StringComparison.Ordinal) ||
        s.StartsWith("Android platform-tools", System.StringComparison.Ordinal);

    // Divide "Clave : valor" por el separador " : ", también con los prefijos "(bootloader) key: "
    // o "(bootloader) ". Devuelve false si no hay separador detectable.
    private static bool TrySplitKeyValue(string text, out string keyWithSep, out string val)
    {
        // With the 13-character "(bootloader) " prefix, case ignored, the result is always true.
        // "(bootloader) version: 0.5" has its colon at 20, giving "(bootloader) version:" and "
        // 0.5"; with no colon after the prefix, or one at index 13 or at the end, the prefix alone
        // is the key.
        if (text.StartsWith("(bootloader) ", System.StringComparison.OrdinalIgnoreCase))
        {
            int c = text.IndexOf(':', 13);
            if (c > 13 && c + 1 < text.Length)
            {
                keyWithSep = text.Substring(0, c + 1);
                val = text[(c + 1)..];
                return true;
            }
            keyWithSep = text.Substring(0, 13);
            val = text[13..];
            return true;
        }
        // Otherwise the first " : " must start between index 6 and 28 with text after it: "Serial
        // : ABC" has sep 6, giving "Serial : " and "ABC", while "Id : x" (sep 2) returns false
        // with both outputs empty.
        int sep = text.IndexOf(" : ", System.StringComparison.Ordinal);
        if (sep >= 6 && sep <= 28 && sep + 3 < text.Length)
        {
            keyWithSep = text.Substring(0, sep + 3);
            val = text[(sep + 3)..];
            return true;
        }
        keyWithSep = "";
        val = "";
        return false;
    }

    private void ScrollToBottomSoon()
    {
        // Requests made while a callback is queued are dropped; the flag is cleared inside the
        // callback, so the next request queues anew. Background priority runs after pending layout
        // and render work, so ScrollToEnd sees the new paragraphs.
        if (_scrollPending) return;
        _scrollPending = true;
        Dispatcher.BeginInvoke(new System.Action(() =>
        {
            _scrollPending = false;
            _editor?.ScrollToEnd();
        }), System.Windows.Threading.DispatcherPriority.Background);
    }
}
