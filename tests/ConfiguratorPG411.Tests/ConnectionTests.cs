using Avalonia.Headless.XUnit;
using ConfiguratorPG411.HW;

namespace ConfiguratorPG411.Tests;

public class ConnectionTests
{
    [AvaloniaFact]
    public void ConnectIdentifiesAndFillsBothPanels()
    {
        using var s = new Session();
        var w = s.Window;
        Assert.Equal("ER12345", w.tbZavNum.Text);
        Assert.Equal("v.04.19", w.tbVerProg.Text);
        Assert.Equal("CO", w.cbFormula.SelectedValue);
        Assert.Equal("100", w.tbConcCal.Text);
        Assert.Equal("20", w.tbPorog1.Text);
        Assert.Equal("noCon", w.connectPath.Tag);
        Assert.Contains("Норма", w.logState.Items.Cast<object>().Select(o => o.ToString()));
    }

    [AvaloniaFact]
    public void PollingUpdatesReadoutsEverySecond()
    {
        using var s = new Session();
        var w = s.Window;
        int tx = Modbus.tx;
        s.Device.Gas = 50;
        Ui.WaitFor(() => w.TbConc.Text == "50", "the new concentration");
        Assert.True(Modbus.tx > tx);
    }
}
