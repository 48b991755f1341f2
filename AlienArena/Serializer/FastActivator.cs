/*
 * Creates objects by Type faster than plain reflection by compiling each parameterless constructor
 * call into a cached delegate. Unity calls CreateCache at load, and it fills a shared concurrent
 * cache on a background thread, so callers may run while the cache is still filling. Any type that
 * is not yet cached falls back to Activator, or to an uninitialized object when it has no public
 * parameterless constructor. The args and array helpers skip the cache and go straight to
 * Activator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using UnityEngine;
using Activator = System.Activator;

public static class FastActivator
{
    /// <summary>
    /// Initialized is set only when the scan thread finishes, and _isCreatingCache stays true
    /// during the scan so that callers do not start a second one.
    /// </summary>
    private static bool Initialized;
    private static bool _isCreatingCache;
    private static System.Collections.Concurrent.ConcurrentDictionary<System.Type, Func<object>> Cache;

    [RuntimeInitializeOnLoadMethod]
    public static void CreateCache()
    {
        if(Initialized)
            return;

        // CompareExchange installs a dictionary only when none exists yet, so a repeated call
        // keeps the one that lookups already use.
        System.Threading.Interlocked.CompareExchange(ref Cache, new System.Collections.Concurrent.ConcurrentDictionary<System.Type, Func<object>>(), null);
        _isCreatingCache = true;

        var thread = new System.Threading.Thread(() =>
                                                     {
                                                         foreach(var assembly in AppDomain.CurrentDomain.GetAssemblies())
                                                         {
                                                             // Assemblies whose full name contains UnityEngine
                                                             // are skipped, so their types always take the
                                                             // fallback paths in CreateInstance.
                                                             if(assembly.FullName.Contains("UnityEngine"))
                                                                 continue;

                                                             Type[] types;
                                                             // When some types fail to load,
                                                             // ReflectionTypeLoadException.Types holds the loaded
                                                             // types and nulls for the rest, and only the
                                                             // non-null entries are scanned.
                                                             try { types = assembly.GetTypes(); }
                                                             catch(System.Reflection.ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                                                             foreach(var type in types)
                                                             {
                                                                 // Only concrete, closed types with a public
                                                                 // parameterless constructor get a compiled new T()
                                                                 // delegate; a type whose expression fails to build
                                                                 // or compile stays uncached.
                                                                 if(type.GetConstructor(Type.EmptyTypes) != null && !type.IsAbstract && !type.IsGenericTypeDefinition)
                                                                 {
                                                                     try
                                                                     {
                                                                         Cache[type] = Expression.Lambda<Func<object>>(Expression.New(type)).Compile();
                                                                     }
                                                                     catch(Exception) { }
                                                                 }
                                                             }
                                                         }

                                                         _isCreatingCache = false;
                                                         Initialized = true;
                                                     });
        thread.Start();
    }

    public static object CreateInstance(Type t)
    {
        if(!Initialized)
        {
            if(!_isCreatingCache)
                CreateCache();
        }
        
        // For an uncached type with no public parameterless constructor, GetUninitializedObject
        // runs no constructor, so fields keep their default values and their initializers never
        // run.
        if(!Cache.ContainsKey(t))
        {
            var lacksParameterlessConstructor = t.GetConstructor(Type.EmptyTypes) == null;
            
            if(lacksParameterlessConstructor)
                return System.Runtime.Serialization.FormatterServices.GetUninitializedObject(t);
            else
                return Activator.CreateInstance(t);
        }
        else
        {
            return Cache[t]();
        }
    }

    public static object CreateInstanceArgsArray(Type t, object[] args)
    {
        return Activator.CreateInstance(t, args);
    }

    public static object CreateInstanceArgs(Type t, params object[] args)
    {
        return CreateInstanceArgsArray(t, args);
    }

    /// <summary>
    /// Uses the same lookup and fallbacks as the Type overload, with the result cast to T.
    /// </summary>
    public static T CreateInstance<T>()
    {
        if(!Initialized)
        {
            if(!_isCreatingCache)
                CreateCache();
        }

        var type = typeof(T);

        if (!Cache.ContainsKey(type))
        {
            var lacksParameterlessConstructor = type.GetConstructor(Type.EmptyTypes) == null;

            if (lacksParameterlessConstructor)
                return (T)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(type);
            else
                return Activator.CreateInstance<T>();
        }
        else
        {
            return (T)Cache[type]();
        }
    }

    public static Array CreateArray(Type type, int len)
    {
        // The array type's constructor takes the length, so CreateArray(typeof(int[]), 5) yields
        // an int[5] with zeroed elements.
        return Activator.CreateInstance(type, new object[] {len}) as Array;
    }
}
