/*
 * Creates one lazily built instance per strategy type, calling its parameterless constructor
 * through reflection so that private constructors work. Lazy's default mode makes the first
 * creation thread-safe.
 */
namespace TubeBase.SignalOutput
{
    using System;
    using System.Reflection;

    using TubeContracts.Hardware;

    internal class SingletonFactory<T> where T : ISignalOutputStrategy
    {
        public static T Instance
        {
            get { return _instance.Value; }
        }

        private static T CreateUsingReflection()
        {
            var ctor = typeof(T).GetConstructor(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
            return (T)ctor.Invoke(null);
        }

        private static Lazy<T> _instance = new Lazy<T>(CreateUsingReflection);
    }
}
