/*
 * Declares a repeatable assembly attribute taking an assembly name, which its constructor
 * discards.
 */
using System;

namespace System.Runtime.CompilerServices {
  [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
  internal sealed class IgnoresAccessChecksToAttribute : Attribute {
    public IgnoresAccessChecksToAttribute(string assemblyName) {
    }
  }
}
