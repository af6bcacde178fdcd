// Stand-in for MonoMod.RuntimeDetour: an ILHook that rewrites a live method's body through a
// Harmony transpiler. Only instructions without operands are carried over, which is all Plugin.cs
// emits.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Mono.Cecil;
using MonoMod.Cil;
using Emit = System.Reflection.Emit;

namespace MonoMod.RuntimeDetour;

/// <summary>
/// Applies at once: the method's body is read with Cecil from its module, manipulated, and the
/// result replaces the live body, so a call made afterwards runs the new one.
/// </summary>
public class ILHook
{
    static readonly Harmony HarmonyInstance = new("MonoMod.RuntimeDetour.ILHook");

    // Reflection.Emit's opcodes by their value, to turn Cecil's instructions into Harmony's.
    static readonly Dictionary<short, Emit.OpCode> OpCodes = typeof(Emit.OpCodes)
        .GetFields(BindingFlags.Public | BindingFlags.Static)
        .Select(field => (Emit.OpCode)field.GetValue(null))
        .ToDictionary(opcode => opcode.Value);

    // The new bodies, read by the transpiler while Harmony patches the method. Plugin.cs creates
    // its hooks under a lock, so this needs none.
    static readonly Dictionary<MethodBase, List<CodeInstruction>> Bodies = new();

    public ILHook(MethodBase method, ILContext.Manipulator manipulator)
    {
        using ModuleDefinition module = ModuleDefinition.ReadModule(method.Module.FullyQualifiedName);
        ILContext il = new((MethodDefinition)module.LookupToken(method.MetadataToken));
        manipulator(il);

        Bodies[method] = il.Body.Instructions.Select(instruction => instruction.Operand == null
            ? new CodeInstruction(OpCodes[instruction.OpCode.Value])
            : throw new NotSupportedException(instruction.OpCode.Name +
                " has an operand; only instructions without one are supported")).ToList();
        HarmonyInstance.Patch(method, transpiler: new HarmonyMethod(typeof(ILHook), nameof(Transpiler)));
    }

    // Harmony reads the instruction type from the first parameter, so it is taken though unused.
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase original) =>
        Bodies[original];
}
