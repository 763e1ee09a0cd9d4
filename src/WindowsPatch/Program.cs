/*
 * Command-line patcher that reads the game assemblies listed in PatchBuilder.Targets and the
 * bridge assembly with Mono.Cecil and hands them to PatchBuilder.Transform. It writes the patched
 * copies to an output folder and records hashes of every original and written file in
 * manifest.json. Exit code 0 means success, 2 a wrong argument count, and 1 any failure caught
 * while patching.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using Mono.Cecil;

namespace PeakPacketReplay.WindowsPatch;

public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length != 3)
        {
            Console.Error.WriteLine("用法: PeakPacketReplayWindowsPatch <游戏 Managed 目录> <bridge dll> <输出目录>");
            return 2;
        }
        try
        {
            var gameRoot = Path.GetFullPath(args[0]);
            var bridgePath = Path.GetFullPath(args[1]);
            var output = Path.GetFullPath(args[2]);
            // Per the message, the output may not lie inside the game folder, so writing
            // candidates cannot replace the assemblies just read.
            if (PatchBuilder.Within(output, gameRoot))
                throw new InvalidOperationException("输出目录不能位于游戏目录内: " + output);
            using var resolver = new DefaultAssemblyResolver();
            resolver.AddSearchDirectory(gameRoot);
            resolver.AddSearchDirectory(Path.GetDirectoryName(bridgePath));
            // Dependencies are looked up in the game folder, then the bridge's folder, then the
            // running .NET runtime's folder.
            resolver.AddSearchDirectory(RuntimeEnvironment.GetRuntimeDirectory());
            // InMemory copies each input, so no input file stays open or mapped while writing.
            var parameters = new ReaderParameters { AssemblyResolver = resolver, InMemory = true };
            var originals = PatchBuilder.Targets.Select(name => Path.Combine(gameRoot, name)).ToArray();
            var targets = originals.Select(path => AssemblyDefinition.ReadAssembly(path, parameters)).ToArray();
            var bridge = AssemblyDefinition.ReadAssembly(bridgePath, parameters);
            // Transform receives the first three targets positionally, so the order of
            // PatchBuilder.Targets must match its parameters.
            var manifest = PatchBuilder.Transform(targets[0], targets[1], targets[2], bridge, PatchBuilder.Hash(originals[0]));
            manifest.OriginalGameRoot = gameRoot;
            manifest.BridgeBuildInputSha256 = PatchBuilder.Hash(bridgePath);
            Directory.CreateDirectory(output);
            for (var i = 0; i < targets.Length; i++)
            {
                var candidate = Path.Combine(output, PatchBuilder.Targets[i]);
                // Each candidate is written before its hash is taken, so CandidateSha256 describes
                // the bytes on disk.
                targets[i].Write(candidate);
                manifest.Files.Add(new PatchedFile
                {
                    Name = PatchBuilder.Targets[i],
                    OriginalSha256 = PatchBuilder.Hash(originals[i]),
                    CandidateSha256 = PatchBuilder.Hash(candidate)
                });
            }
            // The manifest is written only after every candidate has been written.
            File.WriteAllText(Path.Combine(output, "manifest.json"),
                JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true }));
            Console.WriteLine($"已合并 {manifest.MergedTypes} 个类型、{manifest.MergedMethods} 个方法，安装 {manifest.Hooks.Count} 个钩子: {output}");
            return 0;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("补丁失败: " + e.Message);
            return 1;
        }
    }
}
