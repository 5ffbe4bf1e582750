using Avalonia.Headless.XUnit;
using ConfiguratorPG411;

namespace ConfiguratorPG411.Tests;

public class MainWindowTests
{
    [AvaloniaFact]
    public void DemoModeFillsPanelsAndMovesReadouts()
    {
        var window = new MainWindow();
        window.Show();
        Ui.Pump(200);
        Ui.CloseBoxes(window);

        Ui.Click(window.DemoBtn);
        Assert.Equal("Из демо", window.DemoBtn.Content);
        Assert.Equal("ER4110001", window.tbZavNum.Text);
        Ui.WaitFor(() => !string.IsNullOrEmpty(window.TbConc.Text), "demo readouts");
        string first = window.TbADC.Text;
        Ui.WaitFor(() => window.TbADC.Text != first, "the readouts to move");

        Ui.Click(window.DemoBtn);
        Assert.Equal("В демо", window.DemoBtn.Content);
        Assert.False(window.demoMode);
        window.Close();
    }
}
