/*
 * A ComboBox that remembers an original selection index and sets the :modified pseudo-class
 * whenever the current selection differs from it. Property-change notifications keep this state
 * current. A change to SelectedIndex or OriginalIndex re-evaluates the pseudo-class. A change to
 * OriginalIndex or ItemsSource refreshes OriginalItemString, a read-only text form of the original
 * item. When the template supplies PART_UndoButton, clicking it restores the original selection
 * and refreshes the state.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Metadata;
using Avalonia.Controls.Primitives;
using Avalonia.Styling;
using System;
using System.Linq;
using Avalonia.Interactivity;

namespace ConfiguratorPG411.Controls;

[PseudoClasses(":modified")]
public class SmartComboBox : ComboBox, IStyleable
{
    // Define avalonia properties
    public static readonly StyledProperty<string> HeaderProperty =
        AvaloniaProperty.Register<SmartComboBox, string>(nameof(Header), defaultValue: "HEADER");

    public string Header
    {
        get => GetValue(HeaderProperty);
        set => SetValue(HeaderProperty, value);
    }

    public static readonly StyledProperty<int> OriginalIndexProperty =
        AvaloniaProperty.Register<SmartComboBox, int>(nameof(OriginalIndex), defaultValue: -1);

    public int OriginalIndex
    {
        get => GetValue(OriginalIndexProperty);
        set => SetValue(OriginalIndexProperty, value);
    }

    public static readonly DirectProperty<SmartComboBox, string> OriginalItemStringProperty =
        AvaloniaProperty.RegisterDirect<SmartComboBox, string>(
            nameof(OriginalItemString),
            o => o.OriginalItemString
        );

    private string _originalItemString = string.Empty;
    public string OriginalItemString
    {
        get => _originalItemString;
        private set => SetAndRaise(OriginalItemStringProperty, ref _originalItemString, value);
    }

    public SmartComboBox()
    {
    }

    /// <summary>
    /// Style selectors and control themes look up SmartComboBox as the key instead of ComboBox.
    /// </summary>
    Type IStyleable.StyleKey => typeof(SmartComboBox);

    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);
        // hook into the PART_UndoButton (in the theme) if it exists
        var undoButton = e.NameScope.Find<Button>("PART_UndoButton");
        if (undoButton != null)
        {
            // Removing the handler before adding it keeps a single subscription when the template
            // is applied again to the same button.
            undoButton.Click -= OnUndoClick;
            undoButton.Click += OnUndoClick;
        }
        // Ensure OriginalItemString is updated when template is applied
        UpdateOriginalItemString();
        UpdateState();
    }

    private void OnUndoClick(object? sender, RoutedEventArgs e)
    {
        // Restore the original selection (or blank item if we stored none)
        if (OriginalIndex >= 0 && ItemCount > OriginalIndex)
        {
            // Only an index that still exists among the current items is restored; for example
            // OriginalIndex 3 with two items falls through to -1.
            SelectedIndex = OriginalIndex;
        }
        else
        {
            SelectedIndex = -1; // "blank out" if we had no original
        }

        UpdateState();
        // re-focus
        Focus();
        e.Handled = true;
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        // whenever SelectedIndex or our OriginalIndex changes, recalc
        if (change.Property == SelectedIndexProperty || change.Property == OriginalIndexProperty)
        {
            UpdateState();
        }

        // When OriginalIndex changes or Items change, update the original item string
        if (change.Property == OriginalIndexProperty || change.Property == ItemsSourceProperty)
        {
            // ItemsSource is watched because replacing the items can change which item sits at
            // OriginalIndex.
            UpdateOriginalItemString();
        }
    }

    private void UpdateState()
    {
        // With the default OriginalIndex of -1 and nothing selected (SelectedIndex -1) the control
        // is unmodified; selecting index 0 then sets :modified.
        bool isModified = SelectedIndex != OriginalIndex;
        PseudoClasses.Set(":modified", isModified);
    }

    private void UpdateOriginalItemString()
    {
        if (Items != null && OriginalIndex >= 0 && OriginalIndex < ItemCount)
        {
            // Convert items to list to access by index
            var itemsList = Items.Cast<object>().ToList();
            // The items are copied into a list so the entry at OriginalIndex can be fetched by
            // position; the range check above keeps that index inside the list.
            var originalItem = itemsList.ElementAtOrDefault(OriginalIndex);

            // Content controls such as ComboBoxItem contribute the text of their Content; other
            // items use their own ToString, and null becomes an empty string.
            if (originalItem is ContentControl contentControl)
            {
                OriginalItemString = contentControl.Content?.ToString() ?? "";
            }
            else
            {
                OriginalItemString = originalItem?.ToString() ?? "";
            }
        }
        else
        {
            // A negative OriginalIndex, or one past the end of the items, shows the literal
            // "None".
            OriginalItemString = "None";
        }
    }
}
