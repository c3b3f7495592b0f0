// Stand-in for UnboundLib (networking): offline RPCs. RPC runs the [UnboundRPC] method here; RPC_Others reaches nobody.
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnboundLib.Networking
{
    [AttributeUsage(AttributeTargets.Method)]
    public class UnboundRPC : Attribute { }
}

namespace UnboundLib
{
    public static class NetworkingManager
    {
        /// <summary>Runs the static [UnboundRPC] method of that name on this client, converting the arguments to its parameter types.</summary>
        public static void RPC(Type targetType, string methodName, params object[] data)
        {
            data ??= new object[0];
            var method = targetType.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(m => m.Name == methodName && m.IsDefined(typeof(Networking.UnboundRPC)) && m.GetParameters().Length == data.Length)
                ?? throw new MissingMethodException(targetType.FullName, methodName);
            var ps = method.GetParameters();
            var args = new object[data.Length];
            for (int i = 0; i < args.Length; i++)
            {
                var a = data[i];
                var t = ps[i].ParameterType;
                args[i] = a == null || t.IsInstanceOfType(a) ? a
                    : t.IsEnum ? Enum.ToObject(t, a)
                    : Convert.ChangeType(a, t, CultureInfo.InvariantCulture);
            }
            method.Invoke(null, args);
        }

        /// <summary>Offline there are no other clients: nothing is sent.</summary>
        public static void RPC_Others(Type targetType, string methodName, params object[] data) { }
    }
}
