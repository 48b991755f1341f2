/*
 * Sends a Type through a Lidgren message as its full name and resolves that name on the receiving
 * side, with one static name-to-Type cache that both directions fill.
 */
using System;
using System.Collections.Generic;
using SimpleSerializer;
using UnityEngine;

namespace Lidgren.Network
{
    public static class TypeSerializer
    {
        private static Dictionary<string, Type> TypeNames = new Dictionary<string, Type>();
        public static void WriteType(this NetOutgoingMessage msg, Type type)
        {
            TypeNames[type.FullName] = type;
            msg.Write(type.FullName);
        }

        public static Type ReadType(this NetIncomingMessage msg)
        {
            string typeName = msg.ReadString();
            if (TypeNames.ContainsKey(typeName)) return TypeNames[typeName];
            // An uncached name is first tried with Type.GetType, which searches only the calling
            // assembly and the core library for a name without an assembly, and then with each
            // loaded assembly in turn; a name that is still unresolved throws.
            var t = Type.GetType(typeName);
            if (t == null)
            {
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    t = asm.GetType(typeName);
                    if (t != null)
                        break;
                }
            }

            if (t == null)
                throw new InvalidOperationException("Failed to load type " + typeName);

            TypeNames[typeName] = t;
            return t;
        }
    }
}
