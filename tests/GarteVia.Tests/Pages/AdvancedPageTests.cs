/*
 * Drives the Advanced and Settings pages through a GuiRig shell over an in-memory registry. Each
 * test seeds registry values or fakes, starts or navigates the shell, then reads page state and
 * whether commands can run.
 */
using GarteVia.Core.Abstractions;
using GarteVia.Core.Hardware;
using GarteVia.Core.Tweaks;
using GarteVia.Core.Tweaks.Catalog;
using GarteVia.Presentation.Pages;
using GarteVia.Presentation.Services;
using GarteVia.Tests.Fakes;
using GarteVia.Tests.Presentation;

namespace GarteVia.Tests.Pages;

/// <summary>The Advanced page: Timer Resolution mode, the MSI list and showing the extreme tweaks.</summary>
public class AdvancedPageTests
{
    [Fact]
    public async Task On_Free_Timer_Resolution_mode_reads_what_Windows_has_on_but_cannot_be_turned_on()
    {
        var rig = new GuiRig(InputTweaks.GlobalTimerRequests, TimerTweaks.TimerHoldAtStartup);
        // Setting the kernel's GlobalTimerResolutionRequests to 1 makes the global mode read as
        // already on, even though Free cannot turn it on.
        rig.Machine.SetValue(RegistryPath.Parse(@"HKLM\SYSTEM\CurrentControlSet\Control\Session Manager\kernel", RegistryViewKind.Native64),
            "GlobalTimerResolutionRequests", new RegistryValue.DWord(1));
        // An empty sleep table makes this fake timer refuse every resolution request.
        var timer = new FakeTimer([]);
        var shell = rig.Shell(s => s with { Timer = timer, SleepProbe = timer });
        var mode = shell.Pages.OfType<TweakPageViewModel>().Single(p => p.Key == "advanced").Timer!.Mode!;

        await shell.StartAsync();
        shell.Shutdown();

        Assert.Equal(("On (already set on this PC)", "Off", "Off"), (mode.GlobalState, mode.HoldState, mode.StartupState));
        // On Free the lock stays shut, so TurnOnCommand cannot run.
        Assert.True(mode.Lock.IsLocked);
        Assert.False(mode.TurnOnCommand.CanExecute(null));
    }

    [Fact]
    public async Task The_MSI_list_shows_each_bound_device_of_a_known_class_with_its_MSI_setting()
    {
        var rig = new GuiRig();
        // Writes one device key under the PCI root with its class GUID and description. The Driver
        // value is written only for a bound device, and MSISupported only when a value is given,
        // under the MsiSuffix subkey.
        void Device(string vendor, string classGuid, string name, bool bound, uint? msi = null)
        {
            var key = RegistryPath.Parse($@"{MsiDevices.PciRoot}\{vendor}\4&1", RegistryViewKind.Native64);
            rig.Machine.CreateKey(RegistryPath.Parse($@"{MsiDevices.PciRoot}\{vendor}", RegistryViewKind.Native64));
            rig.Machine.SetValue(key, "ClassGUID", new RegistryValue.Str(classGuid));
            rig.Machine.SetValue(key, "DeviceDesc", new RegistryValue.Str(name));
            if (bound) rig.Machine.SetValue(key, "Driver", new RegistryValue.Str("{driver}"));
            if (msi is { } on) rig.Machine.SetValue(RegistryPath.Parse($@"{key}\{MsiDevices.MsiSuffix}"), "MSISupported", new RegistryValue.DWord(on));
        }
        // The first two devices are bound. The third has no Driver value and is expected to be
        // missing from the list.
        Device("VEN_10EC", "{4d36e96c-e325-11ce-bfc1-08002be10318}", "hdaudio.inf;Realtek Audio", bound: true);
        Device("VEN_10DE", "{4d36e968-e325-11ce-bfc1-08002be10318}", "NVIDIA GeForce RTX 4070", bound: true, msi: 1);
        Device("VEN_8086", "{4d36e972-e325-11ce-bfc1-08002be10318}", "Intel Ethernet", bound: false);
        var shell = rig.Shell();

        await shell.NavigateCommand.ExecuteAsync("advanced");
        var msi = shell.Tool<MsiModeViewModel>("advanced");

        // The expected name drops the INF-file part before the semicolon in the audio description.
        // A device with no MSISupported value reads null, not false.
        Assert.Equal([("NVIDIA GeForce RTX 4070", (bool?)true), ("Realtek Audio", null)], msi.Devices.Select(d => (d.Name, d.MsiSupported)));
        Assert.Equal("2 devices. 1 have MSI set to On.", msi.Status);
    }

    [Fact]
    public async Task Extreme_tweaks_are_shown_only_once_the_warning_is_ticked_and_read_through()
    {
        // Two shells over one rig get dialog answers that differ only in how long the warning
        // stayed open. Half of HighRiskWait is refused, and the full wait is accepted.
        var rig = new GuiRig(GuiRig.Tweak("Extreme", Risk.Extreme), GuiRig.Tweak("Safe", Risk.Safe));
        (SettingsViewModel, TweakPageViewModel) Open(DialogOutcome answer)
        {
            // Each call builds a new shell whose FakeDialogs gives the set answer. Both attempts
            // share the rig's engine and settings, so the second sees what the first left.
            var shell = rig.Shell(s => s with { Dialogs = new FakeDialogs(answer) });
            return (shell.Pages.OfType<SettingsViewModel>().Single(), shell.Pages.OfType<TweakPageViewModel>().Single(p => p.Key == "general"));
        }

        var (hurried, before) = Open(new DialogOutcome(DialogButton.Primary, true, UiConfirmationService.HighRiskWait / 2));
        await hurried.ToggleExtremeCommand.ExecuteAsync(null);
        // After the hurried answer the engine flag stays off, and the general page still shows
        // only the Safe card.
        Assert.Equal(("Not changed: extreme tweaks stay hidden.", false), (hurried.ExtremeMessage, rig.Engine.ExtremeTweaksEnabled));
        Assert.Equal(["Safe"], before.Cards.Select(c => c.Name));

        var (read, general) = Open(new DialogOutcome(DialogButton.Primary, true, UiConfirmationService.HighRiskWait));
        await read.ToggleExtremeCommand.ExecuteAsync(null);
        // The accepted answer turns the engine flag on and also saves ShowExtremeTweaks in the
        // settings.
        Assert.Equal((true, true), (rig.Engine.ExtremeTweaksEnabled, rig.Settings.Load().ShowExtremeTweaks));
        Assert.Equal(["Extreme", "Safe"], general.Cards.Select(c => c.Name));
        Assert.StartsWith("Show extreme tweaks is on (Settings).", read.Extreme.StateText);
    }
}
