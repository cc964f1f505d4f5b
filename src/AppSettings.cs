/*
 * Persists per-user login and theme preferences as key=value lines in a text file under the
 * roaming application-data folder. Load parses the file into a fresh instance, and Save writes the
 * current values back. The saved password is encrypted with Windows DPAPI for the current user and
 * stored as a hex string, and UnprotectPassword reverses that on load. Both Load and Save catch
 * every exception and only write its message to the debug output, so callers never see a failure.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Authh
{
    public class AppSettings
    {
        /// <summary>
        /// The file sits in a PuroSystem subfolder of the current Windows user's roaming
        /// application data, so each account has its own settings.
        /// </summary>
        private static readonly string SettingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PuroSystem", "settings.txt");
        
        public bool RememberMe { get; set; }
        public string SavedUsername { get; set; } = string.Empty;
        public string SavedPassword { get; set; } = string.Empty;
        public bool IsDarkTheme { get; set; } = false;

        /// <summary>
        /// Returns defaults when the file is absent or anything throws, including a RememberMe or
        /// IsDarkTheme value that bool.Parse rejects; values already read from earlier lines are
        /// then discarded too. Unknown keys and lines without '=' are skipped, and a repeated key
        /// keeps its last value.
        /// </summary>
        public static AppSettings Load()
        {
            try
            {
                if (File.Exists(SettingsPath))
                {
                    var settings = new AppSettings();
                    var lines = File.ReadAllLines(SettingsPath);
                    
                    foreach (var line in lines)
                    {
                        // A line is split at its first '=' only, so a value may itself contain '='.
                        var parts = line.Split(new[] { '=' }, 2);
                        if (parts.Length == 2)
                        {
                            switch (parts[0].Trim())
                            {
                                case nameof(RememberMe):
                                    settings.RememberMe = bool.Parse(parts[1].Trim());
                                    break;
                                case nameof(SavedUsername):
                                    settings.SavedUsername = parts[1].Trim();
                                    break;
                                case nameof(SavedPassword):
                                    // UnprotectPassword falls back to the stored text itself when
                                    // it cannot decode or decrypt it.
                                    settings.SavedPassword = UnprotectPassword(parts[1].Trim());
                                    break;
                                case nameof(IsDarkTheme):
                                    settings.IsDarkTheme = bool.Parse(parts[1].Trim());
                                    break;
                            }
                        }
                    }
                    
                    return settings;
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Ошибка загрузки настроек: {ex.Message}");
            }
            
            return new AppSettings();
        }

        /// <summary>
        /// Overwrites the whole file on each call, creating the folder first if it does not exist.
        /// </summary>
        public void Save()
        {
            try
            {
                var directory = Path.GetDirectoryName(SettingsPath);
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // Booleans are written as True or False, which bool.Parse in Load reads back. The
                // theme entry takes ThemeManager.IsDarkTheme rather than this instance's
                // IsDarkTheme property.
                var lines = new[]
                {
                    $"{nameof(RememberMe)}={RememberMe}",
                    $"{nameof(SavedUsername)}={SavedUsername}",
                    $"{nameof(SavedPassword)}={ProtectPassword(SavedPassword)}",
                    $"{nameof(IsDarkTheme)}={ThemeManager.IsDarkTheme}"
                };

                File.WriteAllLines(SettingsPath, lines);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Ошибка сохранения настроек: {ex.Message}");
            }
        }

        /// <summary>
        /// Null or empty input yields an empty string, so an unset password is stored as an empty
        /// value. Otherwise the UTF-8 bytes are DPAPI-encrypted for the current user, and
        /// BitConverter.ToString renders them like 0A-FF, which Replace turns into 0AFF: two
        /// uppercase hex digits per byte.
        /// </summary>
        private static string ProtectPassword(string password)
        {
            if (string.IsNullOrEmpty(password))
                return string.Empty;

            var data = ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser);
            return BitConverter.ToString(data).Replace("-", string.Empty);
        }

        private static string UnprotectPassword(string stored)
        {
            // Empty and odd-length text cannot be hex pairs, so it is returned unchanged, with
            // null becoming empty.
            if (string.IsNullOrEmpty(stored) || stored.Length % 2 != 0)
                return stored ?? string.Empty;

            // Non-hex text, or ciphertext that this Windows user cannot decrypt, is handed back
            // as-is instead of failing the whole load.
            try
            {
                var data = new byte[stored.Length / 2];
                for (int i = 0; i < data.Length; i++)
                {
                    // Each pair is parsed in base 16: for 0AFF, i=0 gives 0x0A and i=1 gives 0xFF.
                    data[i] = Convert.ToByte(stored.Substring(i * 2, 2), 16);
                }
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser));
            }
            catch (FormatException)
            {
                return stored;
            }
            catch (OverflowException)
            {
                return stored;
            }
            catch (CryptographicException)
            {
                return stored;
            }
        }
    }
}
