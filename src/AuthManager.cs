/*
 * Keeps a single offline player account as indented JSON in launcher_account.json inside the given
 * game folder. Logging in builds an account whose id is derived from the trimmed name, saves it
 * and returns it. Reading, saving and deleting the file only log failures to the console instead
 * of throwing.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace DrataVan
{
    public class AuthManager
    {
        private readonly string _gameDir;
        private readonly string _accountFile;

        public AuthManager(string gameDir)
        {
            _gameDir = gameDir;
            _accountFile = Path.Combine(_gameDir, "launcher_account.json");
        }

        /// <summary>
        /// Returns null when the file is missing or cannot be read or parsed, so callers treat a
        /// damaged file as no saved account.
        /// </summary>
        public Account? GetSavedAccount()
        {
            try
            {
                if (File.Exists(_accountFile))
                {
                    var json = File.ReadAllText(_accountFile, Encoding.UTF8);
                    return JsonConvert.DeserializeObject<Account>(json);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[AuthManager] Read error: " + ex.Message);
            }
            return null;
        }

        public Account LoginOffline(string username)
        {
            // A null name becomes empty and surrounding spaces are removed, so "  Player1 " and
            // "Player1" produce the same account and the same id.
            username = (username ?? "").Trim();
            if (string.IsNullOrEmpty(username))
                throw new ArgumentException("Kullanıcı adı boş olamaz.");

            var uuid = GenerateOfflineUuid(username);
            var account = new Account
            {
                Username = username,
                Uuid = uuid,
                AccessToken = "offline",
                IsOffline = true,
                Type = "offline",
                CreatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            };
            // The account is returned even if writing failed, because SaveAccount only logs its
            // errors.
            SaveAccount(account);
            return account;
        }

        public void Logout()
        {
            try
            {
                if (File.Exists(_accountFile))
                {
                    File.Delete(_accountFile);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[AuthManager] Delete error: " + ex.Message);
            }
        }

        public void SaveAccount(Account account)
        {
            try
            {
                if (!Directory.Exists(_gameDir)) Directory.CreateDirectory(_gameDir);
                var json = JsonConvert.SerializeObject(account, Formatting.Indented);
                File.WriteAllText(_accountFile, json, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[AuthManager] Save error: " + ex.Message);
            }
        }

        /// <summary>
        /// MD5 of "OfflinePlayer:" plus the exact name is used, so the same name always gives the
        /// same id and names that differ only in case give different ids.
        /// </summary>
        public static string GenerateOfflineUuid(string username)
        {
            using (var md5 = MD5.Create())
            {
                var input = "OfflinePlayer:" + username;
                var bytes = Encoding.UTF8.GetBytes(input);
                var hashBytes = md5.ComputeHash(bytes);

                // These two lines set the high nibble of byte 6 to 3 and the top two bits of byte
                // 8 to 10, which is the layout of a name-based UUID.
                hashBytes[6] = (byte)((hashBytes[6] & 0x0F) | 0x30);
                hashBytes[8] = (byte)((hashBytes[8] & 0x3F) | 0x80);

                var hex = BitConverter.ToString(hashBytes).Replace("-", "").ToLowerInvariant();
                // The 32 lowercase hex digits are split into groups of 8-4-4-4-12 joined by
                // hyphens.
                return hex.Substring(0, 8) + "-" +
                       hex.Substring(8, 4) + "-" +
                       hex.Substring(12, 4) + "-" +
                       hex.Substring(16, 4) + "-" +
                       hex.Substring(20, 12);
            }
        }
    }
}
