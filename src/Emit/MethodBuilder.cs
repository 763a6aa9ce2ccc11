/*
 * Turns the values from a rewritten call site into a callable delegate. Start records the MVID
 * address, token, opcode and method name; the With methods add a concrete type, the call's
 * arguments and name filters, which are used only when the token gives no method of that name.
 * Build resolves the token in the module found by MVID, or else searches the concrete type, its
 * bases and interfaces. It then emits, or reuses from the static cache, a DynamicMethod that
 * converts the arguments, makes a call or callvirt, and converts the result.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace CaldeDor.Trace.Emit
{
    /// <summary>
    /// Builds a delegate that calls the method a rewritten call site called. The method is the one
    /// the metadata token names in the module whose MVID lies at moduleVersionPtr; when that does not
    /// give a method of the expected name, it is looked up on the concrete type by name, arguments
    /// and filters.
    /// </summary>
    public class MethodBuilder<TDelegate> where TDelegate : Delegate
    {
        /// <summary>
        /// DeclaredOnly limits each searched type to its own methods, so the walk from the concrete
        /// type up its bases meets the most derived declaration first.
        /// </summary>
        private const BindingFlags DeclaredInstanceMethods =
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        // What a resolved method and call form give does not change: each delegate is emitted once,
        // and each module is looked up once it is found.
        private static readonly ConcurrentDictionary<Tuple<MethodInfo, bool>, TDelegate> Delegates =
            new ConcurrentDictionary<Tuple<MethodInfo, bool>, TDelegate>();
        /// <summary>
        /// Only found modules are cached, so a later Build searches again for an MVID that was
        /// missing, which lets an assembly loaded afterwards be found.
        /// </summary>
        private static readonly ConcurrentDictionary<Guid, Module> Modules = new ConcurrentDictionary<Guid, Module>();

        private readonly long moduleVersionPtr;
        private readonly int mdToken;
        private readonly int opCode;
        private readonly string methodName;
        private Type concreteType;
        /// <summary>
        /// Empty by default, so without WithParameters only methods with no parameters pass
        /// TakesParameters.
        /// </summary>
        private object[] parameters = new object[0];
        /// <summary>
        /// Empty by default, which lets every method pass PassesFilters.
        /// </summary>
        private string[] filters = new string[0];

        private MethodBuilder(long moduleVersionPtr, int mdToken, int opCode, string methodName)
        {
            this.moduleVersionPtr = moduleVersionPtr;
            this.mdToken = mdToken;
            this.opCode = opCode;
            // A signature such as "Ret Name(Args)" is named by the word before "(".
            var open = methodName.IndexOf('(');
            // "System.Object ExecuteScalar()" gives ExecuteScalar, and "Task`1
            // SendAsync(HttpRequestMessage, CancellationToken)" gives SendAsync.
            this.methodName = open < 0 ? methodName : methodName.Substring(0, open).Trim().Split(' ').Last();
        }

        public static MethodBuilder<TDelegate> Start(long moduleVersionPtr, int mdToken, int opCode, string methodName)
        {
            return new MethodBuilder<TDelegate>(moduleVersionPtr, mdToken, opCode, methodName);
        }

        public MethodBuilder<TDelegate> WithConcreteType(Type type)
        {
            concreteType = type;
            return this;
        }

        public MethodBuilder<TDelegate> WithParameters(params object[] parameters)
        {
            this.parameters = parameters;
            return this;
        }

        public MethodBuilder<TDelegate> WithNamespaceAndNameFilters(params string[] filters)
        {
            this.filters = filters;
            return this;
        }

        public TDelegate Build()
        {
            var method = ResolveToken();
            // A token that resolves to a method of another name is not trusted. Falling back to
            // the concrete-type search throws MissingMethodException when that also finds nothing.
            if (method == null || method.Name != methodName)
            {
                method = FindOnConcreteType();
            }

            // A static method is always called with call, even from a callvirt site, because
            // callvirt needs an instance.
            var callvirt = opCode == (int)OpCodeValue.Callvirt && !method.IsStatic;
            // Keyed by method and call form, so one method reached by call and by callvirt gets
            // two delegates. GetOrAdd may run Emit twice in a race, but only one result is kept.
            return Delegates.GetOrAdd(Tuple.Create(method, callvirt), key => Emit(key.Item1, key.Item2));
        }

        private static TDelegate Emit(MethodInfo method, bool callvirt)
        {
            var invoke = typeof(TDelegate).GetMethod("Invoke");
            var delegateTypes = invoke.GetParameters().Select(p => p.ParameterType).ToArray();
            // For an instance method the first delegate argument is the target, so
            // DbCommand.ExecuteScalar() needs a one-argument delegate and SendAsync(request,
            // token) a three-argument one.
            var targetTypes = (method.IsStatic ? Type.EmptyTypes : new[] { method.DeclaringType })
                .Concat(method.GetParameters().Select(p => p.ParameterType))
                .ToArray();
            if (delegateTypes.Length != targetTypes.Length)
            {
                throw new InvalidOperationException(method + " does not take the " + delegateTypes.Length + " arguments of " + typeof(TDelegate));
            }

            // Visibility checks are skipped: some targets, such as SendAsync, are protected internal.
            var dynamicMethod = new DynamicMethod("CaldeDor_" + method.Name, invoke.ReturnType, delegateTypes,
                typeof(ObjectExtensions).Module, true);
            var il = dynamicMethod.GetILGenerator();
            for (var i = 0; i < delegateTypes.Length; i++)
            {
                // Loads each delegate argument in order and converts it to the type the target
                // expects at that position.
                il.Emit(OpCodes.Ldarg, (short)i);
                EmitConversion(il, delegateTypes[i], targetTypes[i]);
            }

            // Callvirt runs the override for the object's runtime type; call runs exactly the
            // resolved method.
            il.Emit(callvirt ? OpCodes.Callvirt : OpCodes.Call, method);
            // Task<T> cannot be cast to Task<object>, so a task of another result type is wrapped
            // by ToObjectTask; for example, Task<HttpResponseMessage> becomes a Task<object> that
            // yields the same response.
            if (invoke.ReturnType == typeof(Task<object>) && method.ReturnType.IsGenericType &&
                method.ReturnType.GetGenericTypeDefinition() == typeof(Task<>) && method.ReturnType != typeof(Task<object>))
            {
                var toObjectTask = typeof(MethodBuilder<TDelegate>).GetMethod(nameof(ToObjectTask), BindingFlags.NonPublic | BindingFlags.Static);
                il.Emit(OpCodes.Call, toObjectTask.MakeGenericMethod(method.ReturnType.GetGenericArguments()));
            }
            else
            {
                EmitConversion(il, method.ReturnType, invoke.ReturnType);
            }

            il.Emit(OpCodes.Ret);
            return (TDelegate)dynamicMethod.CreateDelegate(typeof(TDelegate));
        }

        private MethodInfo ResolveToken()
        {
            // Zero means no MVID was passed, so Build goes on to the concrete-type search.
            if (moduleVersionPtr == 0)
            {
                return null;
            }

            var mvid = new byte[16];
            // Reads the 16 GUID bytes at that address, in the layout that CallSite.Mvid writes.
            Marshal.Copy(new IntPtr(moduleVersionPtr), mvid, 0, mvid.Length);
            var moduleVersionId = new Guid(mvid);
            Module module;
            if (!Modules.TryGetValue(moduleVersionId, out module))
            {
                // Searches the modules of every loaded non-dynamic assembly, and the first module
                // with that MVID wins.
                module = AppDomain.CurrentDomain.GetAssemblies()
                    .Where(assembly => !assembly.IsDynamic)
                    .SelectMany(assembly => assembly.GetModules())
                    .FirstOrDefault(m => m.ModuleVersionId == moduleVersionId);
                if (module != null)
                {
                    Modules[moduleVersionId] = module;
                }
            }

            try
            {
                // ResolveMethod throws for a token that names no method, such as a field token;
                // the error is logged and treated as no match. A constructor token is not a
                // MethodInfo, so "as" gives null.
                return module?.ResolveMethod(mdToken) as MethodInfo;
            }
            catch (Exception e)
            {
                CaldeDorLogs.Debug("Token " + mdToken + " does not resolve in " + module, e);
                return null;
            }
        }

        private MethodInfo FindOnConcreteType()
        {
            var types = new List<Type>();
            // Walks from the concrete type up to object, most derived first; interfaces are added
            // after the bases.
            for (var type = concreteType; type != null; type = type.BaseType)
            {
                types.Add(type);
            }

            // Without a concrete type the list stays empty and the search always throws.
            if (concreteType != null)
            {
                types.AddRange(concreteType.GetInterfaces());
            }

            // The first match in that order wins, so the name, arguments and filters must all fit
            // the same method.
            var method = types
                .SelectMany(type => type.GetMethods(DeclaredInstanceMethods))
                .FirstOrDefault(m => m.Name == methodName && TakesParameters(m) && PassesFilters(m));
            if (method == null)
            {
                throw new MissingMethodException(concreteType?.FullName, methodName);
            }

            return method;
        }

        private bool TakesParameters(MethodInfo method)
        {
            var methodParameters = method.GetParameters();
            // Arguments (request, null) fit (HttpRequestMessage, string) but not
            // (HttpRequestMessage, CancellationToken), because null cannot stand for a value type;
            // a boxed CancellationToken would fit.
            return methodParameters.Length == parameters.Length &&
                   methodParameters.Select((p, i) => parameters[i] == null
                           ? !p.ParameterType.IsValueType
                           : p.ParameterType.IsInstanceOfType(parameters[i]))
                       .All(fits => fits);
        }

        private bool PassesFilters(MethodInfo method)
        {
            // Generic parameter types have a null FullName, so those entries are dropped before
            // matching.
            var names = new[]
                {
                    method.DeclaringType.Namespace, method.DeclaringType.Name, method.DeclaringType.FullName,
                    method.Name, method.ReturnType.FullName
                }
                .Concat(method.GetParameters().Select(p => p.ParameterType.FullName))
                .Where(name => name != null)
                .ToList();
            // A filter must match a whole name, with * as a wildcard: "System.Net.Http.*" matches
            // the full name System.Net.Http.HttpClientHandler but not the namespace
            // System.Net.Http itself. An empty filter, or no filters at all, lets the method pass.
            return filters.Length == 0 || filters.Any(filter => filter == "" || names.Any(name =>
                Regex.IsMatch(name, "^" + Regex.Escape(filter).Replace("\\*", ".*") + "$")));
        }

        /// <summary>
        /// Turns the value on the stack from one type to another where they differ: unboxing, boxing
        /// or a cast.
        /// </summary>
        private static void EmitConversion(ILGenerator il, Type from, Type to)
        {
            // Emits nothing when the types are equal or a reference type already fits, as with
            // DbCommand to object.
            if (from == to || (!from.IsValueType && to.IsAssignableFrom(from)))
            {
                return;
            }

            if (to.IsValueType)
            {
                // Object to a value type such as CancellationToken unboxes; a null there throws
                // NullReferenceException when the delegate runs.
                il.Emit(OpCodes.Unbox_Any, to);
            }
            else if (from.IsValueType)
            {
                // A value-type result such as int going to object is boxed.
                il.Emit(OpCodes.Box, from);
            }
            else
            {
                // A downcast such as object to HttpRequestMessage throws InvalidCastException if
                // the object has another type.
                il.Emit(OpCodes.Castclass, to);
            }
        }

        /// <summary>
        /// Awaiting the returned task throws the original exception of the given one.
        /// </summary>
        private static async Task<object> ToObjectTask<T>(Task<T> task)
        {
            // ConfigureAwait(false) keeps the continuation off the caller's synchronization
            // context.
            return await task.ConfigureAwait(false);
        }
    }
}
