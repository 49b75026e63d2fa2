using System;

namespace EncFS.Annotations {
  /// <summary>
  /// Marks a member that is used although no caller in the code shows it (reflection,
  /// serialization or an outside caller), so it is not reported as unused.
  /// </summary>
  [AttributeUsage(AttributeTargets.All, Inherited = false)]
  public sealed class UsedImplicitlyAttribute : Attribute {}
}
