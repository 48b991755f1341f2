/*
 * Dispatches remote procedure calls by name. Before the first scene loads, Startup reflects over
 * the exported types of loaded assemblies, skipping a fixed set by identity or name substring. It
 * records StaticRPC methods in one global name table and ObjectRPC methods in a table per type. An
 * incoming call reads a cached-string name, decodes arguments from the target method's parameter
 * types, and invokes the method with RpcSender set to the sending connection. Object RPCs whose
 * target id is not yet known are queued with parsed arguments and retried by ProcessDelayedRPCs
 * for 20 seconds of real time.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Lidgren.Network;
using Networking;
using UnityEngine;

namespace Networking
{
    [AttributeUsage(System.AttributeTargets.Class | System.AttributeTargets.Struct)]
    public class RegisterNetworkStringAttribute : System.Attribute
    {
        public RegisterNetworkStringAttribute(string value)
        {
            Value = value;
        }

        public string Value { get; internal set; }
    }

    /// <summary>
    /// Static RPC names share one global table, so a later method with the same name replaces an
    /// earlier one during the scan.
    /// </summary>
    [AttributeUsage(System.AttributeTargets.Method)]
    public class StaticRPCAttribute : System.Attribute
    {
        public StaticRPCAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; internal set; }
    }

    /// <summary>
    /// Object RPC names only need to be unique within one type; dispatch looks them up under the
    /// component type sent in the message.
    /// </summary>
    [AttributeUsage(System.AttributeTargets.Method)]
    public class ObjectRPCAttribute : System.Attribute
    {
        public ObjectRPCAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; internal set; }
    }

    public static class RPCSystem
    {
        //the sender's connection that started the current RPC from the network
        //you need to use this to get the caller's id
        public static NetConnection RpcSender { get; internal set; }

        private static Dictionary<string, MethodInfo> StaticRPC = new Dictionary<string, MethodInfo>();
        //load types and their respective RPCs from their attribute names
        private static Dictionary<string, List<ObjectRPCEntry>> ObjectRPC = new Dictionary<string, List<ObjectRPCEntry>>();

        private class ObjectRPCEntry
        {
            public Type Type;
            public string Name;
            public MethodInfo Method;
        }

        /// <summary>
        /// Keyed by the type GetMethods was called on, and looked up by the exact type sent with
        /// the message.
        /// </summary>
        private static Dictionary<Type, Dictionary<string, ObjectRPCEntry>> TypeObjectRPC = new Dictionary<Type, Dictionary<string, ObjectRPCEntry>>();

        /// <summary>
        /// Runs automatically before the first scene loads, so the tables are filled before scene
        /// code runs.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Startup()
        {
            // Skipped by identity: the Lidgren assembly and the core library holding int and
            // Array.
            HashSet<Assembly> assemblyBlacklist = new HashSet<Assembly>()
            {
                typeof(NetIncomingMessage).Assembly,
                typeof(int).Assembly,
                typeof(Array).Assembly
            };
            // Matched as case-sensitive substrings of the assembly's full name, so an assembly
            // whose name contains any of these, such as a game assembly with Unity in its name, is
            // never scanned.
            List<string> namespaceBlacklist = new List<string>()
            {
                "Boo",
                "Unity",
                "Mono",
                "System",
                "TextMesh",
                "TMPro",
                "Newtonsoft",
                "SyntaxTree",
                "VRTK",
                "nunit",
                "Steam",
                "Zip",
                "I18N"
            };

            foreach (var ass in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assemblyBlacklist.Contains(ass))
                    continue;

                bool blacklisted = false;
                foreach (var blacklistedNs in namespaceBlacklist)
                {
                    if (ass.FullName.Contains(blacklistedNs))
                    {
                        blacklisted = true;
                        break;
                    }
                }
                if (blacklisted)
                    continue;

                //foreach type scan for these two attributes
                foreach (var type in ass.GetExportedTypes())
                {
                    // Static methods of every visibility are searched, so a private static method
                    // can serve as an RPC.
                    foreach (var info in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                    {
                        foreach (var at in info.GetCustomAttributes(typeof(StaticRPCAttribute), false))
                        {
                            StaticRPCAttribute rpc = at as StaticRPCAttribute;
                            StaticRPC[rpc.Name] = info;
                        }
                    }

                    foreach (var info in type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    {
                        foreach (var at in info.GetCustomAttributes(typeof(ObjectRPCAttribute), false))
                        {
                            ObjectRPCEntry entry = new ObjectRPCEntry();
                            ObjectRPCAttribute rpc = at as ObjectRPCAttribute;

                            if (!ObjectRPC.ContainsKey(rpc.Name))
                                ObjectRPC[rpc.Name] = new List<ObjectRPCEntry>();
                            if (!TypeObjectRPC.ContainsKey(type))
                                TypeObjectRPC[type] = new Dictionary<string, ObjectRPCEntry>();

                            entry.Type = type;
                            entry.Name = rpc.Name;
                            entry.Method = info;

                            ObjectRPC[rpc.Name].Add(entry);
                            // Dictionary.Add throws ArgumentException if one type has two methods
                            // with the same RPC name, which stops the rest of the scan.
                            TypeObjectRPC[type].Add(rpc.Name, entry);
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// An object RPC whose arguments were already read from the message, waiting to run once
        /// its target id exists or to be dropped after killTime.
        /// </summary>
        struct DelayedObjectRPC
        {
            public NetIdType id;
            public Type type;
            public object[] arguments;
            public ObjectRPCEntry entry;
            public float killTime;
            public NetConnection sender;
        }

        private static List<DelayedObjectRPC> _delayedObjectRPCs = new List<DelayedObjectRPC>();
        
        /// <summary>
        /// The caller has already read the network id and component type; this reads the cached
        /// method name, then the arguments.
        /// </summary>
        public static void ExecuteObjectRPC(NetIdType _id, Type type, NetIncomingMessage msg)
        {
            //set the current net connection of the sender for the msg
            RpcSender = msg.SenderConnection;

            #region Start parsing

            string method = StringCompression.ReadCachedString(msg);

            #endregion

            // An unknown type or method name returns without reading the arguments.
            if (TypeObjectRPC.ContainsKey(type))
            {
                if (TypeObjectRPC[type].ContainsKey(method))
                {
                    var entry = TypeObjectRPC[type][method];
                    var paramInfo = entry.Method.GetParameters();

                    // Arguments are read before the object lookup, so the call can be queued with
                    // them if the object is missing.
                    object[] parameters = msg.ReadRPCArguments(paramInfo);

                    //if the object with the id doesn't exist yet
                    //delay the rpc
                    //20 seconds
                    NetworkId component = NetworkId.GetObjectByID(_id);
                    if (component == null)
                    {
                        // The deadline is 20 seconds of real time; realtimeSinceStartup ignores
                        // Time.timeScale, so pausing the game does not extend it.
                        _delayedObjectRPCs.Add(new DelayedObjectRPC()
                        {
                            id = _id,
                            arguments = parameters,
                            entry = entry,
                            type = type,
                            killTime = Time.realtimeSinceStartup + 20,
                            sender = msg.SenderConnection
                        });
                        return;
                    }
                    // GetComponent returns the first component of that type; if the object has
                    // none, the call is dropped.
                    var componentObj = component.GetComponent(type);

                    if (componentObj == null)
                    {
                        return;
                    }
                    else
                    {
                        // Exceptions thrown by the RPC method reach the caller wrapped in
                        // TargetInvocationException.
                        entry.Method.Invoke(componentObj, parameters);
                    }
                }
            }

            RpcSender = null;
        }

        public static void ExecuteStaticRPC(NetIncomingMessage msg)
        {
            //set the current net connection of the sender for the msg
            RpcSender = msg.SenderConnection;

            #region Start parsing

            string method = StringCompression.ReadCachedString(msg);

            #endregion

            // An unregistered name throws KeyNotFoundException here, before any arguments are
            // read.
            MethodInfo info = StaticRPC[method];

            var paramInfo = info.GetParameters();
            object[] parameters = msg.ReadRPCArguments(paramInfo);

            info.Invoke(null, parameters);
            RpcSender = null;
        }


        /// <summary>
        /// Must be called repeatedly to flush queued object RPCs; each call runs every entry whose
        /// target now exists and drops those past their deadline.
        /// </summary>
        public static void ProcessDelayedRPCs()
        {
            if (_delayedObjectRPCs.Count == 0)
                return;

            // Iterates backwards so RemoveAt does not shift entries that have not been visited
            // yet.
            for (int i = _delayedObjectRPCs.Count - 1; i >= 0; i--)
            {
                DelayedObjectRPC rpc = _delayedObjectRPCs[i];

                var component = NetworkId.GetObjectByID(rpc.id);
                if (component != null)
                {
                    var obj = component.GetComponent(rpc.type);
                    // Removed as soon as the object exists, even if it lacks the component type,
                    // so the call is never retried.
                    _delayedObjectRPCs.RemoveAt(i);
                    RpcSender = rpc.sender;
                    if(obj != null)
                        rpc.entry.Method.Invoke(obj, rpc.arguments);
                    RpcSender = null;
                }
                else
                {
                    // Example: queued at realtime 100, killTime is 120; a call at 121 with no
                    // object yet drops it.
                    if (rpc.killTime < Time.realtimeSinceStartup)
                        _delayedObjectRPCs.RemoveAt(i);
                }
            }
        }
    }

    public static class RPCNetExtensions
    {
        // ### Arguments with method information ###

        public static object[] ReadRPCArguments(this NetIncomingMessage msg, ParameterInfo[] methodParams)
        {
            object[] parameters = new object[methodParams.Length];
            for (int i = 0; i < methodParams.Length; i++)
            {
                bool isNull = msg.ReadBoolean();

                if (isNull)
                {
                    parameters[i] = null;
                    continue;
                }

                ParameterInfo expectedParam = methodParams[i];
                // Type tests are exact equality, so a parameter declared as object or as a base
                // type always falls through to ReadGenericObject.
                Type expectedType = expectedParam.ParameterType;

                //deserialize extensions
                if (expectedType == typeof(Vector3))
                {
                    parameters[i] = msg.ReadVector3();
                    continue;
                }

                if (expectedType == typeof(string))
                {
                    parameters[i] = StringCompression.ReadCachedString(msg);
                    continue;
                }

                if (expectedType == typeof(Quaternion))
                {
                    parameters[i] = msg.ReadQuaternion();
                    continue;
                }

                if (expectedType == typeof(int))
                {
                    parameters[i] = msg.ReadInt32();
                    continue;
                }

                if (expectedType == typeof(float))
                {
                    parameters[i] = msg.ReadFloat();
                    continue;
                }

                if (expectedType == typeof(bool))
                {
                    parameters[i] = msg.ReadBoolean();
                    continue;
                }

                if (expectedType == typeof(short))
                {
                    parameters[i] = msg.ReadInt16();
                    continue;
                }

                if (expectedType == typeof(byte))
                {
                    parameters[i] = msg.ReadByte();
                    continue;
                }

                if (expectedType == typeof(NetIdType))
                {
                    parameters[i] = msg.ReadNetworkIdValue();
                    continue;
                }

                if (expectedType == typeof(NetworkId))
                {
                    parameters[i] = msg.ReadNetworkId();
                    continue;
                }

                //raw data
                //reference an alias for a generic serializer method with this first arg as the type of it
                parameters[i] = msg.ReadGenericObject();

            }
            return parameters;
        }

        /// <summary>
        /// No count is written; the receiver reads as many values as the target method declares
        /// parameters.
        /// </summary>
        public static void WriteRPCArgs(this NetOutgoingMessage msg, object[] args)
        {
            foreach (var obj in args)
            {
                //handle null
                if (obj == null)
                {
                    msg.Write(true);
                    continue;
                }

                msg.Write(false);

                // The branch is picked by runtime type, so a boxed int passed for an object
                // parameter is written as a raw Int32.
                Type objType = obj.GetType();

                //serialize extensions
                if (objType == typeof(Vector3))
                {
                    msg.Write((Vector3) obj);
                    continue;
                }
                if (objType == typeof(string))
                {
                    msg.WriteCachedString((string) obj);
                    continue;
                }
                if (objType == typeof(Quaternion))
                {
                    msg.Write((Quaternion) obj);
                    continue;
                }
                if (objType == typeof(int))
                {
                    msg.Write((int) obj);
                    continue;
                }
                if (objType == typeof(float))
                {
                    msg.Write((float) obj);
                    continue;
                }
                if (objType == typeof(bool))
                {
                    msg.Write((bool) obj);
                    continue;
                }
                if (objType == typeof(short))
                {
                    msg.Write((short) obj);
                    continue;
                }
                if (objType == typeof(byte))
                {
                    msg.Write((byte) obj);
                    continue;
                }

                if (objType == typeof(NetIdType))
                {
                    // Only the id's Value is written, matching ReadNetworkIdValue on the receiving
                    // side.
                    msg.Write(((NetIdType) obj).Value);
                    continue;
                }

                //send as a net id and not the object
                if (objType == typeof(NetworkId))
                {
                    msg.WriteNetworkId((NetworkId) obj);
                    continue;
                }

                //raw data
                //reference an alias for a generic serializer method with this first arg as the obj
                msg.WriteGenericObject(obj);

            }
        }

        /// <summary>
        /// Writes the cached name followed by the arguments, the order in which ExecuteStaticRPC
        /// and ExecuteObjectRPC read them.
        /// </summary>
        public static void WriteRPC(this NetOutgoingMessage msg, string name, object[] args)
        {
            msg.WriteCachedString(name);
            msg.WriteRPCArgs(args);
        }

    }
}
