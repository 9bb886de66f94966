// Members that the sources call and Mono's net48 assemblies lack, added to the same types as C# 14
// extension members so that every call site stays as written.
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;

namespace BasicRemote
{
    internal static class Compat
    {
        extension(Environment)
        {
            public static long TickCount64 => Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000);
            public static int ProcessId => Process.GetCurrentProcess().Id;
        }

        extension(Convert)
        {
            public static string ToHexString(byte[] bytes) => BitConverter.ToString(bytes).Replace("-", "");
        }

        extension(SHA256)
        {
            public static byte[] HashData(Stream source)
            {
                using var sha = SHA256.Create();
                return sha.ComputeHash(source);
            }
        }

        extension(File)
        {
            public static void Move(string from, string to, bool overwrite)
            {
                if (overwrite && File.Exists(to)) File.Delete(to);
                File.Move(from, to);
            }
        }
    }
}

namespace System.Runtime.CompilerServices
{
    internal static class IsExternalInit { }
}
