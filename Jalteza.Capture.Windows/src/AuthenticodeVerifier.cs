using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32.SafeHandles;

namespace Jalteza.Capture.Windows;

/// <summary>
/// Decides whether a binary is signed by a trusted publisher by driving the
/// Authenticode chain-of-trust engine (wintrust!WinVerifyTrust).
///
/// Three things make this both correct and cheap enough to run for every new
/// outbound destination:
///
///   1. File signing and CATALOG signing are separate mechanisms. Many Windows
///      system DLLs carry no embedded signature at all; their trust is rooted
///      in a signed *.cat catalog instead. Checking only the embedded form
///      reports every such binary as Unsigned, so when the embedded check comes
///      back "no signature" we fall through to the catalog database
///      (<see cref="TryVerifyViaCatalog"/>).
///
///   2. WinVerifyTrust can raise UI and check revocation over the network. In a
///      headless capture service an interactive dialog is a hard "never", and a
///      network revocation fetch is slow. Every call here is therefore silent
///      (WTD_UI_NONE), uses WTD_REVOKE_NONE and WTD_CACHE_ONLY_URL_RETRIEVAL,
///      and classifies chain-of-trust authenticity without an online
///      revocation check.
///
///   3. Results are cached per image path (case-insensitive), so the cost is
///      paid once per binary, not once per connection. A file whose write time
///      or length has changed since is checked again.
///
/// Everything here FAILS TOWARD "unverified" (<c>IsTrusted == false</c>). The
/// method never throws: on any verification error, a missing catalog, or an
/// unreadable/locked file it resolves to a false verdict. Treating an
/// inconclusive result as verified would silently hide a suspicious binary.
/// </summary>
internal static class AuthenticodeVerifier
{
    // ---- P/Invoke --------------------------------------------------------

    private const uint WtdUiNone = 2;
    /// <summary>
    /// With WTD_REVOKE_NONE the chain is judged without asking whether any certificate in it has
    /// been revoked.
    /// </summary>
    private const uint WtdRevokeNone = 0;
    private const uint WtdChoiceFile = 1;
    private const uint WtdChoiceCatalog = 2;
    private const uint WtdStateActionVerify = 1;
    private const uint WtdStateActionClose = 2;
    /// <summary>
    /// The provider flags combine the safer-policy bit with cache-only URL retrieval, so the chain
    /// build can never wait on the network.
    /// </summary>
    private const uint WtdSaferFlag = 0x00000100;
    private const uint WtdCacheOnlyUrlRetrieval = 0x00001000;
    private const int TrustSuccess = 0;
    /// <summary>
    /// TRUST_E_NOSUBJECT_NOSIG is the one failure that sends the file on to the catalog check; any
    /// other failure code stands as the verdict.
    /// </summary>
    private const int TrustNoSignature = unchecked((int)0x800B0100);
    /// <summary>
    /// This width must match the fixed inline buffer that CryptCATCatalogInfoFromContext fills, or
    /// the catalog path comes back cut short or the fields misaligned.
    /// </summary>
    private const int MaxPath = 260;

    /// <summary>
    /// These two shared instances come back for every failure, so callers must treat results as
    /// values, never as identities.
    /// </summary>
    private static readonly SignatureResult Unverified = new(false, null);
    private static readonly SignatureResult Inaccessible = new(false, null, AccessDenied: true);
    /// <summary>
    /// A verdict is dropped when the file at its path no longer has the write time and length
    /// recorded in Stamps, so a binary replaced at the same path is checked again.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SignatureResult> Cache =
        new(StringComparer.OrdinalIgnoreCase);
    private static readonly ConcurrentDictionary<string, (DateTime, long)> Stamps =
        new(StringComparer.OrdinalIgnoreCase);

    // WINTRUST_ACTION_GENERIC_VERIFY_V2: {00AAC56B-CD44-11d0-8CC2-00C04FC295EE}
    private static readonly Guid WintrustActionGenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    // IntPtr -1 acts as INVALID_HANDLE_VALUE for a non-UI parent window.
    private static readonly nint NoWindow = new(-1);

    /// <summary>
    /// pgActionID is marshalled as a pointer to the Guid, which is the form the native signature
    /// takes.
    /// </summary>
    [DllImport("wintrust.dll", EntryPoint = "WinVerifyTrust", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int WinVerifyTrust(nint hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, nint pWVTData);

    /// <summary>
    /// The second version lets the caller name the catalog hash algorithm; newer catalogs are
    /// indexed by SHA256 member hashes.
    /// </summary>
    [DllImport("wintrust.dll", EntryPoint = "CryptCATAdminAcquireContext2", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CryptCATAdminAcquireContext2(
        out nint phCatAdmin,
        nint pgSubsystem,
        [MarshalAs(UnmanagedType.LPWStr)] string pwszHashAlgorithm,
        nint pStrongHashPolicy,
        uint dwFlags);

    // Older export; CryptCATAdminAcquireContext2 is called first, with this as
    // a fallback.
    [DllImport("wintrust.dll", EntryPoint = "CryptCATAdminAcquireContext", SetLastError = true)]
    private static extern bool CryptCATAdminAcquireContext(out nint phCatAdmin, nint pgSubsystem, uint dwFlags);

    /// <summary>
    /// This is called twice: first with a null buffer to learn the hash size, then with a buffer of
    /// that size.
    /// </summary>
    [DllImport("wintrust.dll", EntryPoint = "CryptCATAdminCalcHashFromFileHandle2", SetLastError = true)]
    private static extern bool CryptCATAdminCalcHashFromFileHandle2(nint hCatAdmin, nint hFile, ref uint pcbHash, nint pbHash, uint dwFlags);

    [DllImport("wintrust.dll", EntryPoint = "CryptCATAdminEnumCatalogFromHash", SetLastError = true)]
    private static extern nint CryptCATAdminEnumCatalogFromHash(nint hCatAdmin, nint pbHash, uint cbHash, uint dwFlags, nint phPrevCatInfo);

    [DllImport("wintrust.dll", EntryPoint = "CryptCATCatalogInfoFromContext", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CryptCATCatalogInfoFromContext(nint hCatInfo, ref CatalogInfo psCatInfo, uint dwFlags);

    [DllImport("wintrust.dll", EntryPoint = "CryptCATAdminReleaseCatalogContext", SetLastError = true)]
    private static extern bool CryptCATAdminReleaseCatalogContext(nint hCatAdmin, nint hCatInfo, uint dwFlags);

    [DllImport("wintrust.dll", EntryPoint = "CryptCATAdminReleaseContext", SetLastError = true)]
    private static extern bool CryptCATAdminReleaseContext(nint hCatAdmin, uint dwFlags);

    // ---- Structures ------------------------------------------------------

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        /// <summary>
        /// The cbStruct fields must hold the marshalled size, since the engine reads them to tell
        /// which layout version it was given.
        /// </summary>
        public uint cbStruct;
        // pcwszFilePath -> the image under examination.
        [MarshalAs(UnmanagedType.LPWStr)] public string? pcwszFilePath;
        public nint hFile;
        public nint pgKnownSubject;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustCatalogInfo
    {
        public uint cbStruct;
        public uint dwCatalogVersion;
        // pcwszCatalogFilePath -> the catalog *.cat that lists the member.
        [MarshalAs(UnmanagedType.LPWStr)] public string? pcwszCatalogFilePath;
        // pcwszMemberTag -> uppercase hex of the member's catalog hash.
        [MarshalAs(UnmanagedType.LPWStr)] public string? pcwszMemberTag;
        // pcwszMemberFilePath -> the file being verified.
        [MarshalAs(UnmanagedType.LPWStr)] public string? pcwszMemberFilePath;
        // hMemberFile -> the already-open member handle, reused so the engine
        //   does not reopen the file.
        public nint hMemberFile;
        // pbCalculatedFileHash -> the precomputed member hash.
        public nint pbCalculatedFileHash;
        public uint cbCalculatedFileHash;
        public nint pcCatalogContext;
        public nint hCatAdmin;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustData
    {
        public uint cbStruct;
        public nint pPolicyCallbackData;
        public nint pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        // A pointer to exactly one of WinTrustFileInfo / WinTrustCatalogInfo,
        // selected by dwUnionChoice.
        public nint pUnionMember;
        public uint dwStateAction;
        public nint hWVTStateData;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public nint pSignatureSettings;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CatalogInfo
    {
        public uint cbStruct;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MaxPath)] public string? wszCatalogFile;
    }

    /// <summary>
    /// AccessDenied is only a hint about why the verdict is false; IsTrusted is never true when it
    /// is set.
    /// </summary>
    internal sealed record SignatureResult(bool IsTrusted, string? Publisher, bool AccessDenied = false);

    // ---- Entry point -----------------------------------------------------

    internal static SignatureResult Verify(string path) => Cache.GetOrAdd(DropIfChanged(path), p =>
    {
        // GetOrAdd may run this factory more than once for the same path under concurrency, so it
        // must stay free of side effects beyond the native calls it frees itself.
        try
        {
            // Distinguish "signing state unknown because we cannot open the
            // file" (locked/protected file -> AccessDenied) from an
            // ordinary verification failure. Failing toward Unverified is
            // required either way; the flag just lets the caller record why.
            try
            {
                using FileStream probe = new(p, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete);
            }
            catch (Exception e) when (e is UnauthorizedAccessException or IOException)
            {
                return Inaccessible;
            }

            // When the verdict is not a success, it is still re-read for a publisher, so a signed
            // file with a broken chain still shows who signed it.
            int embedded = VerifyEmbedded(p);
            if (embedded == TrustSuccess)
            {
                return new SignatureResult(true, TryReadPublisher(p));
            }

            // A file that has no catalog entry ends up here with the same false verdict as a file
            // whose signature fails.
            if (embedded == TrustNoSignature &&
                TryVerifyViaCatalog(p) is { } viaCatalog)
            {
                return viaCatalog;
            }

            return new SignatureResult(false, TryReadPublisher(p));
        }
        catch (Exception)
        {
            return Unverified;
        }
    });

    private static string DropIfChanged(string path)
    {
        FileInfo file = new(path);
        (DateTime, long) stamp = file.Exists ? (file.LastWriteTimeUtc, file.Length) : default;
        if (Stamps.TryGetValue(path, out var seen) && seen != stamp) Cache.TryRemove(path, out _);
        Stamps[path] = stamp;
        return path;
    }

    /// <summary>
    /// Embedded-signature check, entirely silent and offline: UI off, no
    /// revocation network fetch, cache-only certificate retrieval.
    /// </summary>
    private static int VerifyEmbedded(string path)
    {
        WinTrustFileInfo fileInfo = new()
        {
            cbStruct = (uint)Marshal.SizeOf<WinTrustFileInfo>(),
            pcwszFilePath = path,
            hFile = nint.Zero,
            pgKnownSubject = nint.Zero
        };

        // StructureToPtr allocates native copies of the string fields; the DestroyStructure call
        // in finally frees them before the block itself is released.
        nint filePtr = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
        try
        {
            Marshal.StructureToPtr(fileInfo, filePtr, fDeleteOld: false);
            return RunWinVerifyTrust(WtdChoiceFile, filePtr);
        }
        finally
        {
            Marshal.DestroyStructure<WinTrustFileInfo>(filePtr);
            Marshal.FreeHGlobal(filePtr);
        }
    }

    /// <summary>
    /// Catalog-signing fallback for a file with no embedded signature. Returns
    /// null when no catalog contains the file, in which case the caller leaves
    /// the verdict at "unverified".
    /// </summary>
    private static SignatureResult? TryVerifyViaCatalog(string path)
    {
        nint catAdmin = nint.Zero;
        nint catInfoHandle = nint.Zero;
        nint hashBuffer = nint.Zero;
        try
        {
            // When the context call fails, catAdmin stays at zero, so the release calls in finally
            // skip it.
            if (!CryptCATAdminAcquireContext2(out catAdmin, nint.Zero, "SHA256", nint.Zero, 0) &&
                !CryptCATAdminAcquireContext(out catAdmin, nint.Zero, 0))
            {
                return null;
            }

            // Open the image with shared read/write/delete access so we neither
            // block the creating/loading process nor get blocked by it. The
            // resulting handle is reused for the catalog hash calculation and
            // handed to WinVerifyTrust so it never reopens the file.
            using FileStream fileStream = new(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            nint fileHandle = fileStream.SafeFileHandle.DangerousGetHandle();

            uint hashSize = 0;
            // The sizing call reports failure by design when given a null buffer, so only a size
            // of zero counts as real failure.
            if (!CryptCATAdminCalcHashFromFileHandle2(catAdmin, fileHandle, ref hashSize, nint.Zero, 0) && hashSize == 0)
            {
                return null;
            }

            // hashBuffer is freed in finally on every path, including the early returns below.
            hashBuffer = Marshal.AllocHGlobal((int)hashSize);
            if (!CryptCATAdminCalcHashFromFileHandle2(catAdmin, fileHandle, ref hashSize, hashBuffer, 0))
            {
                return null;
            }

            byte[] hashBytes = new byte[hashSize];
            Marshal.Copy(hashBuffer, hashBytes, 0, (int)hashSize);
            // The member tag is the uppercase hex of the hash, for example bytes 0x0A 0xFF give
            // the tag "0AFF".
            string memberTag = Convert.ToHexString(hashBytes);

            // Only the first matching catalog is tried; a later catalog listing the same hash is
            // never consulted.
            catInfoHandle = CryptCATAdminEnumCatalogFromHash(catAdmin, hashBuffer, hashSize, 0, nint.Zero);
            if (catInfoHandle == nint.Zero)
            {
                return null;
            }

            CatalogInfo catalogInfo = new() { cbStruct = (uint)Marshal.SizeOf<CatalogInfo>() };
            if (!CryptCATCatalogInfoFromContext(catInfoHandle, ref catalogInfo, 0))
            {
                return null;
            }

            // fileStream is still in scope here, so the raw handle handed to the engine stays open
            // for the whole verify call.
            int catalogResult = VerifyAsCatalogMember(path, catalogInfo.wszCatalogFile!, memberTag,
                fileHandle, hashBuffer, hashSize, catAdmin);

            // The catalog (not the image) is the signed object here, so report
            // its publisher — that is what the trust level reflects.
            return new SignatureResult(catalogResult == TrustSuccess,
                TryReadPublisher(catalogInfo.wszCatalogFile!));
        }
        catch (Exception)
        {
            return null;
        }
        finally
        {
            if (hashBuffer != nint.Zero) Marshal.FreeHGlobal(hashBuffer);
            // The catalog context must be released through the admin context it came from, so it
            // goes before that context is released.
            if (catInfoHandle != nint.Zero && catAdmin != nint.Zero)
                CryptCATAdminReleaseCatalogContext(catAdmin, catInfoHandle, 0);
            if (catAdmin != nint.Zero) CryptCATAdminReleaseContext(catAdmin, 0);
        }
    }

    /// <summary>
    /// Verifies a catalog member with dwUnionChoice = WTD_CHOICE_CATALOG,
    /// reusing the already-open member-file handle and its precomputed hash.
    /// </summary>
    private static int VerifyAsCatalogMember(
        string memberFilePath,
        string catalogFilePath,
        string memberTag,
        nint memberFileHandle,
        nint hashBuffer,
        uint hashSize,
        nint catalogAdmin)
    {
        WinTrustCatalogInfo catalogInfo = new()
        {
            cbStruct = (uint)Marshal.SizeOf<WinTrustCatalogInfo>(),
            dwCatalogVersion = 0,
            pcwszCatalogFilePath = catalogFilePath,
            pcwszMemberTag = memberTag,
            pcwszMemberFilePath = memberFilePath,
            hMemberFile = memberFileHandle,
            pbCalculatedFileHash = hashBuffer,
            cbCalculatedFileHash = hashSize,
            pcCatalogContext = nint.Zero,
            hCatAdmin = catalogAdmin
        };

        nint catalogPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustCatalogInfo>());
        try
        {
            Marshal.StructureToPtr(catalogInfo, catalogPtr, fDeleteOld: false);
            return RunWinVerifyTrust(WtdChoiceCatalog, catalogPtr);
        }
        finally
        {
            Marshal.DestroyStructure<WinTrustCatalogInfo>(catalogPtr);
            Marshal.FreeHGlobal(catalogPtr);
        }
    }

    /// <summary>
    /// Builds a silent, offline trust request for the given union member,
    /// performs a verify action followed by the mandatory close action that
    /// releases the engine's internal state handle, then returns the HRESULT.
    /// </summary>
    private static int RunWinVerifyTrust(uint unionChoice, nint unionMemberPtr)
    {
        WinTrustData data = new()
        {
            cbStruct = (uint)Marshal.SizeOf<WinTrustData>(),
            pPolicyCallbackData = nint.Zero,
            pSIPClientData = nint.Zero,
            dwUIChoice = WtdUiNone,
            fdwRevocationChecks = WtdRevokeNone,
            dwUnionChoice = unionChoice,
            pUnionMember = unionMemberPtr,
            dwStateAction = WtdStateActionVerify,
            hWVTStateData = nint.Zero,
            pwszURLReference = null,
            dwProvFlags = WtdSaferFlag | WtdCacheOnlyUrlRetrieval,
            dwUIContext = 0,
            pSignatureSettings = nint.Zero
        };

        nint dataPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustData>());
        try
        {
            Marshal.StructureToPtr(data, dataPtr, fDeleteOld: false);
            // Only this first result is returned; the close call's result is thrown away.
            int hr = WinVerifyTrust(NoWindow, WintrustActionGenericVerifyV2, dataPtr);

            // State-Data lifecycle: every verify action must be followed by a
            // close action. Round-trip a copy of the struct out of the native
            // buffer and call again with dwStateAction = WTD_STATEACTION_CLOSE.
            WinTrustData closing = Marshal.PtrToStructure<WinTrustData>(dataPtr);
            closing.dwStateAction = WtdStateActionClose;
            // Passing fDeleteOld as true frees the native strings of the previous copy before they
            // are overwritten, so nothing leaks.
            Marshal.StructureToPtr(closing, dataPtr, fDeleteOld: true);
            _ = WinVerifyTrust(NoWindow, WintrustActionGenericVerifyV2, dataPtr);

            return hr;
        }
        finally
        {
            Marshal.DestroyStructure<WinTrustData>(dataPtr);
            Marshal.FreeHGlobal(dataPtr);
        }
    }

    private static string? TryReadPublisher(string path)
    {
        try
        {
            using X509Certificate2 cert = new(X509Certificate.CreateFromSignedFile(path));
            string? name = cert.GetNameInfo(X509NameType.SimpleName, forIssuer: false);
            return string.IsNullOrWhiteSpace(name) ? null : name;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
