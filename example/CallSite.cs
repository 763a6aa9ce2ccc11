/*
 * Supplies the three call-site values the example passes to each hook. Callvirt gives the callvirt
 * opcode as an int. Token finds an instance method, public or not, by name and exact parameter
 * types, and returns its metadata token. Mvid copies a module's version GUID into unmanaged memory
 * and returns that address. The lock-guarded cache gives each module one block.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using CaldeDor.Trace.Emit;

namespace CaldeDor.Trace.Example
{
    /// <summary>
    /// The profiler's part: the opcode, metadata token and MVID address that a rewritten call site
    /// passes to a hook for the method it called.
    /// </summary>
    public static class CallSite
    {
        /// <summary>
        /// Keyed by module, so every type of one module gets the same address.
        /// </summary>
        private static readonly Dictionary<Module, long> MvidAddresses = new Dictionary<Module, long>();

        public static int Callvirt
        {
            get { return (int)OpCodeValue.Callvirt; }
        }

        public static int Token(Type type, string name, params Type[] parameters)
        {
            // With no parameter types the params array is empty, which picks the parameterless
            // overload. When nothing matches, Method returns null and reading MetadataToken
            // throws.
            return Method(type, name, parameters).MetadataToken;
        }

        public static long Mvid(Type type)
        {
            lock (MvidAddresses)
            {
                long address;
                if (!MvidAddresses.TryGetValue(type.Module, out address))
                {
                    var mvid = type.Module.ModuleVersionId.ToByteArray();
                    // The block holds the 16 bytes from ToByteArray, which
                    // MethodBuilder.ResolveToken copies back into a Guid to find the module.
                    address = Marshal.AllocHGlobal(mvid.Length).ToInt64();
                    Marshal.Copy(mvid, 0, new IntPtr(address), mvid.Length);
                    MvidAddresses[type.Module] = address;
                }

                return address;
            }
        }

        private static MethodInfo Method(Type type, string name, Type[] parameters)
        {
            return type.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, parameters, null);
        }
    }
}
