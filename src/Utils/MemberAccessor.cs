using System.Reflection;

namespace CaldeDor.Trace.Utils
{
    /// <summary>
    /// Reads public and non-public instance members by name: true and the value when the member is
    /// found and of the asked type, else false and the default.
    /// </summary>
    public static class MemberAccessor
    {
        private const BindingFlags InstanceMembers = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        public static bool TryGetFieldValue<T>(object obj, string name, out T value)
        {
            return TryCast(obj?.GetType().GetField(name, InstanceMembers)?.GetValue(obj), out value);
        }

        public static bool TryGetPropertyValue<T>(object obj, string name, out T value)
        {
            return TryCast(obj?.GetType().GetProperty(name, InstanceMembers)?.GetValue(obj), out value);
        }

        public static bool TryCallMethod<TArg, TResult>(object obj, string name, TArg arg, out TResult result)
        {
            var method = obj?.GetType().GetMethod(name, InstanceMembers, null, new[] { typeof(TArg) }, null);
            return TryCast(method?.Invoke(obj, new object[] { arg }), out result);
        }

        public static MemberValue<T> GetProperty<T>(this object obj, string name)
        {
            T value;
            TryGetPropertyValue(obj, name, out value);
            return new MemberValue<T>(value);
        }

        public static MemberValue<T> GetField<T>(this object obj, string name)
        {
            T value;
            TryGetFieldValue(obj, name, out value);
            return new MemberValue<T>(value);
        }

        private static bool TryCast<T>(object found, out T value)
        {
            if (found is T)
            {
                value = (T)found;
                return true;
            }

            value = default(T);
            return false;
        }
    }

    /// <summary>
    /// What GetProperty and GetField read: the value, or the default when the member was not found.
    /// </summary>
    public struct MemberValue<T>
    {
        private readonly T value;

        public MemberValue(T value)
        {
            this.value = value;
        }

        public T GetValueOrDefault()
        {
            return value;
        }
    }
}
