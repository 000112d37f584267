/*
 * Holds the launcher's texts in two language tables and one current-language field that every
 * lookup reads. SetLanguage changes that field, then refreshes the shared LangStrings object and
 * raises LanguageChanged, in that order, so bound views and code listeners both see the new
 * language. Initialize picks the starting language from the system culture and raises nothing,
 * which suits the time before any view is bound.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;

namespace PrivaZo.Services
{
    /// <summary>
    /// The launcher's texts in Spanish and English, by key. The view binds to
    /// <see cref="Strings"/>, which refreshes when the language changes; code asks
    /// <see cref="GetStr"/>.
    /// </summary>
    public static class LangService
    {
        /// <summary>
        /// Each entry has a table in Texts, and SetLanguage accepts only codes that do, so this
        /// list and Texts must grow together.
        /// </summary>
        public static readonly string[] Languages = { "es", "en" };

        /// <summary>
        /// Both tables hold the same keys; a key missing from the current table makes GetStr return
        /// the key itself, so a gap shows on screen as, for example, "tab_News" rather than
        /// throwing. Texts with {0} and {1} are format strings that the callers fill in.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> Texts = new Dictionary<string, Dictionary<string, string>>
        {
            ["es"] = new Dictionary<string, string>
            {
                ["str_AppTitle"] = "JalviLio",
                ["msg_PrerequisitesCloseBlocked"] = "Se están instalando los componentes necesarios. Esperá a que termine para cerrar el launcher.",
                ["msg_ExitWarningUpdate"] = "Se está descargando una actualización. ¿Seguro que querés salir?",
                ["tray_Tooltip"] = "JalviLio PLAY",
                ["tray_MinimizeMsg"] = "El launcher sigue abierto en la bandeja del sistema.",
                ["tray_MenuRestore"] = "Abrir",
                ["tray_MenuExit"] = "Salir",
                ["tab_News"] = "Noticias",
                ["tab_Config"] = "Configuración",
                ["tab_Cursors"] = "Cursores",
                ["tab_Shadows"] = "Sombras",
                ["tab_Maps"] = "Mapas",
                ["tab_Support"] = "Soporte",
                ["banner_NewPatch"] = "Hay una actualización nueva. Se está descargando…",
                ["progress_Label"] = "Actualización",
                ["cfg_Language"] = "Idioma",
                ["cfg_MinimizeOnClose"] = "Al cerrar, minimizar a la bandeja",
                ["sec_Quality"] = "Calidad",
                ["sec_QualityText"] = "La calidad de efectos se elige dentro del juego.",
                ["sec_Graphics"] = "Gráficos",
                ["sec_GraphicsDx8"] = "DirectX 8",
                ["sec_GraphicsDx9"] = "DirectX 9 (recomendado)",
                ["sec_GraphicsDx8Warning"] = "DirectX 8 es más lento y puede mostrar errores gráficos.",
                ["sec_FPS"] = "FPS",
                ["sec_FPSText"] = "Con DirectX 9 el juego limita los FPS para mantenerse estable.",
                ["sec_Accounts"] = "Cuentas",
                ["sec_AccountsText"] = "Nunca compartas tu contraseña. El staff jamás te la va a pedir.",
                ["sec_Antivirus"] = "Antivirus",
                ["sec_AntivirusText"] = "Si el antivirus bloquea el juego, agregá la carpeta del juego a sus excepciones.",
                ["sec_Notifications"] = "Notificaciones",
                ["sec_NotificationsText"] = "Avisos de parches y eventos en la esquina de la pantalla.",
                ["cursors_Text"] = "Los cursores del juego están en la carpeta data\\Cursor.",
                ["cursors_Open"] = "Abrir carpeta de cursores",
                ["shadows_Text"] = "Las sombras se activan o desactivan dentro del juego.",
                ["maps_Text"] = "Los mapas nuevos llegan con las actualizaciones.",
                ["support_Text"] = "¿Necesitás ayuda? Escribinos.",
                ["support_Web"] = "Sitio web",
                ["support_Discord"] = "Discord",
                ["toast_PatchTitle"] = "Nueva actualización",
                ["toast_PatchMessage"] = "Actualizando de la versión {0} a la {1}.",
                ["toast_EventStartsIn"] = "Empieza en {0}",
            },
            ["en"] = new Dictionary<string, string>
            {
                ["str_AppTitle"] = "JalviLio",
                ["msg_PrerequisitesCloseBlocked"] = "Required components are being installed. Wait until they finish before closing the launcher.",
                ["msg_ExitWarningUpdate"] = "An update is downloading. Do you really want to quit?",
                ["tray_Tooltip"] = "JalviLio PLAY",
                ["tray_MinimizeMsg"] = "The launcher is still running in the system tray.",
                ["tray_MenuRestore"] = "Open",
                ["tray_MenuExit"] = "Exit",
                ["tab_News"] = "News",
                ["tab_Config"] = "Settings",
                ["tab_Cursors"] = "Cursors",
                ["tab_Shadows"] = "Shadows",
                ["tab_Maps"] = "Maps",
                ["tab_Support"] = "Support",
                ["banner_NewPatch"] = "A new update is available. Downloading…",
                ["progress_Label"] = "Update",
                ["cfg_Language"] = "Language",
                ["cfg_MinimizeOnClose"] = "Minimize to the tray when closing",
                ["sec_Quality"] = "Quality",
                ["sec_QualityText"] = "Effect quality is chosen inside the game.",
                ["sec_Graphics"] = "Graphics",
                ["sec_GraphicsDx8"] = "DirectX 8",
                ["sec_GraphicsDx9"] = "DirectX 9 (recommended)",
                ["sec_GraphicsDx8Warning"] = "DirectX 8 is slower and may show graphics glitches.",
                ["sec_FPS"] = "FPS",
                ["sec_FPSText"] = "With DirectX 9 the game limits FPS to stay stable.",
                ["sec_Accounts"] = "Accounts",
                ["sec_AccountsText"] = "Never share your password. Staff will never ask for it.",
                ["sec_Antivirus"] = "Antivirus",
                ["sec_AntivirusText"] = "If your antivirus blocks the game, add the game folder to its exceptions.",
                ["sec_Notifications"] = "Notifications",
                ["sec_NotificationsText"] = "Patch and event notices in the corner of the screen.",
                ["cursors_Text"] = "The game's cursors are in the data\\Cursor folder.",
                ["cursors_Open"] = "Open cursor folder",
                ["shadows_Text"] = "Shadows are turned on or off inside the game.",
                ["maps_Text"] = "New maps arrive with the updates.",
                ["support_Text"] = "Need help? Write to us.",
                ["support_Web"] = "Website",
                ["support_Discord"] = "Discord",
                ["toast_PatchTitle"] = "New update",
                ["toast_PatchMessage"] = "Updating from version {0} to {1}.",
                ["toast_EventStartsIn"] = "Starts in {0}",
            },
        };

        /// <summary>
        /// Spanish until Initialize or SetLanguage runs. It only ever holds a key of Texts, which
        /// GetStr relies on when it indexes the table without a check.
        /// </summary>
        private static string _language = "es";

        /// <summary>Raised after the language changes.</summary>
        public static event Action? LanguageChanged;

        /// <summary>The texts of the current language, for bindings such as {Binding [tab_News]}.</summary>
        public static LangStrings Strings { get; } = new LangStrings();

        public static string Language => _language;

        /// <summary>Starts in English when the system's language is English, otherwise in Spanish.</summary>
        public static void Initialize()
        {
            // Only the two-letter code is compared, so en-US and en-GB both start in English while
            // every other culture, such as fr-FR, starts in Spanish.
            _language = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "en" ? "en" : "es";
        }

        public static void SetLanguage(string language)
        {
            // Null is read as "", and an unknown code such as "de" is ignored silently, as is the
            // current language, so listeners only hear real changes.
            if (!Texts.ContainsKey(language ?? "") || language == _language)
                return;
            _language = language!;
            // Refresh runs before the event, so the bound texts are already new when
            // LanguageChanged handlers run; MainViewModel's handler saves the choice at that
            // point.
            Strings.Refresh();
            LanguageChanged?.Invoke();
        }

        /// <summary>The text for the key in the current language; the key itself when it has none.</summary>
        public static string GetStr(string key)
        {
            // For example GetStr("tab_News") gives "Noticias" in Spanish and "News" in English,
            // and an unknown key comes back unchanged.
            return Texts[_language].TryGetValue(key, out var text) ? text : key;
        }

        /// <summary>
        /// Indexer object for XAML bindings; it keeps no state of its own and reads the current
        /// language on every get.
        /// </summary>
        public sealed class LangStrings : INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler? PropertyChanged;

            public string this[string key] => GetStr(key);

            /// <summary>
            /// The property name "Item[]" tells WPF that every indexer binding is stale, so all
            /// texts on screen are read again at once.
            /// </summary>
            internal void Refresh() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        }
    }
}
