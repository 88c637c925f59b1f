/*
 * Keeps a fixed list of built-in timestamp servers plus user-defined profiles and a last-used
 * profile name, stored as indented JSON in settings.json beside the executable. The constructor
 * loads the file once into the in-memory settings object, and every later read is served from
 * memory. Each change (saving a profile, deleting one, setting the last-used name) updates memory
 * first and then rewrites the whole file, so memory is always at least as current as disk.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using XmlSigner.Models;

namespace XmlSigner.Services
{
    /// <summary>
    /// Persists TSA server profiles to a JSON file in the application directory.
    /// </summary>
    public class TsaProfileService
    {
        // ── Built-in TSP servers ──────────────────────────────────────────────

        public static readonly IReadOnlyList<TsaProfile> BuiltInProfiles = new[]
        {
            new TsaProfile { Name = "DigiCert",    Url = "http://timestamp.digicert.com",                    IsBuiltIn = true },
            new TsaProfile { Name = "Sectigo",     Url = "http://timestamp.sectigo.com",                     IsBuiltIn = true },
            new TsaProfile { Name = "GlobalSign",  Url = "http://timestamp.globalsign.com/tsa/r6advanced1", IsBuiltIn = true },
            new TsaProfile { Name = "Entrust",     Url = "http://timestamp.entrust.net/TSS/RFC3161sha2TS",   IsBuiltIn = true },
            new TsaProfile { Name = "SwissSign",   Url = "http://tsa.swisssign.net",                         IsBuiltIn = true },
        };

        // ── Settings file ─────────────────────────────────────────────────────

        private static readonly string SettingsFile = Path.Combine(
            System.AppContext.BaseDirectory, "settings.json");

        /// <summary>
        /// Exact shape written to and read from settings.json; built-in profiles are never stored
        /// in it.
        /// </summary>
        private sealed class Settings
        {
            public System.Collections.Generic.List<TsaProfile> UserProfiles { get; set; } = new();
            public string? LastUsedProfileName { get; set; }
        }

        /// <summary>
        /// Starts empty and is replaced by Load from the constructor; if loading fails it stays a
        /// fresh empty instance.
        /// </summary>
        private Settings _settings = new();

        public TsaProfileService() => Load();

        /// <summary>Returns built-in profiles followed by user-defined profiles.</summary>
        public System.Collections.Generic.List<TsaProfile> GetAllProfiles()
        {
            // A new list on each call, built-ins first, so callers can modify it without touching
            // stored state. A user profile with a built-in's name is not merged and appears as a
            // second entry.
            var list = new System.Collections.Generic.List<TsaProfile>(BuiltInProfiles);
            list.AddRange(_settings.UserProfiles);
            return list;
        }

        /// <summary>Saves a user profile; updates if a profile with the same name already exists.</summary>
        public bool SaveUserProfile(TsaProfile profile)
        {
            // Rejects blank names or URLs before anything is changed or written.
            if (string.IsNullOrWhiteSpace(profile.Name) || string.IsNullOrWhiteSpace(profile.Url))
                return false;

            // Names match by exact, case-sensitive comparison, so "Test" and "test" are two
            // separate profiles.
            var existing = _settings.UserProfiles.FirstOrDefault(p => p.Name == profile.Name);
            if (existing != null)
            {
                // The stored instance is updated in place and keeps its name.
                existing.Url      = profile.Url;
                existing.Username = profile.Username;
                existing.Password = profile.Password;
            }
            else
            {
                // Stores a copy, so later edits to the caller's object are not saved. IsBuiltIn is
                // not copied.
                _settings.UserProfiles.Add(new TsaProfile
                {
                    Name     = profile.Name,
                    Url      = profile.Url,
                    Username = profile.Username,
                    Password = profile.Password,
                });
            }

            // False when the settings file cannot be written; the profile then lives only in memory.
            return Save();
        }

        public bool DeleteUserProfile(string name)
        {
            // Removes every profile with that name and rewrites the file even when nothing
            // matched.
            _settings.UserProfiles.RemoveAll(p => p.Name == name);
            return Save();
        }

        public string? LastUsedProfileName
        {
            get => _settings.LastUsedProfileName;
            set
            {
                _settings.LastUsedProfileName = value;
                // The result of Save is discarded here, so a failed write leaves the new value
                // only in memory.
                Save();
            }
        }

        // ── Serialisation ─────────────────────────────────────────────────────

        private void Load()
        {
            try
            {
                // A missing file is created with empty settings straight away. The Save result is
                // ignored.
                if (!File.Exists(SettingsFile)) { _settings = new Settings(); Save(); return; }
                string json = File.ReadAllText(SettingsFile);
                // A JSON "null" document gives null, which is replaced by empty settings.
                // Malformed JSON throws and is handled by the catch below.
                _settings = JsonSerializer.Deserialize<Settings>(json) ?? new Settings();
            }
            catch { _settings = new Settings(); }
        }

        private bool Save()
        {
            try
            {
                var opts = new JsonSerializerOptions { WriteIndented = true };
                // A write failure returns false, so changes live only in memory until the next
                // successful save.
                File.WriteAllText(SettingsFile, JsonSerializer.Serialize(_settings, opts));
                return true;
            }
            catch { return false; }
        }
    }
}
