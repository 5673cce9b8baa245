using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace RendaNia
{
    internal static class SignatureVerifier
    {
        private static readonly Guid GenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        private const uint UiNone = 2;
        private const uint RevokeNone = 0;
        private const uint ChoiceFile = 1;
        private const uint StateActionVerify = 1;
        private const uint StateActionClose = 2;

        public static bool IsTrustedWithThumbprint(string path, string thumbprint)
        {
            using (var signer = GetTrustedSigner(path))
                return signer != null && string.Equals(signer.Thumbprint, thumbprint, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsTrustedAndPublishedBy(string path, string publisher)
        {
            using (var signer = GetTrustedSigner(path))
                return signer != null && signer.GetNameInfo(X509NameType.SimpleName, false) == publisher;
        }

        private static X509Certificate2 GetTrustedSigner(string path)
        {
            try
            {
                if (!IsTrusted(path)) return null;
                using (var signed = X509Certificate.CreateFromSignedFile(path))
                    return new X509Certificate2(signed);
            }
            catch
            {
                return null;
            }
        }

        private static bool IsTrusted(string path)
        {
            var fileInfoSize = Marshal.SizeOf(typeof(WinTrustFileInfo));
            var fileInfo = new WinTrustFileInfo { StructSize = (uint)fileInfoSize, FilePath = path };
            var filePointer = Marshal.AllocHGlobal(fileInfoSize);
            try
            {
                Marshal.StructureToPtr(fileInfo, filePointer, false);
                var data = new WinTrustData
                {
                    StructSize = (uint)Marshal.SizeOf(typeof(WinTrustData)),
                    UiChoice = UiNone,
                    RevocationChecks = RevokeNone,
                    UnionChoice = ChoiceFile,
                    File = filePointer,
                    StateAction = StateActionVerify
                };
                var result = WinVerifyTrust(IntPtr.Zero, GenericVerifyV2, ref data);
                data.StateAction = StateActionClose;
                WinVerifyTrust(IntPtr.Zero, GenericVerifyV2, ref data);
                return result == 0;
            }
            finally
            {
                Marshal.DestroyStructure(filePointer, typeof(WinTrustFileInfo));
                Marshal.FreeHGlobal(filePointer);
            }
        }

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr window, [MarshalAs(UnmanagedType.LPStruct)] Guid action, ref WinTrustData data);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustFileInfo
        {
            public uint StructSize;
            public string FilePath;
            public IntPtr File;
            public IntPtr KnownSubject;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustData
        {
            public uint StructSize;
            public IntPtr PolicyCallbackData;
            public IntPtr SipClientData;
            public uint UiChoice;
            public uint RevocationChecks;
            public uint UnionChoice;
            public IntPtr File;
            public uint StateAction;
            public IntPtr StateData;
            public string UrlReference;
            public uint ProvFlags;
            public uint UiContext;
            public IntPtr SignatureSettings;
        }
    }
}
