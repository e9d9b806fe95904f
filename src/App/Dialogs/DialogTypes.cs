using System.Collections.Generic;

namespace App.Dialogs
{
    /// <summary>What DocumentOverviewDialog lists to pick from.</summary>
    internal enum LoadMode
    {
        Documents,
        Categories
    }

    /// <summary>A pair of values compared by value, as a grouping key.</summary>
    internal sealed class KeyPair<TFirst, TSecond>
    {
        private readonly TFirst first;
        private readonly TSecond second;

        public KeyPair(TFirst first, TSecond second)
        {
            this.first = first;
            this.second = second;
        }

        public TFirst GetFirst() => first;

        public TSecond GetSecond() => second;

        public override bool Equals(object obj)
        {
            return obj is KeyPair<TFirst, TSecond> other &&
                EqualityComparer<TFirst>.Default.Equals(first, other.first) &&
                EqualityComparer<TSecond>.Default.Equals(second, other.second);
        }

        public override int GetHashCode()
        {
            return (EqualityComparer<TFirst>.Default.GetHashCode(first) * 397) ^ EqualityComparer<TSecond>.Default.GetHashCode(second);
        }
    }
}

namespace ZendaBex.Excel
{
    /// <summary>How much a result card in the task pane shows.</summary>
    internal enum DetailLevel
    {
        Detailed,
        Compact
    }
}
