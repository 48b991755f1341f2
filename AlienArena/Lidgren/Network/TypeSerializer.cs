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
            string asmName = msg.ReadString();
            if (TypeNames.ContainsKey(asmName)) return TypeNames[asmName];
            var t = Type.GetType(asmName);
            if (t == null)
            {
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    t = asm.GetType(asmName);
                    if (t != null)
                        break;
                }
            }

            if (t == null)
                throw new InvalidOperationException("Failed to load type " + asmName);

            TypeNames[asmName] = t;
            return t;
        }
    }
}
