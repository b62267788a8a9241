/*
 * Declares, as internal types, the attributes that C# nullable reference annotations are stored
 * in, so annotated code builds in this assembly. Each type is hidden from editor completion and
 * may be applied at most once per target.
 */
using System.ComponentModel;

namespace Microsoft.CodeAnalysis
{
	[EditorBrowsable(EditorBrowsableState.Never), AttributeUsage(AttributeTargets.Module | AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Constructor | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Interface | AttributeTargets.Delegate, AllowMultiple = false, Inherited = false)]
	internal sealed class EmbeddedAttribute : Attribute
	{
	}
}

namespace System.Runtime.CompilerServices
{
    [CompilerGenerated, EditorBrowsable(EditorBrowsableState.Never), AttributeUsage(AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Struct | AttributeTargets.Interface | AttributeTargets.Delegate, AllowMultiple = false, Inherited = false)]
    internal sealed class NullableContextAttribute : Attribute
    {
        /// <summary>
        /// Default nullability for everything inside the marked scope.
        /// </summary>
        public readonly byte Flag;

        public NullableContextAttribute(byte flag)
        {
            Flag = flag;
        }
    }

    [CompilerGenerated, EditorBrowsable(EditorBrowsableState.Never), AttributeUsage(AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.GenericParameter, AllowMultiple = false, Inherited = false)]
    internal sealed class NullableAttribute : Attribute
    {
        /// <summary>
        /// One byte for each type in a nested or generic type signature, in order.
        /// </summary>
        public readonly byte[] NullableFlags;

        public NullableAttribute(byte flag)
        {
            NullableFlags = new[] { flag };
        }
        /// <summary>
        /// Keeps the array passed in rather than a copy.
        /// </summary>
        public NullableAttribute(byte[] flags)
        {
            NullableFlags = flags;
        }
    }
}
