/*
 * Rewrites three already-loaded assemblies in memory with Mono.Cecil so that, while a replay is
 * requested, game and networking code defers to methods of a separate bridge assembly. Transform
 * drives the whole process. It checks assembly identities and installs guards and call-site
 * redirections in the game module that point at bridge types. It then writes fingerprint strings,
 * merges the bridge into the PUN module with CecilBridgeMerger, retargets the game's bridge
 * references to that module, and hooks PUN and peer methods. Nearly every helper first matches the
 * exact IL shape it expects and throws if it differs, then prepends a guard or swaps operands,
 * recording each hook as a text line in the returned PatchManifest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MethodAttributes = Mono.Cecil.MethodAttributes;
using MethodImplAttributes = Mono.Cecil.MethodImplAttributes;

namespace PeakPacketReplay.WindowsPatch
{
    /// <summary>
    /// Holds only constants and two readonly name arrays, so a Transform call works purely on the
    /// definitions passed in and mutates them in place. If any check throws partway through, the
    /// edits made before it remain in those definitions.
    /// </summary>
    public static class PatchBuilder
    {
        /// <summary>
        /// These full names are looked up in the bridge module before the merge. BridgeType is also
        /// looked up again in the PUN module after it, so the merger must keep namespaces and type
        /// names unchanged.
        /// </summary>
        public const string BridgeType = "PeakPacketReplay.NativeRuntime.NativeReplayEntry";
        public const string ResourceContextType =
            "PeakPacketReplay.NativeRuntime.NativeReplayResourceContext";
        public const string AvatarType = "PeakPacketReplay.NativeRuntime.NativeReplayAvatar";
        public const string ObserverType = "PeakPacketReplay.NativeRuntime.NativeReplayObserver";
        /// <summary>
        /// The caller reads all four assemblies and writes game, pun and peer afterwards.
        /// originalGameFingerprint is baked into OriginalGameFingerprint. PatchedGameFingerprint is
        /// first set on the bridge copy, then set again on the merged copy: to diskGameFingerprint,
        /// or to a hash of the game module after every game edit when that argument is null.
        /// </summary>
        public static PatchManifest Transform(
            AssemblyDefinition game,
            AssemblyDefinition pun,
            AssemblyDefinition peer,
            AssemblyDefinition bridge,
            string originalGameFingerprint,
            string? diskGameFingerprint = null)
        {
            // Only simple names are compared; versions, cultures and tokens are not checked here.
            if (game.Name.Name != "Assembly-CSharp" ||
                pun.Name.Name != "PhotonUnityNetworking" ||
                peer.Name.Name != "Photon3Unity3D")
            {
                throw new InvalidDataException("Unexpected native replay target assembly identity.");
            }
            // A strong-named assembly would fail signature verification once its IL changes, so
            // any public key aborts before anything is modified.
            foreach (var assembly in new[] { pun, game, peer })
            {
                if (assembly.Name.HasPublicKey)
                    throw new NotSupportedException("Strong-named target requires an explicitly supported signing path.");
            }
            var manifest = new PatchManifest();
            var entry = bridge.MainModule.GetType(BridgeType) ??
                        throw new InvalidDataException("Native driver entry is missing from bridge input.");
            // This is the bridge's own copy, imported into the game module where needed. After the
            // merge the variable is reassigned to the merged copy for hooks inside the PUN module.
            var isRequested = entry.Methods.Single(m => m.Name == "IsReplayRequested");
            // Each listed method returns early, with a default value if it has one, while a replay
            // is requested. Every overload sharing the name is wrapped. A missing type throws
            // InvalidDataException and a name with no overloads throws MissingMethodException.
            foreach (var (typeName, methodName) in new[]
            {
                ("Peak.Quicksave", "SaveNow"),
                ("Peak.Quicksave", "DestroySaveData"),
                ("Peak.Quicksave", "FinalizeRunSetup"),
                ("AchievementManager", "SetSteamStatInternal"),
                ("AchievementManager", "IncrementSteamStat"),
                ("AchievementManager", "ThrowAchievement"),
                ("SteamRichPresence", "SetState"),
                ("SteamLobbyHandler", "SetLobbyData"),
                ("Peak.Network.SteamLobbyAPI", "TrySetLobbyData")
            })
            {
                var type = game.MainModule.GetType(typeName) ??
                           throw new InvalidDataException("Expected native game type is missing: " + typeName);
                // ToArray takes a snapshot because First can add an extracted method to
                // type.Methods while the loop is running.
                var methods = type.Methods.Where(m => m.Name == methodName).ToArray();
                if (methods.Length == 0) throw new MissingMethodException(typeName, methodName);
                foreach (var method in methods)
                {
                    // The imported reference names the bridge assembly until
                    // RetargetBridgeReferences points it at the merged PUN module.
                    PrefixBlocked(method, game.MainModule.ImportReference(isRequested));
                    manifest.Hooks.Add(method.FullName);
                }
            }
            var runManager = game.MainModule.GetType("RunManager") ??
                             throw new InvalidDataException("RunManager is unavailable.");
            // PrefixHandledInstance passes the RunManager instance to TrySetRunIdentity. When that
            // returns true the original body is skipped; otherwise it runs unchanged. Both targets
            // must be void instance methods or the helper throws.
            var setRunIdentity = game.MainModule.ImportReference(entry.Methods.Single(m => m.Name == "TrySetRunIdentity"));
            foreach (var name in new[] { "GetRunId", "SetRunIdForLobby" })
            {
                var method = runManager.Methods.Single(m => m.Name == name);
                PrefixHandledInstance(method, setRunIdentity);
                manifest.Hooks.Add(method.FullName + " => recorded/local replay RunId, no Steam lobby access");
            }
            var airportRpc = game.MainModule.GetType("AirportCheckInKiosk");
            if (airportRpc == null)
            {
                throw new InvalidDataException("Airport island-load RPC is unavailable.");
            }
            // Single throws if the RPC is missing or overloaded, as do the other Single lookups
            // throughout this method.
            var islandLoadRpc = airportRpc.Methods.Single(m => m.Name == "BeginIslandLoadRPC");
            // During replay the RPC still applies the serialized run settings and ascent, but
            // returns before the scene load that follows them.
            GuardIslandLoadAfterSettings(islandLoadRpc, game.MainModule.ImportReference(isRequested));
            manifest.Hooks.Add(islandLoadRpc.FullName + " => retain original run settings; replay scene driver owns loading");
            var resourceContext = bridge.MainModule.GetType(ResourceContextType) ??
                                  throw new InvalidDataException("Native replay resource context is missing from bridge input.");
            // The null-conditional turns a missing Balloon type into the throw; an absent or
            // duplicated SetColor makes Single throw instead.
            var balloonColor = game.MainModule.GetType("Balloon")?.Methods.Single(m => m.Name == "SetColor") ??
                               throw new InvalidDataException("Original balloon color setter is unavailable.");
            // The hook receives the local Character read inside SetColor, and its result stands in
            // for it. Balloon materials therefore come from whatever character the bridge returns.
            PatchBalloonResourceCharacter(
                balloonColor,
                game.MainModule.ImportReference(resourceContext.Methods.Single(m => m.Name == "ResourceCharacter")));
            manifest.Hooks.Add(balloonColor.FullName + " => original balloon materials from recorded remote Character during replay");
            // These passes edit the game module before the merge, while the bridge types still
            // live in their own assembly. PatchHiddenAvatar runs first, so any body it moves into
            // an extracted method is still visited by the later whole-module passes. Because
            // bodies are moved rather than copied, the cursor and time-scale counts still see each
            // original call site once.
            PatchHiddenAvatar(game.MainModule, bridge.MainModule, manifest);
            PatchReplayCursor(game.MainModule, bridge.MainModule, manifest);
            PatchReplayTimeScale(game.MainModule, bridge.MainModule, manifest);
            PatchNativeSegmentDelay(game.MainModule, bridge.MainModule, manifest);
            PatchCheckpointClock(game.MainModule, bridge.MainModule, manifest);
            PatchCheckpointCoroutines(game.MainModule, bridge.MainModule, manifest);
            PatchCheckpointCollisionIgnores(game.MainModule, bridge.MainModule, manifest);
            PatchNativeDerivedBindings(game.MainModule, bridge.MainModule, manifest);
            PatchDynamicBindingFactories(game.MainModule, bridge.MainModule, manifest);
            // Only the parameterless overload is taken. A missing FogSphere type falls through the
            // null-conditional to the throw.
            var fogSphere = game.MainModule.GetType("FogSphere")?.Methods.Single(
                m => m.Name == "SetSharderVars" && !m.HasParameters) ??
                throw new InvalidDataException("Original fog shader update is missing.");
            // Converts short branches, whose one-byte offsets reach only -128 to 127 bytes, to
            // their long forms before calls are inserted, since the added bytes could push a
            // target out of short range. Every other opcode is left as it is.
            foreach (var instruction in fogSphere.Body.Instructions)
            {
                instruction.OpCode = instruction.OpCode.Code switch
                {
                    Code.Br_S => OpCodes.Br,
                    Code.Brfalse_S => OpCodes.Brfalse,
                    Code.Brtrue_S => OpCodes.Brtrue,
                    Code.Beq_S => OpCodes.Beq,
                    Code.Bge_S => OpCodes.Bge,
                    Code.Bge_Un_S => OpCodes.Bge_Un,
                    Code.Bgt_S => OpCodes.Bgt,
                    Code.Bgt_Un_S => OpCodes.Bgt_Un,
                    Code.Ble_S => OpCodes.Ble,
                    Code.Ble_Un_S => OpCodes.Ble_Un,
                    Code.Blt_S => OpCodes.Blt,
                    Code.Blt_Un_S => OpCodes.Blt_Un,
                    Code.Bne_Un_S => OpCodes.Bne_Un,
                    Code.Leave_S => OpCodes.Leave,
                    _ => instruction.OpCode
                };
            }
            // FogCharacter is inserted after each static read of localCharacter. It takes the
            // loaded value and leaves its own result in its place, so the shader code continues
            // with that result.
            var fogCharacter = bridge.MainModule
                .GetType("PeakPacketReplay.NativeRuntime.NativeCheckpointWorld")!.Methods
                .Single(m => m.Name == "FogCharacter");
            var fogCharacterReads = fogSphere.Body.Instructions.Where(i =>
                i.OpCode == OpCodes.Ldsfld && i.Operand is FieldReference field &&
                field.FullName == "Character Character::localCharacter").ToArray();
            // Zero reads means the expected seam is gone, so the pass aborts instead of silently
            // patching nothing.
            if (fogCharacterReads.Length == 0)
            {
                throw new InvalidDataException("Fog shader local-character boundary changed.");
            }
            foreach (var read in fogCharacterReads)
            {
                // Inserting after the read, not before it, keeps any branch that targets the read
                // landing ahead of the inserted call, so every path passes through it.
                fogSphere.Body.GetILProcessor().InsertAfter(
                    read,
                    Instruction.Create(OpCodes.Call, game.MainModule.ImportReference(fogCharacter)));
            }
            manifest.Hooks.Add("FogSphere.SetSharderVars local character reads => no affliction side effects during checkpoint-only shader restoration");
            // ShouldHoldObservedEnvironment is called with no arguments; PrefixBlocked skips both
            // zone Update methods whenever it returns true.
            var observerHold = game.MainModule.ImportReference(
                bridge.MainModule.GetType(ObserverType)!.Methods
                    .Single(m => m.Name == "ShouldHoldObservedEnvironment"));
            foreach (var zoneType in new[] { "SpecialDayManager", "SpecialDayZone" })
            {
                // Only the parameterless Update of each type is taken; a missing type or a missing
                // method aborts.
                var zoneUpdate = game.MainModule.GetType(zoneType)?.Methods.Single(
                    m => m.Name == "Update" && !m.HasParameters) ??
                    throw new InvalidDataException("Native observed environment update is unavailable: " + zoneType);
                PrefixBlocked(zoneUpdate, observerHold);
                manifest.Hooks.Add(zoneUpdate.FullName + " => hold original zone state while replay has no recorded observer target");
            }
            var inventoryHud = game.MainModule.GetType("GUIManager")?.Methods.Single(
                m => m.Name == "UpdateItems" && !m.HasParameters) ??
                throw new InvalidDataException("Native inventory HUD update is unavailable.");
            // Both UI refreshes are void and parameterless, so blocking them just returns early
            // while a replay is requested.
            PrefixBlocked(inventoryHud, game.MainModule.ImportReference(isRequested));
            manifest.Hooks.Add(inventoryHud.FullName + " => skip hidden inventory HUD during replay only");
            var voicePanel = game.MainModule.GetType("AudioLevels")?.Methods.Single(
                m => m.Name == "UpdateSliders" && !m.HasParameters) ??
                throw new InvalidDataException("Native per-player voice panel refresh is unavailable.");
            PrefixBlocked(voicePanel, game.MainModule.ImportReference(isRequested));
            manifest.Hooks.Add(voicePanel.FullName + " => skip live voice roster UI during replay only");
            var spawnItemInHand = game.MainModule.GetType("SpawnItemInHand") ??
                                  throw new InvalidDataException("Native local starter-item component is unavailable.");
            // The coroutine body lives in a compiler-generated nested class. The
            // IteratorStateMachineAttribute on Start names that class through its single type
            // argument.
            var iteratorAttribute = spawnItemInHand.Methods.Single(m => m.Name == "Start" && !m.HasParameters)
                .CustomAttributes.SingleOrDefault(a =>
                    a.AttributeType.FullName == "System.Runtime.CompilerServices.IteratorStateMachineAttribute");
            // A missing attribute gives a null Count, which also fails the != 1 test and throws.
            if (iteratorAttribute?.ConstructorArguments.Count != 1 ||
                iteratorAttribute.ConstructorArguments[0].Value is not TypeReference starterIteratorType)
            {
                throw new InvalidDataException("Native starter-item coroutine state machine changed.");
            }
            // The nested class is matched by full name against the attribute's type reference and
            // must be unique; its parameterless MoveNext is the method that gets wrapped.
            var starter = (spawnItemInHand.NestedTypes.SingleOrDefault(t => t.FullName == starterIteratorType.FullName) ??
                           throw new InvalidDataException("Native starter-item iterator is unavailable."))
                .Methods.Single(m => m.Name == "MoveNext" && !m.HasParameters);
            // These checks confirm, before blocking, that the iterator still returns bool, reads
            // localCharacter, and calls CharacterItems.SpawnItemInHand.
            if (starter.ReturnType.MetadataType != MetadataType.Boolean || !starter.HasBody ||
                !starter.Body.Instructions.Any(i => i.Operand is FieldReference f &&
                    f.FullName == "Character Character::localCharacter") ||
                !starter.Body.Instructions.Any(i => i.Operand is MethodReference m &&
                    m.DeclaringType.FullName == "CharacterItems" && m.Name == "SpawnItemInHand"))
            {
                throw new InvalidDataException("Native starter-item coroutine no longer matches its local-only role.");
            }
            // PrefixBlocked makes MoveNext return false while a replay is requested, so the
            // coroutine finishes on its first step without spawning anything.
            PrefixBlocked(starter, game.MainModule.ImportReference(isRequested));
            manifest.Hooks.Add(starter.FullName + " => end local starter-item coroutine during replay only");
            // Written into the bridge before the merge so the merged copy carries them. The
            // patched value is overwritten on the merged type once the game module is final.
            SetString(entry, "OriginalGameFingerprint", originalGameFingerprint);
            SetString(entry, "PatchedGameFingerprint", diskGameFingerprint ?? originalGameFingerprint);

            // After Merge, the bridge types exist as copies in the PUN module, and the hooks below
            // reference those copies rather than the bridge assembly.
            var merger = new CecilBridgeMerger(pun.MainModule, bridge.MainModule);
            merger.Merge();
            manifest.MergedTypes = merger.CopiedTypes;
            manifest.MergedMethods = merger.CopiedMethods;
            var merged = pun.MainModule.GetType(BridgeType) ??
                         throw new InvalidOperationException("Native driver was not merged.");
            // Every game-module reference to the bridge assembly is rewritten to PUN's identity.
            // The imports made above then resolve to the merged copies, whose full names are
            // unchanged.
            RetargetBridgeReferences(game.MainModule, bridge.Name.Name, pun.Name);
            // The game module receives no further edits below, so the hash covers its final
            // patched form.
            SetString(merged, "PatchedGameFingerprint", diskGameFingerprint ?? HashAssembly(game));
            // The PUN hooks below live in the same module as these merged methods and use them
            // directly, without ImportReference.
            isRequested = merged.Methods.Single(m => m.Name == "IsReplayRequested");
            var dispatch = merged.Methods.Single(m => m.Name == "TryDispatch");
            var blockInstantiate = merged.Methods.Single(m => m.Name == "ShouldBlockInstantiate");
            var blockRpc = merged.Methods.Single(m => m.Name == "ShouldBlockRpc");
            var photonNetwork = pun.MainModule.GetType("Photon.Pun.PhotonNetwork");
            // Each GameObject returned by NetworkInstantiate is reported to
            // ObservePunInstantiation; the bindings type is read from the merged module.
            ObserveNativeInstantiation(
                photonNetwork, pun.MainModule.GetType("PeakPacketReplay.NativeRuntime.NativeCheckpointBindings")!.Methods
                    .Single(m => m.Name == "ObservePunInstantiation"),
                manifest);
            var master = photonNetwork.Methods.Single(m => m.Name == "get_IsMasterClient" && !m.HasParameters);
            // PrefixBlocked makes the getter return false while a replay is requested.
            PrefixBlocked(master, isRequested);
            manifest.Hooks.Add(master.FullName + " => replay observer never assumes live host simulation duties");
            // The static NetworkingClient field is loaded and handed to TryDispatch in each pump
            // prefix; a true result skips the original Dispatch or LateUpdate.
            var client = photonNetwork.Fields.Single(f => f.Name == "NetworkingClient");
            var handler = pun.MainModule.GetType("Photon.Pun.PhotonHandler");
            foreach (var name in new[] { "Dispatch", "LateUpdate" })
            {
                var method = handler.Methods.Single(m => m.Name == name && !m.HasParameters);
                PrefixPump(method, client, dispatch);
                manifest.Hooks.Add(method.FullName);
            }
            // While a replay is requested, PhotonNetwork.Time returns the merged NetworkTime and
            // ServerTimestamp returns the merged ServerTimestamp instead of the live values.
            PrefixClock(photonNetwork.Methods.Single(m => m.Name == "get_Time"), isRequested, merged.Methods.Single(m => m.Name == "NetworkTime"));
            PrefixClock(photonNetwork.Methods.Single(m => m.Name == "get_ServerTimestamp"), isRequested, merged.Methods.Single(m => m.Name == "ServerTimestamp"));
            manifest.Hooks.Add("PhotonNetwork.Time / ServerTimestamp => historical replay clock");

            // RPC and RaiseEvent are taken at any visibility; the other names only when public.
            // ToArray snapshots the matches because First may add extracted methods to the type.
            foreach (var method in photonNetwork.Methods.Where(m => m.Name == "RPC" || m.Name == "RaiseEvent" ||
                    m.IsPublic && (m.Name == "Instantiate" || m.Name == "InstantiateRoomObject" ||
                                   m.Name == "Destroy" || m.Name.StartsWith("Connect", StringComparison.Ordinal) ||
                                   m.Name.StartsWith("Reconnect", StringComparison.Ordinal) ||
                                   m.Name == "Disconnect" || m.Name == "LeaveRoom" ||
                                   m.Name.StartsWith("Join", StringComparison.Ordinal) || m.Name == "CreateRoom" ||
                                   m.Name == "set_AutomaticallySyncScene" || m.Name == "LoadLevel")).ToArray())
            {
                // Only the exact name Instantiate gets the prefab-aware guard.
                // InstantiateRoomObject and every other match fall to PrefixBlocked and return a
                // default value.
                if (method.Name == "Instantiate") PrefixInstantiate(method, blockInstantiate);
                else if (method.Name == "RPC") PrefixRpc(method, blockRpc);
                else PrefixBlocked(method, isRequested);
                manifest.Hooks.Add(method.FullName);
            }
            // Transport methods with bodies are blocked as well. Importing IsReplayRequested here
            // gives the peer module a reference to the merged PUN module, not to the bridge.
            foreach (var method in (peer.MainModule.GetType("ExitGames.Client.Photon.PhotonPeer") ??
                         throw new InvalidDataException("PhotonPeer type was not found.")).Methods.Where(
                m => m.HasBody && new[]
                {
                    "Connect", "SendOperation", "SendOutgoingCommands",
                    "SendAcksOnly", "DispatchIncomingCommands", "OpCustom"
                }.Contains(m.Name)).ToArray())
            {
                PrefixBlocked(method, peer.MainModule.ImportReference(isRequested));
                manifest.Hooks.Add(method.FullName);
            }
            // The manifest strings double as a checklist: at least one PhotonPeer Connect hook and
            // one SendOutgoingCommands hook must be present, or the result is rejected.
            if (!manifest.Hooks.Any(h => h.Contains("PhotonPeer::Connect")) ||
                !manifest.Hooks.Any(h => h.Contains("SendOutgoingCommands")))
            {
                throw new InvalidDataException("Required transport blocks were not installed.");
            }
            // A remaining reference to the bridge's name in any output module fails the whole
            // transform.
            foreach (var assembly in new[] { game, pun, peer })
                if (assembly.MainModule.AssemblyReferences.Any(r => r.Name == bridge.Name.Name))
                    throw new InvalidDataException("Native candidate retains a build-input assembly dependency.");
            return manifest;
        }
        /// <summary>
        /// Adds observation calls to two object factories: remote rope segments created in
        /// Rope.SetSyncData, and the hand joints created in CharacterItems.AttachItem. Each
        /// factory's IL is matched exactly before any instruction is inserted.
        /// </summary>
        private static void PatchDynamicBindingFactories(ModuleDefinition game, ModuleDefinition bridge, PatchManifest manifest)
        {
            var observers = bridge.GetType("PeakPacketReplay.NativeRuntime.NativeCheckpointBindings");
            var rope = game.GetType("Rope").Methods.Single(
                m => m.FullName == "System.Void Rope::SetSyncData(RopeSyncData)");
            // Requires an instance body with a body, no exception handlers, and exactly one read
            // of remoteSegmentPrefab.
            if (!rope.HasThis || !rope.HasBody || rope.Body.ExceptionHandlers.Count != 0 ||
                rope.Body.Instructions.Count(i => i.OpCode == OpCodes.Ldfld &&
                i.Operand is FieldReference f && f.FullName == "UnityEngine.GameObject Rope::remoteSegmentPrefab") != 1)
                throw new InvalidDataException("Remote rope native factory schema changed.");
            // Single also throws when there are no Instantiate<GameObject> calls or more than one.
            var ropeCreate = rope.Body.Instructions.Single(i => i.Operand is GenericInstanceMethod m &&
                m.Name == "Instantiate" && m.DeclaringType.FullName == "UnityEngine.Object" &&
                m.GenericArguments.Single().FullName == "UnityEngine.GameObject");
            // The matched overload must be Instantiate<T>(T, Vector3, Quaternion, Transform),
            // where the first parameter is the method's own type parameter at position 0.
            if (ropeCreate.OpCode != OpCodes.Call || ropeCreate.Operand is not MethodReference createdSegment ||
                createdSegment.Parameters.Count != 4 || createdSegment.Parameters[0].ParameterType is not GenericParameter {Position: 0} ||
                !createdSegment.Parameters.Skip(1).Select(p => p.ParameterType.FullName).SequenceEqual(
                    new[] { "UnityEngine.Vector3", "UnityEngine.Quaternion", "UnityEngine.Transform" }))
                throw new InvalidDataException("Remote rope native factory signature changed.");
            var observeRopeSegment = observers!.Methods.Single(m => m.Name == "ObserveRemoteRopeSegment");
            VerifyObserver(observeRopeSegment, "UnityEngine.GameObject", "Rope");
            // Widening before insertion keeps branches that cross the new instructions encodable.
            WidenBindingBranches(rope);
            var ropeIl = rope.Body.GetILProcessor();
            var dupRope = Instruction.Create(OpCodes.Dup);
            // After Instantiate the new GameObject is on the stack. dup copies it and ldarg.0 adds
            // the Rope, ObserveRemoteRopeSegment consumes both, and the original GameObject
            // remains for the code that follows.
            ropeIl.InsertAfter(ropeCreate, dupRope);
            var loadRope = Instruction.Create(OpCodes.Ldarg_0);
            ropeIl.InsertAfter(dupRope, loadRope);
            ropeIl.InsertAfter(loadRope, Instruction.Create(OpCodes.Call,
                game.ImportReference(observeRopeSegment)));
            // The inserted sequence holds the result, its copy and this at once, so the limit is
            // raised to at least 3 but never lowered.
            rope.Body.MaxStackSize = Math.Max(3, rope.Body.MaxStackSize);
            manifest.Hooks.Add(rope.FullName + " => exact remote segment factory with record birth generation; native list append/pose updates retained");

            var attach = game.GetType("CharacterItems").Methods.Single(
                m => m.FullName == "System.Void CharacterItems::AttachItem(Item)");
            // AttachItem must be an instance method with a body and no exception handlers, since
            // return sites are rewritten below.
            if (!attach.HasThis || !attach.HasBody || attach.Body.ExceptionHandlers.Count != 0)
                throw new InvalidDataException("Native item attachment lifecycle changed.");
            var jointCreates = attach.Body.Instructions.Where(i => i.Operand is GenericInstanceMethod m &&
                m.Name == "AddComponent" && m.DeclaringType.FullName == "UnityEngine.GameObject" &&
                m.GenericArguments.Single().FullName == "UnityEngine.FixedJoint").ToArray();
            // Exactly two AddComponent<FixedJoint> calls are expected, taken in IL order.
            if (jointCreates.Length != 2) throw new InvalidDataException("Native item hand joint factory count changed.");
            var bodypart = game.GetType("BodypartType");
            // Enum values are read from BodypartType's constants rather than assumed. The first
            // joint must be built on the Hand_R rig and the second on the Hand_L rig.
            foreach (var role in new[] { (Index: 0, Value: Convert.ToInt32(bodypart.Fields.Single(f => f.Name == "Hand_R").Constant)),
                                         (Index: 1, Value: Convert.ToInt32(bodypart.Fields.Single(f => f.Name == "Hand_L").Constant)) })
            {
                var jointCreate = jointCreates[role.Index];
                // Walks back from each AddComponent over get_gameObject, then GetBodypartRig, then
                // the integer constant loaded before it. IntegerConstant returns null for a
                // non-constant, which never equals the role value.
                if (jointCreate.OpCode != OpCodes.Callvirt || jointCreate.Previous.Operand is not MethodReference gameObjectRead ||
                    gameObjectRead.FullName != "UnityEngine.GameObject UnityEngine.Component::get_gameObject()" ||
                    jointCreate.Previous.Previous.Operand is not MethodReference rigLookup ||
                    rigLookup.FullName != "UnityEngine.Rigidbody Character::GetBodypartRig(BodypartType)" ||
                    IntegerConstant(jointCreate.Previous.Previous.Previous) != role.Value)
                    throw new InvalidDataException("Native attachment hand role/target changed.");
            }
            var beginAttach = observers!.Methods.Single(m => m.Name == "ObserveItemAttachBegin");
            VerifyObserver(beginAttach, "CharacterItems", "Item");
            var endAttach = observers.Methods.Single(m => m.Name == "ObserveItemAttachEnd");
            VerifyObserver(endAttach, "CharacterItems", "Item");
            var joint = observers.Methods.Single(m => m.Name == "ObserveItemAttachJoint");
            // The parameter order must match the stack the inserted code builds: joint,
            // CharacterItems, Item, hand index.
            if (!joint.IsPublic || !joint.IsStatic || joint.ReturnType.MetadataType != MetadataType.Void ||
                !joint.Parameters.Select(p => p.ParameterType.FullName).SequenceEqual(new[]
                { "UnityEngine.FixedJoint", "CharacterItems", "Item", "System.Int32" }))
                throw new InvalidDataException("Item joint observer signature changed.");
            WidenBindingBranches(attach);
            var attachIl = attach.Body.GetILProcessor();
            // ObserveItemAttachBegin(this, item) runs before the original first instruction.
            Prepend(attach, new[]
            {
                Instruction.Create(OpCodes.Ldarg_0), Instruction.Create(OpCodes.Ldarg_1),
                Instruction.Create(OpCodes.Call, game.ImportReference(beginAttach))
            });
            // After each AddComponent, the joint is duplicated and passed along with this, the
            // item and the hand index. The anchor advances so the five instructions stay in order.
            // Index 0 is the right-hand joint and 1 the left, as verified above.
            for (var hand = 0; hand < jointCreates.Length; hand++)
            {
                var anchor = jointCreates[hand];
                foreach (var instruction in new[]
                {
                    Instruction.Create(OpCodes.Dup), Instruction.Create(OpCodes.Ldarg_0),
                    Instruction.Create(OpCodes.Ldarg_1), Instruction.Create(OpCodes.Ldc_I4, hand),
                    Instruction.Create(OpCodes.Call, game.ImportReference(joint))
                })
                {
                    attachIl.InsertAfter(anchor, instruction);
                    anchor = instruction;
                }
            }
            // Each ret is rewritten in place into ldarg.0 rather than having code inserted before
            // it, so branches that targeted the ret also run the end observer. ldarg.1, the
            // ObserveItemAttachEnd call and a fresh ret follow. ToArray avoids enumerating the
            // list while it is being modified.
            foreach (var original in attach.Body.Instructions.Where(i => i.OpCode == OpCodes.Ret).ToArray())
            {
                original.OpCode = OpCodes.Ldarg_0;
                original.Operand = null;
                var load = Instruction.Create(OpCodes.Ldarg_1);
                attachIl.InsertAfter(original, load);
                var end = Instruction.Create(OpCodes.Call, game.ImportReference(endAttach));
                attachIl.InsertAfter(load, end);
                attachIl.InsertAfter(end, Instruction.Create(OpCodes.Ret));
            }
            // The joint sequence holds joint, copy, this, item and hand index at once: five slots.
            attach.Body.MaxStackSize = Math.Max(5, attach.Body.MaxStackSize);
            manifest.Hooks.Add(attach.FullName + " => synchronous attachment generation plus original item/right-left hand roles; native joints retained");
        }
        /// <summary>
        /// Returns the value pushed by any ldc.i4 form, or null for any other opcode. For example,
        /// ldc.i4.s with operand 3 gives 3, and ldc.i4.m1 gives -1.
        /// </summary>
        private static int? IntegerConstant(Instruction instruction) => instruction.OpCode.Code switch
        {
            Code.Ldc_I4_M1 => -1, Code.Ldc_I4_0 => 0, Code.Ldc_I4_1 => 1, Code.Ldc_I4_2 => 2,
            Code.Ldc_I4_3 => 3, Code.Ldc_I4_4 => 4, Code.Ldc_I4_5 => 5, Code.Ldc_I4_6 => 6,
            Code.Ldc_I4_7 => 7, Code.Ldc_I4_8 => 8, Code.Ldc_I4 => (int)instruction.Operand,
            Code.Ldc_I4_S => (sbyte)instruction.Operand, _ => null
        };
        /// <summary>
        /// Adds observation calls to three more game sites: BreakableHelper creation in
        /// Breakable.Start, the pooled source returned by SFX_Player.CreateNewSource, and
        /// NoParent.Start ahead of its original body.
        /// </summary>
        private static void PatchNativeDerivedBindings(ModuleDefinition game, ModuleDefinition bridge, PatchManifest manifest)
        {
            var observers = bridge.GetType("PeakPacketReplay.NativeRuntime.NativeCheckpointBindings") ??
                throw new InvalidDataException("Native binding observers are missing.");

            var breakable = game.GetType("Breakable").Methods.Single(
                m => m.Name == "Start" && !m.HasParameters);
            if (!breakable.HasThis || breakable.ReturnType.MetadataType != MetadataType.Void ||
                !breakable.HasBody || breakable.Body.ExceptionHandlers.Count != 0)
                throw new InvalidDataException("Breakable factory lifecycle changed.");
            // The single AddComponent<Peak.BreakableHelper> call is the insertion point; Single
            // throws if it is missing or repeated.
            var create = breakable.Body.Instructions.Single(i => i.Operand is GenericInstanceMethod m &&
                m.DeclaringType.FullName == "UnityEngine.GameObject" && m.Name == "AddComponent" &&
                m.GenericArguments.Count == 1 && m.GenericArguments[0].FullName == "Peak.BreakableHelper");
            // The stfld into BreakableHelper.breakable must still exist somewhere in the body; its
            // position is not checked.
            if (create.OpCode != OpCodes.Callvirt || !breakable.Body.Instructions.Any(i => i.OpCode == OpCodes.Stfld &&
                i.Operand is FieldReference f && f.FullName == "Breakable Peak.BreakableHelper::breakable"))
                throw new InvalidDataException("Breakable helper result/owner assignment changed.");
            var helperBinding = observers.Methods.Single(m => m.Name == "ObserveBreakableHelper");
            VerifyObserver(helperBinding, "Peak.BreakableHelper", "Breakable");
            WidenBindingBranches(breakable);
            var il = breakable.Body.GetILProcessor();
            // Same dup, ldarg.0, call pattern as the rope: ObserveBreakableHelper(helper, this)
            // consumes the copy and leaves the helper for the original code.
            var dupHelper = Instruction.Create(OpCodes.Dup);
            il.InsertAfter(create, dupHelper);
            var loadOwner = Instruction.Create(OpCodes.Ldarg_0);
            il.InsertAfter(dupHelper, loadOwner);
            il.InsertAfter(loadOwner, Instruction.Create(OpCodes.Call, game.ImportReference(helperBinding)));
            breakable.Body.MaxStackSize = Math.Max(3, breakable.Body.MaxStackSize);
            manifest.Hooks.Add(breakable.FullName + " => experimental helper factory provenance; original helper/owner assignment retained");

            var sfxFactory = game.GetType("SFX_Player").Methods.Single(
                m => m.Name == "CreateNewSource" && !m.HasParameters);
            if (!sfxFactory.HasThis || !sfxFactory.HasBody ||
                sfxFactory.ReturnType.FullName != "SFX_Player/SFX_Source" ||
                sfxFactory.Body.ExceptionHandlers.Count != 0)
                throw new InvalidDataException("SFX pool factory lifecycle changed.");
            // Exactly one GameObject instantiation and exactly one List<SFX_Source>.Add must be
            // present.
            if (sfxFactory.Body.Instructions.Count(i => i.Operand is GenericInstanceMethod m &&
                     m.Name == "Instantiate" && m.DeclaringType.FullName == "UnityEngine.Object" &&
                     m.GenericArguments.Single().FullName == "UnityEngine.GameObject") != 1 ||
                sfxFactory.Body.Instructions.Count(i => i.Operand is MethodReference m &&
                     m.Name == "Add" && m.DeclaringType.FullName ==
                     "System.Collections.Generic.List`1<SFX_Player/SFX_Source>") != 1)
                throw new InvalidDataException("SFX pool creation/append recipe changed.");
            var sfxBinding = observers.Methods.Single(m => m.Name == "ObserveSfxSource");
            VerifyObserver(sfxBinding, "SFX_Player/SFX_Source", "SFX_Player");
            WidenBindingBranches(sfxFactory);
            // A single ret is required, so the observer sees the one value the factory returns.
            var exits = sfxFactory.Body.Instructions.Where(i => i.OpCode == OpCodes.Ret).ToArray();
            if (exits.Length != 1)
                throw new InvalidDataException("SFX pool factory return shape changed.");
            il = sfxFactory.Body.GetILProcessor();
            // The ret becomes dup, followed by this, the observer call and a new ret, so the
            // source is observed and still returned. Rewriting in place keeps branches that
            // targeted the ret.
            var slot = exits[0];
            slot.OpCode = OpCodes.Dup;
            slot.Operand = null;
            loadOwner = Instruction.Create(OpCodes.Ldarg_0);
            il.InsertAfter(slot, loadOwner);
            var observeSfx = Instruction.Create(OpCodes.Call, game.ImportReference(sfxBinding));
            il.InsertAfter(loadOwner, observeSfx);
            il.InsertAfter(observeSfx, Instruction.Create(OpCodes.Ret));
            sfxFactory.Body.MaxStackSize = Math.Max(3, sfxFactory.Body.MaxStackSize);
            manifest.Hooks.Add(sfxFactory.FullName + " => experimental source pool slot provenance; exact native factory result retained");

            var noParent = game.GetType("NoParent").Methods.Single(
                m => m.Name == "Start" && !m.HasParameters);
            // Start must contain exactly two method-reference operands, one of them
            // Transform.set_parent, and no exception handlers.
            if (!noParent.HasThis || !noParent.HasBody ||
                noParent.ReturnType.MetadataType != MetadataType.Void ||
                noParent.Body.ExceptionHandlers.Count != 0 ||
                noParent.Body.Instructions.Count(i => i.Operand is MethodReference m &&
                    m.FullName == "System.Void UnityEngine.Transform::set_parent(UnityEngine.Transform)") != 1 ||
                noParent.Body.Instructions.Count(i => i.Operand is MethodReference) != 2)
                throw new InvalidDataException("Native NoParent detach lifecycle changed.");
            var detachObserver = observers.Methods.Single(m => m.Name == "ObserveGuiAudioDetach");
            // Unlike the factory observers checked by VerifyObserver, this observer takes only the
            // NoParent instance.
            if (!detachObserver.IsPublic || !detachObserver.IsStatic ||
                detachObserver.ReturnType.MetadataType != MetadataType.Void ||
                !detachObserver.Parameters.Select(p => p.ParameterType.FullName)
                    .SequenceEqual(new[] { "NoParent" }))
                throw new InvalidDataException("Native GUI audio detach observer signature changed.");
            // ObserveGuiAudioDetach(this) runs before the whole original body, and therefore
            // before the parent is cleared.
            Prepend(noParent, new[]
            {
                Instruction.Create(OpCodes.Ldarg_0),
                Instruction.Create(OpCodes.Call, game.ImportReference(detachObserver))
            });
            manifest.Hooks.Add(noParent.FullName + " => verify original GUI banner field before native audio child detaches; no UI/audio state omitted");
        }
        /// <summary>
        /// Checks that a factory observer is public static void taking (result, owner) in that
        /// order, matching the stack left by dup followed by ldarg.0.
        /// </summary>
        private static void VerifyObserver(MethodDefinition hook, string result, string owner)
        {
            if (!hook.IsPublic || !hook.IsStatic || hook.ReturnType.MetadataType != MetadataType.Void ||
                !hook.Parameters.Select(p => p.ParameterType.FullName).SequenceEqual(new[] { result, owner }))
                throw new InvalidDataException("Native derived factory observer signature changed.");
        }
        /// <summary>
        /// Applies the same short-to-long branch conversion used for the fog shader before code is
        /// inserted into a body. switch already uses 32-bit offsets and is left untouched.
        /// </summary>
        private static void WidenBindingBranches(MethodDefinition method)
        {
            foreach (var instruction in method.Body.Instructions) instruction.OpCode = instruction.OpCode.Code switch
            {
                Code.Br_S => OpCodes.Br,
                Code.Brfalse_S => OpCodes.Brfalse,
                Code.Brtrue_S => OpCodes.Brtrue,
                Code.Beq_S => OpCodes.Beq,
                Code.Bge_S => OpCodes.Bge,
                Code.Bge_Un_S => OpCodes.Bge_Un,
                Code.Bgt_S => OpCodes.Bgt,
                Code.Bgt_Un_S => OpCodes.Bgt_Un,
                Code.Ble_S => OpCodes.Ble,
                Code.Ble_Un_S => OpCodes.Ble_Un,
                Code.Blt_S => OpCodes.Blt,
                Code.Blt_Un_S => OpCodes.Blt_Un,
                Code.Bne_Un_S => OpCodes.Bne_Un,
                Code.Leave_S => OpCodes.Leave,
                _ => instruction.OpCode
            };
        }
        /// <summary>
        /// Every call into UnityEngine.Physics whose name starts with Ignore must sit in one of
        /// three listed GameUtils methods and match that method's expected overload; anything else
        /// aborts. Each accepted call is redirected to the NativeCheckpointPhysics IgnoreCollision
        /// overload with the same parameter count. For example,
        /// IgnoreCollisions(Character,Item,Single) calls the two-collider form, so it gets the
        /// two-parameter wrapper.
        /// </summary>
        private static void PatchCheckpointCollisionIgnores(ModuleDefinition game, ModuleDefinition bridge, PatchManifest manifest)
        {
            var physicsType = bridge.GetType("PeakPacketReplay.NativeRuntime.NativeCheckpointPhysics") ??
                throw new InvalidDataException("Checkpoint collision journal is missing.");
            // Keys are full names of the methods allowed to call a Physics Ignore method; values
            // are the exact overload each must call.
            var wrappers = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["System.Void GameUtils::UpdateCollisionIgnores()"] =
                    "System.Void UnityEngine.Physics::IgnoreCollision(UnityEngine.Collider,UnityEngine.Collider,System.Boolean)",
                ["System.Void GameUtils::IgnoreCollisions(Character,Item,System.Single)"] =
                    "System.Void UnityEngine.Physics::IgnoreCollision(UnityEngine.Collider,UnityEngine.Collider)",
                ["System.Void GameUtils::IgnoreCollisions(UnityEngine.Collider[],UnityEngine.Collider[],System.Single)"] =
                    "System.Void UnityEngine.Physics::IgnoreCollision(UnityEngine.Collider,UnityEngine.Collider)"
            };
            var replaced = new HashSet<string>(StringComparer.Ordinal);
            foreach (var type in CecilBridgeMerger.AllTypes(game.Types))
            foreach (var method in type.Methods.Where(m => m.HasBody))
            foreach (var instruction in method.Body.Instructions)
            {
                if (instruction.Operand is not MethodReference native ||
                    native.DeclaringType.FullName != "UnityEngine.Physics" ||
                    !native.Name.StartsWith("Ignore", StringComparison.Ordinal)) continue;
                // replaced.Add fails on a repeat, so a listed method containing two Ignore calls
                // is rejected as well.
                if (instruction.OpCode != OpCodes.Call || native.HasThis ||
                    !wrappers.TryGetValue(method.FullName, out var expected) ||
                    native.FullName != expected || !replaced.Add(method.FullName))
                    throw new InvalidDataException("Unaudited native collision-ignore write site: " + method.FullName);
                // The wrapper is chosen by parameter count alone, then checked for an identical
                // signature.
                var observer = physicsType.Methods.Single(m => m.Name == "IgnoreCollision" &&
                    m.Parameters.Count == native.Parameters.Count);
                if (!observer.IsPublic || !observer.IsStatic || observer.ReturnType.FullName != native.ReturnType.FullName ||
                    !observer.Parameters.Select(p => p.ParameterType.FullName)
                        .SequenceEqual(native.Parameters.Select(p => p.ParameterType.FullName)))
                    throw new InvalidDataException("Checkpoint collision wrapper signature changed.");
                instruction.Operand = game.ImportReference(observer);
                manifest.Hooks.Add(method.FullName + " => experimental collision-ignore provenance; original native API retained");
            }
            // Each of the three listed methods must have contributed exactly one site.
            if (replaced.Count != wrappers.Count)
                throw new InvalidDataException("Required collision-ignore write sites were not all installed.");
            // IgnoreCollisionHooksVerified must be exactly ldc.i4.0 followed by ret. Its constant
            // is changed to 1, so the bridge copy being merged reports true only after all three
            // sites were redirected.
            var cutover = physicsType.Methods.Single(m => m.Name == "IgnoreCollisionHooksVerified");
            if (!cutover.IsPublic || !cutover.IsStatic || cutover.HasParameters ||
                cutover.ReturnType.MetadataType != MetadataType.Boolean || !cutover.HasBody ||
                cutover.Body.ExceptionHandlers.Count != 0 || cutover.Body.Instructions.Count != 2 ||
                cutover.Body.Instructions[0].OpCode != OpCodes.Ldc_I4_0 ||
                cutover.Body.Instructions[1].OpCode != OpCodes.Ret)
                throw new InvalidDataException("Collision-ignore verification must default to false before native hooks are audited.");
            cutover.Body.Instructions[0].OpCode = OpCodes.Ldc_I4_1;
        }
        /// <summary>
        /// Redirects calls to UnityEngine.Time getters in the game module to same-typed
        /// parameterless methods of NativeCheckpointClock, mapped by the table below. Types whose
        /// outermost declaring type is excluded by CheckpointPlatformType keep the real clock. For
        /// example, call get_unscaledTime becomes call UnscaledTime, while getters not in the
        /// table, such as deltaTime, are left alone.
        /// </summary>
        private static void PatchCheckpointClock(ModuleDefinition game, ModuleDefinition bridge, PatchManifest manifest)
        {
            var clock = bridge.GetType("PeakPacketReplay.NativeRuntime.NativeCheckpointClock") ??
                throw new InvalidDataException("Checkpoint clock bridge is missing.");
            var replacements = new Dictionary<string, string>
            {
                ["get_time"] = "GameTime", ["get_timeAsDouble"] = "GameTimeAsDouble",
                ["get_fixedTime"] = "FixedTime", ["get_fixedTimeAsDouble"] = "FixedTimeAsDouble",
                ["get_unscaledTime"] = "UnscaledTime", ["get_unscaledTimeAsDouble"] = "UnscaledTimeAsDouble",
                ["get_fixedUnscaledTime"] = "FixedUnscaledTime",
                ["get_fixedUnscaledTimeAsDouble"] = "FixedUnscaledTimeAsDouble",
                ["get_realtimeSinceStartup"] = "Realtime", ["get_realtimeSinceStartupAsDouble"] = "RealtimeAsDouble",
                ["get_timeSinceLevelLoad"] = "SceneTime", ["get_timeSinceLevelLoadAsDouble"] = "SceneTimeAsDouble"
            };
            var replaced = 0;
            foreach (var type in CecilBridgeMerger.AllTypes(game.Types).Where(t => !CheckpointPlatformType(t)))
            {
                foreach (var method in type.Methods.Where(m => m.HasBody))
                {
                    foreach (var instruction in method.Body.Instructions)
                    {
                        // Only call is matched; static getters are not reached through callvirt.
                        if (instruction.OpCode != OpCodes.Call ||
                            instruction.Operand is not MethodReference { DeclaringType.FullName: "UnityEngine.Time" } property ||
                            !replacements.TryGetValue(property.Name, out var replacement)) continue;
                        // Single throws if the clock type lacks the mapped name. A differing
                        // return type, such as float against double, also aborts.
                        var observer = clock.Methods.Single(m => m.Name == replacement && !m.HasParameters);
                        if (observer.ReturnType.FullName != property.ReturnType.FullName)
                            throw new InvalidDataException("Checkpoint clock signature changed.");
                        instruction.Operand = game.ImportReference(observer);
                        replaced++;
                    }
                }
            }
            // At least one site must be found; there is no upper bound.
            if (replaced == 0) throw new InvalidDataException("No native checkpoint clock sites were found.");
            manifest.Hooks.Add($"Native Unity time getter sites ({replaced}) => checkpoint offsets; original timing outside replay");
        }

        /// <summary>
        /// Walks up to the outermost declaring type, so compiler-generated classes nested in the
        /// two excluded types are excluded too.
        /// </summary>
        private static bool CheckpointPlatformType(TypeDefinition type)
        {
            while (type.DeclaringType != null) type = type.DeclaringType;
            return type.FullName == "SteamAuthTicketService" || type.FullName == "NetworkConnector";
        }

        /// <summary>
        /// Redirects every MonoBehaviour StartCoroutine, StopCoroutine and StopAllCoroutines call
        /// in the game module to static methods of NativeCheckpointCoroutines. The receiver already
        /// on the stack becomes the observer's first argument, so an instance call turns into a
        /// static call with one extra leading parameter.
        /// </summary>
        private static void PatchCheckpointCoroutines(ModuleDefinition game, ModuleDefinition bridge, PatchManifest manifest)
        {
            var tracker = bridge.GetType("PeakPacketReplay.NativeRuntime.NativeCheckpointCoroutines") ??
                throw new InvalidDataException("Checkpoint coroutine tracker is missing.");
            var replaced = 0;
            foreach (var type in CecilBridgeMerger.AllTypes(game.Types))
            foreach (var method in type.Methods.Where(m => m.HasBody))
            foreach (var instruction in method.Body.Instructions)
            {
                if ((instruction.OpCode != OpCodes.Call && instruction.OpCode != OpCodes.Callvirt) ||
                    instruction.Operand is not MethodReference source ||
                    source.DeclaringType.FullName != "UnityEngine.MonoBehaviour") continue;
                if (source.Name != "StartCoroutine" &&
                    source.Name != "StopCoroutine" &&
                    source.Name != "StopAllCoroutines") continue;
                // An empty string marks an overload with zero or several parameters. Only the four
                // mapped shapes are accepted; any other, such as a string-named overload, throws.
                var overload = source.Parameters.Count == 1 ? source.Parameters[0].ParameterType.FullName : "";
                var name = source.Name == "StartCoroutine" && overload == "System.Collections.IEnumerator" ? "Start" :
                    source.Name == "StopCoroutine" && overload == "UnityEngine.Coroutine" ? "Stop" :
                    source.Name == "StopCoroutine" && overload == "System.Collections.IEnumerator" ? "StopIterator" :
                    source.Name == "StopAllCoroutines" && source.Parameters.Count == 0 ? "StopAll" :
                    throw new InvalidDataException("Untracked native coroutine overload: " + source.FullName);
                var observer = tracker.Methods.Single(m => m.Name == name && m.IsStatic);
                // For example, StartCoroutine(IEnumerator) returning Coroutine requires
                // Start(MonoBehaviour, IEnumerator) returning Coroutine.
                if (!source.HasThis || observer.ReturnType.FullName != source.ReturnType.FullName ||
                    observer.Parameters.Count != source.Parameters.Count + 1 ||
                    observer.Parameters[0].ParameterType.FullName != "UnityEngine.MonoBehaviour" ||
                    !observer.Parameters.Skip(1).Select(p => p.ParameterType.FullName)
                        .SequenceEqual(source.Parameters.Select(p => p.ParameterType.FullName)))
                    throw new InvalidDataException("Checkpoint coroutine signature changed.");
                // callvirt becomes call because the target is now static.
                instruction.OpCode = OpCodes.Call;
                instruction.Operand = game.ImportReference(observer);
                replaced++;
            }
            if (replaced == 0) throw new InvalidDataException("No native coroutine sites were found.");
            manifest.Hooks.Add($"Native coroutine sites ({replaced}) => experimental active-work guard; original scheduling outside experiment");
        }

        /// <summary>
        /// Serializes the assembly in its current in-memory state and hashes those bytes, so the
        /// result reflects every edit made so far.
        /// </summary>
        private static string HashAssembly(AssemblyDefinition assembly)
        {
            using var stream = new MemoryStream();
            assembly.Write(stream);
            stream.Position = 0;
            return HashStream(stream);
        }

        /// <summary>
        /// Rewrites name, version, culture and public-key token on each matching reference, turning
        /// it into a reference to the target assembly.
        /// </summary>
        private static void RetargetBridgeReferences(ModuleDefinition module, string buildName, AssemblyNameDefinition target)
        {
            foreach (var reference in module.AssemblyReferences.Where(r => r.Name == buildName))
            {
                reference.Name = target.Name;
                reference.Version = target.Version;
                reference.Culture = target.Culture;
                reference.PublicKeyToken = target.PublicKeyToken;
            }
        }
        /// <summary>
        /// Routes Cursor.lockState and Cursor.visible setter calls in the game module to the
        /// observer's SetGameCursorLock and SetGameCursorVisible. Each site must be a static call
        /// taking one argument whose type matches the replacement's parameter.
        /// </summary>
        private static void PatchReplayCursor(ModuleDefinition game, ModuleDefinition bridge, PatchManifest manifest)
        {
            var observer = bridge.GetType(ObserverType) ??
                throw new InvalidDataException("Native replay observer is missing from bridge input.");
            var replacements = new Dictionary<string, MethodReference>
            {
                ["set_lockState"] = game.ImportReference(observer.Methods.Single(m =>
                    m.Name == "SetGameCursorLock")),
                ["set_visible"] = game.ImportReference(observer.Methods.Single(m =>
                    m.Name == "SetGameCursorVisible"))
            };
            var locks = 0;
            var visibles = 0;
            foreach (var type in CecilBridgeMerger.AllTypes(game.Types))
            foreach (var method in type.Methods.Where(m => m.HasBody))
            foreach (var instruction in method.Body.Instructions)
            {
                if (instruction.Operand is not MethodReference source ||
                    source.DeclaringType.FullName != "UnityEngine.Cursor" ||
                    !replacements.TryGetValue(source.Name, out var replacement)) continue;
                if (instruction.OpCode != OpCodes.Call || source.HasThis || source.Parameters.Count != 1 ||
                    source.ReturnType.MetadataType != MetadataType.Void || replacement.HasThis ||
                    replacement.Parameters.Count != 1 || replacement.ReturnType.MetadataType != MetadataType.Void ||
                    replacement.Parameters[0].ParameterType.FullName != source.Parameters[0].ParameterType.FullName)
                    throw new InvalidDataException(
                        "Native cursor setter signature changed: " + method.FullName);
                instruction.Operand = replacement;
                if (source.Name == "set_lockState") locks++; else visibles++;
                manifest.Hooks.Add(method.FullName + " => " + replacement.Name + " (replay pointer mode only)");
            }
            // Exactly two lock-state sites and three visibility sites are expected; any other
            // count aborts.
            if (locks != 2 || visibles != 3)
                throw new InvalidDataException("Native cursor call sites changed; review pointer ownership before patching.");
        }
        /// <summary>
        /// Points every Time.timeScale setter call in the game module at the bridge's
        /// SetGameTimeScale, so replay speed and pause decide the value. Exactly five sites must be
        /// found.
        /// </summary>
        private static void PatchReplayTimeScale(ModuleDefinition game, ModuleDefinition bridge, PatchManifest manifest)
        {
            var replacement = game.ImportReference(bridge.GetType(BridgeType)!.Methods.Single(m =>
                m.Name == "SetGameTimeScale"));
            var replaced = 0;
            foreach (var type in CecilBridgeMerger.AllTypes(game.Types))
            foreach (var method in type.Methods.Where(m => m.HasBody))
            foreach (var instruction in method.Body.Instructions)
            {
                if (instruction.Operand is not MethodReference { DeclaringType.FullName: "UnityEngine.Time" } source ||
                    source.Name != "set_timeScale") continue;
                if (instruction.OpCode != OpCodes.Call || source.HasThis || source.Parameters.Count != 1 ||
                    source.Parameters[0].ParameterType.MetadataType != MetadataType.Single ||
                    source.ReturnType.MetadataType != MetadataType.Void)
                    throw new InvalidDataException("Native time-scale setter signature changed: " + method.FullName);
                instruction.Operand = replacement;
                replaced++;
                manifest.Hooks.Add(method.FullName + " => replay speed/pause owns native time scale");
            }
            if (replaced != 5) throw new InvalidDataException("Native time-scale owners changed; review before patching.");
        }
        /// <summary>
        /// Inside MapHandler's nested GoToSegment state machines, finds the one new
        /// WaitForSecondsRealtime(1f) that is stored into an object-typed field, and replaces that
        /// constructor with a call to NativeSegmentDelay. The 1f already on the stack becomes the
        /// call's argument, and its return value is stored into the same field.
        /// </summary>
        private static void PatchNativeSegmentDelay(ModuleDefinition game, ModuleDefinition bridge, PatchManifest manifest)
        {
            var replacement = game.ImportReference(bridge.GetType(BridgeType)!.Methods.Single(m =>
                m.Name == "NativeSegmentDelay"));
            var replaced = 0;
            foreach (var owner in CecilBridgeMerger.AllTypes(game.Types)
                .Where(t => t.FullName.StartsWith("MapHandler/", StringComparison.Ordinal) &&
                            t.Name.Contains("GoToSegment", StringComparison.Ordinal)))
            foreach (var method in owner.Methods.Where(m => m.Name == "MoveNext" && m.HasBody))
            foreach (var instruction in method.Body.Instructions)
            {
                if (instruction.Operand is not MethodReference { DeclaringType.FullName:
                        "UnityEngine.WaitForSecondsRealtime" } wait) continue;
                // The same MoveNext must also call OrbFogHandler.WaitForFogCatchUp and
                // DayNightManager.BlendProfiles, and the argument must be a literal 1. Any
                // WaitForSecondsRealtime reference in these methods that fails a check aborts.
                if (instruction.OpCode != OpCodes.Newobj || wait.Name != ".ctor" ||
                    wait.Parameters.Count != 1 ||
                    wait.Parameters[0].ParameterType.MetadataType != MetadataType.Single ||
                    !(instruction.Previous?.OpCode == OpCodes.Ldc_R4 &&
                      object.Equals(instruction.Previous.Operand, 1f)) ||
                    instruction.Next?.OpCode != OpCodes.Stfld ||
                    instruction.Next.Operand is not FieldReference countdown ||
                    countdown.FieldType.MetadataType != MetadataType.Object ||
                    !method.Body.Instructions.Any(i => i.Operand is MethodReference c &&
                        c.DeclaringType.FullName == "OrbFogHandler" &&
                        c.Name == "WaitForFogCatchUp") ||
                    !method.Body.Instructions.Any(i => i.Operand is MethodReference z &&
                        z.DeclaringType.FullName == "DayNightManager" &&
                        z.Name == "BlendProfiles"))
                    throw new InvalidDataException("Native segment reveal delay changed; review its coroutine boundary.");
                // newobj becomes call because the replacement is a static method taking the same
                // single float.
                instruction.OpCode = OpCodes.Call;
                instruction.Operand = replacement;
                replaced++;
                manifest.Hooks.Add(method.FullName + " => original segment reveal delay follows replay time");
            }
            // Exactly one such site must exist across all matching state machines.
            if (replaced != 1) throw new InvalidDataException("Expected exactly one audited segment reveal delay.");
        }
        /// <summary>
        /// Replaces the named method's body with one that returns the given string constant; the
        /// method must exist exactly once by name.
        /// </summary>
        private static void SetString(TypeDefinition type, string methodName, string value)
        {
            var method = type.Methods.Single(m => m.Name == methodName);
            // A fresh MethodBody drops the previous locals, handlers and instructions.
            method.Body = new MethodBody(method);
            method.Body.Instructions.Add(Instruction.Create(OpCodes.Ldstr, value));
            method.Body.Instructions.Add(Instruction.Create(OpCodes.Ret));
        }
        /// <summary>
        /// Returns the instruction a prefix guard branches to in order to run the original body.
        /// Methods without a body, with generic parameters, or with out parameters are rejected.
        /// When the first instruction opens a try block or handler, the body is first moved into an
        /// extracted method, so the returned instruction belongs to a forwarding stub outside every
        /// protected region.
        /// </summary>
        private static Instruction First(MethodDefinition method)
        {
            if (!method.HasBody || method.HasGenericParameters || method.Parameters.Any(p => p.IsOut))
                throw new NotSupportedException("Unsupported hook signature: " + method.FullName);
            var first = method.Body.Instructions[0];
            if (method.Body.ExceptionHandlers.Any(h => h.TryStart == first || h.HandlerStart == first))
            {
                ExtractExceptionBody(method);
                first = method.Body.Instructions[0];
            }
            return first;
        }
        /// <summary>
        /// Moves the method's whole body into a new private method and leaves the original as a
        /// stub that forwards this and every argument, then returns the result. Appending the
        /// metadata token gives each overload a distinct copy name. Synchronized is cleared only on
        /// the copy; the stub keeps it.
        /// </summary>
        private static void ExtractExceptionBody(MethodDefinition method)
        {
            var original = method.Body;
            var extracted = new MethodDefinition(
                "__PeakNativeOriginal_" + method.Name + "_" +
                    method.MetadataToken.ToUInt32(),
                MethodAttributes.Private | MethodAttributes.HideBySig |
                    (method.IsStatic ? MethodAttributes.Static : 0),
                method.ReturnType)
            {
                ImplAttributes = method.ImplAttributes & ~MethodImplAttributes.Synchronized
            };
            // Parameters are recreated with the same names, attributes and types, so the stub can
            // pass each argument by position.
            foreach (var parameter in method.Parameters)
                extracted.Parameters.Add(new ParameterDefinition(parameter.Name, parameter.Attributes,
                    parameter.ParameterType));
            method.DeclaringType.Methods.Add(extracted);
            // InitLocals and MaxStackSize carry over so the copied body keeps the same locals
            // behaviour and stack limit.
            extracted.Body = new MethodBody(extracted)
            {
                InitLocals = original.InitLocals,
                MaxStackSize = original.MaxStackSize
            };
            // Locals are recreated in the same order and mapped, so copied ldloc and stloc
            // operands point at the copy's variables.
            var variables = new Dictionary<VariableDefinition, VariableDefinition>();
            foreach (var variable in original.Variables)
            {
                var copy = new VariableDefinition(variable.VariableType);
                extracted.Body.Variables.Add(copy);
                variables.Add(variable, copy);
            }
            var instructions = new Dictionary<Instruction, Instruction>();
            // All copies are created first so that, in the second pass, branch and switch operands
            // can point at copies of targets that lie later in the body.
            foreach (var instruction in original.Instructions)
            {
                var copy = Instruction.Create(OpCodes.Nop);
                copy.OpCode = instruction.OpCode;
                extracted.Body.Instructions.Add(copy);
                instructions.Add(instruction, copy);
            }
            foreach (var instruction in original.Instructions)
            {
                var copy = instructions[instruction];
                // Instruction targets, switch tables and locals map to their copies. Parameters
                // map by index, with a negative index, the this parameter, mapping to the copy's
                // this. Method, field, type and constant operands are shared unchanged.
                copy.Operand = instruction.Operand switch
                {
                    Instruction target => instructions[target],
                    Instruction[] targets => targets.Select(target => instructions[target]).ToArray(),
                    VariableDefinition variable => variables[variable],
                    ParameterDefinition parameter => parameter.Index < 0
                        ? extracted.Body.ThisParameter
                        : extracted.Parameters[parameter.Index],
                    _ => instruction.Operand
                };
            }
            // Optional boundaries, such as a null FilterStart or an end at the close of the body,
            // stay null.
            Instruction? Map(Instruction? value) => value == null ? null : instructions[value];
            foreach (var handler in original.ExceptionHandlers)
                extracted.Body.ExceptionHandlers.Add(new ExceptionHandler(handler.HandlerType)
                {
                    CatchType = handler.CatchType,
                    TryStart = Map(handler.TryStart), TryEnd = Map(handler.TryEnd),
                    HandlerStart = Map(handler.HandlerStart), HandlerEnd = Map(handler.HandlerEnd),
                    FilterStart = Map(handler.FilterStart)
                });
            // The stub loads this for an instance method, then each parameter, calls the copy, and
            // returns its value; void methods return nothing.
            method.Body = new MethodBody(method);
            if (method.HasThis) method.Body.Instructions.Add(Instruction.Create(OpCodes.Ldarg_0));
            foreach (var parameter in method.Parameters)
                method.Body.Instructions.Add(Instruction.Create(OpCodes.Ldarg, parameter));
            method.Body.Instructions.Add(Instruction.Create(OpCodes.Call, extracted));
            method.Body.Instructions.Add(Instruction.Create(OpCodes.Ret));
        }
        /// <summary>
        /// Inserts the given instructions before the current first one, keeping their order.
        /// Existing branches that target the old first instruction keep targeting it, so jumps
        /// inside the original body never re-run the prefix. The stack limit is raised to at least
        /// 2.
        /// </summary>
        private static void Prepend(MethodDefinition method, IEnumerable<Instruction> instructions)
        {
            var first = method.Body.Instructions[0];
            var il = method.Body.GetILProcessor();
            foreach (var instruction in instructions) il.InsertBefore(first, instruction);
            method.Body.MaxStackSize = Math.Max(method.Body.MaxStackSize, 2);
        }
        /// <summary>
        /// Prefix: load the client field and call hook(client). false falls through to the original
        /// body; true returns at once.
        /// </summary>
        private static void PrefixPump(MethodDefinition method, FieldReference client, MethodReference hook)
        {
            var original = First(method);
            Prepend(method, new[]
            {
                Instruction.Create(OpCodes.Ldsfld, client), Instruction.Create(OpCodes.Call, hook),
                Instruction.Create(OpCodes.Brfalse, original), Instruction.Create(OpCodes.Ret)
            });
        }
        /// <summary>
        /// Prefix: call enabled. false runs the original getter; true returns the value of clock()
        /// instead.
        /// </summary>
        private static void PrefixClock(MethodDefinition method, MethodReference enabled, MethodReference clock)
        {
            var original = First(method);
            Prepend(method, new[]
            {
                Instruction.Create(OpCodes.Call, enabled), Instruction.Create(OpCodes.Brfalse, original),
                Instruction.Create(OpCodes.Call, clock), Instruction.Create(OpCodes.Ret)
            });
        }
        /// <summary>
        /// Prefix: call hook(this). true returns at once; false runs the original. Only void
        /// instance methods are accepted because the early ret pushes no value.
        /// </summary>
        private static void PrefixHandledInstance(MethodDefinition method, MethodReference hook)
        {
            if (method.IsStatic || method.ReturnType.MetadataType != MetadataType.Void)
                throw new NotSupportedException("Unsupported local identity hook.");
            var original = First(method);
            Prepend(method, new[]
            {
                Instruction.Create(OpCodes.Ldarg_0), Instruction.Create(OpCodes.Call, hook),
                Instruction.Create(OpCodes.Brfalse, original), Instruction.Create(OpCodes.Ret)
            });
        }
        /// <summary>
        /// Each name must exist in the game module. Its parameterless void Update, FixedUpdate and
        /// LateUpdate methods get the suppression prefix; a type with none of them adds nothing.
        /// </summary>
        public static readonly string[] AvatarBehaviourTypes =
        {
            "Character", "Player", "CharacterMovement", "CharacterRagdoll", "CharacterAfflictions",
            "CharacterItems", "CharacterAnimations", "CharacterBalloons", "CharacterCustomization",
            "CharacterInteractible", "PointPinger", "CharacterStats", "CharacterSyncer", "CharacterBackpackHandler",
            "CharacterCarrying", "CharacterClimbing", "CharacterGrabbing", "CharacterRopeHandling",
            "CharacterVineClimbing", "CharacterVoiceHandler", "CharacterHeatEmission"
        };
        /// <summary>
        /// File names of the three assemblies whose simple names Transform requires.
        /// </summary>
        internal static readonly string[] Targets =
        {
            "Assembly-CSharp.dll", "PhotonUnityNetworking.dll", "Photon3Unity3D.dll"
        };
        /// <summary>
        /// Installs guards that keep the hidden replay avatar from acting: per-frame methods on
        /// avatar types, affliction and status intake, participant lists, local voice registration,
        /// map settlement, and repeated run start. ShouldSuppressBehaviour receives the instance,
        /// while IsEnabled is called with no arguments.
        /// </summary>
        private static void PatchHiddenAvatar(ModuleDefinition game, ModuleDefinition bridge, PatchManifest manifest)
        {
            var avatar = bridge.GetType(AvatarType) ??
                throw new InvalidDataException("Hidden replay avatar adapter is missing from bridge input.");
            var shouldSuppress = game.ImportReference(avatar.Methods.Single(m => m.Name == "ShouldSuppressBehaviour"));
            foreach (var typeName in AvatarBehaviourTypes)
                foreach (var method in (game.GetType(typeName) ?? throw new InvalidDataException(
                    "Expected native avatar type is missing: " + typeName)).Methods.Where(m =>
                    m.Name is "Update" or "FixedUpdate" or "LateUpdate"))
                {
                    // Any Update-named method that is static, takes parameters, or returns a value
                    // aborts instead of being wrapped.
                    if (method.IsStatic || method.HasParameters || method.ReturnType.MetadataType != MetadataType.Void)
                        throw new NotSupportedException("Unsupported native avatar tick: " + method.FullName);
                    PrefixHandledInstance(method, shouldSuppress);
                    manifest.Hooks.Add(method.FullName + " => suppress hidden replay avatar only");
                }
            var afflictions = game.GetType("CharacterAfflictions");
            foreach (var name in new[] { "AddAffliction", "AddStatus" })
            {
                var methods = afflictions.Methods.Where(m => m.Name == name).ToArray();
                if (methods.Length == 0) throw new MissingMethodException(afflictions.FullName, name);
                foreach (var method in methods)
                {
                    // passInstance loads this first, so ShouldSuppressBehaviour decides per
                    // character; when it returns true the call returns a default value.
                    PrefixBlocked(method, shouldSuppress, passInstance: true);
                    manifest.Hooks.Add(method.FullName + " => ignore external status effects on hidden replay avatar only");
                }
            }
            var playerHandler = game.GetType("PlayerHandler") ??
                                throw new InvalidDataException("Original player lookup is unavailable.");
            foreach (var pair in new[]
                     {
                         (source: "GetAllPlayerCharacters", hook: "FilterCharacters"),
                         (source: "GetAllPlayers", hook: "FilterPlayers")
                     })
            {
                var method = playerHandler.Methods.Single(m => m.Name == pair.source && !m.HasParameters);
                // Every return in the two lookups passes its value through the matching filter, so
                // callers receive the filtered collection.
                FilterReturn(method, game.ImportReference(avatar.Methods.Single(m => m.Name == pair.hook)));
                manifest.Hooks.Add(method.FullName + " => exclude hidden replay avatar from participant enumeration");
            }
            var localVoice = game.GetType("VoiceClientHandler")?.Methods.Single(m => m.Name == "LocalPlayerAssigned") ??
                             throw new InvalidDataException("Native local voice registration is unavailable.");
            PrefixBlocked(localVoice, game.ImportReference(avatar.Methods.Single(m => m.Name == "IsEnabled")));
            manifest.Hooks.Add(localVoice.FullName + " => no local voice registration during hidden-avatar replay");
            var mapUpdate = game.GetType("MapHandler")?.Methods.Single(m => m.Name == "Update" && !m.HasParameters) ??
                throw new InvalidDataException("Native map update is unavailable.");
            GuardMapSettlement(mapUpdate, game.ImportReference(avatar.Methods.Single(m => m.Name == "IsEnabled")));
            manifest.Hooks.Add(mapUpdate.FullName + " => retain world initialization; hidden avatar does not decide local run settlement");
            var runManager = game.GetType("RunManager") ?? throw new InvalidDataException("Native run manager is unavailable.");
            var runStarter = runManager.Methods.Single(m => m.Name == "StartRun" && !m.HasParameters);
            var runStarted = runManager.Fields.SingleOrDefault(f => f.Name == "runStarted" && !f.IsStatic &&
                f.FieldType.MetadataType == MetadataType.Boolean) ??
                throw new InvalidDataException("Native run-started state is unavailable.");
            GuardRepeatedRunStart(runStarter, runStarted,
                game.ImportReference(avatar.Methods.Single(m => m.Name == "IsEnabled")));
            manifest.Hooks.Add(runStarter.FullName + " => initialize once during hidden-avatar replay");
        }
        /// <summary>
        /// Requires that the original stores true into runStarted somewhere. While enabled returns
        /// false, the original always runs; while it returns true, the original runs only if
        /// runStarted is false. For example, during replay the first StartRun sees false, runs, and
        /// sets the field; a second call sees true and returns at once.
        /// </summary>
        private static void GuardRepeatedRunStart(MethodDefinition method, FieldDefinition started, MethodReference enabled)
        {
            if (method.IsStatic || method.ReturnType.MetadataType != MetadataType.Void || !method.HasBody ||
                !method.Body.Instructions.Any(i => i.OpCode == OpCodes.Stfld && i.Operand is FieldReference f &&
                    f.FullName == started.FullName && i.Previous?.OpCode == OpCodes.Ldc_I4_1))
                throw new InvalidDataException("Native run initialization changed; review its started-state boundary.");
            var original = First(method);
            Prepend(method, new[]
            {
                Instruction.Create(OpCodes.Call, enabled),
                Instruction.Create(OpCodes.Brfalse, original),
                Instruction.Create(OpCodes.Ldarg_0),
                Instruction.Create(OpCodes.Ldfld, started),
                Instruction.Create(OpCodes.Brfalse, original),
                Instruction.Create(OpCodes.Ret)
            });
        }
        /// <summary>
        /// Splits MapHandler.Update at its single GetAllPlayers call. World initialization before
        /// that point always runs; while enabled returns true the method returns there, so the
        /// settlement code after it is skipped.
        /// </summary>
        private static void GuardMapSettlement(MethodDefinition method, MethodReference enabled)
        {
            if (!method.HasBody || method.ReturnType.MetadataType != MetadataType.Void || method.Body.ExceptionHandlers.Count != 0)
                throw new NotSupportedException("Unsupported native map settlement boundary.");
            var instructions = method.Body.Instructions;
            var collect = instructions.SingleOrDefault(i => i.OpCode == OpCodes.Call && i.Operand is MethodReference m &&
                m.DeclaringType.FullName == "PlayerHandler" && m.Name == "GetAllPlayers") ??
                throw new InvalidDataException("Native map participant settlement boundary is unavailable.");
            var boundary = instructions.IndexOf(collect);
            // Pins the boundary: ldc.i4.0 then stloc.0 directly before the call,
            // hasSpawnedInitialSpawners stored earlier, and localCharacter used later. No branch
            // in earlier code may jump past the boundary, since such a jump would reach the
            // skipped region.
            if (collect.Previous?.OpCode != OpCodes.Stloc_0 || collect.Previous.Previous?.OpCode != OpCodes.Ldc_I4_0 ||
                !instructions.Take(boundary).Any(i => i.OpCode == OpCodes.Stfld &&
                    i.Operand is FieldReference f && f.Name == "hasSpawnedInitialSpawners") ||
                !instructions.Skip(boundary).Any(i => i.Operand is FieldReference f && f.FullName == "Character Character::localCharacter") ||
                instructions.Take(boundary).Any(i => i.Operand is Instruction target &&
                    instructions.IndexOf(target) > boundary || (i.Operand is Instruction[] targets &&
                    targets.Any(target => instructions.IndexOf(target) > boundary))))
                throw new InvalidDataException("Native map settlement boundary changed; review world initialization before patching.");
            // The existing call instruction becomes the guard: its operand is switched to enabled,
            // so branches that targeted it now reach the check first. brfalse then jumps to a
            // fresh GetAllPlayers call when disabled, and ret ends the method when enabled. After
            // the fresh call, the stack is as it was before.
            var originalCollect = Instruction.Create(OpCodes.Call, (MethodReference)collect.Operand);
            collect.Operand = enabled;
            var il = method.Body.GetILProcessor();
            var skip = Instruction.Create(OpCodes.Brfalse, originalCollect);
            var ret = Instruction.Create(OpCodes.Ret);
            il.InsertAfter(collect, skip);
            il.InsertAfter(skip, ret);
            il.InsertAfter(ret, originalCollect);
        }
        /// <summary>
        /// Turns every ret into a call to hook followed by a new ret, so the value being returned
        /// passes through the hook. Rewriting the ret in place keeps branches that targeted it. The
        /// hook must take and return exactly the method's return type.
        /// </summary>
        private static void FilterReturn(MethodDefinition method, MethodReference hook)
        {
            if (!method.HasBody || hook.Parameters.Count != 1 ||
                hook.Parameters[0].ParameterType.FullName != method.ReturnType.FullName ||
                hook.ReturnType.FullName != method.ReturnType.FullName)
                throw new NotSupportedException("Unsupported participant enumeration filter: " + method.FullName);
            var il = method.Body.GetILProcessor();
            var exits = method.Body.Instructions.Where(i => i.OpCode == OpCodes.Ret).ToArray();
            if (exits.Length == 0) throw new InvalidDataException("Participant enumeration has no return: " + method.FullName);
            foreach (var exit in exits)
            {
                exit.OpCode = OpCodes.Call;
                exit.Operand = hook;
                il.InsertAfter(exit, Instruction.Create(OpCodes.Ret));
            }
            method.Body.MaxStackSize = Math.Max(method.Body.MaxStackSize, 1);
        }
        /// <summary>
        /// Makes every return of NetworkInstantiate(InstantiateParameters, bool, bool) report the
        /// created root object, along with the parameters' prefabName, objLevelPrefix and viewIDs
        /// and the third argument. At each return the stack holds result, copy, name, prefix, ids
        /// and flag: six slots, hence the limit of 6.
        /// </summary>
        private static void ObserveNativeInstantiation(TypeDefinition photonNetwork, MethodReference hook, PatchManifest manifest)
        {
            var original = photonNetwork.Methods.Single(m => m.Name == "NetworkInstantiate" &&
                m.Parameters.Count == 3 && m.Parameters[0].ParameterType.FullName == "Photon.Pun.InstantiateParameters");
            if (!original.IsStatic || !original.HasBody || original.ReturnType.FullName != "UnityEngine.GameObject" ||
                original.Parameters[1].ParameterType.MetadataType != MetadataType.Boolean ||
                original.Parameters[2].ParameterType.MetadataType != MetadataType.Boolean ||
                hook.HasThis || hook.ReturnType.MetadataType != MetadataType.Void ||
                !hook.Parameters.Select(p => p.ParameterType.FullName).SequenceEqual(new[]
                {
                    "UnityEngine.GameObject", "System.String", "System.Int32", "System.Int32[]", "System.Boolean"
                }))
                throw new InvalidDataException("Native instantiation observation signature changed.");
            // Resolve loads the parameter type's definition so its three fields can be checked by
            // name, staticness and type.
            var context = original.Parameters[0].ParameterType.Resolve();
            var fields = new[] { "prefabName", "objLevelPrefix", "viewIDs" }
                .Select(n => context.Fields.Single(f => f.Name == n)).ToArray();
            if (fields.Any(f => f.IsStatic) ||
                !fields.Select(f => f.FieldType.FullName).SequenceEqual(new[]
                { "System.String", "System.Byte", "System.Int32[]" }))
                throw new InvalidDataException("Native instantiation context schema changed.");
            // Applies the same branch widening as elsewhere, since each ret grows by several
            // instructions.
            foreach (var instruction in original.Body.Instructions) instruction.OpCode = instruction.OpCode.Code switch
            {
                Code.Br_S => OpCodes.Br, Code.Brfalse_S => OpCodes.Brfalse, Code.Brtrue_S => OpCodes.Brtrue,
                Code.Beq_S => OpCodes.Beq, Code.Bge_S => OpCodes.Bge, Code.Bge_Un_S => OpCodes.Bge_Un,
                Code.Bgt_S => OpCodes.Bgt, Code.Bgt_Un_S => OpCodes.Bgt_Un, Code.Ble_S => OpCodes.Ble,
                Code.Ble_Un_S => OpCodes.Ble_Un, Code.Blt_S => OpCodes.Blt, Code.Blt_Un_S => OpCodes.Blt_Un,
                Code.Bne_Un_S => OpCodes.Bne_Un, Code.Leave_S => OpCodes.Leave, _ => instruction.OpCode
            };
            var exits = original.Body.Instructions.Where(i => i.OpCode == OpCodes.Ret).ToArray();
            if (exits.Length == 0) throw new InvalidDataException("Native instantiation has no factory return.");
            var il = original.Body.GetILProcessor();
            foreach (var exit in exits)
            {
                exit.OpCode = OpCodes.Dup;
                exit.Operand = null;
                var anchor = exit;
                foreach (var field in fields)
                {
                    // A value-type context is read through its address with ldarga; a reference
                    // type is loaded directly. The byte prefix is widened to int32 on the
                    // evaluation stack, which matches the hook's Int32 parameter.
                    var load = Instruction.Create(context.IsValueType ? OpCodes.Ldarga : OpCodes.Ldarg,
                        original.Parameters[0]);
                    il.InsertAfter(anchor, load);
                    anchor = load;
                    var read = Instruction.Create(OpCodes.Ldfld, field);
                    il.InsertAfter(anchor, read);
                    anchor = read;
                }
                var position = Instruction.Create(OpCodes.Ldarg, original.Parameters[2]);
                il.InsertAfter(anchor, position);
                var observe = Instruction.Create(OpCodes.Call, hook);
                il.InsertAfter(position, observe);
                il.InsertAfter(observe, Instruction.Create(OpCodes.Ret));
            }
            original.Body.MaxStackSize = Math.Max(original.Body.MaxStackSize, 6);
            manifest.Hooks.Add(original.FullName + " => experimental provenance observer receives exact native prefab root; native result retained");
        }
        /// <summary>
        /// Lets BeginIslandLoadRPC(string, int, byte[]) apply the run settings, then return before
        /// the load that follows whenever enabled returns true.
        /// </summary>
        private static void GuardIslandLoadAfterSettings(MethodDefinition method, MethodReference enabled)
        {
            if (!method.HasBody || method.IsStatic || method.ReturnType.MetadataType != MetadataType.Void ||
                !method.Parameters.Select(p => p.ParameterType.FullName).SequenceEqual(new[]
                {
                    "System.String", "System.Int32", "System.Byte[]"
                }) || method.Body.ExceptionHandlers.Count != 0)
                throw new NotSupportedException("Unsupported island-load RPC signature.");
            var instructions = method.Body.Instructions;
            var applySettings = instructions.SingleOrDefault(i => i.OpCode == OpCodes.Call &&
                i.Operand is MethodReference m &&
                m.FullName == "System.Void GameUtils::ApplySerializedRunSettings(System.Byte[])") ??
                throw new InvalidDataException("Island-load RPC run settings boundary is unavailable.");
            // The non-nop instructions up to and including ApplySerializedRunSettings must match
            // this list exactly, compared as opcode name plus the operand's text. ldarg.2 is the
            // Int32 ascent argument and ldarg.3 the byte array, because ldarg.0 is this.
            var expectedPrefix = new[]
            {
                "call System.Void MenuWindow::CloseAllWindows()",
                "newobj System.Void SceneSwitchingStatus::.ctor()",
                "call System.Void GameHandler::AddStatus<SceneSwitchingStatus>(GameStatus)",
                "ldarg.2",
                "call System.Void Ascents::set_currentAscent(System.Int32)",
                "ldarg.3",
                "call System.Void GameUtils::ApplySerializedRunSettings(System.Byte[])"
            };
            var boundaryPrefix = instructions.Take(instructions.IndexOf(applySettings) + 1)
                .Where(i => i.OpCode != OpCodes.Nop)
                .Select(i => i.OpCode.Name + (i.Operand is null ? "" : " " + i.Operand)).ToArray();
            var originalLoad = applySettings.Next;
            // The body may contain no branches or switches at all, so the inserted ret cannot be
            // bypassed and nothing needs widening. It must also still call
            // LoadingScreenHandler.Load.
            if (!boundaryPrefix.SequenceEqual(expectedPrefix) || originalLoad is null ||
                instructions.Any(i => i.Operand is Instruction || i.Operand is Instruction[]) ||
                !instructions.Any(i => i.Operand is MethodReference m &&
                    m.DeclaringType.FullName == "LoadingScreenHandler" && m.Name == "Load"))
                throw new InvalidDataException("Island-load RPC body changed; replay loading boundary needs review.");
            var il = method.Body.GetILProcessor();
            // Inserted before originalLoad: call enabled, brfalse to originalLoad, then ret. When
            // disabled, execution continues into the original load; when enabled, the method
            // returns here.
            il.InsertBefore(originalLoad, Instruction.Create(OpCodes.Call, enabled));
            il.InsertBefore(originalLoad, Instruction.Create(OpCodes.Brfalse, originalLoad));
            il.InsertBefore(originalLoad, Instruction.Create(OpCodes.Ret));
            method.Body.MaxStackSize = Math.Max(method.Body.MaxStackSize, 1);
        }
        /// <summary>
        /// SetColor(int) reads localCharacter exactly once and then its refs field. The hook is
        /// placed between them, so refs come from the character the hook returns.
        /// </summary>
        private static void PatchBalloonResourceCharacter(MethodDefinition method, MethodReference hook)
        {
            if (!method.HasBody || method.IsStatic || method.ReturnType.MetadataType != MetadataType.Void ||
                method.Parameters.Count != 1 || method.Parameters[0].ParameterType.MetadataType != MetadataType.Int32)
                throw new NotSupportedException("Unsupported original balloon color setter.");
            var local = method.Body.Instructions.SingleOrDefault(i => i.OpCode == OpCodes.Ldsfld &&
                i.Operand is FieldReference f && f.FullName == "Character Character::localCharacter") ??
                throw new InvalidDataException("Original balloon local resource lookup is unavailable.");
            if (local.Next?.OpCode != OpCodes.Ldfld || local.Next.Operand is not FieldReference refs ||
                refs.DeclaringType.FullName != "Character" || refs.Name != "refs")
                throw new InvalidDataException("Original balloon resource lookup changed; review its presentation dependency.");
            var il = method.Body.GetILProcessor();
            var call = Instruction.Create(OpCodes.Call, hook);
            il.InsertAfter(local, call);
            // castclass restores the static type Character for the following ldfld refs, whatever
            // return type the hook declares.
            il.InsertAfter(call, Instruction.Create(OpCodes.Castclass, ((FieldReference)local.Operand).FieldType));
        }
        /// <summary>
        /// Prefix for static Instantiate overloads whose first parameter is the prefab name. If
        /// hook(name) returns true, the method returns null without creating anything; if false,
        /// the original runs.
        /// </summary>
        private static void PrefixInstantiate(MethodDefinition method, MethodReference hook)
        {
            var original = First(method);
            if (!method.IsStatic || method.Parameters[0].ParameterType.FullName != "System.String")
                throw new NotSupportedException("Unsupported native instantiate signature.");
            Prepend(method, new[]
            {
                Instruction.Create(OpCodes.Ldarg, method.Parameters[0]), Instruction.Create(OpCodes.Call, hook),
                Instruction.Create(OpCodes.Brfalse, original), Instruction.Create(OpCodes.Ldnull),
                Instruction.Create(OpCodes.Ret)
            });
        }
        /// <summary>
        /// Prefix for static RPC overloads taking (PhotonView, string, ...). It passes the view,
        /// the method name, and the RpcTarget argument, or -1 when the overload has none. true
        /// returns at once; false runs the original.
        /// </summary>
        private static void PrefixRpc(MethodDefinition method, MethodReference hook)
        {
            var original = First(method);
            if (!method.IsStatic || method.Parameters.Count < 3 ||
                method.Parameters[0].ParameterType.FullName != "Photon.Pun.PhotonView" ||
                method.Parameters[1].ParameterType.FullName != "System.String")
                throw new NotSupportedException("Unsupported native RPC signature.");
            var target = method.Parameters.FirstOrDefault(p => p.ParameterType.FullName == "Photon.Pun.RpcTarget");
            Prepend(method, new[]
            {
                Instruction.Create(OpCodes.Ldarg, method.Parameters[0]),
                Instruction.Create(OpCodes.Ldarg, method.Parameters[1]),
                target == null ? Instruction.Create(OpCodes.Ldc_I4_M1) : Instruction.Create(OpCodes.Ldarg, target),
                Instruction.Create(OpCodes.Call, hook), Instruction.Create(OpCodes.Brfalse, original),
                Instruction.Create(OpCodes.Ret)
            });
        }
        /// <summary>
        /// Prefix that returns a default value while enabled returns true: nothing for void, 0 for
        /// bool (false) and int, 0L for long, 0f, 0d, and null for strings and classes. With
        /// passInstance set, this is passed to enabled, so static methods are refused.
        /// </summary>
        private static void PrefixBlocked(MethodDefinition method, MethodReference enabled,
            bool passInstance = false)
        {
            if (passInstance && method.IsStatic)
                throw new NotSupportedException("Instance guard cannot wrap a static method: " +
                    method.FullName);
            var original = First(method);
            var instructions = new List<Instruction>();
            if (passInstance) instructions.Add(Instruction.Create(OpCodes.Ldarg_0));
            instructions.Add(Instruction.Create(OpCodes.Call, enabled));
            instructions.Add(Instruction.Create(OpCodes.Brfalse, original));
            switch (method.ReturnType.MetadataType)
            {
                case MetadataType.Void:
                    break;
                case MetadataType.Boolean or MetadataType.Int32:
                    instructions.Add(Instruction.Create(OpCodes.Ldc_I4_0));
                    break;
                case MetadataType.Int64:
                    // ldc.i4.0 followed by conv.i8 yields the int64 zero the caller expects.
                    instructions.Add(Instruction.Create(OpCodes.Ldc_I4_0));
                    instructions.Add(Instruction.Create(OpCodes.Conv_I8));
                    break;
                case MetadataType.Single:
                    instructions.Add(Instruction.Create(OpCodes.Ldc_R4, 0f));
                    break;
                case MetadataType.Double:
                    instructions.Add(Instruction.Create(OpCodes.Ldc_R8, 0d));
                    break;
                case MetadataType.String or MetadataType.Class:
                    instructions.Add(Instruction.Create(OpCodes.Ldnull));
                    break;
                default:
                    // Other reference types, such as arrays, object or generic instances, get
                    // null. Any remaining value type, such as an enum, a byte, or a struct,
                    // aborts.
                    if (method.ReturnType.IsValueType)
                        throw new NotSupportedException("Unsupported blocked return type: " + method.FullName);
                    instructions.Add(Instruction.Create(OpCodes.Ldnull));
                    break;
            }
            instructions.Add(Instruction.Create(OpCodes.Ret));
            Prepend(method, instructions);
        }
        /// <summary>
        /// Reports whether path equals parent or lies beneath it, compared case-insensitively after
        /// both are made absolute and a trailing separator is trimmed. Requiring a separator after
        /// parent stops a sibling such as a GameData folder from counting as inside a Game folder.
        /// </summary>
        public static bool Within(string path, string parent)
        {
            path = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
            parent = Path.GetFullPath(parent).TrimEnd(Path.DirectorySeparatorChar);
            return path.Equals(parent, StringComparison.OrdinalIgnoreCase) ||
                   path.StartsWith(parent + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Returns the SHA-256 of the file's bytes as 64 lowercase hex digits.
        /// </summary>
        public static string Hash(string path)
        {
            using var stream = File.OpenRead(path);
            return HashStream(stream);
        }
        private static string HashStream(Stream stream)
        {
            using var sha256 = System.Security.Cryptography.SHA256.Create();
            // BitConverter gives uppercase byte pairs separated by hyphens; removing the hyphens
            // and lowercasing yields the 64-character form that Hash and HashAssembly return.
            return BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }
    }
}
