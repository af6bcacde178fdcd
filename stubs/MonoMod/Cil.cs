// Stand-in for MonoMod.Cil from MonoMod.Utils: only the IL context and cursor that Plugin.cs calls.
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace MonoMod.Cil;

/// <summary>
/// The body of one method, read with Cecil, handed to a manipulator to rewrite.
/// </summary>
public class ILContext
{
    public delegate void Manipulator(ILContext il);

    public MethodBody Body { get; }

    public ILContext(MethodDefinition method) => Body = method.Body;
}

/// <summary>
/// A position in an ILContext's instructions, starting before the first one.
/// </summary>
public class ILCursor
{
    readonly ILContext context;
    int index;

    public ILCursor(ILContext context) => this.context = context;

    /// <summary>
    /// Inserts the instruction at the cursor and moves past it, so the next one follows it.
    /// </summary>
    public ILCursor Emit(OpCode opcode)
    {
        context.Body.Instructions.Insert(index++, Instruction.Create(opcode));
        return this;
    }
}
