/*
 * Declares IgnoresAccessChecksToAttribute by its well-known name and applies it to
 * Assembly-CSharp, asking that access checks on that assembly's non-public members be skipped.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using MelonLoader;

[assembly: IgnoresAccessChecksTo("Assembly-CSharp")]

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    internal sealed class IgnoresAccessChecksToAttribute : Attribute
    {
        internal IgnoresAccessChecksToAttribute(string assemblyName) { }
    }
}
