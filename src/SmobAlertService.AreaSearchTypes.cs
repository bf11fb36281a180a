/*
 * FNV-1a hashing helpers feed bytes, 32-bit values and strings into two separate 64-bit
 * accumulators, one for the full InfoProxy fingerprint and one for entry content only. Alongside
 * them sit an explicit-layout chat payload that owns an unmanaged copy of a message, and the
 * record structs that carry area-search control state and InfoProxy baselines, poll results and
 * state. The two fingerprints are kept side by side so callers can tell a content change from a
 * request or size change.
 */
using System;
using System.Runtime.InteropServices;

namespace HuntVoidWatcher;

internal sealed partial class SmobAlertService
{
    /// <summary>
    /// XORs the byte in, then multiplies by the 64-bit FNV prime; the product wraps modulo 2^64.
    /// </summary>
    private static void HashByte(byte value, ref FingerprintAccumulator accumulator)
    {
        accumulator.hash ^= value;
        accumulator.hash *= 1099511628211ul;
    }

    /// <summary>
    /// Feeds the bytes lowest first, so 0x01020304 hashes 0x04, 0x03, 0x02, 0x01 whatever the
    /// machine's byte order.
    /// </summary>
    private static void HashUInt(uint value, ref FingerprintAccumulator accumulator)
    {
        HashByte((byte)(value & 0xFF), ref accumulator);
        HashByte((byte)((value >> 8) & 0xFF), ref accumulator);
        HashByte((byte)((value >> 16) & 0xFF), ref accumulator);
        HashByte((byte)((value >> 24) & 0xFF), ref accumulator);
    }

    /// <summary>
    /// Null and empty both hash to a single 0 byte, so they are indistinguishable. Each UTF-16 char
    /// goes in as low byte then high byte, and a trailing 0xFF ends the string, so "ab" then "c"
    /// differs from "a" then "bc". For example, "A" hashes 0x41, 0x00, 0xFF.
    /// </summary>
    private static void HashString(string text, ref FingerprintAccumulator accumulator)
    {
        if (string.IsNullOrEmpty(text))
        {
            HashByte(0, ref accumulator);
            return;
        }

        foreach (var ch in text)
        {
            HashByte((byte)(ch & 0xFF), ref accumulator);
            HashByte((byte)((ch >> 8) & 0xFF), ref accumulator);
        }

        HashByte(0xFF, ref accumulator);
    }

    /// <summary>
    /// Same steps as the other overload; the separate accumulator type keeps content hashing from
    /// mixing into the full fingerprint.
    /// </summary>
    private static void HashByte(byte value, ref ContentFingerprintAccumulator accumulator)
    {
        accumulator.hash ^= value;
        accumulator.hash *= 1099511628211ul;
    }

    private static void HashUInt(uint value, ref ContentFingerprintAccumulator accumulator)
    {
        HashByte((byte)(value & 0xFF), ref accumulator);
        HashByte((byte)((value >> 8) & 0xFF), ref accumulator);
        HashByte((byte)((value >> 16) & 0xFF), ref accumulator);
        HashByte((byte)((value >> 24) & 0xFF), ref accumulator);
    }

    private static void HashString(string text, ref ContentFingerprintAccumulator accumulator)
    {
        if (string.IsNullOrEmpty(text))
        {
            HashByte(0, ref accumulator);
            return;
        }

        foreach (var ch in text)
        {
            HashByte((byte)(ch & 0xFF), ref accumulator);
            HashByte((byte)((ch >> 8) & 0xFF), ref accumulator);
        }

        HashByte(0xFF, ref accumulator);
    }

    /// <summary>
    /// FNV-1a state of the InfoProxy fingerprint (request ids, sizes and entries); starts at the
    /// 64-bit offset basis.
    /// </summary>
    private struct FingerprintAccumulator
    {
        public ulong hash;

        /// <summary>
        /// Only new() runs this constructor; default(FingerprintAccumulator) would start at zero
        /// instead of the offset basis.
        /// </summary>
        public FingerprintAccumulator()
        {
            hash = 14695981039346656037ul;
        }
    }

    /// <summary>
    /// FNV-1a state of the entries alone, so an identical list served under a new request id
    /// keeps its content fingerprint.
    /// </summary>
    private struct ContentFingerprintAccumulator
    {
        public ulong hash;

        public ContentFingerprintAccumulator()
        {
            hash = 14695981039346656037ul;
        }
    }

    [StructLayout(LayoutKind.Explicit)]
    private struct ChatPayload : IDisposable
    {
        [FieldOffset(0)]
        private nint _textPtr;

        [FieldOffset(8)]
        private ulong _unk1;

        [FieldOffset(16)]
        private ulong _textLen;

        [FieldOffset(24)]
        private ulong _unk2;

        /// <summary>
        /// Copies the message into unmanaged memory with 30 spare bytes and writes a zero
        /// terminator after it; _textLen counts that terminator, so a 5-byte message gives 6.
        /// </summary>
        public ChatPayload(byte[] messageBytes)
        {
            _textPtr = Marshal.AllocHGlobal(messageBytes.Length + 30);
            Marshal.Copy(messageBytes, 0, _textPtr, messageBytes.Length);
            Marshal.WriteByte(_textPtr + messageBytes.Length, 0);
            _textLen = (ulong)(messageBytes.Length + 1);
            _unk1 = 0x40;
            _unk2 = 0;
        }

        /// <summary>
        /// A default instance holds a zero pointer, so nothing is freed for it.
        /// </summary>
        public readonly void Dispose()
        {
            if (_textPtr != nint.Zero)
            {
                Marshal.FreeHGlobal(_textPtr);
            }
        }
    }

    public readonly record struct AreaSearchControlState(
        bool BaseCommandEnabled,
        bool BaseScreenshotEnabled,
        bool EffectiveCommandEnabled,
        bool EffectiveScreenshotEnabled,
        bool TemporaryPauseActive,
        bool AutoSuppressed,
        int InputIdleSeconds,
        TimeSpan? PauseRemaining);

    /// <summary>
    /// Holds both fingerprints so that a new request id over identical entries changes Fingerprint
    /// but leaves ContentFingerprint unchanged.
    /// </summary>
    private readonly record struct InfoProxyBaseline(
        int DataSize,
        uint CurrentRequestId,
        uint NextRequestId,
        ulong Fingerprint,
        ulong ContentFingerprint);

    private readonly record struct InfoProxyPollResult(
        AreaPlayerSnapshot[] Players,
        bool FreshObserved,
        bool RequestChangedObserved,
        bool DataSizeChangedObserved,
        bool ContentChangedObserved);

    private readonly record struct InfoProxyState(
        AreaPlayerSnapshot[] Players,
        int DataSize,
        bool InProgress,
        uint CurrentRequestId,
        uint NextRequestId,
        ulong Fingerprint,
        ulong ContentFingerprint);
}
