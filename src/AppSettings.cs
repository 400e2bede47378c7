/*
 * Holds user preferences and saved login fields, read from and written to a JSON file in the
 * user's roaming application data folder. Load and Save swallow every error and fall back to
 * defaults. The password is encrypted with DPAPI only on disk: Save encrypts a copy, and Load
 * decrypts after deserializing, so the in-memory object holds the readable value.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace QuavaZo
{
    // Настройки приложения: %AppData%\QuavaZo\settings.json.
    public sealed class AppSettings
    {
        public SimKind Sim { get; set; }
        public bool SaveCredentials { get; set; }

        private static string FilePath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "QuavaZo", "settings.json");

        /// <summary>
        /// A missing file, unreadable JSON or a literal null in the file all end in a fresh
        /// instance with the property defaults.
        /// </summary>
        public static AppSettings Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    var loaded = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath));
                    if (loaded == null) return new AppSettings();
                    loaded.SavedPassword = UnprotectPassword(loaded.SavedPassword);
                    return loaded;
                }
            }
            catch { }
            return new AppSettings();
        }

        public void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                // A shallow copy is encrypted and written, so the live instance keeps its readable
                // password for the login form.
                var stored = (AppSettings)MemberwiseClone();
                stored.SavedPassword = ProtectPassword(SavedPassword);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(stored, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch { }
        }

        // Пароль хранится на диске под DPAPI текущего пользователя (Base64).
        private static string ProtectPassword(string plain)
        {
            // Null becomes an empty string, and an empty password is stored empty rather than
            // encrypted.
            if (string.IsNullOrEmpty(plain)) return plain ?? "";
            // CurrentUser scope ties the blob to this Windows account; another account gets a
            // CryptographicException on load, which UnprotectPassword turns into returning the
            // Base64 text.
            var data = ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(data);
        }

        // Значения прежнего формата (открытый текст) возвращаются как есть.
        private static string UnprotectPassword(string stored)
        {
            if (string.IsNullOrEmpty(stored)) return stored ?? "";
            try
            {
                var data = ProtectedData.Unprotect(Convert.FromBase64String(stored), null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(data);
            }
            catch (FormatException) { return stored; }
            catch (CryptographicException) { return stored; }
        }

        /// <summary>
        /// 0x2D is the Win32 virtual-key code, the same default PttHook uses; PttKeyName is only
        /// the label shown in the settings window.
        /// </summary>
        public int PttKey { get; set; } = 0x2D;          // INSERT
        public string PttKeyName { get; set; } = "Insert";
        /// <summary>
        /// -1 selects the system default device and matches the first entry of the device lists.
        /// </summary>
        public int InputDevice { get; set; } = -1;
        public int OutputDevice { get; set; } = -1;
        public bool RadioEffects { get; set; } = true;
        public bool DemoMode { get; set; } = true;
        public string XPlaneHost { get; set; } = "127.0.0.1";
        public string SavedCallsign { get; set; } = "";
        public string SavedCid { get; set; } = "";
        public string SavedPassword { get; set; } = "";
        public string SavedName { get; set; } = "";
    }
}
