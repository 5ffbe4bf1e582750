// Stand-in for the MsBox.Avalonia message-box library, written from the configurator's calls:
// the registry serves only MessageBox.Avalonia 12, which needs Avalonia 12. Each box is a real
// modal window with the text and the buttons; the pressed button closes it and gives the result.
using Avalonia.Controls;
using Avalonia.Layout;
using MsBox.Avalonia.Dto;
using MsBox.Avalonia.Enums;
using MsBox.Avalonia.Models;

namespace MsBox.Avalonia.Enums
{
    /// <summary>
    /// Only two sets here; the library's ButtonEnum also offers OkCancel, YesNoCancel and others.
    /// </summary>
    public enum ButtonEnum { Ok, YesNo }

    public enum ButtonResult { None, Ok, Yes, No }

    public enum Icon { None, Error, Warning, Question, Info, Setting, Success }
}

namespace MsBox.Avalonia.Models
{
    public class ButtonDefinition
    {
        public string Name { get; set; } = "";
        /// <summary>
        /// Stored but never read in this stub, since GetMessageBoxCustom takes only Name, whereas
        /// the library makes such a button the default one.
        /// </summary>
        public bool IsDefault { get; set; }
    }
}

namespace MsBox.Avalonia.Dto
{
    public class MessageBoxCustomParams
    {
        public string ContentTitle { get; set; } = "";
        public string ContentMessage { get; set; } = "";
        public IEnumerable<ButtonDefinition> ButtonDefinitions { get; set; } = [];
        public bool Topmost { get; set; }
    }
}

namespace MsBox.Avalonia
{
    public interface IMsBox<T>
    {
        Task<T> ShowWindowDialogAsync(Window owner);
    }

    public static class MessageBoxManager
    {
        public static IMsBox<ButtonResult> GetMessageBoxStandard(string title, string text,
            ButtonEnum @enum = ButtonEnum.Ok, Icon icon = Icon.None,
            WindowStartupLocation windowStartupLocation = WindowStartupLocation.CenterScreen)
        {
            var buttons = @enum == ButtonEnum.YesNo
                ? new[] { ("Yes", ButtonResult.Yes), ("No", ButtonResult.No) }
                : new[] { ("Ok", ButtonResult.Ok) };
            return new MessageBox<ButtonResult>(title, text, icon, windowStartupLocation, false, buttons, ButtonResult.None);
        }

        public static IMsBox<string> GetMessageBoxCustom(MessageBoxCustomParams @params)
        {
            var buttons = @params.ButtonDefinitions.Select(b => (b.Name, b.Name)).ToArray();
            return new MessageBox<string>(@params.ContentTitle, @params.ContentMessage, Icon.None,
                WindowStartupLocation.CenterOwner, @params.Topmost, buttons, null!);
        }
    }

    internal sealed class MessageBox<T>(string title, string text, Icon icon, WindowStartupLocation location,
        bool topmost, (string Caption, T Result)[] buttons, T closedResult) : IMsBox<T>
    {
        public async Task<T> ShowWindowDialogAsync(Window owner)
        {
            // A box asked for before its owner is on screen waits for the owner to open.
            if (!owner.IsVisible)
            {
                var opened = new TaskCompletionSource();
                owner.Opened += (_, _) => opened.TrySetResult();
                await opened.Task;
            }

            T result = closedResult;
            var window = new Window
            {
                Title = title,
                Topmost = topmost,
                CanResize = false,
                SizeToContent = SizeToContent.WidthAndHeight,
                MinWidth = 260,
                MaxWidth = 600,
                WindowStartupLocation = location
            };
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
            foreach (var (caption, value) in buttons)
            {
                var button = new Button { Content = caption, MinWidth = 70, HorizontalContentAlignment = HorizontalAlignment.Center };
                button.Click += (_, _) => { result = value; window.Close(); };
                row.Children.Add(button);
            }
            var body = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            if (icon != Icon.None)
                body.Children.Add(new TextBlock { Text = Glyph(icon), FontSize = 24 });
            body.Children.Add(new TextBlock { Text = text, TextWrapping = global::Avalonia.Media.TextWrapping.Wrap, MaxWidth = 520 });
            window.Content = new StackPanel { Margin = new global::Avalonia.Thickness(15), Spacing = 15, Children = { body, row } };

            await window.ShowDialog(owner);
            return result;
        }

        /// <summary>
        /// Icons are drawn as text glyphs here, while the library shows image icons.
        /// </summary>
        private static string Glyph(Icon icon) => icon switch
        {
            Icon.Error => "✖",
            Icon.Warning => "⚠",
            Icon.Question => "?",
            Icon.Info => "ℹ",
            Icon.Setting => "⚙",
            _ => "✔"
        };
    }
}
