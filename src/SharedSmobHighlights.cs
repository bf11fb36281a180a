/*
 * Shares per-webhook, per-family hunt state between processes through JSON files under local
 * application data. AcquireAsync derives a file name from the webhook and family, takes an
 * exclusive lock file, loads the stored state and returns it in a Lease. The caller edits
 * Lease.Value, calls Save, then disposes the Lease to release the lock for the next waiter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace HuntVoidWatcher;

sealed class SharedSmobHighlights
{
    readonly string _directory;

    public SharedSmobHighlights(string? directory = null)
    {
        _directory = directory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "HuntVoidWatcher",
            "SmobHighlights");
    }

    /// <summary>
    /// Collapses the defeat, detect and map variants onto one shared key by replacing the first
    /// matching marker, e.g. "a:smob_detect:b" becomes "a:smob:b". Plain ":smob:" is tried last and
    /// maps a key to itself. Returns null when no marker occurs.
    /// </summary>
    public static string? Family(string key)
    {
        foreach (var suffix in new[] { ":smob_defeat:", ":smob_detect:", ":smob_map:", ":smob:" })
        {
            var index = key.IndexOf(suffix, StringComparison.Ordinal);
            if (index >= 0)
                return key[..index] + ":smob:" + key[(index + suffix.Length)..];
        }

        return null;
    }

    public async Task<Lease> AcquireAsync(string webhook, string family)
    {
        Directory.CreateDirectory(_directory);
        // Trimming the webhook makes whitespace variants share a file. The hex hash gives a file
        // name that is valid on disk.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(webhook.Trim() + "\n" + family)));
        var path = Path.Combine(_directory, hash + ".json");
        FileStream stream;
        var deadline = DateTimeOffset.UtcNow.AddSeconds(90);
        while (true)
        {
            try
            {
                // FileShare.None makes any other open fail with IOException while the lock is
                // held. Opens are retried every 50 ms until 90 seconds pass, after which the
                // exception propagates.
                stream = new FileStream(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                break;
            }
            catch (IOException) when (DateTimeOffset.UtcNow < deadline)
            {
                await Task.Delay(50);
            }
        }
        try
        {
            var state = File.Exists(path)
                ? JsonSerializer.Deserialize<State>(await File.ReadAllTextAsync(path)) ?? new State()
                : new State();
            // State untouched for over 36 hours is replaced with a fresh one.
            if (DateTimeOffset.UtcNow - state.UpdatedAt > TimeSpan.FromHours(36))
                state = new State();
            return new Lease(stream, path, state);
        }
        catch
        {
            // Releases the lock if reading or parsing fails, before rethrowing.
            stream.Dispose();
            throw;
        }
    }

    internal sealed class State
    {
        public Dictionary<string, string> Messages { get; set; } = new(StringComparer.Ordinal);
        public DateTimeOffset? DetectedAt { get; set; }
        public DateTimeOffset? DefeatedAt { get; set; }
        public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
    }

    internal sealed class Lease : IDisposable
    {
        readonly FileStream _stream;
        readonly string _path;
        public State Value { get; }

        public Lease(FileStream stream, string path, State state)
        {
            _stream = stream;
            _path = path;
            Value = state;
        }

        public void Save()
        {
            // Stamping UpdatedAt restarts the 36-hour window.
            Value.UpdatedAt = DateTimeOffset.UtcNow;
            var temp = _path + ".tmp";
            // Writing to a temp file and then moving it over the target means readers see either
            // the old file or the new one.
            File.WriteAllText(temp, JsonSerializer.Serialize(Value));
            File.Move(temp, _path, true);
        }

        /// <summary>
        /// Releases the lock without saving, so call Save first to persist edits.
        /// </summary>
        public void Dispose() => _stream.Dispose();
    }
}
