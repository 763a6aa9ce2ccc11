using System;

namespace CaldeDor.Trace.Emit
{
    /// <summary>
    /// Names a call site that the native profiler rewrites to call the hook this stands on.
    /// The profiler reads it; nothing in the library does.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class InterceptMethodAttribute : Attribute
    {
        public string TargetAssembly { get; set; }

        public string[] TargetAssemblies { get; set; }

        public string TargetType { get; set; }

        /// <summary>
        /// The method to intercept; the hook's own name when not set.
        /// </summary>
        public string TargetMethod { get; set; }

        /// <summary>
        /// The return type first, then the parameter types.
        /// </summary>
        public string[] TargetSignatureTypes { get; set; }

        public string TargetMinimumVersion { get; set; }

        public string TargetMaximumVersion { get; set; }
    }
}
