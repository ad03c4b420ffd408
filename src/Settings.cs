/*
 * Holds persistent, user-scoped application settings through ApplicationSettingsBase, covering
 * agent identity, fingerprint file location and ETag, check-in history and feature flags. Each
 * property reads or writes the base indexer under its own name and casts the stored object to the
 * declared type. All callers share the one synchronized instance returned by Default. Values
 * change in memory on assignment and are only written to the user configuration when Save is
 * called on the instance.
 */
#nullable enable

using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ValleTra
{
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "17.12.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        /// <summary>
        /// Built once when the type is first used; Synchronized wraps it so that concurrent reads
        /// and writes through the indexer are serialized.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public Settings() : base() { }

        private void SettingChangingEventHandler(object sender, global::System.Configuration.SettingChangingEventArgs e) { }

        private void SettingsSavingEventHandler(object sender, global::System.ComponentModel.CancelEventArgs e) { }

        /// <summary>
        /// Every caller gets this same shared instance, so a change made through one reference is
        /// seen by all.
        /// </summary>
        public static Settings Default
        {
            get
            {
                return defaultInstance;
            }
        }
        
        /// <summary>
        /// User-scoped settings can be written at run time and are stored per Windows user, not per
        /// machine.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("00000000-0000-0000-0000-000000000000")]
        public global::System.Guid AgentId
        {
            get
            {
                // The key must match the setting's name exactly, or the indexer throws; the cast
                // unboxes, so the stored value must be a Guid.
                return ((global::System.Guid)(this["AgentId"]));
            }
            set
            {
                this["AgentId"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string ProjectId
        {
            get
            {
                return ((string)(this["ProjectId"]));
            }
            set
            {
                this["ProjectId"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string InstanceId
        {
            get
            {
                return ((string)(this["InstanceId"]));
            }
            set
            {
                this["InstanceId"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string FingerprintFileETag
        {
            get
            {
                return ((string)(this["FingerprintFileETag"]));
            }
            set
            {
                this["FingerprintFileETag"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string FingerprintFileUrl
        {
            get
            {
                return ((string)(this["FingerprintFileUrl"]));
            }
            set
            {
                this["FingerprintFileUrl"] = value;
            }
        }

        /// <summary>
        /// Stored as an int with a default of 0 until a value is saved.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int FingerprintFileUrlExpiry
        {
            get
            {
                return ((int)(this["FingerprintFileUrlExpiry"]));
            }
            set
            {
                this["FingerprintFileUrlExpiry"] = value;
            }
        }



        /// <summary>
        /// Unlike the other settings, this one declares no default value attribute.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public DateTime LastRegistrationAttempt
        {
            get
            {
                return ((DateTime)(this["LastRegistrationAttempt"]));
            }
            set
            {
                this["LastRegistrationAttempt"] = value;
            }
        }

        /// <summary>
        /// The default reads as DateTime.MinValue, which the view model treats as "Never".
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0001-01-01T00:00:00")]
        public DateTime LastCheckin
        {
            get
            {
                return ((DateTime)(this["LastCheckin"]));
            }
            set
            {
                this["LastCheckin"] = value;
            }
        }

        /// <summary>
        /// Defaults to false, so before any check-in is saved the view model's result logic sees
        /// LastCheckin at its default and shows nothing.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool LastCheckinSuccess
        {
            get
            {
                return ((bool)(this["LastCheckinSuccess"]));
            }
            set
            {
                this["LastCheckinSuccess"] = value;
            }
        }

        /// <summary>
        /// Defaults to false until a value is saved.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool Registered
        {
            get
            {
                return ((bool)(this["Registered"]));
            }
            set
            {
                this["Registered"] = value;
            }
        }

        /// <summary>
        /// Defaults to an empty string until a value is saved.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string LastFingerprintName
        {
            get
            {
                return ((string)(this["LastFingerprintName"]));
            }
            set
            {
                this["LastFingerprintName"] = value;
            }
        }

        /// <summary>
        /// Defaults to false; like the other flags, it is only persisted after Save.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool DebugEnabled
        {
            get
            {
                return ((bool)(this["DebugEnabled"]));
            }
            set
            {
                this["DebugEnabled"] = value;
            }
        }

        /// <summary>
        /// Defaults to false until a value is saved.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool ReportSerials
        {
            get
            {
                return ((bool)(this["ReportSerials"]));
            }
            set
            {
                this["ReportSerials"] = value;
            }
        }
    }
}
