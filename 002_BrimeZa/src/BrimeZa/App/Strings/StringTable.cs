/*
 * Each method takes no input and returns one fixed text. From TextSlot156 on, the slots run form
 * by form: the licence form's controls, then the activation form's, then the request form's. Each
 * group closes with the form's name and window title. Many texts are fragments whose leading or
 * trailing spaces and punctuation matter when joined. Several texts recur under different slots,
 * and each slot can be edited on its own.
 */
namespace App.Strings {
    /// <summary>
    /// The texts of the licence manager's forms, by slot. The name slots hold the controls' field names.
    /// </summary>
    static class StringTable {
        internal static string TextSlot2() { return ""; }
        /// <summary>
        /// TextSlot17 to TextSlot60 are joiners: a space, a colon and space, an opening and a
        /// closing bracket, the CR LF line break that multi-line text boxes need, and a comma
        /// separator. For example, "Licence" + TextSlot55() + "local" + TextSlot56() gives "Licence
        /// (local)".
        /// </summary>
        internal static string TextSlot17() { return " "; }
        internal static string TextSlot24() { return ": "; }
        internal static string TextSlot55() { return " ("; }
        internal static string TextSlot56() { return ")"; }
        internal static string TextSlot59() { return "\r\n"; }
        internal static string TextSlot60() { return ", "; }
        internal static string TextSlot84() { return "OK"; }
        /// <summary>
        /// TextSlot88 to TextSlot90 are sentence tails. TextSlot88 and TextSlot90 begin with a
        /// space and TextSlot89 does not, and TextSlot90 closes a bracket, so the text placed
        /// before each one must match that spacing.
        /// </summary>
        internal static string TextSlot88() { return " today."; }
        internal static string TextSlot89() { return "tomorrow."; }
        internal static string TextSlot90() { return " days)."; }
        /// <summary>
        /// A font family name, which WinForms looks up by name when it builds the Font.
        /// </summary>
        internal static string TextSlot102() { return "Microsoft Sans Serif"; }
        /// <summary>
        /// TextSlot103 and TextSlot106 hold field names outside the licence form's later block of
        /// controls.
        /// </summary>
        internal static string TextSlot103() { return "licenseStatusLabel"; }
        internal static string TextSlot106() { return "typeCaptionLabel"; }
        internal static string TextSlot121() { return " - "; }
        /// <summary>
        /// TextSlot122 to TextSlot137 are licence status texts. TextSlot130 and TextSlot131 end in
        /// a space for an error number, and TextSlot135 needs a date after it. TextSlot132 also
        /// ends in a space, so TextSlot133 or TextSlot134 can follow it: "No licence is available.
        /// Activate a licence."
        /// </summary>
        internal static string TextSlot122() { return "No licence"; }
        internal static string TextSlot123() { return "No licence is stored on this computer."; }
        internal static string TextSlot124() { return ""; }
        internal static string TextSlot125() { return "Use Local > Activate to activate a licence on this computer."; }
        internal static string TextSlot126() { return "Use Online > Activate to activate an online licence."; }
        internal static string TextSlot127() { return "The online licence differs from the offline licence in use: request a new offline licence."; }
        internal static string TextSlot128() { return "The local licence differs from the offline licence in use: request a new offline licence."; }
        internal static string TextSlot129() { return "The offline licence is not stored yet: request it in the Licence menu."; }
        internal static string TextSlot130() { return "Offline licence error "; }
        internal static string TextSlot131() { return "Licence error "; }
        internal static string TextSlot132() { return "No licence is available. "; }
        internal static string TextSlot133() { return "Activate a licence."; }
        internal static string TextSlot134() { return "Request an offline licence."; }
        internal static string TextSlot135() { return "The licence becomes valid on "; }
        internal static string TextSlot136() { return "The licence has expired."; }
        internal static string TextSlot137() { return "The licence is not valid."; }
        internal static string TextSlot138() { return "-"; }
        internal static string TextSlot139() { return "!"; }
        /// <summary>
        /// Both end in a space and need a value after them: TextSlot141() + "devices A1" gives
        /// "Limited to devices A1". FeatureDialog writes its own "Expires: " and "Limited to: "
        /// literals, so editing these slots leaves that dialog unchanged.
        /// </summary>
        internal static string TextSlot140() { return "Expires "; }
        internal static string TextSlot141() { return "Limited to "; }
        /// <summary>
        /// Prompts and results for the refresh and offline-request actions. TextSlot143,
        /// TextSlot149 and TextSlot151 hold the same text, as do TextSlot145 and TextSlot147;
        /// because they are separate methods, editing one leaves the others as they are.
        /// </summary>
        internal static string TextSlot142() { return "The licence is bound to a licence server. Request its offline licence now?"; }
        internal static string TextSlot143() { return "Offline licence"; }
        internal static string TextSlot144() { return "The licence could not be refreshed from the licence server."; }
        internal static string TextSlot145() { return "Refresh licence"; }
        internal static string TextSlot146() { return "The licence has been refreshed."; }
        internal static string TextSlot147() { return "Refresh licence"; }
        internal static string TextSlot148() { return "The licence ID and password are needed to request the offline licence."; }
        internal static string TextSlot149() { return "Offline licence"; }
        internal static string TextSlot150() { return "The offline licence could not be updated."; }
        internal static string TextSlot151() { return "Offline licence"; }
        /// <summary>
        /// TextSlot152 to TextSlot155 form two pairs of a product text and the word Information,
        /// the same shape as TextSlot188 and TextSlot189.
        /// </summary>
        internal static string TextSlot152() { return "QIS0000 Product"; }
        internal static string TextSlot153() { return "Information"; }
        internal static string TextSlot154() { return "QIS0001 Product"; }
        internal static string TextSlot155() { return "Information"; }
        /// <summary>
        /// From here to TextSlot215, the licence form's controls mostly appear as a name slot
        /// followed by its caption slot, for example licenseGroupBox followed by Licence.
        /// </summary>
        internal static string TextSlot156() { return "licenseGroupBox"; }
        internal static string TextSlot157() { return "Licence"; }
        internal static string TextSlot158() { return "effectiveCaptionLabel"; }
        internal static string TextSlot159() { return "Effective:"; }
        internal static string TextSlot160() { return "typeLabel"; }
        internal static string TextSlot161() { return "Licence type"; }
        internal static string TextSlot162() { return "expirationLabel"; }
        internal static string TextSlot163() { return "Expiration"; }
        internal static string TextSlot164() { return "statusCaptionLabel"; }
        internal static string TextSlot165() { return "Status:"; }
        /// <summary>
        /// TextSlot166 follows another caption directly and has no name slot of its own.
        /// </summary>
        internal static string TextSlot166() { return "Type:"; }
        internal static string TextSlot167() { return "expirationCaptionLabel"; }
        internal static string TextSlot168() { return "Expires:"; }
        internal static string TextSlot169() { return "effectiveStatusLabel"; }
        internal static string TextSlot170() { return "Effective status"; }
        internal static string TextSlot171() { return "errorTextBox"; }
        internal static string TextSlot172() { return ""; }
        internal static string TextSlot173() { return "detailsTextBox"; }
        internal static string TextSlot174() { return ""; }
        internal static string TextSlot175() { return "Licence status"; }
        internal static string TextSlot176() { return "hintLabel"; }
        internal static string TextSlot177() { return ""; }
        /// <summary>
        /// Menu names such as licenseMenu, localMenu and onlineMenu have no caption after them,
        /// unlike their items.
        /// </summary>
        internal static string TextSlot178() { return "licenseMenu"; }
        internal static string TextSlot179() { return "refreshMenuItem"; }
        internal static string TextSlot180() { return "Refresh"; }
        internal static string TextSlot181() { return "requestMenuItem"; }
        internal static string TextSlot182() { return "Request licence file..."; }
        internal static string TextSlot183() { return "offlineRequestMenuItem"; }
        internal static string TextSlot184() { return "Request offline licence..."; }
        internal static string TextSlot185() { return "featuresGroupBox"; }
        internal static string TextSlot186() { return "Products"; }
        internal static string TextSlot187() { return "featuresListView"; }
        internal static string TextSlot188() { return "Product"; }
        internal static string TextSlot189() { return "Information"; }
        internal static string TextSlot190() { return "localMenu"; }
        internal static string TextSlot191() { return "localEditMenuItem"; }
        internal static string TextSlot192() { return "Edit..."; }
        internal static string TextSlot193() { return "localActivateMenuItem"; }
        internal static string TextSlot194() { return "Activate..."; }
        internal static string TextSlot195() { return "onlineMenu"; }
        internal static string TextSlot196() { return "onlineEditMenuItem"; }
        /// <summary>
        /// onlineEditMenuItem and onlineActivateMenuItem have no caption slot of their own, unlike
        /// the local items with Edit... and Activate...; of the online items, only
        /// onlineSettingsMenuItem is followed by one.
        /// </summary>
        internal static string TextSlot197() { return "onlineActivateMenuItem"; }
        internal static string TextSlot198() { return "onlineSettingsMenuItem"; }
        internal static string TextSlot199() { return "Settings..."; }
        internal static string TextSlot200() { return "sourceGroupBox"; }
        internal static string TextSlot201() { return "sourceLabel"; }
        internal static string TextSlot202() { return "Licence source:"; }
        internal static string TextSlot203() { return "onlineRadioButton"; }
        /// <summary>
        /// Online and Local each appear twice, once for the radio buttons and once for the buttons,
        /// as separate slots.
        /// </summary>
        internal static string TextSlot204() { return "Online"; }
        internal static string TextSlot205() { return "localRadioButton"; }
        internal static string TextSlot206() { return "Local"; }
        internal static string TextSlot207() { return "onlineButton"; }
        internal static string TextSlot208() { return "Online"; }
        internal static string TextSlot209() { return "localButton"; }
        internal static string TextSlot210() { return "Local"; }
        internal static string TextSlot211() { return "licenseButton"; }
        internal static string TextSlot212() { return "Licence"; }
        /// <summary>
        /// The key the WinForms designer gives a form's own icon in its resource file; it is
        /// followed by the form's name and its window title.
        /// </summary>
        internal static string TextSlot213() { return "$this.Icon"; }
        internal static string TextSlot214() { return "LicenseForm"; }
        internal static string TextSlot215() { return "BrimeZa Licence Manager"; }
        /// <summary>
        /// TextSlot218 starts with a space so it can follow a licence type name: TextSlot216() +
        /// TextSlot218() gives "Local licence activation".
        /// </summary>
        internal static string TextSlot216() { return "Local licence"; }
        internal static string TextSlot217() { return "Online licence"; }
        internal static string TextSlot218() { return " activation"; }
        /// <summary>
        /// Ends in a colon and a space so the reason can follow.
        /// </summary>
        internal static string TextSlot219() { return "The activation failed: "; }
        internal static string TextSlot220() { return "The licence has been activated."; }
        /// <summary>
        /// A composite format string with two placeholders. string.Format(TextSlot221(), 5,
        /// "Timeout") gives "Error 5: Timeout", and passing fewer than two arguments throws
        /// FormatException.
        /// </summary>
        internal static string TextSlot221() { return "Error {0}: {1}"; }
        /// <summary>
        /// Ends in a space so another sentence can be joined after it.
        /// </summary>
        internal static string TextSlot222() { return "The licence could not be saved and validated. "; }
        internal static string TextSlot223() { return "Enter the licence ID."; }
        internal static string TextSlot224() { return "Generate request"; }
        /// <summary>
        /// LicenseEditorDialog shows the same words from its own literal, so changing this slot
        /// does not change that dialog.
        /// </summary>
        internal static string TextSlot225() { return "The licence ID must be a number."; }
        internal static string TextSlot226() { return "Enter the password."; }
        /// <summary>
        /// A FileDialog filter made of description and pattern pairs joined by bars; an uneven
        /// number of parts makes the Filter setter throw ArgumentException. TextSlot229 and
        /// TextSlot231 are default file names that match the first pattern of each filter.
        /// </summary>
        internal static string TextSlot227() { return "Request files (*.req)|*.req|All files (*.*)|*.*"; }
        internal static string TextSlot228() { return "Save request"; }
        internal static string TextSlot229() { return "request.req"; }
        internal static string TextSlot230() { return "Response files (*.rsp)|*.rsp|All files (*.*)|*.*"; }
        internal static string TextSlot231() { return "response.rsp"; }
        internal static string TextSlot232() { return "The file could not be read: "; }
        internal static string TextSlot233() { return "Load response"; }
        /// <summary>
        /// From here to TextSlot269 come the activation form's controls, each name slot followed by
        /// its caption slot, closed by the form's name and title.
        /// </summary>
        internal static string TextSlot234() { return "activateButton"; }
        internal static string TextSlot235() { return "Activate"; }
        internal static string TextSlot236() { return "passwordLabel"; }
        internal static string TextSlot237() { return "Password:"; }
        internal static string TextSlot238() { return "licenseIdTextBox"; }
        internal static string TextSlot239() { return "responseTextBox"; }
        internal static string TextSlot240() { return "credentialsGroupBox"; }
        internal static string TextSlot241() { return "Credentials"; }
        internal static string TextSlot242() { return "passwordTextBox"; }
        internal static string TextSlot243() { return "licenseIdLabel"; }
        internal static string TextSlot244() { return "Licence ID:"; }
        internal static string TextSlot245() { return "generateRequestButton"; }
        internal static string TextSlot246() { return "Generate request"; }
        internal static string TextSlot247() { return "activationPageButton"; }
        internal static string TextSlot248() { return "Activation page..."; }
        internal static string TextSlot249() { return "requestGroupBox"; }
        internal static string TextSlot250() { return "Request"; }
        internal static string TextSlot251() { return "requestTextBox"; }
        internal static string TextSlot252() { return "requestLabel"; }
        internal static string TextSlot253() { return "Activation request:"; }
        internal static string TextSlot254() { return "copyRequestButton"; }
        internal static string TextSlot255() { return "Copy"; }
        internal static string TextSlot256() { return "responseLabel"; }
        internal static string TextSlot257() { return "Activation response:"; }
        internal static string TextSlot258() { return "responseGroupBox"; }
        internal static string TextSlot259() { return "Response"; }
        internal static string TextSlot260() { return "pasteResponseButton"; }
        internal static string TextSlot261() { return "Paste"; }
        internal static string TextSlot262() { return "closeButton"; }
        internal static string TextSlot263() { return "Close"; }
        internal static string TextSlot264() { return "saveRequestButton"; }
        internal static string TextSlot265() { return "Save request..."; }
        internal static string TextSlot266() { return "loadResponseButton"; }
        internal static string TextSlot267() { return "Load response..."; }
        internal static string TextSlot268() { return "ActivationForm"; }
        internal static string TextSlot269() { return "Licence Activation"; }
        /// <summary>
        /// TextSlot270 reads as the text for a missing licence ID. TextSlot271 is a lone closing
        /// bracket, and TextSlot272 starts with a space, like TextSlot218.
        /// </summary>
        internal static string TextSlot270() { return "(no licence ID)"; }
        internal static string TextSlot271() { return ")"; }
        internal static string TextSlot272() { return " request"; }
        /// <summary>
        /// TextSlot273 and TextSlot274 are the request form's results, with TextSlot274 ending in a
        /// space for the reason. From TextSlot276 on come the request form's controls; many reuse
        /// field names from the activation form, which causes no clash because each form owns its
        /// own controls.
        /// </summary>
        internal static string TextSlot273() { return "The licence has been updated."; }
        internal static string TextSlot274() { return "The response was refused: "; }
        internal static string TextSlot275() { return "Load response"; }
        internal static string TextSlot276() { return "processResponseButton"; }
        internal static string TextSlot277() { return "Process response"; }
        internal static string TextSlot278() { return "responseTextBox"; }
        internal static string TextSlot279() { return "activationPageButton"; }
        internal static string TextSlot280() { return "Activation page..."; }
        internal static string TextSlot281() { return "Request"; }
        internal static string TextSlot282() { return "requestTextBox"; }
        internal static string TextSlot283() { return "requestLabel"; }
        internal static string TextSlot284() { return "Licence request:"; }
        internal static string TextSlot285() { return "responseLabel"; }
        internal static string TextSlot286() { return "Response:"; }
        internal static string TextSlot287() { return "Response"; }
        internal static string TextSlot288() { return "saveRequestButton"; }
        internal static string TextSlot289() { return "Save request..."; }
        internal static string TextSlot290() { return "loadResponseButton"; }
        internal static string TextSlot291() { return "Load response..."; }
        internal static string TextSlot292() { return "LicenseRequestForm"; }
        internal static string TextSlot293() { return "Licence Request"; }
    }
}
