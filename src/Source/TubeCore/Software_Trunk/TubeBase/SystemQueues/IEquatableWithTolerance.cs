using System;
using System.Collections.Generic;

namespace TubeBase.SystemQueues
{
    /// <summary>
    /// Interface for set operations with tolerance
    /// </summary>
    /// <typeparam name="V"></typeparam>
    /// <typeparam name="T"></typeparam>
    public interface IEqualityComparerWithTolerance<V , T>  : IEqualityComparer<V>
    {            
        /// <summary>
        /// x&lt;=y+t and x&gt;=y-t
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="t"></param>
        /// <returns></returns>
        bool EqualsWithTolerance(V x, V y, T t);
    }

    /// <summary>
    /// Interface for set operations with tolerance
    /// </summary>
    /// <typeparam name="V"></typeparam>
    /// <typeparam name="T"></typeparam>
    public interface IEquatableWithTolerance<V , T>  : IEquatable<V>
    {     
        /// <summary>
        /// x&lt;=y+t and x&gt;=y-t
        /// </summary>
        /// <param name="other"></param>
        /// <param name="t"></param>
        /// <returns></returns>
        bool EqualsWithTolerance(V other, T t);
    }
}
