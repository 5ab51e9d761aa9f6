/*
 * LogBuffer is the shared line store. Its Add stamps each entry with the local time as HH:mm:ss,
 * keeps at most 400 entries by dropping the oldest, and passes the kind name and text to
 * Diag.Line. TerminalView draws no lines itself; it watches the buffer bound to Lines and keeps
 * its ScrollViewer at the end whenever the buffer changes, or the control loads, becomes visible,
 * resizes or gets a new template. Scroll requests are coalesced into one queued callback.
 */
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;

namespace TorvaLin.UI.Controls;

public sealed record LogLine(string Time, string Text, TorvaLin.Agent.LogKind Kind);

public sealed class LogBuffer : System.Collections.ObjectModel.ObservableCollection<LogLine>
{
    public void Add(TorvaLin.Agent.LogKind kind, string text)
    {
        Add(new LogLine(System.DateTime.Now.ToString("HH:mm:ss"), text, kind));
        // Each RemoveAt(0) raises its own Remove notification at index 0, which lets listeners
        // drop their oldest rows one at a time.
        while (Count > 400) { RemoveAt(0); }
        TorvaLin.Shared.Diag.Line(kind.ToString(), text);
    }
}

public sealed class TerminalView : ContentControl
{
    public static readonly DependencyProperty LinesProperty =
        DependencyProperty.Register(nameof(Lines), typeof(LogBuffer), typeof(TerminalView),
            new PropertyMetadata(null, OnLines));

    public static readonly DependencyProperty PromptProperty =
        DependencyProperty.Register(nameof(Prompt), typeof(string), typeof(TerminalView),
            new PropertyMetadata("root@panda:~$ "));

    public LogBuffer? Lines
    {
        get => (LogBuffer?)GetValue(LinesProperty);
        set => SetValue(LinesProperty, value);
    }

    public string Prompt
    {
        get => (string)GetValue(PromptProperty);
        set => SetValue(PromptProperty, value);
    }

    public TerminalView()
    {
        // The style comes from a resource keyed by this type.
        SetResourceReference(StyleProperty, typeof(TerminalView)); // generic.xaml debe mandar
        Loaded += (_, _) => ScrollToBottomSoon();
        IsVisibleChanged += (_, _) => { if (IsVisible) ScrollToBottomSoon(); };
        SizeChanged += (_, _) => ScrollToBottomSoon();
    }

    private ScrollViewer? _sv;
    private bool _scrollPending;

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        // PART_Scroll dentro de la plantilla de PART_Items, o directamente en la plantilla propia
        if (GetTemplateChild("PART_Items") is ItemsControl items)
        {
            // Forces the inner ItemsControl to build its template tree now, because FindName finds
            // nothing in a template that has not been applied yet.
            items.ApplyTemplate();
            _sv = items.Template?.FindName("PART_Scroll", items) as ScrollViewer;
        }
        else
        {
            _sv = GetTemplateChild("PART_Scroll") as ScrollViewer;
        }
        ScrollToBottomSoon();
    }

    private void ScrollToBottomSoon()
    {
        // A burst of changes queues one callback; Background priority lets new rows be laid out
        // first, so ScrollToEnd reaches the real end.
        if (_scrollPending) return;
        _scrollPending = true;
        Dispatcher.BeginInvoke(new System.Action(() =>
        {
            _scrollPending = false;
            _sv?.ScrollToEnd();
        }), System.Windows.Threading.DispatcherPriority.Background);
    }

    private static void OnLines(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var t = (TerminalView)d;
        if (e.OldValue is LogBuffer oldBuf) oldBuf.CollectionChanged -= t.Changed;
        if (e.NewValue is LogBuffer buf) buf.CollectionChanged += t.Changed;
        // A new buffer may already hold lines, so the view scrolls right away.
        t.ScrollToBottomSoon();
    }
    private void Changed(object? s, NotifyCollectionChangedEventArgs e) => ScrollToBottomSoon();
}
