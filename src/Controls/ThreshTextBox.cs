/*
 * A TextBox that also holds a selection index and tracks an original value for both the text and
 * the index. Changes to Text, OriginalText, SelectedIndex or OriginalSelectedIndex re-run
 * UpdateState. UpdateState sets :modified when either value differs from its original, and it
 * rebuilds UndoText from an arrow and the original text. The optional PART_UndoButton restores
 * both values. Pointer presses that land inside the template's PART_ComboBox skip the TextBox's
 * own press handling.
 */
using Avalonia;
using Avalonia.Collections;
using System;
using Avalonia.Controls;
using Avalonia.Controls.Metadata;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;

namespace ConfiguratorPG411.Controls;

[PseudoClasses(":modified")]
public class ThreshTextBox : TextBox
{
    /// <summary>
    /// Set in OnApplyTemplate; it stays null when the template has no PART_ComboBox, which turns
    /// off the pointer check in OnPointerPressed.
    /// </summary>
    private ComboBox? _comboBox;

    public static readonly StyledProperty<string> HeaderProperty =
        AvaloniaProperty.Register<ThreshTextBox, string>(nameof(Header), defaultValue: "HEADER");

    public string Header
    {
        get => GetValue(HeaderProperty);
        set => SetValue(HeaderProperty, value);
    }

    public static readonly StyledProperty<string> OriginalTextProperty =
        AvaloniaProperty.Register<ThreshTextBox, string>(nameof(OriginalText), defaultValue: "");

    public string OriginalText
    {
        get => GetValue(OriginalTextProperty);
        set => SetValue(OriginalTextProperty, value);
    }

    public static readonly StyledProperty<int> SelectedIndexProperty =
        AvaloniaProperty.Register<ThreshTextBox, int>(nameof(SelectedIndex), defaultValue: 0);

    public int SelectedIndex
    {
        get => GetValue(SelectedIndexProperty);
        set => SetValue(SelectedIndexProperty, value);
    }

    /// <summary>
    /// Defaults to 0 like SelectedIndex, so a fresh control starts unmodified and its UndoText
    /// begins with the up arrow.
    /// </summary>
    public static readonly StyledProperty<int> OriginalSelectedIndexProperty =
        AvaloniaProperty.Register<ThreshTextBox, int>(nameof(OriginalSelectedIndex), defaultValue: 0);

    public int OriginalSelectedIndex
    {
        get => GetValue(OriginalSelectedIndexProperty);
        set => SetValue(OriginalSelectedIndexProperty, value);
    }

    private string _undoText = "";
    public static readonly DirectProperty<ThreshTextBox, string> UndoTextProperty =
        AvaloniaProperty.RegisterDirect<ThreshTextBox, string>(
            nameof(UndoText),
            o => o.UndoText);

    /// <summary>
    /// Only UpdateState writes this value, and each write raises a change notification for
    /// bindings.
    /// </summary>
    public string UndoText
    {
        get => _undoText;
        private set => SetAndRaise(UndoTextProperty, ref _undoText, value);
    }

    /// <summary>
    /// Handlers attach to the routed SelectionChanged event on this control, so selection changes
    /// raised inside it, such as by the inner ComboBox, reach them as the event bubbles up.
    /// </summary>
    public event EventHandler<SelectionChangedEventArgs> SelectionChanged
    {
        add => AddHandler(SelectingItemsControl.SelectionChangedEvent, value);
        remove => RemoveHandler(SelectingItemsControl.SelectionChangedEvent, value);
    }

    protected override Type StyleKeyOverride => typeof(ThreshTextBox);

    // Parameterless ctor required by XAML
    public ThreshTextBox()
    {
    }

    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);

        // hook PART_UndoButton
        var undoButton = e.NameScope.Find<Button>("PART_UndoButton");
        if (undoButton != null)
        {
            undoButton.Click -= OnUndoClick;
            undoButton.Click += OnUndoClick;
        }

        // store reference to inner ComboBox for outside-click detection
        _comboBox = e.NameScope.Find<ComboBox>("PART_ComboBox");

        // Runs after templating so the pseudo-class and UndoText reflect values set before the
        // template existed.
        UpdateState();
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        // If the inner ComboBox is non-null, and we are trying to press inside of it,
        // do nothing (allow default behaviour).
        if (_comboBox != null)
        {
            Visual? source = e.Source as Visual;
            // if source is within the combobox: let combobox handle it
            if (source is not null && _comboBox.IsVisualAncestorOf(source))
            {
                // Returning without calling the base keeps a press on the ComboBox from being
                // handled as a press in the text area.
                return;
            }
        }
        // allow the text box default behaviour
        base.OnPointerPressed(e);
    }

    private void OnUndoClick(object? sender, RoutedEventArgs e)
    {
        Text = OriginalText;
        // Both values are restored; the setters notify OnPropertyChanged, and the explicit
        // UpdateState covers values that were already equal.
        SelectedIndex = OriginalSelectedIndex;
        UpdateState();
        Focus();
        e.Handled = true;
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        // Recalculate state when text changes or original changes
        if (change.Property == TextProperty ||
            change.Property == OriginalTextProperty ||
            change.Property == SelectedIndexProperty ||
            change.Property == OriginalSelectedIndexProperty)
        {
            UpdateState();
        }
    }

    private void UpdateState()
    {
        string current = Text ?? "";
        string original = OriginalText ?? "";
        const string upString = "↑";
        const string downString = "↓";

        // For example Text "5" against OriginalText "5", with SelectedIndex 1 against
        // OriginalSelectedIndex 0, is modified, because either difference is enough.
        bool isModified =
            current != original
            || SelectedIndex != OriginalSelectedIndex;

        PseudoClasses.Set(":modified", isModified);

        // Only index 0 maps to the up arrow; every other original index, including -1, maps to the
        // down arrow.
        string startString = OriginalSelectedIndex == 0 ? upString : downString;

        // Built from the original values, not the current ones: OriginalSelectedIndex 0 with
        // OriginalText "20" gives "↑ 20".
        UndoText = $"{startString} {original}";
    }
}
