/*
 * Runs WinVerifyTrust with the generic verify action against a file and, when it returns zero,
 * reads the first signer's certificate out of the retained trust state to report its subject,
 * thumbprint and issuer. The public VerifyFile passes the wintrust helper-based extractor, while
 * the internal overload accepts any extractor that takes the state handle. Path checks come first.
 * VerifyTrust then marshals the native structures into unmanaged memory, keeps the state open
 * while the signer is read, and closes it and frees that memory in its finally block. Path errors
 * and signer-read errors are reported as Failed results instead of being thrown.
 */
#nullable enable
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace SimOs.Shared.Security
{
    /// <summary>
    /// Verifies the Authenticode signature chain of a file using the WinTrust API.
    /// Returns the signer's subject/thumbprint on success so the caller can
    /// pin the expected publisher.
    /// </summary>
    public static class AuthenticodeSignatureVerifier
    {
        public static AuthenticodeVerificationResult VerifyFile(string filePath)
        {
            return VerifyFile(filePath, ReadSignerFromTrustState);
        }

        /// <summary>
        /// Performs WinVerifyTrust and retrieves the signer with the caller's extractor
        /// before the WTD_STATEACTION_CLOSE in the same SAFER invocation. The closing
        /// call must remain in the finally block, even when verification succeeds or
        /// policy extraction fails.
        /// </summary>
        internal static AuthenticodeVerificationResult VerifyFile(
            string filePath,
            Func<IntPtr, X509Certificate2?> readSigner)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                return AuthenticodeVerificationResult.Failed("File path is empty.");
            }
            string fullPath;
            try
            {
                fullPath = Path.GetFullPath(filePath);
            }
            catch (Exception ex)
            {
                return AuthenticodeVerificationResult.Failed("Path resolution failed: " + ex.Message);
            }
            // A missing file is refused here, so WinVerifyTrust is reached only for a path that
            // existed at the moment of this check.
            if (!File.Exists(fullPath))
            {
                return AuthenticodeVerificationResult.Failed("File does not exist.");
            }
            return VerifyTrust(fullPath, readSigner);
        }

        private static AuthenticodeVerificationResult VerifyTrust(
            string filePath,
            Func<IntPtr, X509Certificate2?> readSigner)
        {
            // FilePath is marshalled as an LPWStr, so StructureToPtr below allocates a native copy
            // of the string, which DestroyStructure frees in the finally block.
            var fileInfo = new WinTrustFileInfo
            {
                StructSize = (uint)Marshal.SizeOf<WinTrustFileInfo>(),
                FilePath = filePath
            };

            // Requests no UI, no revocation checking, a file choice and the VERIFY state action;
            // that action makes WinVerifyTrust keep its provider state in StateData until a
            // matching CLOSE call. The SAFER flag goes in ProvFlags.
            var data = new WinTrustData
            {
                StructSize = (uint)Marshal.SizeOf<WinTrustData>(),
                UiChoice = WinTrustUiNone,
                RevocationChecks = WinTrustRevokeNone,
                UnionChoice = WinTrustChoiceFile,
                StateAction = WinTrustStateActionVerify,
                ProvFlags = WinTrustSaferFlag
            };

            IntPtr filePtr = IntPtr.Zero;
            IntPtr dataPtr = IntPtr.Zero;
            var actionId = WinTrustActionGenericVerifyV2;
            bool stateOpen = false;
            try
            {
                filePtr = Marshal.AllocCoTaskMem(Marshal.SizeOf<WinTrustFileInfo>());
                Marshal.StructureToPtr(fileInfo, filePtr, fDeleteOld: false);
                data.FileInfo = filePtr;

                dataPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf<WinTrustData>());
                Marshal.StructureToPtr(data, dataPtr, fDeleteOld: false);

                int result = NativeMethods.WinVerifyTrust(
                    IntPtr.Zero, ref actionId, dataPtr);
                // The state is marked open even when verification fails, because a VERIFY call
                // must be paired with a CLOSE call whatever its result; the finally block relies
                // on this flag.
                stateOpen = true;
                // WinVerifyTrust writes the state handle into the unmanaged copy, so the structure
                // is read back and kept in data; this lets the CLOSE call below pass that same
                // handle.
                var returnedData = Marshal.PtrToStructure<WinTrustData>(dataPtr);
                data = returnedData;
                // Any nonzero return ends in Failed, with the code formatted as eight hex digits;
                // for example, -2146762496 prints as 0x800B0100.
                if (result != 0)
                {
                    return AuthenticodeVerificationResult.Failed(
                        $"WinVerifyTrust failed: 0x{result:X8}");
                }
                // The signer is read while the state is still open, before the finally block
                // closes the state that the handle refers to.
                return ReadSigner(readSigner, returnedData.StateData);
            }
            finally
            {
                if (stateOpen)
                {
                    // Rewrites the buffer with the returned fields, StateData included, changing
                    // only the action to CLOSE, so WinVerifyTrust releases the state it opened.
                    data.StateAction = WinTrustStateActionClose;
                    Marshal.StructureToPtr(data, dataPtr, fDeleteOld: true);
                    NativeMethods.WinVerifyTrust(IntPtr.Zero, ref actionId, dataPtr);
                }

                // Each block is released only if its allocation took place, because each pointer
                // stays zero until its AllocCoTaskMem returns.
                if (dataPtr != IntPtr.Zero)
                {
                    Marshal.DestroyStructure<WinTrustData>(dataPtr);
                    Marshal.FreeCoTaskMem(dataPtr);
                }
                if (filePtr != IntPtr.Zero)
                {
                    // For the file info, DestroyStructure releases the native copy of FilePath
                    // before the block itself is freed.
                    Marshal.DestroyStructure<WinTrustFileInfo>(filePtr);
                    Marshal.FreeCoTaskMem(filePtr);
                }
            }
        }

        private static AuthenticodeVerificationResult ReadSigner(
            Func<IntPtr, X509Certificate2?> readSigner,
            IntPtr stateData)
        {
            try
            {
                // The extractor's certificate is disposed when this method returns, after its
                // Subject, Thumbprint and Issuer strings have gone into the result.
                using var cert = readSigner(stateData);
                // A null from the extractor means one of the helper lookups found nothing; it is
                // reported as a failure even though WinVerifyTrust returned zero.
                if (cert is null)
                {
                    return AuthenticodeVerificationResult.Failed(
                        "Could not read signer certificate: the verified signature has no signer.");
                }
                return AuthenticodeVerificationResult.Valid(
                    cert.Subject,
                    cert.Thumbprint,
                    cert.Issuer);
            }
            catch (Exception ex)
            {
                // Exceptions from the extractor, including those from building the certificate,
                // become Failed results instead of escaping.
                return AuthenticodeVerificationResult.Failed(
                    "Could not read signer certificate: " + ex.Message);
            }
        }

        /// <summary>
        /// Walks from the state handle to the provider data, then to signer 0 with no
        /// countersigner, then to certificate 0 of that signer's chain, which is the signing
        /// certificate; a zero pointer at any step yields null.
        /// </summary>
        private static X509Certificate2? ReadSignerFromTrustState(IntPtr stateData)
        {
            IntPtr provData = NativeMethods.WTHelperProvDataFromStateData(stateData);
            if (provData == IntPtr.Zero)
            {
                return null;
            }

            IntPtr signer = NativeMethods.WTHelperGetProvSignerFromChain(
                provData,
                idxSigner: 0,
                fCounterSigner: false,
                idxCounterSigner: 0);
            if (signer == IntPtr.Zero)
            {
                return null;
            }

            IntPtr certificatePointer = NativeMethods.WTHelperGetProvCertFromChain(
                signer,
                idxCert: 0);
            if (certificatePointer == IntPtr.Zero)
            {
                return null;
            }

            // Only the pCert field of the wrapper is used, and the X509Certificate2 is built from
            // that certificate context handle.
            var certificateWrapper = Marshal.PtrToStructure<CryptProviderCert>(certificatePointer);
            if (certificateWrapper.Cert != IntPtr.Zero)
            {
                return new X509Certificate2(certificateWrapper.Cert);
            }

            return null;
        }

        /// <summary>
        /// Field order and types follow WINTRUST_DATA, so Marshal.SizeOf gives the size that
        /// WinVerifyTrust expects in StructSize; the file info pointer sits in the union slot.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustData
        {
            public uint StructSize;
            public IntPtr PolicyCallbackData;
            public IntPtr SipClientData;
            public uint UiChoice;
            public uint RevocationChecks;
            public uint UnionChoice;
            public IntPtr FileInfo;
            public uint StateAction;
            public IntPtr StateData;
            public IntPtr UrlReference;
            public uint ProvFlags;
            public uint UiContext;
            public IntPtr SignatureSettings;
        }

        /// <summary>
        /// Mirrors WINTRUST_FILE_INFO; File and KnownSubject stay zero, so WinVerifyTrust opens the
        /// file by its path.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustFileInfo
        {
            public uint StructSize;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string FilePath;
            public IntPtr File;
            public IntPtr KnownSubject;
        }

        // Mirrors CRYPT_PROVIDER_CERT from wintrust.h: DWORD cbStruct followed by
        // pad to pointer alignment and then PCCERT_CONTEXT pCert.
        [StructLayout(LayoutKind.Sequential)]
        private struct CryptProviderCert
        {
            public uint StructSize;
            public IntPtr Cert;
        }

        private static class NativeMethods
        {
            [DllImport("wintrust.dll", SetLastError = true, ExactSpelling = true)]
            internal static extern int WinVerifyTrust(
                IntPtr hwnd,
                ref Guid pgActionId,
                IntPtr pWVTData);

            [DllImport("wintrust.dll", SetLastError = true, ExactSpelling = true)]
            internal static extern IntPtr WTHelperProvDataFromStateData(IntPtr hStateData);

            [DllImport("wintrust.dll", SetLastError = true, ExactSpelling = true)]
            internal static extern IntPtr WTHelperGetProvSignerFromChain(
                IntPtr pProvData,
                uint idxSigner,
                [MarshalAs(UnmanagedType.Bool)] bool fCounterSigner,
                uint idxCounterSigner);

            [DllImport("wintrust.dll", SetLastError = true, ExactSpelling = true)]
            internal static extern IntPtr WTHelperGetProvCertFromChain(
                IntPtr pSgnr,
                uint idxCert);
        }

        private static readonly Guid WinTrustActionGenericVerifyV2 = new("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");
        /// <summary>
        /// These are the wintrust.h values WTD_UI_NONE, WTD_REVOKE_NONE, WTD_CHOICE_FILE,
        /// WTD_STATEACTION_VERIFY, WTD_STATEACTION_CLOSE and WTD_SAFER_FLAG, in that order.
        /// </summary>
        private const uint WinTrustUiNone = 2;
        private const uint WinTrustRevokeNone = 0;
        private const uint WinTrustChoiceFile = 1;
        private const uint WinTrustStateActionVerify = 1;
        private const uint WinTrustStateActionClose = 2;
        private const uint WinTrustSaferFlag = 0x00000100;
    }
}
