using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using BepInEx;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace PeakPacketReplay.Loader
{
    /// <summary>
    /// Preloader patcher that patches nothing. It only checks, before the plugins load, that the
    /// installed PUN carries the merged runtime stamped for the installed game, and tells the plugin
    /// through the AppDomain.
    /// </summary>
    public static class ReplayLoader
    {
        public const string StatusKey = "PeakPacketReplay.Loader.Status";

        public static IEnumerable<string> TargetDLLs { get; } = Array.Empty<string>();

        public static void Patch(AssemblyDefinition assembly)
        {
        }

        public static void Finish()
        {
            AppDomain.CurrentDomain.SetData(StatusKey, Check(Paths.ManagedPath));
        }

        /// <summary>
        /// The patcher stamps PatchedGameFingerprint's body as "ldstr hash; ret"; any other body
        /// counts as not stamped.
        /// </summary>
        private static string Check(string managed)
        {
            string pun = Path.Combine(managed, "PhotonUnityNetworking.dll");
            string game = Path.Combine(managed, "Assembly-CSharp.dll");
            if (!File.Exists(pun) || !File.Exists(game)) return "找不到游戏程序集。";
            try
            {
                string stamped = "";
                using (var assembly = AssemblyDefinition.ReadAssembly(pun))
                {
                    var entry = assembly.MainModule.GetType("PeakPacketReplay.NativeRuntime.NativeReplayEntry");
                    if (entry == null) return "游戏未安装回放补丁。";
                    var method = entry.Methods.FirstOrDefault(m => m.Name == "PatchedGameFingerprint" && m.HasBody);
                    var body = method?.Body.Instructions;
                    if (body != null && body.Count == 2 && body[0].OpCode == OpCodes.Ldstr && body[1].OpCode == OpCodes.Ret)
                        stamped = (string)body[0].Operand;
                }
                if (stamped.Length == 0) return "回放补丁缺少游戏指纹。";
                return stamped == Hash(game) ? "ready" : "游戏文件与回放补丁不符。";
            }
            catch (Exception ex) when (ex is IOException or BadImageFormatException or UnauthorizedAccessException)
            {
                return "无法读取游戏程序集。";
            }
        }

        private static string Hash(string path)
        {
            using (var stream = File.OpenRead(path))
            using (var sha256 = SHA256.Create())
                return BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }
    }
}
