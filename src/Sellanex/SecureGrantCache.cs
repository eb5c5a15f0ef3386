/*
 * Stores small byte payloads in OS-protected storage under a key of 64 lowercase hex characters.
 * On Windows each payload is a DPAPI-protected file in a folder beside the license store; on macOS
 * it is a generic-password keychain item. TryRead, TryWrite and Remove choose the platform at run
 * time and turn every exception into false or nothing, so callers see only success or absence.
 * Plain payloads are capped at 64 KiB and protected files at 128 KiB, and buffers holding plain
 * bytes are zeroed after use. On other platforms nothing is read or written.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Sellanex;

namespace Grants;

internal sealed class SecureGrantCache
{
    /// <summary>
    /// Largest plain payload accepted on read or write.
    /// </summary>
    const int Capacity = 65_536;
    /// <summary>
    /// Largest protected file read from disk. Also the bound on DPAPI output sizes and on the
    /// lengths Clear will wipe.
    /// </summary>
    const int ProtectedCapacity = 131_072;
    readonly string directory;

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CryptProtectData")] static extern bool CryptProtect(ref DataBlob input, string? description, nint entropy, nint reserved, nint prompt, uint flags, out DataBlob output);
    [DllImport("crypt32.dll", SetLastError = true, EntryPoint = "CryptUnprotectData")] static extern bool CryptUnprotect(ref DataBlob input, nint description, nint entropy, nint reserved, nint prompt, uint flags, out DataBlob output);
    [DllImport("kernel32.dll", EntryPoint = "LocalFree")] static extern nint LocalFree(nint value);

    /// <summary>
    /// Defaults to a grant-cache folder next to the license store file; a directory can be passed
    /// in instead.
    /// </summary>
    internal SecureGrantCache(string? directory = null)
    {
        this.directory = directory ?? Path.Combine(Path.GetDirectoryName(LicenseClient.StorePath)!, "grant-cache");
    }

    /// <summary>
    /// Returns true only with a payload of 1 to Capacity bytes. Any exception, including an invalid
    /// key, yields false with data null and any partial buffer zeroed.
    /// </summary>
    internal bool TryRead(string key, out byte[]? data)
    {
        data = null;
        try
        {
            ValidateKey(key);
            if (OperatingSystem.IsWindows())
            {
                var file = Path.Combine(directory, key + ".dpapi");
                if (!File.Exists(file)) return false;
                var length = new FileInfo(file).Length;
                // Empty or oversized files are ignored without being unprotected.
                if (length < 1L || length > ProtectedCapacity) return false;
                var protectedData = File.ReadAllBytes(file);
                // Protect with false runs the unprotect call.
                data = Protect(protectedData, false);
                // A decrypted payload above the plain limit is zeroed and discarded.
                if (data.Length <= Capacity) return true;
                CryptographicOperations.ZeroMemory(data); data = null; return false;
            }
            if (OperatingSystem.IsMacOS()) return KeychainInterop.TryReadKeychain(key, out data);
            return false;
        }
        catch
        {
            if (data != null) CryptographicOperations.ZeroMemory(data);
            data = null;
            return false;
        }
    }

    /// <summary>
    /// Writes to a uniquely named temp file and then renames it over the target, so the target
    /// holds either the previous file or the complete new one. The temp file is removed on any
    /// exit. A null or oversized payload returns false.
    /// </summary>
    internal bool TryWrite(string key, byte[]? data)
    {
        try
        {
            ValidateKey(key);
            if (data == null || data.Length > Capacity) return false;
            if (OperatingSystem.IsWindows())
            {
                var protectedData = Protect(data, true); Directory.CreateDirectory(directory);
                var file = Path.Combine(directory, key + ".dpapi");
                var temp = file + ".new." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    // CreateNew fails if the random name already exists. WriteThrough and
                    // Flush(true) push the bytes to disk before the rename.
                    using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                    { output.Write(protectedData); output.Flush(true); }
                    File.Move(temp, file, true); return true;
                }
                finally { if (File.Exists(temp)) File.Delete(temp); }
            }
            // On macOS the keychain write is attempted; on any other platform the result is false.
            return OperatingSystem.IsMacOS() && KeychainInterop.TryWriteKeychain(key, data);
        }
        catch { return false; }
    }

    /// <summary>
    /// Deletes the entry for a key; every error, including an invalid key, is ignored.
    /// </summary>
    internal void Remove(string key)
    {
        try
        {
            ValidateKey(key);
            if (OperatingSystem.IsWindows())
            {
                var file = Path.Combine(directory, key + ".dpapi");
                if (File.Exists(file)) File.Delete(file);
            }
            else if (OperatingSystem.IsMacOS()) KeychainInterop.DeleteKeychainItem(key);
        }
        catch { }
    }

    /// <summary>
    /// Accepts exactly 64 characters from 0-9 and a-f, so uppercase hex fails. Because the key
    /// becomes a file name or keychain service, no path separators can reach it.
    /// </summary>
    static void ValidateKey(string key) { if (key == null || key.Length != 64 || key.Any(c => (c < '0' || c > '9') && (c < 'a' || c > 'f'))) throw new ArgumentException("Invalid cache key"); }

    /// <summary>
    /// Copies the input to unmanaged memory, runs CryptProtectData (protectData true) or
    /// CryptUnprotectData, and copies the output back. At least one byte is allocated, so an empty
    /// input still has a valid pointer. A failed call or an output size outside
    /// 0..ProtectedCapacity throws. Both buffers are zeroed before being freed, the output with
    /// LocalFree because the API allocates it.
    /// </summary>
    static byte[] Protect(byte[] value, bool protectData)
    {
        var input = new DataBlob { size = value.Length, dataPointer = Marshal.AllocHGlobal(Math.Max(1, value.Length)) }; var output = new DataBlob();
        try
        {
            Marshal.Copy(value, 0, input.dataPointer, value.Length);
            if (!(protectData ? CryptProtect(ref input, "Sellanex engine grant", nint.Zero, nint.Zero, nint.Zero, 1, out output) : CryptUnprotect(ref input, nint.Zero, nint.Zero, nint.Zero, nint.Zero, 1, out output)) || output.size is < 0 or > ProtectedCapacity)
                throw new CryptographicException("Protected data operation failed.");
            var result = new byte[output.size]; Marshal.Copy(output.dataPointer, result, 0, result.Length); return result;
        }
        finally
        {
            Clear(input.dataPointer, input.size); Marshal.FreeHGlobal(input.dataPointer);
            if (output.dataPointer != nint.Zero) { Clear(output.dataPointer, output.size); LocalFree(output.dataPointer); }
        }
    }

    /// <summary>
    /// Overwrites unmanaged memory in chunks of up to 4096 bytes; 10000 bytes takes copies of 4096,
    /// 4096 and 1808. A null pointer, a non-positive length or a length above ProtectedCapacity is
    /// left untouched.
    /// </summary>
    static void Clear(nint pointer, int length) { if (pointer != nint.Zero && length > 0 && length <= ProtectedCapacity) { var zeros = new byte[Math.Min(length, 4096)]; for (var offset = 0; offset < length; offset += zeros.Length) Marshal.Copy(zeros, 0, nint.Add(pointer, offset), Math.Min(zeros.Length, length - offset)); } }

    static class KeychainInterop
    {
        const string KeychainAccount = "example.license-host.sellanex.engine-grant.v1";
        /// <summary>
        /// Library handles used only to look up exported constant symbols.
        /// </summary>
        static readonly nint Security = NativeLibrary.Load("/System/Library/Frameworks/Security.framework/Security");
        static readonly nint CoreFoundation = NativeLibrary.Load("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation");

        [DllImport("/System/Library/Frameworks/Security.framework/Security")] static extern int SecItemCopyMatching(nint query, out nint result);
        [DllImport("/System/Library/Frameworks/Security.framework/Security")] static extern int SecItemAdd(nint attributes, nint result);
        [DllImport("/System/Library/Frameworks/Security.framework/Security")] static extern int SecItemUpdate(nint query, nint attributes);
        [DllImport("/System/Library/Frameworks/Security.framework/Security")] static extern int SecItemDelete(nint query);
        [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation")] static extern nint CFDictionaryCreateMutable(nint allocator, nint capacity, nint key, nint value);
        [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation")] static extern void CFDictionarySetValue(nint dictionary, nint key, nint value);
        [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation")] static extern nint CFStringCreateWithCString(nint allocator, [MarshalAs(UnmanagedType.LPUTF8Str)] string value, uint encoding);
        [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation")] static extern nint CFDataCreateMutable(nint allocator, nint capacity);
        [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation")] static extern void CFDataSetLength(nint data, nint length);
        [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation")] static extern nint CFDataGetMutableBytePtr(nint data);
        [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation")] static extern nint CFDataGetBytePtr(nint data);
        [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation")] static extern nint CFDataGetLength(nint data);
        [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation")] static extern nuint CFGetTypeID(nint value);
        [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation")] static extern nuint CFDataGetTypeID();
        [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation")] static extern void CFRelease(nint value);

        /// <summary>
        /// Each exported constant is a pointer to a CF object, so reading the pointer at the export
        /// address yields the value to place in a dictionary.
        /// </summary>
        static nint Key(string value) => Marshal.ReadIntPtr(NativeLibrary.GetExport(Security, value));
        static nint Cf(string value) => Marshal.ReadIntPtr(NativeLibrary.GetExport(CoreFoundation, value));

        /// <summary>
        /// Asks for one matching item's data. The result must be a CFData of 1 to Capacity bytes;
        /// it is copied out and the CF object is released.
        /// </summary>
        internal static bool TryReadKeychain(string service, out byte[]? data)
        {
            data = null;
            using var query = new KeychainQuery(service);
            query.SetReferenceValue("kSecReturnData", Cf("kCFBooleanTrue")); query.SetReferenceValue("kSecMatchLimit", Key("kSecMatchLimitOne"));
            nint result = nint.Zero;
            try
            {
                if (SecItemCopyMatching(query.queryHandle, out result) != 0 || result == nint.Zero || CFGetTypeID(result) != CFDataGetTypeID()) return false;
                var length = CFDataGetLength(result);
                if (length < 1 || length > Capacity) return false;
                data = new byte[(int)length]; Marshal.Copy(CFDataGetBytePtr(result), data, 0, data.Length); return true;
            }
            finally { if (result != nint.Zero) CFRelease(result); }
        }

        /// <summary>
        /// Updates the existing item first. On status -25300 it adds a new item made of the query
        /// plus the data; any other non-zero status returns false. The CFData copy of the payload
        /// is zeroed before release.
        /// </summary>
        internal static bool TryWriteKeychain(string service, byte[] state)
        {
            using var query = new KeychainQuery(service);
            var data = CFDataCreateMutable(nint.Zero, state.Length);
            nint add = nint.Zero;
            try
            {
                if (data == nint.Zero) return false;
                CFDataSetLength(data, state.Length);
                Marshal.Copy(state, 0, CFDataGetMutableBytePtr(data), state.Length);
                add = CFDictionaryCreateMutable(nint.Zero, 0, nint.Zero, nint.Zero);
                if (add == nint.Zero) return false;
                CFDictionarySetValue(add, Key("kSecValueData"), data);
                var status = SecItemUpdate(query.queryHandle, add);
                if (status == 0) return true;
                if (status != -25300) return false;
                query.SetReferenceValue("kSecValueData", data);
                return SecItemAdd(query.queryHandle, nint.Zero) == 0;
            }
            finally
            {
                if (data != nint.Zero) { Clear(CFDataGetMutableBytePtr(data), state.Length); CFRelease(data); }
                if (add != nint.Zero) CFRelease(add);
            }
        }

        /// <summary>
        /// Deletes items matching the query; the returned status is ignored.
        /// </summary>
        internal static void DeleteKeychainItem(string service)
        {
            using var query = new KeychainQuery(service);
            SecItemDelete(query.queryHandle);
        }

        /// <summary>
        /// Builds the CF dictionary shared by read, write and delete: generic password class, a
        /// fixed account, the cache key as service, accessible after first unlock on this device
        /// only, and not synchronisable. It releases the dictionary and the strings it created on
        /// Dispose; values from Key and Cf are constants and are never released.
        /// </summary>
        sealed class KeychainQuery : IDisposable
        {
            internal readonly nint queryHandle;
            private readonly List<nint> owned = [];
            internal KeychainQuery(string service)
            {
                queryHandle = CFDictionaryCreateMutable(nint.Zero, 0, nint.Zero, nint.Zero);
                if (queryHandle == nint.Zero) throw new CryptographicException();
                // If any attribute step throws, the partly built dictionary and its strings are
                // released before rethrowing.
                try
                {
                    SetReferenceValue("kSecClass", Key("kSecClassGenericPassword"));
                    SetStringValue("kSecAttrAccount", KeychainAccount);
                    SetStringValue("kSecAttrService", service);
                    SetReferenceValue("kSecAttrAccessible", Key("kSecAttrAccessibleAfterFirstUnlockThisDeviceOnly"));
                    SetReferenceValue("kSecAttrSynchronizable", Cf("kCFBooleanFalse"));
                }
                catch { Dispose(); throw; }
            }
            internal void SetReferenceValue(string key, nint value) => CFDictionarySetValue(queryHandle, Key(key), value);
            internal void SetStringValue(string key, string value)
            {
                var text = CFStringCreateWithCString(nint.Zero, value, 0x08000100);
                if (text == nint.Zero) throw new CryptographicException();
                // Created strings are recorded so Dispose can release them alongside the
                // dictionary.
                owned.Add(text); SetReferenceValue(key, text);
            }
            public void Dispose() { foreach (var value in owned) CFRelease(value); CFRelease(queryHandle); }
        }
    }

    /// <summary>
    /// Matches the crypt32 DATA_BLOB layout, a size followed by a pointer, used for input and
    /// output of the protect calls.
    /// </summary>
    private struct DataBlob
    {
        internal int size;
        internal nint dataPointer;
    }
}
