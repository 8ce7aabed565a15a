/*
 * Gives an optional value that callers use through callbacks. Some and SomeWhenNotNull build a
 * filled Maybe, while None and default build an empty one. The Value overloads run the some branch
 * or the none branch depending on IsSome. GetOrThrow is the only way to read the value directly,
 * and it throws the caller's exception when the Maybe is empty. SingleOrMaybe turns a sequence of
 * zero or one item into a Maybe.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace SharedKernel.Extensions
{
    /// <summary>
    /// A value that may be absent. A struct, so a default Maybe is None and calling it does
    /// nothing.
    /// </summary>
    public struct Maybe<T>
    {
        readonly T _value;

        /// <summary>
        /// Private, so IsSome is true only for values built through Some; Some(null) still counts
        /// as present.
        /// </summary>
        Maybe(T value)
        {
            _value = value;
            IsSome = true;
        }

        public bool IsSome { get; }
        public bool IsNone => !IsSome;

        public static Maybe<T> None => default(Maybe<T>);

        public static Maybe<T> Some(T value) => new Maybe<T>(value);

        /// <summary>
        /// Unlike Some, a null reference gives None; for a non-nullable value type the comparison
        /// is never true, so the result is always Some.
        /// </summary>
        public static Maybe<T> SomeWhenNotNull(T value) => value == null ? None : Some(value);

        public void Value(Action<T> some)
        {
            if (IsSome)
            {
                some(_value);
            }
        }

        public void Value(Action<T> some, Action none)
        {
            if (IsSome)
            {
                some(_value);
            }
            else
            {
                none();
            }
        }

        public Task Value(Func<T, Task> some)
        {
            // With nothing to run, returns an already finished task, so callers can await the
            // result without checking for null.
            return IsSome ? some(_value) : Task.CompletedTask;
        }

        public TResult Value<TResult>(Func<T, TResult> some, Func<TResult> none)
        {
            return IsSome ? some(_value) : none();
        }

        public T GetOrThrow(Exception exception)
        {
            if (IsNone)
            {
                throw exception;
            }

            return _value;
        }
    }

    public static class MaybeExtensions
    {
        /// <summary>
        /// None when nothing matches; throws, like Single, when several do.
        /// </summary>
        public static Maybe<T> SingleOrMaybe<T>(this IEnumerable<T> source, Func<T, bool> predicate)
        {
            return source.Where(predicate).SingleOrMaybe();
        }

        public static Maybe<T> SingleOrMaybe<T>(this IEnumerable<T> source)
        {
            // Take(2) reads at most two items, which is enough to tell zero, one and several
            // apart; a sequence of a thousand matches still stops after the second.
            var items = source.Take(2).ToList();
            if (items.Count > 1)
            {
                throw new InvalidOperationException("Sequence contains more than one matching element");
            }

            return items.Count == 1 ? Maybe<T>.Some(items[0]) : Maybe<T>.None;
        }
    }
}
