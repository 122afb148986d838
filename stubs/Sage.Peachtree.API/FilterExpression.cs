// Stand-in for the Sage 50 SDK: filters and the lists that load the company's entities through them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Sage.Peachtree.API
{
    public class FilterExpression
    {
        private readonly Func<object, object> evaluate;

        private FilterExpression(Func<object, object> evaluate)
        {
            this.evaluate = evaluate;
        }

        internal bool Matches(object entity)
        {
            return (bool)evaluate(entity);
        }

        // "Type.Name" reads property Name of each entity.
        public static FilterExpression Property(string name)
        {
            string propertyName = name.Substring(name.LastIndexOf('.') + 1);
            return new FilterExpression(entity => entity.GetType().GetProperty(propertyName).GetValue(entity));
        }

        public static FilterExpression Constant(object value)
        {
            return new FilterExpression(entity => value);
        }

        public static FilterExpression Equal(FilterExpression left, FilterExpression right)
        {
            return new FilterExpression(entity => Equals(left.evaluate(entity), right.evaluate(entity)));
        }

        public static FilterExpression GreaterThanOrEqual(FilterExpression left, FilterExpression right)
        {
            return new FilterExpression(entity => Comparer.Default.Compare(left.evaluate(entity), right.evaluate(entity)) >= 0);
        }
    }

    public abstract class EntityList<T> : IEnumerable<T>
    {
        private readonly Func<List<T>> source;
        private List<T> loaded = new List<T>();

        internal EntityList(Func<List<T>> source)
        {
            this.source = source;
        }

        public int Count => loaded.Count;

        public T this[int index] => loaded[index];

        public void Load(Collections.Generic.LoadModifiers modifiers)
        {
            loaded = source().Where(entity => modifiers.Filters == null || modifiers.Filters.Matches(entity)).ToList();
        }

        public IEnumerator<T> GetEnumerator()
        {
            return loaded.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}

namespace Sage.Peachtree.API.Collections.Generic
{
    public class LoadModifiers
    {
        public FilterExpression Filters { get; set; }

        public static LoadModifiers Create()
        {
            return new LoadModifiers();
        }
    }
}
