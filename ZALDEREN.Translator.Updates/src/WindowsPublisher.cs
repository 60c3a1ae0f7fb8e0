using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ZALDEREN.Translator.Updates;

public static class WindowsPublisher
{
    [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)] struct FileInfo { public uint Size; public string Path; public nint Handle; public nint Subject; }
    [StructLayout(LayoutKind.Sequential)] struct TrustData { public uint Size; public nint Policy,Sip; public uint UI,Revocation,Choice; public nint File; public uint StateAction; public nint State,Url; public uint Provider,Context; public nint Signature; }
    [DllImport("wintrust.dll",CharSet=CharSet.Unicode)] static extern int WinVerifyTrust(nint window,ref Guid action,ref TrustData data);
    // WINTRUST_ACTION_GENERIC_VERIFY_V2, the Authenticode policy.
    static Guid genericVerify=new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
    public static void Verify(string file, string publisher)
    {
        nint info=Marshal.AllocHGlobal(Marshal.SizeOf<FileInfo>());
        try
        {
            Marshal.StructureToPtr(new FileInfo{Size=(uint)Marshal.SizeOf<FileInfo>(),Path=file},info,false);
            // No UI (2), revocation checked along the whole chain (1 with provider flag 0x40), a file
            // choice (1), and a verify action (1) whose state is closed (2) below.
            TrustData data=new(){Size=(uint)Marshal.SizeOf<TrustData>(),UI=2,Revocation=1,Choice=1,File=info,StateAction=1,Provider=0x40};
            int trust=WinVerifyTrust(-1,ref genericVerify,ref data);
            data.StateAction=2;WinVerifyTrust(-1,ref genericVerify,ref data);
            if(trust!=0) throw new InvalidDataException("The update is not signed by a trusted publisher.");
            string subject;
            // The loader that replaces the obsolete call reads no Authenticode signature, so the
            // signer's certificate is still taken from the signed file this way.
#pragma warning disable SYSLIB0057
            try{using X509Certificate signer=X509Certificate.CreateFromSignedFile(file);subject=signer.Subject;}
#pragma warning restore SYSLIB0057
            catch(CryptographicException ex){throw new InvalidDataException("The update signer cannot be read.",ex);}
            if(subject!=publisher) throw new InvalidDataException("The update is signed by another publisher.");
        }
        finally{Marshal.DestroyStructure<FileInfo>(info);Marshal.FreeHGlobal(info);}
    }
}
