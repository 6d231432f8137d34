/*
 * Immutable holder of three values with member-wise equality, a hash that combines all three, and
 * a formatted string form.
 */
namespace Britetec
{
    internal sealed class bd<T0, T1, T2>
    {
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly T0 originValue;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly T1 keywordsValue;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly T2 stateValue;

        [System.Diagnostics.DebuggerHidden]
        public bd(T0 origin, T1 keywords, T2 state)
        {
            this.originValue = origin;
            this.keywordsValue = keywords;
            this.stateValue = state;
        }

        public T0 origin
        {
            get { return this.originValue; }
        }

        public T1 keywords
        {
            get { return this.keywordsValue; }
        }

        public T2 state
        {
            get { return this.stateValue; }
        }

        [System.Diagnostics.DebuggerHidden]
        public override bool Equals(object obj)
        {
            bd<T0, T1, T2> other = obj as bd<T0, T1, T2>;
            // The same reference is equal at once. Otherwise obj must be this exact generic type,
            // since as yields null for anything else, and all three values must match by their
            // default comparers, which treat two nulls as equal.
            return (object)this == (object)other || other != null && System.Collections.Generic.EqualityComparer<T0>.Default.Equals(this.originValue, other.originValue) && System.Collections.Generic.EqualityComparer<T1>.Default.Equals(this.keywordsValue, other.keywordsValue) && System.Collections.Generic.EqualityComparer<T2>.Default.Equals(this.stateValue, other.stateValue);
        }

        [System.Diagnostics.DebuggerHidden]
        public override int GetHashCode()
        {
            // Folds the three hashes in a fixed order, multiplying the running value before adding
            // the next hash. Equal values therefore give equal hashes, and swapping origin and
            // keywords usually changes the result.
            return ((1211116223 + System.Collections.Generic.EqualityComparer<T0>.Default.GetHashCode(this.originValue)) * -1521134295 + System.Collections.Generic.EqualityComparer<T1>.Default.GetHashCode(this.keywordsValue)) * -1521134295 + System.Collections.Generic.EqualityComparer<T2>.Default.GetHashCode(this.stateValue);
        }

        [System.Diagnostics.DebuggerHidden]
        public override string ToString()
        {
            string format = StringResources.GetString(-495321490);
            object[] values = new object[]
            {
                this.originValue?.ToString(),
                this.keywordsValue?.ToString(),
                this.stateValue?.ToString()
            };
            // A null format provider means the current culture is used.
            return string.Format((System.IFormatProvider)null, format, values);
        }
    }
}
