/*
 * Keeps per-user values that persist between runs: the main window's bounds and maximized flag,
 * the last export and import folder, and the page size. Each property reads and writes the
 * ApplicationSettingsBase store under its own name through nameof, so renaming a property drops
 * the value already stored for it. Default holds one shared instance passed through Synchronized,
 * which marks that same instance thread-safe and returns it, so the cast back to Settings holds.
 */
using System.Configuration;

namespace GalraNo.AuditMessageRecovery.Properties
{
    /// <summary>
    /// User-scoped settings: the main window's place and size, the export and import folder, and
    /// the chosen page size (0 lets GlobalSettings.MessagesPerPage apply).
    /// </summary>
    public sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        /// <summary>
        /// The DefaultSettingValue string is converted to the property's type when the setting is
        /// first read, so "100" gives 100.0. A value stored for the Windows user replaces it once
        /// saved.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("100")]
        public double WindowTop
        {
            get => (double)this[nameof(WindowTop)];
            set => this[nameof(WindowTop)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("100")]
        public double WindowLeft
        {
            get => (double)this[nameof(WindowLeft)];
            set => this[nameof(WindowLeft)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("720")]
        public double WindowHeight
        {
            get => (double)this[nameof(WindowHeight)];
            set => this[nameof(WindowHeight)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("1200")]
        public double WindowWidth
        {
            get => (double)this[nameof(WindowWidth)];
            set => this[nameof(WindowWidth)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool WindowMaximized
        {
            get => (bool)this[nameof(WindowMaximized)];
            set => this[nameof(WindowMaximized)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string MessageExportImportDefaultPath
        {
            get => (string)this[nameof(MessageExportImportDefaultPath)];
            set => this[nameof(MessageExportImportDefaultPath)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int UserMessagesPerPage
        {
            get => (int)this[nameof(UserMessagesPerPage)];
            set => this[nameof(UserMessagesPerPage)] = value;
        }
    }
}
