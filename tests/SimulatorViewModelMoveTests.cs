/*
 * Integration tests that run SimulatorDiscoveryManager once against a data file written to the
 * temp folder, then have SimulatorViewModel check device status and move devices between networks.
 * The discovery run is shared lazily by every test, and its Simulators and LLEAPClients are passed
 * to SimulatorViewModel's static setters before any device is made. Each asynchronous call
 * completes a TaskCompletionSource and is bounded by a ten-second timeout, so a callback that
 * never comes fails the test instead of hanging it.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DeviceConnectionManagement;
using Xunit;
using ZalrevelUserControlsPublic.SimulatorDiscovery;

// Devices as discovery finds them in a data file that the test writes, moved by the stand-in
// devices. Their addresses are loopback ones.
public class SimulatorViewModelMoveTests
{
    /// <summary>
    /// Lazy, so the file is written and discovery runs once, on the first test that asks for a
    /// device, whichever test that is.
    /// </summary>
    private static readonly Lazy<SimulatorDiscoveryManager> Discovery = new Lazy<SimulatorDiscoveryManager>(() =>
    {
        // A Guid in the name keeps separate runs from sharing one file.
        var path = Path.Combine(Path.GetTempPath(), "dcm-tests-" + Guid.NewGuid() + ".txt");
        // Pipe-separated records: two networks with their security, then devices whose kind word
        // decides whether Device finds them among Simulators or among LLEAPClients; the third
        // field is the network each starts on, left blank for none.
        File.WriteAllLines(path, new[]
        {
            "network | Open | open",
            "network | Secure | username",
            "simulator | OnOpen.local | 127.0.0.2 | Open | none | free",
            "simulator | Elsewhere.local | 127.0.0.3 | Secure | none | free",
            "simulator | Mover.local | 127.0.0.4 | | none | free",
            "client | SecureMover.local | 127.0.0.5 | | none | free",
            "simulator | Busy.local | 127.0.0.6 | Open | none | in-use",
        });
        // Set before the manager is built so that discovery reads this file.
        Environment.SetEnvironmentVariable(StandInData.PathVariable, path);
        var discovery = new SimulatorDiscoveryManager(false);
        var found = new ManualResetEventSlim();
        // The first SimulatorsChanged releases the wait, which is capped at ten seconds; discovery
        // then stops, so later tests all see one fixed list.
        discovery.SimulatorsChanged += found.Set;
        discovery.Start();
        found.Wait(TimeSpan.FromSeconds(10));
        discovery.Stop();
        SimulatorViewModel.SetBonjourClients(discovery.Simulators);
        SimulatorViewModel.SetLLEAPClients(discovery.LLEAPClients);
        return discovery;
    });

    // As the discovery handler makes them.
    private static SimulatorViewModel Device(string name)
    {
        // Names in the file end in ".local", so "Mover" looks up "Mover.local"; a name that is not
        // among the simulators is taken from the clients, and First throws if it is in neither.
        var simulator = Discovery.Value.Simulators.FirstOrDefault(s => s.MDNSFullName == name + ".local");
        return simulator != null
            ? new SimulatorViewModel(simulator, null)
            : new SimulatorViewModel(null, Discovery.Value.LLEAPClients.First(c => c.MDNSFullName == name + ".local"), null);
    }

    private static Task<SimulatorViewModel> Contact(SimulatorViewModel device, string networkName)
    {
        // ContactForStatus reports through a callback with a view model whose IsFailed tests
        // check, or which they pass to Update.
        var answer = new TaskCompletionSource<SimulatorViewModel>();
        device.ContactForStatus(networkName, false, answer.SetResult);
        return answer.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    private static Task<SimulatorViewModel> Move(SimulatorViewModel device, string ssid, string user, string pass)
    {
        var moved = new TaskCompletionSource<SimulatorViewModel>();
        device.StartMove(ssid, user, pass, moved.SetResult);
        // IsMoving must already be true when StartMove returns, before its callback has run.
        Assert.True(device.IsMoving);
        return moved.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task AStatusCheckSucceedsOnTheChosenNetworkAndFailsElsewhere()
    {
        Assert.False((await Contact(Device("OnOpen"), "Open")).IsFailed);
        Assert.True((await Contact(Device("Elsewhere"), "Open")).IsFailed);
    }

    [Fact]
    public async Task AMoveJoinsTheNetworkAndAnEmptyOneLeavesIt()
    {
        var device = Device("Mover");
        await Move(device, "Open", "", "");
        Assert.False(device.IsFailed);
        Assert.False(device.IsMoving);
        // A new view model for the same name is contacted, so success shows that the device now
        // answers on Open.
        Assert.False((await Contact(Device("Mover"), "Open")).IsFailed);

        // An empty SSID takes the device off its network: the move itself succeeds, yet a later
        // check on Open fails.
        await Move(device, "", "", "");
        Assert.False(device.IsFailed);
        Assert.True((await Contact(Device("Mover"), "Open")).IsFailed);
    }

    [Fact]
    public async Task AMoveOntoANetworkThatNeedsAUsernameFailsWithoutOne()
    {
        var device = Device("SecureMover");
        // Secure is marked as needing a username, so a move with an empty one fails and leaves the
        // device unreachable there.
        await Move(device, "Secure", "", "");
        Assert.True(device.IsFailed);
        Assert.True((await Contact(Device("SecureMover"), "Secure")).IsFailed);

        // Cleared by hand so that the second move's result is judged on its own.
        device.IsFailed = false;
        await Move(device, "Secure", "nurse", "secret");
        Assert.False(device.IsFailed);
        Assert.Equal("nurse", device.EnterpriseUsername);
    }

    [Fact]
    public async Task StatusChecksAreThrottledAndLongerForADeviceInUse()
    {
        var free = Device("OnOpen");
        var busy = Device("Busy");
        // With no contact yet, no check counts as too soon.
        Assert.False(busy.IsToSoonForStatusCheck());
        free.Update(await Contact(free, "Open"));
        busy.Update(await Contact(busy, "Open"));
        Assert.True(free.IsToSoonForStatusCheck());
        Assert.False(busy.CanSelect);

        // 3.2 seconds lets the free device's wait lapse but not the longer one of the device in
        // use; ClearToolInUse then lifts that wait at once.
        await Task.Delay(TimeSpan.FromSeconds(3.2));
        Assert.False(free.IsToSoonForStatusCheck());
        Assert.True(busy.IsToSoonForStatusCheck());
        busy.ClearToolInUse();
        Assert.False(busy.IsToSoonForStatusCheck());
    }
}
