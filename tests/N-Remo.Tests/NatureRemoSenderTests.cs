using System.Net;
using System.Net.Sockets;
using N_Remo.Properties;
using NatureRemo;
using Xunit;

namespace N_Remo.Tests;

public sealed class NatureRemoSenderTests : IDisposable
{
    private const string Signal = "{\"format\":\"us\",\"freq\":38,\"data\":[8800,4400,550,1650]}";
    private readonly ButtonDatabase database = new();
    private readonly NatureRemoDevice device;

    public NatureRemoSenderTests()
    {
        foreach (ButtonSetting setting in database.LoadAll())
            database.Delete(setting.Name);

        // Port 0 lets the system choose a free port. The listener is stopped so the device can
        // bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        device = new NatureRemoDevice(port, null);
        // The URL has no scheme and points the sender at the local device.
        Settings.Default.URL1 = $"127.0.0.1:{port}";
    }

    public void Dispose()
    {
        device.Dispose();
        // Reload discards the unsaved URL1 change, since these tests never call Save.
        Settings.Default.Reload();
    }

    [Fact]
    public async Task SendPostsTheButtonsSignalToTheDevice()
    {
        database.Save(new ButtonSetting { Name = "No001", Data1 = Signal });

        await NatureRemoSender.SendAsync("No001");

        Assert.Equal(Signal, device.LastSent);
    }

    [Fact]
    public async Task SendStopsBeforePostingWithoutButtonSignalOrUrl()
    {
        database.Save(new ButtonSetting { Name = "No001", Data1 = " " });
        database.Save(new ButtonSetting { Name = "No002", Data1 = Signal });

        // An unknown button, a blank signal and an empty URL each throw before any request, so
        // LastSent stays null.
        await Assert.ThrowsAsync<InvalidOperationException>(() => NatureRemoSender.SendAsync("No009"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => NatureRemoSender.SendAsync("No001"));
        Settings.Default.URL1 = "";
        await Assert.ThrowsAsync<InvalidOperationException>(() => NatureRemoSender.SendAsync("No002"));

        Assert.Null(device.LastSent);
    }

    [Fact]
    public async Task SendReportsTheStatusAndAnswerOfARefusedSignal()
    {
        // The device refuses this signal because it has no data. The exception message carries
        // both the status and the answer body.
        database.Save(new ButtonSetting { Name = "No001", Data1 = "{\"format\":\"us\"}" });

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => NatureRemoSender.SendAsync("No001"));

        Assert.Contains("HTTP: 400", error.Message);
        Assert.Contains("invalid signal", error.Message);
    }
}
