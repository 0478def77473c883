/*
 * Declares three generic void delegates that take one, two or three arguments, each marked
 * EntitiesForEachCompatible, and defines internal attribute classes whose names the C# compiler
 * looks up for readonly members, in parameters, unmanaged constraints and ref structs. The
 * Embedded marker keeps those attribute types local to this assembly.
 */
using Microsoft.CodeAnalysis;
using System;
using System.Runtime.CompilerServices;
using Unity.Entities.CodeGeneratedJobForEach;


namespace Unity.Entities.UniversalDelegates
{
    /// <summary>
    /// T0, T1 and T2 have no constraints, so one declaration fits any argument types.
    /// </summary>
    [EntitiesForEachCompatible]
	public delegate void TripleArgAction<T0, T1, T2>(T0 t0, T1 t1, T2 t2);
    [EntitiesForEachCompatible]
	public delegate void DoubleArgAction<T0, T1>(T0 t0, T1 t1);
    [EntitiesForEachCompatible]
	public delegate void SingleArgAction<T0>(T0 t0);
}

namespace Microsoft.CodeAnalysis
{
    /// <summary>
    /// Has no members; only its presence on a type matters, and it can be applied once per target.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Constructor | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Interface | AttributeTargets.Delegate, AllowMultiple = false, Inherited = false)]
    internal sealed class EmbeddedAttribute : System.Attribute { }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Marks readonly structs, readonly members and in parameters.
    /// </summary>
    [Embedded]
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.Property | AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Delegate, AllowMultiple = false, Inherited = false)]
    internal sealed class IsReadOnlyAttribute : Attribute { }
    
    /// <summary>
    /// Marks type parameters under the unmanaged constraint.
    /// </summary>
    [Embedded]
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.Field | AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Interface | AttributeTargets.Delegate, AllowMultiple = false, Inherited = false)]
    internal sealed class IsUnmanagedAttribute : Attribute { }

    /// <summary>
    /// Marks ref struct types.
    /// </summary>
    [Embedded]
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.Field | AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface, AllowMultiple = false, Inherited = false)]
    internal sealed class IsByRefLikeAttribute : Attribute { }
}
