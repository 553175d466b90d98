// net48 lacks this type; the compiler needs it for `init` accessors.
namespace System.Runtime.CompilerServices
{
    internal static class IsExternalInit { }
}
