/*
 * Unit tests that pin down, through assertions alone, how DelegateCommand answers CanExecute, how
 * NotifyPropertyChangedBase.GetPropertyName treats properties and fields, and how
 * SimulatorViewModel matches and merges devices in EqualEnough and Update. Each test builds its
 * objects directly, with no discovery running.
 */
using System;
using DeviceConnectionManagement;
using Xunit;
using ZalrevelUserControlsPublic.SimulatorDiscovery;

public class RuleTests
{
    /// <summary>
    /// A field and a read-only property over it give GetPropertyName one member of each kind to
    /// tell apart.
    /// </summary>
    private bool _field = true;
    private bool Property => _field;

    [Fact]
    public void DelegateCommandWithoutPredicateIsAlwaysEnabled()
    {
        var ran = false;
        var command = new DelegateCommand(o => ran = true);
        Assert.True(command.CanExecute(null));
        command.Execute(null);
        Assert.True(ran);
    }

    [Fact]
    public void DelegateCommandAnswersControlsWithDifferentParametersWithoutRequerying()
    {
        var raised = 0;
        // The predicate casts the parameter to bool, so one command must answer CanExecute(true)
        // and CanExecute(false) oppositely.
        var command = new DelegateCommand(o => { }, o => (bool)o);
        // Each raise makes both bound controls query again, as WPF does; stops after ten.
        command.CanExecuteChanged += (sender, e) =>
        {
            // The counter caps the re-entrant queries at ten, so a command that raised
            // CanExecuteChanged from inside CanExecute would stop here instead of recursing
            // without end.
            if (++raised < 10)
            {
                command.CanExecute(true);
                command.CanExecute(false);
            }
        };
        Assert.True(command.CanExecute(true));
        Assert.False(command.CanExecute(false));
        // Zero raises means that answering different parameters in turn never raises
        // CanExecuteChanged.
        Assert.Equal(0, raised);
    }

    [Fact]
    public void GetPropertyNameNamesAPropertyAndRejectsAField()
    {
        Assert.Equal("Property", NotifyPropertyChangedBase.GetPropertyName(() => Property));
        // A lambda that reads a field must throw ArgumentException rather than return the field's
        // name.
        Assert.Throws<ArgumentException>(() => NotifyPropertyChangedBase.GetPropertyName(() => _field));
    }

    [Fact]
    public void EqualEnoughMatchesTheSameDeviceWhicheverRecordsEachHolds()
    {
        // The first two differ in the case of their names and in which record carries the address,
        // yet must match; the third shares the IP but not the name and must not match.
        var simulator = new SimulatorViewModel(new Simulator { MDNSFullName = "Manikin-1.local", IP = "127.0.0.2" }, null);
        var sameOverBle = new SimulatorViewModel(new Simulator { MDNSFullName = "manikin-1.local", BLE_Device = new BLEDevice() }, null);
        var other = new SimulatorViewModel(null, new LLEAPClient { MDNSFullName = "Manikin-2.local", IP = "127.0.0.2" }, null);
        Assert.True(simulator.EqualEnough(sameOverBle));
        Assert.False(simulator.EqualEnough(other));
    }

    [Fact]
    public void UpdateTakesTheRecordsButKeepsSelectionAndFailure()
    {
        // Update must take the records and LastDiscovery from the fresh object, while IsSelected
        // and IsFailed stay as they were here, since the fresh object sets neither.
        var connected = new SimulatorViewModel(new Simulator { MDNSFullName = "Manikin-1.local", IP = "127.0.0.2" }, null) { IsSelected = true, IsFailed = true };
        var fresh = new SimulatorViewModel(new Simulator { MDNSFullName = "Manikin-1.local", IP = "127.0.0.3" }, null) { LastDiscovery = DateTime.Now };
        connected.Update(fresh);
        Assert.Equal("127.0.0.3", connected.Simulator.IP);
        Assert.Equal(fresh.LastDiscovery, connected.LastDiscovery);
        Assert.True(connected.IsSelected);
        Assert.True(connected.IsFailed);
    }
}
