/*
 * Represents an immutable index or index range of a variable, with -1 as the "not set" marker.
 * Both values at -1 is empty, a begin with end -1 is a single index, and both set is a range.
 * Parse reads "n" or "a:b" with or without surrounding square brackets, and ToString writes them
 * back with brackets. Equality compares begin and end by value, and == and != route through Equals
 * with null handling.
 */
using System;

namespace CYVIVEX.Interface.Module.OPCUA
{
    /// <summary>
    /// The IndexRange of an Variable.
    /// </summary>
    public class OpcUaIndexRange
    {
        /// <summary>
        /// The value -1 means not set, and the constructors reject anything below -1.
        /// </summary>
        private readonly int _end;
        private readonly int _begin;

        /// <summary>
        /// Last element of the range
        /// </summary>
        public int End
        {
            get { return _end; }
        }

        /// <summary>
        /// First element of the range
        /// </summary>
        public int Begin
        {
            get { return _begin; }
        }

        /// <summary>
        /// The count or elements.
        /// 0 if Invalid
        /// 1 if Index
        /// End-Begin otherwise
        /// </summary>
        public int Count
        {
            get
            {
                // Count is 0 when begin is unset, even if end is set. For example, (3) gives 1 and
                // (2,5) gives 5 - 2 = 3. The constructors do not enforce begin ≤ end, so (5,2)
                // gives -3.
                if (_begin < 0)
                {
                    return 0;
                }
                if (_end < 0)
                {
                    return 1;
                }
                return _end - _begin;
            }
        }

        public bool IsEmpty
        {
            // Begin -1 with end 0 or more is neither empty, an index nor a range, so all three of
            // these checks return false.
            get { return _begin < 0 && _end < 0; }
        }

        public bool IsIndex
        {
            get { return _begin >= 0 && _end < 0; }
        }

        public bool IsRange
        {
            get { return _begin >= 0 && _end >= 0; }
        }

        public OpcUaIndexRange()
        {
            _begin = -1;
            _end = -1;
        }

        public OpcUaIndexRange(int index)
        {
            // An index of -1 is accepted and produces an empty range.
            if (index < -1)
            {
                throw new ArgumentOutOfRangeException("index");
            }

            _begin = index;
            _end = -1;
        }

        public OpcUaIndexRange(int begin, int end)
        {
            // Begin and end are checked separately, and nothing requires begin ≤ end.
            if (begin < -1)
            {
                throw new ArgumentOutOfRangeException("begin");
            }

            if (end < -1)
            {
                throw new ArgumentOutOfRangeException("end");
            }

            _begin = begin;
            _end = end;
        }

        public static OpcUaIndexRange Parse(string text)
        {
            if (!string.IsNullOrEmpty(text))
            {
                // Brackets are stripped only when both are present. A text such as "[3" keeps its
                // bracket, and int.Parse then throws FormatException.
                int begin = 0;
                int end = text.Length - 1;
                if (text[begin] == '[' && text[end] == ']')
                {
                    begin++;
                    end--;
                }

                // The colon is searched only inside the brackets. For "[2:5]", begin is 1, end is
                // 3 and the colon is at 2, so "2" and "5" are parsed. A negative number such as
                // "-3" reaches the constructor, which throws ArgumentOutOfRangeException.
                int position = text.IndexOf(':', begin, end - begin + 1);
                return
                    position < 0 ?
                    new OpcUaIndexRange(int.Parse(text.Substring(begin, end - begin + 1))) :
                    new OpcUaIndexRange(int.Parse(text.Substring(begin, position - begin)), int.Parse(text.Substring(position + 1, end - position)));
            }
            // This point is reached only for null or empty text.
            throw new FormatException("Input string format was invalid");
        }

        public override string ToString()
        {
            // An empty range prints as "[-1]", because only end is tested.
            return _end >= 0 ? string.Format("[{0}:{1}]", _begin, _end) : string.Format("[{0}]", _begin);
        }

        public string ToStringWithoutBrackets()
        {
            return _end >= 0 ? string.Format("{0}:{1}", _begin, _end) : string.Format("{0}", _begin);
        }

        public static bool operator ==(OpcUaIndexRange range1, OpcUaIndexRange range2)
        {
            // Casting to object compares references and so avoids recursing into this operator.
            return (object)range1 == null ? (object)range2 == null : range1.Equals(range2);
        }

        public static bool operator !=(OpcUaIndexRange range1, OpcUaIndexRange range2)
        {
            return (object)range1 == null ? (object)range2 != null : !range1.Equals(range2);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            var range = obj as OpcUaIndexRange;
            return range != null && range._begin == _begin && range._end == _end;
        }

        public override int GetHashCode()
        {
            // Hashing the same two fields that Equals compares gives equal ranges equal hashes.
            // Different ranges can still collide, for example (2,5) and (5,2) both give 7.
            return _begin.GetHashCode() + _end.GetHashCode();
        }
    }
}
