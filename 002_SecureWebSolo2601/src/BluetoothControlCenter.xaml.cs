/*
 * A WPF window that discovers Bluetooth association endpoints with a Windows DeviceWatcher, lists
 * them, and pairs or unpairs the selected one. StartDiscovery stops any previous watcher, clears
 * the list, builds an AQS filter from the show-paired checkbox, and wires handlers that marshal
 * onto the UI thread and ignore events from a replaced watcher. BtDeviceItem keeps a snapshot of
 * each endpoint's presence, pairability, paired and connected flags, refreshed from update
 * property bags. The pair and unpair buttons fetch a fresh DeviceInformation by Id, run the
 * operation, show its status in a modal box and restart discovery, while UpdateButtons recomputes
 * which buttons are enabled after each change.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Windows.Devices.Enumeration;

namespace Secure_Web_Solo_26._01
{
    public partial class BluetoothControlCenter : Window
    {
        /// <summary>
        /// Bound as the list's item source, so it is changed only on the UI thread: in button
        /// handlers or inside Dispatcher callbacks.
        /// </summary>
        public ObservableCollection<BtDeviceItem> Devices { get; } = new();

        /// <summary>
        /// The active watcher, or null when stopped; each event handler compares its captured
        /// watcher to this field to drop stale events.
        /// </summary>
        private DeviceWatcher? _watcher;

        public BluetoothControlCenter()
        {
            InitializeComponent();

            lstDevices.ItemsSource = Devices;

            StartDiscovery();

            // No item is selected yet, so this disables both Pair and Unpair.
            UpdateButtons();

        }

        public void SetTopRightPosition()
        {
            double workWidth = SystemParameters.WorkArea.Width;
            double workTop = SystemParameters.WorkArea.Top;
            // Left is the work-area width minus the window width minus 180; for a 1920-wide work
            // area and a 400-wide window, Left is 1340.
            this.Left = workWidth - this.Width - 180;
            this.Top = workTop + 52;
        }

        /// <summary>
        /// When the checkbox is checked, the query matches the protocol filter alone; otherwise it
        /// also requires CanPair true and IsPaired false. The null-conditional treats a missing
        /// checkbox as unchecked, which gives the narrower query.
        /// </summary>
        private string BuildAqs()
        {
            string aqsAllBluetoothDevices = "System.Devices.Aep.ProtocolId:=\"{e0cbf06c-cd8b-4647-bb8a-263b43f0f974}\"";

            if (chkShowPaired?.IsChecked == true)
                return aqsAllBluetoothDevices;

            // Only pairable and not paired
            string canPair   = "System.Devices.Aep.CanPair:=System.StructuredQueryType.Boolean#True";
            string notPaired = "System.Devices.Aep.IsPaired:=System.StructuredQueryType.Boolean#False";

            return $"{aqsAllBluetoothDevices} AND {canPair} AND {notPaired}";   
        }

        private void ShowMessage(string header, string message)
        {
            // ShowDialog blocks the caller until the user closes the box.
            var win = new CustomMessageBoxOk(header, message)
            {
                Owner = this, // So it appears on top of the current window
                WindowStartupLocation = WindowStartupLocation.CenterOwner // Center it over the owner
            };

            win.ShowDialog();
        }

        private void chkShowPaired_Changed(object sender, RoutedEventArgs e)
        {
            // Restarting is what applies the new filter, because the AQS string is fixed when a
            // watcher is created.
            StartDiscovery();

        }

        private void StartDiscovery()
        {
            // Stopping first also nulls _watcher, so queued events from the old watcher fail the
            // identity check and cannot add items to the cleared list.
            StopDiscovery();

            Devices.Clear();

            string aqs = BuildAqs();

            // Return extra properties so we can display helpful metadata in the list.
            var requestedProperties = new[]
            {
                "System.Devices.Aep.IsPresent",
                "System.Devices.Aep.CanPair",
                "System.Devices.Aep.IsPaired",
                "System.Devices.Aep.IsConnected"
            };

            // The local copy captures this exact instance for the handlers below, while the field
            // may later point to a newer watcher or to null.
            var watcher = _watcher = DeviceInformation.CreateWatcher(
                aqs,
                requestedProperties,
                DeviceInformationKind.AssociationEndpoint);

            // Watcher events arrive off the UI thread, so every handler marshals through the
            // Dispatcher before touching Devices or controls, which belong to the UI thread. Events
            // still queued from a replaced watcher are dropped there.
            _watcher.Added += async (_, di) =>
            {
                await Dispatcher.InvokeAsync(() =>
                {
                    if (watcher != _watcher) return;
                    var item = new BtDeviceItem(di);

                    // Respect toggle state if it changed since discovery started
                    if (chkShowPaired.IsChecked != true)
                    {
                        if (!item.CanPair) return;
                        if (item.IsPaired) return;
                    }

                    Devices.Add(item);
                });
            };

            _watcher.Updated += async (_, update) =>
            {
                await Dispatcher.InvokeAsync(() =>
                {
                    if (watcher != _watcher) return;
                    // Updates for an Id that is not in the list are ignored, so an endpoint
                    // filtered out on Added never appears through a later update.
                    var existing = Devices.FirstOrDefault(x => x.Id == update.Id);
                    if (existing == null) return;

                    existing.Update(update);

                    if (chkShowPaired.IsChecked != true)
                    {
                        // If it became paired/non-pairable, remove it from the list
                        if (existing.IsPaired || !existing.CanPair)
                            Devices.Remove(existing);
                    }

                    // BtDeviceItem raises no change notifications, so the list only redraws
                    // changed flags after this refresh.
                    lstDevices.Items.Refresh();
                    UpdateButtons();
                });
            };

            _watcher.Removed += async (_, update) =>
            {
                await Dispatcher.InvokeAsync(() =>
                {
                    if (watcher != _watcher) return;
                    var existing = Devices.FirstOrDefault(x => x.Id == update.Id);
                    if (existing != null) Devices.Remove(existing);
                    UpdateButtons();
                });
            };

            _watcher.EnumerationCompleted += async (_, __) =>
            {
                await Dispatcher.InvokeAsync(() =>
                {
                    if (watcher != _watcher) return;
                    // Sort by name
                    var sorted = Devices.OrderBy(d => d.Name).ToList();
                    Devices.Clear();
                    foreach (var d in sorted) Devices.Add(d);
                });
            };

            // Started only after all handlers are attached, so no early events are missed.
            _watcher.Start();
        }

        private void StopDiscovery()
        {
            try
            {
                if (_watcher != null)
                {
                    // Stop is called only in the Started or EnumerationCompleted state. Any
                    // exception is swallowed, and the field is cleared in every case.
                    if (_watcher.Status == DeviceWatcherStatus.Started || _watcher.Status == DeviceWatcherStatus.EnumerationCompleted)
                        _watcher.Stop();
                }
            }
            catch { /* ignore */ }

            _watcher = null;
        }

        private void btnRefresh_Click(object sender, RoutedEventArgs e) {

            StartDiscovery();
        }

        private void lstDevices_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) {

            UpdateButtons();
        }

        /// <summary>
        /// Null when nothing is selected or the selection is not a BtDeviceItem.
        /// </summary>
        private BtDeviceItem Selected => lstDevices.SelectedItem as BtDeviceItem;

        private async void btnPair_Click(object sender, RoutedEventArgs e)
        {
            if (lstDevices.SelectedItem is not BtDeviceItem item)
                return;

            try
            {
                // Disabled while the operation runs. The finally block recomputes it, even when
                // the early return is taken because the lookup gives null.
                btnPair.IsEnabled = false;

                // IMPORTANT: pair using a DeviceInformation created from the ID
                var di = await DeviceInformation.CreateFromIdAsync(item.Id);
                if (di == null) return;

                var result = await PairDeviceAsync(di);

                ShowMessage("Bluetooth", $"Pair result: {result.Status}");

                // The restart clears the list and the selection, so the finally block ends with
                // both buttons disabled.
                StartDiscovery();
            }
            catch (Exception ex)
            {
                ShowMessage("Pair failed", ex.Message);
            }
            finally
            {
                UpdateButtons();
            }
        }

        private async void btnUnpair_Click(object sender, RoutedEventArgs e)
        {
            if (lstDevices.SelectedItem is not BtDeviceItem item)
                return;

            try
            {
                btnUnpair.IsEnabled = false;

                // IMPORTANT: unpair using a DeviceInformation created from the ID
                var di = await DeviceInformation.CreateFromIdAsync(item.Id);
                if (di == null) return;

                // This checks the freshly fetched pairing state rather than the item's snapshot,
                // which may be out of date.
                if (!di.Pairing.IsPaired)
                {
                    ShowMessage("Bluetooth", "Device is not paired.");
                    return;
                }
                var res = await di.Pairing.UnpairAsync();

                ShowMessage("Bluetooth", $"Unpair result: {res.Status}");

                StartDiscovery();
            }
            catch (Exception ex)
            {
                ShowMessage("Unpair failed!", ex.Message);
            }
            finally
            {
                UpdateButtons();
            }
        }

        private async Task<DevicePairingResult> PairDeviceAsync(DeviceInformation di)
        {
            var custom = di.Pairing.Custom;
            // Removing the handler before adding it keeps at most one subscription of this handler
            // on the pairing object when pairing is retried.
            custom.PairingRequested -= Custom_PairingRequested;
            custom.PairingRequested += Custom_PairingRequested;

            // The pairing kinds offered here decide which cases Custom_PairingRequested can
            // receive.
            return await custom.PairAsync(
                DevicePairingKinds.ConfirmOnly |
                DevicePairingKinds.DisplayPin |
                DevicePairingKinds.ProvidePin,
                DevicePairingProtectionLevel.Default);
        }

        /// <summary>
        /// This is raised during PairAsync. UI work goes through Dispatcher.Invoke, which blocks
        /// until the delegate finishes, so a DisplayPin request is accepted only after the user
        /// closes the PIN box.
        /// </summary>
        private void Custom_PairingRequested(
            DeviceInformationCustomPairing sender,
            DevicePairingRequestedEventArgs args)
        {
            switch (args.PairingKind)
            {
                case DevicePairingKinds.ConfirmOnly:
                    args.Accept();
                    break;

                case DevicePairingKinds.DisplayPin:
                    // Show the PIN to the user if the device displays it
                    Dispatcher.Invoke(() =>
                    {
                        ShowMessage(
                            "Bluetooth PIN",
                            $"PIN: {args.Pin}");
                    });

                    args.Accept();
                    break;

                case DevicePairingKinds.ProvidePin:
                    Dispatcher.Invoke(() =>
                    {
                        ShowMessage(
                            "Bluetooth PIN",
                            "This device requires a PIN entry. Add a PIN dialog to support this pairing type.");
                    });

                    break;

                default:
                    // Any other pairing kind is accepted without asking the user.
                    args.Accept();
                    break;
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e) {

            // The watcher is stopped before closing so that no further events are dispatched to
            // this window.
            StopDiscovery();

            this.Close();

        }

        private void UpdateButtons()
        {
            var selected = Selected;
            if (selected == null)
            {
                btnPair.IsEnabled = false;
                btnUnpair.IsEnabled = false;
                return;
            }

            // Example: CanPair true and IsPaired true give Pair disabled and Unpair enabled. An
            // unpaired device whose CanPair is false enables neither button.
            btnPair.IsEnabled = selected.CanPair && !selected.IsPaired;
            btnUnpair.IsEnabled = selected.IsPaired;
        }

    }

    /// <summary>
    /// Holds a snapshot of one endpoint, with Id as the key used for matching updates and removals.
    /// It raises no change notifications, so the window refreshes the list itself.
    /// </summary>
    public sealed class BtDeviceItem
    {
        public string Id { get; }
        public string Name { get; private set; }
        public bool IsPresent { get; private set; }
        public bool CanPair { get; private set; }
        public bool IsPaired { get; private set; }
        public bool IsConnected { get; private set; }

        public BtDeviceItem(DeviceInformation di)
        {
            Id = di.Id;
            // A blank or whitespace-only name is shown as "(unknown)", and that text is also the
            // key it is sorted by.
            Name = string.IsNullOrWhiteSpace(di.Name) ? "(unknown)" : di.Name;

            // If these properties exist, they’ll show up. If not, we just keep defaults.
            if (di.Properties.TryGetValue("System.Devices.Aep.IsPresent", out var p) && p is bool ip) IsPresent = ip;
            if (di.Properties.TryGetValue("System.Devices.Aep.CanPair", out var cp) && cp is bool cpv) CanPair = cpv;
            // The initial paired state comes from the Pairing object, while Update reads it from
            // the property bag.
            IsPaired = di.Pairing.IsPaired;
            if (di.Properties.TryGetValue("System.Devices.Aep.IsConnected", out var cn) && cn is bool cnv) IsConnected = cnv;
        }

        /// <summary>
        /// A flag is overwritten only when its key is present and holds a bool, so other flags keep
        /// their previous values. Name is never updated.
        /// </summary>
        public void Update(DeviceInformationUpdate u)
        {
            if (u.Properties.TryGetValue("System.Devices.Aep.IsPresent", out var p) && p is bool ip) IsPresent = ip;
            if (u.Properties.TryGetValue("System.Devices.Aep.CanPair", out var cp) && cp is bool cpv) CanPair = cpv;
            if (u.Properties.TryGetValue("System.Devices.Aep.IsPaired", out var pa) && pa is bool pav) IsPaired = pav;
            if (u.Properties.TryGetValue("System.Devices.Aep.IsConnected", out var cn) && cn is bool cnv) IsConnected = cnv;
        }

    }
}
