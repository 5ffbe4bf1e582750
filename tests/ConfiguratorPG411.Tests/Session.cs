using ConfiguratorPG411;
using ConfiguratorPG411.HW;
using Pg411Device;

namespace ConfiguratorPG411.Tests;

/// <summary>
/// The main window connected, as a user connects it, to a device stand-in on a link of its own.
/// Disposing disconnects, closes the window and stops the stand-in.
/// </summary>
public sealed class Session : IDisposable
{
    static int count;

    public readonly string Link = Path.Combine(TestApp.Home, "tty" + Interlocked.Increment(ref count));
    public readonly Device Device;
    public readonly MainWindow Window;

    public Session(DeviceOptions? options = null, bool connect = true)
    {
        Dialogs.Answers.Clear();
        Device = Device.Start(Link, options);
        Window = Ui.OpenMain();
        Window.cbPort.Items.Add(Link);
        Window.cbPort.SelectedItem = Link;
        if (connect)
            Connect();
    }

    public void Connect()
    {
        Ui.Click(Window.ConnectBtn);
        Ui.WaitFor(() => Window.action == "ReadInput" && Window.SP_Parametrs.IsEnabled, "the connection");
        // The first read clears the change flags just after it hands over to polling.
        Ui.Pump(300);
    }

    public void Dispose()
    {
        // A step still running may set its follow-up action after ours, so it is asked again.
        Ui.WaitFor(() =>
        {
            if ((string)Window.connectPath.Tag != "con" && Window.action != "Disconnect")
                Window.action = "Disconnect";
            return (string)Window.connectPath.Tag == "con";
        }, "the disconnection");
        Ui.Pump(300);
        Modbus.Close();
        Window.Close();
        Device.Dispose();
    }
}
