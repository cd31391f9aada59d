/*
 * Shows a WPF dialog that lists the active playback and recording endpoints found by NAudio and
 * preselects the current default multimedia device in each list. Confirming the dialog hands the
 * chosen device IDs to AudioHelper to make them the system defaults. The constructor first reads
 * the Language key from the Settings section of the SWS ini file, localizes the title, labels,
 * buttons and automation names, and only then fills the lists. Callers may call
 * SetTopRightPosition to place the window.
 */
using System.Windows;
using System.Windows.Automation;
using Secure_Web_Solo_26._01.Helpers;
using Secure_Web_Solo_26._01.Wnd;

namespace Secure_Web_Solo_26._01;

/// <summary>
///     Interaktionslogik für AudioControlCenter.xaml
/// </summary>
public partial class AudioControlCenter : Window
{
    /// <summary>
    /// One enumerator serves the window's whole lifetime and is reused for both the device lists
    /// and the default-endpoint lookups.
    /// </summary>
    readonly NAudio.CoreAudioApi.MMDeviceEnumerator deviceEnumerator = new();
    NAudio.CoreAudioApi.MMDevice? selectedOutputDevice;
    NAudio.CoreAudioApi.MMDevice? selectedInputDevice;

    public AudioControlCenter()
    {
        InitializeComponent();

        var language = "EN";
        // Any failure reading the ini file, such as a missing file or section, leaves the dialog
        // in English.
        try
        {
            var parser = new IniParser.FileIniDataParser();
            var iniData = parser.ReadFile(SwsPaths.SwsIniPath);
            language = iniData["Settings"]["Language"];
        }
        catch
        {
            language = "EN";
        }

        // Both lookup helpers treat a null or blank language value as EN.
        var (okLabel, cancelLabel) = GetOkCancelLabels(language);
        btnOK.Content = okLabel;
        btnCancel.Content = cancelLabel;

        // Screen readers then announce the same localized text that the buttons display.
        AutomationProperties.SetName(btnOK, okLabel);
        AutomationProperties.SetName(btnCancel, cancelLabel);

        var (title, outputLabel, inputLabel) = GetAudioCenterStrings(language);
        Title = title;
        txtb_acc.Text = title;
        txtb_ods.Text = outputLabel;
        txtb_ids.Text = inputLabel;

        LoadDevices();
    }

    private static (string Ok, string Cancel) GetOkCancelLabels(string language)
    {
        if (string.IsNullOrWhiteSpace(language))
            language = "EN";

        // Matching ignores case, so "de" selects German, while any unlisted code such as "PL"
        // falls through to the English pair.
        return language.ToUpperInvariant() switch
        {
            "DE" => ("OK", "Abbrechen"),
            "FR" => ("OK", "Annuler"),
            "ES" => ("Aceptar", "Cancelar"),
            "IT" => ("OK", "Annulla"),
            "NL" => ("OK", "Annuleren"),
            "SE" => ("OK", "Avbryt"),
            "DK" => ("OK", "Annuller"),
            "NO" => ("OK", "Avbryt"),
            _ => ("OK", "Cancel")
        };
    }

    private static (string Title, string OutputLabel, string InputLabel) GetAudioCenterStrings(string language)
    {
        if (string.IsNullOrWhiteSpace(language))
            language = "EN";

        return language.ToUpperInvariant() switch
        {
            "DE" => ("Audio-Steuerzentrale", "Ausgabegeräte", "Eingabegeräte"),
            "FR" => ("Centre de contrôle audio", "Périphériques de sortie", "Périphériques d'entrée"),
            "ES" => ("Centro de control de audio", "Dispositivos de salida", "Dispositivos de entrada"),
            "IT" => ("Centro di controllo audio", "Dispositivi di uscita", "Dispositivi di ingresso"),
            "NL" => ("Audio Controlecentrum", "Uitvoerapparaten", "Invoerapparaten"),
            "SE" => ("Ljudkontrollcenter", "Utenheter", "Inenheter"),
            "DK" => ("Audio kontrolcenter", "Udgangeenheder", "Indgangsenheder"),
            "NO" => ("Lydkontrollsenter", "Utdataenheter", "Inndataenheter"),
            _ => ("Audio Control Center", "Output Devices", "Input Devices")
        };
    }

    /// <summary>
    /// Fills both lists with active endpoints only, so disabled or unplugged devices never appear.
    /// </summary>
    void LoadDevices()
    {
        // Load Output Devices
        var outputDevices = deviceEnumerator.EnumerateAudioEndPoints(
            NAudio.CoreAudioApi.DataFlow.Render,
            NAudio.CoreAudioApi.DeviceState.Active);

        // Clearing first lets a repeated call rebuild the list without duplicate entries.
        lstOutputDevices!.Items.Clear();
        foreach (var device in outputDevices)
        {
            lstOutputDevices.Items.Add(device);

            // Check if this is the current output device
            if (device.ID == deviceEnumerator.GetDefaultAudioEndpoint(
                    NAudio.CoreAudioApi.DataFlow.Render,
                    NAudio.CoreAudioApi.Role.Multimedia).ID)
                lstOutputDevices.SelectedItem = device;
        }

        // Load Input Devices
        var inputDevices = deviceEnumerator.EnumerateAudioEndPoints(
            NAudio.CoreAudioApi.DataFlow.Capture,
            NAudio.CoreAudioApi.DeviceState.Active);

        lstInputDevices!.Items.Clear();
        foreach (var device in inputDevices)
        {
            lstInputDevices.Items.Add(device);

            // Check if this is the current input device
            if (device.ID == deviceEnumerator.GetDefaultAudioEndpoint(
                    NAudio.CoreAudioApi.DataFlow.Capture,
                    NAudio.CoreAudioApi.Role.Multimedia).ID)
                lstInputDevices.SelectedItem = device;
        }
    }

    /// <summary>
    /// For example, with a work area 1920 wide and a window 400 wide, Left becomes 1920 - 400 - 180
    /// = 1340, and Top sits 52 below the work area's top.
    /// </summary>
    public void SetTopRightPosition()
    {
        var screenWidth = SystemParameters.WorkArea.Width;
        var screenTop = SystemParameters.WorkArea.Top;

        // Set window position at top right, next to the SWS button
        Left = screenWidth - Width - 180; // 180px from the right edge (next to button)
        Top = screenTop + 52; // Just below title bar
    }

    private void btnOK_Click(object sender, RoutedEventArgs e)
    {
        // A list with no selection leaves that direction's default device unchanged.
        if (lstOutputDevices!.SelectedItem is NAudio.CoreAudioApi.MMDevice selectedOutput)
            // Set default playback device
            AudioHelper.SetDefaultAudioPlaybackDevice(selectedOutput.ID);

        if (lstInputDevices!.SelectedItem is NAudio.CoreAudioApi.MMDevice selectedInput)
            // Set default recording device
            AudioHelper.SetDefaultAudioCaptureDevice(selectedInput.ID);

        // Kleiner Delay
        System.Threading.Thread.Sleep(500);
        // The window closes only after the half-second pause, which holds the UI thread.
        Close();
    }

    private void btnCancel_Click(object sender, RoutedEventArgs e)
    {
        // Cancel closes the dialog without touching either default device.
        Close();
    }
}
