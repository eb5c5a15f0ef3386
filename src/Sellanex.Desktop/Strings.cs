/*
 * Holds the fixed user-facing texts of the activation window as compile-time constants, so the
 * window and the tests compare against the same values. The tests find controls by these texts,
 * for example a text box by its watermark or a button by its caption.
 */
namespace Sellanex;

public static class Strings
{
    public const string ActivationAndSupport = "Sellanex activation and support";
    public const string ActivationAutomaticHint = "Checking the licence on this computer…";
    public const string ActivationCode = "Activation code";
    public const string ActivationIntro = "Activate Sellanex on this computer with the activation code from your Weltarex purchase.";
    public const string ActivationManualHint = "Without a connection, send the machine code below to Weltarex and install the licence that you receive.";
    public const string ActivationNetworkProblem = "Weltarex could not be reached. Check the connection and try again.";
    public const string ActivationPasteArea = "Licence from Weltarex";
    public const string MachineCode = "Machine code";
    public const string LicenseTextPlaceholder = "Paste the licence here";
    public const string ActivationTitle = "Activate Sellanex";
    public const string ChooseLicenseFile = "Choose a licence file";
    public const string ConnectingWeltarex = "Connecting to Weltarex…";
    public const string ContactWeltarex = "Contact Weltarex";
    public const string Continue = "Continue";
    public const string OpenLicenseFile = "Open licence file…";
    public const string Exit = "Exit";
    /// <summary>
    /// Used as the watermark of the activation-code box. The tests locate that box by this exact
    /// text, so changing it changes how they find it.
    /// </summary>
    public const string ActivationCodePlaceholder = "XXXX-XXXX-XXXX-XXXX";
    public const string ManualActivation = "Manual activation";
    public const string PreparingEngine = "Preparing the Sellanex engine…";
    /// <summary>
    /// Shown in the machine-code box while the code is being read. The tests wait until the box no
    /// longer holds it.
    /// </summary>
    public const string Reading = "Reading…";
    public const string Refresh = "Refresh";
    public const string LicenseTextInvalid = "The licence text is not valid.";
    /// <summary>
    /// The start-up test expects the machine-code box to end with this text rather than a code.
    /// </summary>
    public const string SendRequestCodePridelio = "Unavailable: send your activation request to Pridelio support.";
    public const string InstallLicense = "Install licence";
    public const string Verifying = "Verifying the online licence…";
    public const string WeltarexCodeHint = "Enter the activation code from Weltarex and choose Continue.";
    public const string WeltarexCodeUnavailable = "Online activation is not configured here. Use manual activation.";
    public const string WeltarexLicense = "Weltarex licence";
}
