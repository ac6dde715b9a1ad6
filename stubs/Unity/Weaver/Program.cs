// Stand-in for Unity's Netcode code generation (the post-compile RPC step): rewrites the game's assembly in place so
// every [ServerRpc]/[ClientRpc] method starts with
//     if (this.__RpcIntercept("<MethodName>", new object[] { arg1, arg2, ... })) return;
// A method that already makes that call is left alone, so running it twice weaves once.
using System;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;

static class Program
{
    static readonly string[] RpcAttributes =
        { "Unity.Netcode.ServerRpcAttribute", "Unity.Netcode.ClientRpcAttribute" };
    const string Intercept = "__RpcIntercept";

    static int Main(string[] args)
    {
        if (args.Length < 1) { Console.Error.WriteLine("usage: Weaver ASSEMBLY.dll [REFERENCE-FOLDER...]"); return 2; }
        string path = args[0], pdb = Path.ChangeExtension(path, ".pdb");
        bool symbols = File.Exists(pdb);
        // Writing looks up the referenced enums behind parameters' default values: the folders the compiler referenced.
        var resolver = new DefaultAssemblyResolver();
        foreach (var dir in args.Skip(1)) resolver.AddSearchDirectory(dir);
        // Read from memory so the same files can be written over.
        var read = new ReaderParameters { ReadSymbols = symbols, AssemblyResolver = resolver };
        if (symbols) read.SymbolStream = new MemoryStream(File.ReadAllBytes(pdb));
        using var assembly = AssemblyDefinition.ReadAssembly(new MemoryStream(File.ReadAllBytes(path)), read);
        var module = assembly.MainModule;
        var behaviour = module.GetTypeReferences().FirstOrDefault(t => t.FullName == "Unity.Netcode.NetworkBehaviour");
        MethodReference intercept = null;
        if (behaviour != null)
        {
            intercept = new MethodReference(Intercept, module.TypeSystem.Boolean, behaviour) { HasThis = true };
            intercept.Parameters.Add(new ParameterDefinition(module.TypeSystem.String));
            intercept.Parameters.Add(new ParameterDefinition(new ArrayType(module.TypeSystem.Object)));
        }
        int woven = 0;
        foreach (var type in module.GetTypes())
            foreach (var method in type.Methods)
            {
                if (!method.HasBody || !method.CustomAttributes.Any(a => RpcAttributes.Contains(a.AttributeType.FullName))) continue;
                if (method.Body.Instructions.Any(i => i.Operand is MethodReference m && m.Name == Intercept)) continue;
                Weave(method, intercept ?? throw new InvalidOperationException($"{type.FullName}.{method.Name}: no Unity.Netcode.NetworkBehaviour reference in {module.Name}"));
                woven++;
            }
        if (woven > 0) assembly.Write(path, new WriterParameters { WriteSymbols = symbols });
        Console.WriteLine($"Weaver: {woven} RPC methods woven in {Path.GetFileName(path)}");
        return 0;
    }

    // Inserts the prologue before the old first instruction: branches and exception handlers keep pointing at it.
    static void Weave(MethodDefinition method, MethodReference intercept)
    {
        var body = method.Body;
        body.SimplifyMacros();
        var il = body.GetILProcessor();
        var first = body.Instructions[0];
        void Emit(Instruction i) => il.InsertBefore(first, i);
        Emit(il.Create(OpCodes.Ldarg, body.ThisParameter));
        Emit(il.Create(OpCodes.Ldstr, method.Name));
        Emit(il.Create(OpCodes.Ldc_I4, method.Parameters.Count));
        Emit(il.Create(OpCodes.Newarr, method.Module.TypeSystem.Object));
        for (int n = 0; n < method.Parameters.Count; n++)
        {
            var p = method.Parameters[n];
            Emit(il.Create(OpCodes.Dup));
            Emit(il.Create(OpCodes.Ldc_I4, n));
            Emit(il.Create(OpCodes.Ldarg, p));
            if (p.ParameterType.IsValueType || p.ParameterType.IsGenericParameter) Emit(il.Create(OpCodes.Box, p.ParameterType));
            Emit(il.Create(OpCodes.Stelem_Ref));
        }
        Emit(il.Create(OpCodes.Call, intercept));
        Emit(il.Create(OpCodes.Brfalse, first));
        Emit(il.Create(OpCodes.Ret));
        body.OptimizeMacros();
    }
}
