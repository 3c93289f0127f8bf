/*
 * Keeps the plugin's per-user settings on top of ApplicationSettingsBase. Each property reads and
 * writes the base indexer under its own name through nameof, so the property name is also the
 * stored key, and renaming a property leaves values saved under the old name unread. Default is
 * one shared instance passed through Synchronized, so all callers see the same values and indexer
 * access is serialized across threads. Changes stay in memory until Save is called on the
 * instance.
 */
namespace Resto.Front.Api.TormeTix.Properties
{
    /// <summary>
    /// Настройки плагина: адрес и токен сервиса Lornenia, компания, место обслуживания, терминал,
    /// роли с доступом к настройке, категории-исключения (алкоголь) и ИНН точек продаж («точка продаж|ИНН»).
    /// </summary>
    internal sealed class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        /// <summary>
        /// A serialized empty string array, so the three list settings start as empty
        /// StringCollections rather than null, and callers can iterate or Add without a null check.
        /// </summary>
        private const string EmptyList = "<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" />";

        /// <summary>
        /// Synchronized marks the given instance as synchronized and returns it, which is why the
        /// cast back to Settings is valid.
        /// </summary>
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        /// <summary>
        /// User-scoped, so each Windows user keeps a separate writable copy, and the attribute
        /// default applies until a value is saved.
        /// </summary>
        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("http://127.0.0.1:8085/")]
        public string server
        {
            get => (string)this[nameof(server)];
            set => this[nameof(server)] = value;
        }

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("")]
        public string api_token
        {
            get => (string)this[nameof(api_token)];
            set => this[nameof(api_token)] = value;
        }

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("")]
        public string company_id
        {
            get => (string)this[nameof(company_id)];
            set => this[nameof(company_id)] = value;
        }

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("")]
        public string place_id
        {
            get => (string)this[nameof(place_id)];
            set => this[nameof(place_id)] = value;
        }

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("")]
        public string terminal_id
        {
            get => (string)this[nameof(terminal_id)];
            set => this[nameof(terminal_id)] = value;
        }

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue(EmptyList)]
        public global::System.Collections.Specialized.StringCollection roles
        {
            // The cast holds because the default deserializes into a StringCollection; assigning
            // null here makes later reads return null.
            get => (global::System.Collections.Specialized.StringCollection)this[nameof(roles)];
            set => this[nameof(roles)] = value;
        }

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue(EmptyList)]
        public global::System.Collections.Specialized.StringCollection exclude_categories
        {
            get => (global::System.Collections.Specialized.StringCollection)this[nameof(exclude_categories)];
            set => this[nameof(exclude_categories)] = value;
        }

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue(EmptyList)]
        public global::System.Collections.Specialized.StringCollection pos_inn
        {
            get => (global::System.Collections.Specialized.StringCollection)this[nameof(pos_inn)];
            set => this[nameof(pos_inn)] = value;
        }
    }
}
