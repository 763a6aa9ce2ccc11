using System;
using System.Linq;

namespace CaldeDor.Trace.Emit
{
    public static class ObjectExtensions
    {
        /// <summary>
        /// The interface of that full name that the object's type implements; null when none.
        /// </summary>
        public static Type GetInstrumentedInterface(this object instance, string fullName)
        {
            return instance.GetType().GetInterfaces().FirstOrDefault(type => type.FullName == fullName);
        }
    }
}
