/*
 * Tests of the per-device login dialog model. It steps through the selected devices with Next and
 * Back, carries the last login onto a blank device, and reports closing through a callback. A
 * string field plays the password box: one delegate reads it into the current device, another
 * writes a device's password back into it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DeviceConnectionManagement;
using Xunit;
using ZalrevelUserControlsPublic.SimulatorDiscovery;

public class SetDeviceUsernamePassViewModelTests
{
    /// <summary>
    /// Null until the dialog's close callback runs; true means connect, false means backing out.
    /// </summary>
    private bool? _closedWith;
    private string _passwordBox = "";

    // Built as SetDeviceUsernamePassWindow builds it; the password box is a string here.
    private SetDeviceUsernamePassViewModel Dialog(params string[] selectedNames)
    {
        // Each name becomes a selected device, and one unselected device is appended after them,
        // so reaching C as the last device shows that it is skipped.
        var devices = selectedNames.Select(name => new SimulatorViewModel(new Simulator { MDNSFullName = name + ".local" }, null) { IsSelected = true }).ToList();
        devices.Add(new SimulatorViewModel(new Simulator { MDNSFullName = "NotSelected.local" }, null));
        // Declared before construction so the read-password lambda can reach dialog.Device once
        // the constructor has returned.
        SetDeviceUsernamePassViewModel dialog = null;
        dialog = new SetDeviceUsernamePassViewModel("Secure", devices, connect => _closedWith = connect,
            () => dialog.Device.Password = _passwordBox, password => _passwordBox = password);
        return dialog;
    }

    [Fact]
    public void NextGivesABlankDeviceThePreviousLoginAndLeavesAFilledOneAlone()
    {
        var dialog = Dialog("A", "B", "C");
        // C gets its own login before the walk starts, so the second Next must keep it rather than
        // copy B's.
        dialog.DeviceItems[2].Username = "own";
        dialog.DeviceItems[2].Password = "own-pass";
        dialog.Device.Username = "nurse";
        _passwordBox = "secret";

        dialog.NextCommand.Execute(null);
        // B was blank, so it inherits the username and password from A, and the box still shows
        // that password.
        Assert.Equal(("B", "nurse", "secret"), (dialog.Device.DeviceName, dialog.Device.Username, dialog.Device.Password));
        Assert.Equal("secret", _passwordBox);

        dialog.NextCommand.Execute(null);
        Assert.Equal(("C", "own", "own-pass"), (dialog.Device.DeviceName, dialog.Device.Username, dialog.Device.Password));
        // Moving onto C writes C's own password into the box.
        Assert.Equal("own-pass", _passwordBox);
        Assert.True(dialog.IsLastDevice);
        Assert.Null(_closedWith);
    }

    [Fact]
    public void BackOnTheFirstDeviceClosesWithoutConnecting()
    {
        var dialog = Dialog("A", "B");
        dialog.NextCommand.Execute(null);
        dialog.BackCommand.Execute(null);
        // One Next and one Back put the dialog on the first device again, where DeviceIndex reads
        // 1, so it counts from one.
        Assert.Equal(1, dialog.DeviceIndex);
        Assert.Null(_closedWith);

        // A Back on the first device closes the dialog with false.
        dialog.BackCommand.Execute(null);
        Assert.False(_closedWith);
    }

    [Fact]
    public void ConnectSavesTheLastPasswordAndClosesWithTrue()
    {
        var dialog = Dialog("A");
        _passwordBox = "typed";
        dialog.ConnectCommand.Execute(null);
        // Connect reads the box into the current device before it closes.
        Assert.Equal("typed", dialog.DeviceItems[0].Password);
        Assert.True(_closedWith);
    }

    [Fact]
    public void WithNoDeviceSelectedTheDialogCannotBeBuilt()
    {
        // With only the unselected device left, there is no first device to show, and the
        // constructor throws ArgumentOutOfRangeException.
        Assert.Throws<ArgumentOutOfRangeException>(() => Dialog());
    }
}
