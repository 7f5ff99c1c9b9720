/*
 * Per-user application settings held through the ApplicationSettingsBase indexer. Each key is
 * taken with nameof, so renaming a property also renames the stored entry and leaves earlier saved
 * values unread; each default is text that the settings system converts to the property type.
 */
using System.Configuration;

namespace Telrovik.Rundungen.Properties
{
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the single shared instance so that access from several threads takes
        /// a lock.
        /// </summary>
        public static Settings Default { get; } = (Settings) Synchronized(new Settings());

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string ServiceUrl
        {
            get => (string) this[nameof(ServiceUrl)];
            set => this[nameof(ServiceUrl)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string SpnIdentity
        {
            get => (string) this[nameof(SpnIdentity)];
            set => this[nameof(SpnIdentity)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string UpnIdentity
        {
            get => (string) this[nameof(UpnIdentity)];
            set => this[nameof(UpnIdentity)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int KostenstelleId
        {
            // The indexer returns object, so the int cast relies on the default text "0" being
            // converted to a boxed int.
            get => (int) this[nameof(KostenstelleId)];
            set => this[nameof(KostenstelleId)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("100")]
        public int Target
        {
            get => (int) this[nameof(Target)];
            set => this[nameof(Target)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int BasisType
        {
            get => (int) this[nameof(BasisType)];
            set => this[nameof(BasisType)] = value;
        }
    }
}
