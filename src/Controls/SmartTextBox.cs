/*
 * A TextBox that compares its Text with an OriginalText value and sets the :modified pseudo-class
 * when the two differ. Any change to either property re-runs the comparison. The template's
 * optional PART_UndoButton copies OriginalText back into Text.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Metadata;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using System;

namespace ConfiguratorPG411.Controls;

[PseudoClasses(":modified")]
public class SmartTextBox : TextBox
{
    public static readonly StyledProperty<string> HeaderProperty =
        AvaloniaProperty.Register<SmartTextBox, string>(nameof(Header), defaultValue: "HEADER");

    public string Header
    {
        get => GetValue(HeaderProperty);
        set => SetValue(HeaderProperty, value);
    }

    public static readonly StyledProperty<string> OriginalTextProperty =
        AvaloniaProperty.Register<SmartTextBox, string>(nameof(OriginalText), defaultValue: "");

    public string OriginalText
    {
        get => GetValue(OriginalTextProperty);
        set => SetValue(OriginalTextProperty, value);
    }

    /// <summary>
    /// Styles and themes are looked up under SmartTextBox rather than TextBox.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(SmartTextBox);

    public SmartTextBox()
    {
    }

    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);
        // Attach to the undo button (PART_UndoButton) in the control template if present
        var undoButton = e.NameScope.Find<Button>("PART_UndoButton");
        if (undoButton != null)
        {
            // Removing before adding prevents a second subscription when the template is reapplied
            // to the same button.
            undoButton.Click -= OnUndoClick;
            undoButton.Click += OnUndoClick;
        }
    }

    private void OnUndoClick(object? sender, RoutedEventArgs e)
    {
        Text = OriginalText;
        // Setting Text already triggers UpdateState through OnPropertyChanged when the value
        // changes; this call also covers a Text that already equalled OriginalText.
        UpdateState();
        Focus();
        e.Handled = true;
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        if (change.Property == TextProperty || change.Property == OriginalTextProperty)
        {
            UpdateState();
        }
    }

    private void UpdateState()
    {
        // Null is treated as empty, so a null Text against an empty OriginalText counts as
        // unmodified.
        string current = Text ?? "";
        string original = OriginalText ?? "";

        bool isModified = current != original;
        PseudoClasses.Set(":modified", isModified);
    }
}
