/*
 * A forward cursor over a byte array, used here to scan text line by line. Each cursor pairs an
 * array with an index. Clone, SliceFrom and the search methods hand back new cursors over the same
 * array. Next, AdvanceBy, Retreat and RetreatBy move the cursor passed in and return that same
 * object, so callers clone first when they must keep a position. Reading exactly at the end yields
 * 0 instead of throwing, and the line-scanning and comparison loops rely on that 0 as a
 * terminator. Strings become bytes through Encoding.Default, so results depend on the runtime's
 * default encoding.
 */
namespace WelraNo
{
    using System;

    internal class ByteCursor:System.Object {
        /// <summary>
        /// The array is held by reference. FromBytes, Clone, SliceFrom and every search result
        /// share it, so a WriteByte through one cursor is seen through all of them.
        /// </summary>
        byte[] bytes=null;
        /// <summary>
        /// Moves never clamp this index. The read accessors treat exactly bytes.Length as the end
        /// and return 0 there.
        /// </summary>
        int index=0;
        public ByteCursor() {
		
        }
        /// <summary>
        /// Returns the shared array itself, so UUEncode's BlockCopy reads straight from the
        /// cursor's data.
        /// </summary>
        public byte[] Buffer {
            get {
                return bytes;
            }
        }
        /// <summary>
        /// Decodes from the current index to the end through ToString().
        /// </summary>
        public string Text {
            get { 
                return this.ToString();
            }
        }
        /// <summary>
        /// Wraps source at index 0 without copying it. A null source gives a cursor for which
        /// IsNull is true.
        /// </summary>
        public static ByteCursor FromBytes(byte[] source) {
            ByteCursor cursor=new ByteCursor();
            cursor.bytes=source;
            return cursor;
        }
        /// <summary>
        /// Encodes with Encoding.Default, so the byte values for non-ASCII text depend on the
        /// runtime's default code page.
        /// </summary>
        public static ByteCursor FromString(string source) {
            ByteCursor cursor=new ByteCursor();
            cursor.bytes=System.Text.Encoding.Default.GetBytes(source);
            return cursor;
        }
        /// <summary>
        /// Two cursors match when both are empty, or when they point at the very same array
        /// instance and the same index. Array Equals is reference equality, so equal contents in
        /// different arrays do not count.
        /// </summary>
        public static bool IsSameSpan(ByteCursor left, ByteCursor right) {
            if(left.Buffer==null && right.Buffer==null)
            {
                return true;
            }
            if(left.Buffer!=null && right.Buffer!=null && left.Buffer.Equals(right.Buffer) && left.Position==right.Position) {
                return true;
            }
            return false;
        }
        ///<summary>배열의 끝(true)인지 확인한다.</summary>
        ///<returns>bool</returns>
        public bool AtEnd {
            get {
                // Uses >= so a cursor moved past the end still counts as ended.
                return (index >= bytes.Length);
            }
        }
        ///<summary>배열의 끝(false)인지 확인한다.</summary>
        ///<returns>bool</returns>
        public bool HasMore {
            get {
                // Exact negation of AtEnd.
                return (index < bytes.Length);
            }
        }
        ///<summary>배열의 현재 Index를 가져온다.</summary>
        ///<returns>int</returns>
        public int Position {
            get {
                return index;
            }
        }
        ///<summary>배열의 현재 바이트를 가져온다.</summary>
        ///<returns>byte</returns>
        public byte Current {
            get {
                // Only an index exactly at the end yields 0; an index beyond it, or a negative
                // one, throws from the array access. A real 0 byte in the data reads the same as
                // the end.
                if(index==bytes.Length) {
                    return 0;
                }
                return bytes[index];
            }
        }
        ///<summary>배열의 현재 위치에 바이트를 쓴다.</summary>
        protected internal void WriteByte(byte value) {
            // No bounds check here, unlike WriteByteAt.
            bytes[index]=value;
        }
        ///<summary>배열의 현재 위치에서 지정한 숫자만큼 떨어진 곳에 바이트를 쓴다.</summary>
        protected internal void WriteByteAt(byte value, int offset) {
            // Writes at or past the end are dropped without error.
            if(index + offset < bytes.Length) {
                bytes[index+offset]=value;
            }
        }
        ///<summary>배열에서 현재 바이트가 대문자(A-Z)라면 Lowercase()로 바꾼 byte를 반환한다.</summary>
        ///<returns>byte</returns>
        public byte CurrentLower {
            get {
                if(index==bytes.Length) {
                    return 0;
                }
                byte value=bytes[index];
                // Only ASCII A–Z (65–90) are folded, by adding 32: 'B' 66 becomes 'b' 98. Every
                // other byte passes through unchanged.
                if(value >= 65 && value <= 90) {
                    value+=32;
                }
                return value;
            }
        }
        ///<summary>비워져있는지 확인한다.</summary>
        ///<returns>bool</returns>
        public bool IsNull() {
            return (bytes==null);
        }
        public static bool GreaterThan(ByteCursor left, ByteCursor right) {
            // Object.Equals on arrays compares references. Cursors over different arrays therefore
            // throw ArgumentException, even with identical contents, and the same check guards the
            // three comparisons below.
            if(!left.bytes.Equals(right.bytes)) {
                throw new ArgumentException();
            }
            return left.index > right.index;
        }
        public static bool GreaterOrEqual(ByteCursor left, ByteCursor right) {
            if(!left.bytes.Equals(right.bytes)) {
                throw new ArgumentException();
            }
            return left.index >= right.index;
        }
        public static bool LessThan(ByteCursor left, ByteCursor right) {
            if(!left.bytes.Equals(right.bytes)) {
                throw new ArgumentException();
            }
            return left.index < right.index;
        }
        public static bool LessOrEqual(ByteCursor left, ByteCursor right) {
            if(!left.bytes.Equals(right.bytes)) {
                throw new ArgumentException();
            }
            return left.index <= right.index;
        }
        /// <summary>
        /// 배열의 현재 바이트를 가져온다.
        /// </summary>
        /// <returns></returns>
        public byte Peek() {
            // Same result as Current.
            if(index==bytes.Length) {
                return 0;
            }
            return bytes[index];
        }
        /// <summary>
        /// 배열의 현재 바이트를 지정한 숫자만큼 떨어진 바이트를 가져온다.
        /// </summary>
        /// <param name="offset"></param>
        /// <returns></returns>
        public byte PeekAt(int offset) {
            // Returns 0 only when index+offset lands exactly on the end. Other out-of-range
            // offsets throw from the array access.
            if(index + offset==bytes.Length) {
                return 0;
            }
            return bytes[index+offset];
        }
        ///<summary>
        ///위치를 한 칸 앞으로 이동시킨다.
        ///</summary>
        public static ByteCursor Next(ByteCursor cursor) {
            // Mutates the cursor passed in and returns that same object. In cursor=Next(cursor),
            // the argument and the result are one cursor.
            cursor.index++;
            return cursor;
        }
        ///<summary>
        ///위치를 지정한 숫자만큼 앞으로 이동시킨다.
        ///</summary>
        public static ByteCursor AdvanceBy(ByteCursor cursor, int count) {
            // Moves in place like Next, with no range check, so the index may pass the end.
            cursor.index+=count;
            return cursor;
        }
        public static ByteCursor Retreat(ByteCursor cursor) {
            // Moves back in place. Nothing stops the index from going below zero.
            cursor.index--;
            return cursor;
        }
        public static int DistanceBetween(ByteCursor left, ByteCursor right) {
            // Positive when left is further on. The arrays are not compared, so the value only has
            // meaning for cursors over the same array.
            return left.index - right.index;
        }
        ///<summary>
        ///위치를 지정한 숫자만큼 뒤로 이동시킨다.
        ///</summary>
        public static ByteCursor RetreatBy(ByteCursor cursor, int count) {
            // Moves back in place by count, without a range check.
            cursor.index-=count;
            return cursor;
        }
        ///<summary>위치를 증가시킨 ByteCursor 새 인덱스를 반환한다.</summary>
        ///<returns>ByteCursor</returns>
        public ByteCursor SliceFrom(int offset) {
            // Shares the array and does not validate index+offset.
            ByteCursor cursor=new ByteCursor();
            cursor.bytes=bytes;
            cursor.index=index+offset;
            return cursor;
        }
        ///<summary>ByteCursor 객체를 생성하여 반환한다.</summary>
        ///<returns>ByteCursor</returns>
        public ByteCursor Clone() {
            // The copy shares the array but has its own index, so moving it leaves this cursor
            // where it was.
            ByteCursor cursor=new ByteCursor();
            cursor.bytes=bytes;
            cursor.index=index;
            return cursor;
        }
        /// <summary>
        /// 인덱스와 배열의 끝 간의 거리를 구한다.
        /// </summary>
        /// <returns>int</returns>
        public int Length {
            get {
                // Counts the remaining bytes from index. The result is negative if the index has
                // been moved past the end.
                return bytes.Length-index;
            }
        }
        /// <summary>
        /// 문자를 찾아 처음 Index 위치를 반환한다.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public ByteCursor IndexOf(char value) {
            // Convert.ToByte throws OverflowException for chars above 255.
            return IndexOf(System.Convert.ToByte(value));
        }
        /// <summary>
        /// 배열의 끝에서부터 문자를 찾아 처음 Index 위치를 반환한다.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public ByteCursor LastIndexOf(char value) {
            return LastIndexOf(System.Convert.ToByte(value));
        }
        /// <summary>
        /// 배열의 끝에서부터 바이트를 찾아 처음 Index 위치를 반환한다.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public ByteCursor LastIndexOf(byte value) {
            ByteCursor result=null;
            int length=bytes.Length;
            // Scans from the last byte down to the current index inclusive, so a match before the
            // cursor is never returned. Returns null when nothing matches.
            for(int i=length-1;i>=index;i--) {
                if(bytes[i]==value) {
                    result=new ByteCursor();
                    result.index=i;
                    result.bytes=bytes;
                    break;
                }
            }
            return result;
        }
        /// <summary>
        /// 배열에서 바이트를 찾아 처음 Index 위치를 반환한다.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public ByteCursor IndexOf(byte value) {
            ByteCursor result=null;
            // Scans from the current index to the end. The result is a new cursor at the first
            // match, or null.
            for(int length=bytes.Length,i=index;i<length;i++) {
                if(bytes[i]==value) {
                    result=new ByteCursor();
                    result.index=i;
                    result.bytes=bytes;
                    break;
                }
            }
            return result;
        }
        /// <summary>
        /// 배열에서 지정한 바이트 중 하나를 찾아 처음 Index 위치를 반환한다.
        /// </summary>
        /// <param name="values"></param>
        /// <returns></returns>
        public ByteCursor IndexOfAny(byte[] values) {
            ByteCursor result=null;
            int length=bytes.Length;
            int count=values.Length;
            // The outer loop runs over positions and the inner loop over candidates, so the
            // earliest position wins whatever the order of values.
            for(int i=index;i<length;i++) {
                byte current=bytes[i];
                for(int j=0;j<count;j++) {
                    if(current==values[j]) {
                        result=new ByteCursor();
                        result.index=i;
                        result.bytes=bytes;
                        return result;
                    }
                }
            }
            return result;
        }
        ///<summary>배열에서 지정한 문자 중 하나를 찾아 처음 Index 위치를 반환한다.</summary>
        ///<returns>ByteCursor</returns>
        public ByteCursor IndexOfAny(string values) {
            // Encoding.Default turns the candidate characters into bytes; "\r\n" gives 13 and 10.
            byte[] valueBytes=System.Text.Encoding.Default.GetBytes(values);
            return IndexOfAny(valueBytes);
        }
        ///<summary>Newline을 찾아 그 다음 Index 위치를 반환한다.</summary>
        ///<returns>ByteCursor</returns>
        public ByteCursor SkipLine() {
            // Finds the first CR or LF; a CR directly followed by LF is stepped over as one
            // terminator. In "ab\r\ncd" from 0, CR is at 2 and LF at 3, so the result is 4.
            // Returns null when no terminator follows, so a last line without a newline yields
            // null.
            ByteCursor cursor=IndexOfAny("\r\n");
            if(cursor==null) {
                return null;
            }
            if(cursor.Current==13) {
                cursor=Next(cursor);
                if(cursor.Current==10) {
                    cursor=Next(cursor);
                }
            } else {
                cursor=Next(cursor);
            }
            return cursor;
        }
        ///<summary>Newline을 찾아 처음 Index 위치를 반환한다.</summary>
        ///<returns>ByteCursor</returns>
        public ByteCursor FindLineEnd() {
            // Returns a cursor on the CR or LF itself, or null.
            ByteCursor cursor=IndexOfAny("\r\n");
            return cursor;
        }
        ///<summary>빈 행을 찾아 그 시작 Index 위치를 반환한다.</summary>
        ///<returns>ByteCursor</returns>
        public ByteCursor SkipToNextLine() {
            // Hops from line end to line end until the byte after a terminator is itself CR or LF,
            // which marks an empty line. In "a\r\n\r\nb" from 0 it stops at 3, the empty line's
            // CR. Returns null if no empty line is found; break leaves the loop before the
            // condition reads the null cursor.
            ByteCursor cursor=Clone();
            do {
                cursor=cursor.FindLineEnd();
                if(cursor==null) {
                    break;
                }
                if(cursor.Current==13) {
                    cursor=Next(cursor);
                    if(cursor.Current==10) {
                        cursor=Next(cursor);
                    }
                } else {
                    cursor=Next(cursor);
                }
            }while(cursor.Current!=13 && cursor.Current!=10);
            return cursor;
        }
        ///<summary>빈 행을 찾아 그 다음 Index 위치를 반환한다.</summary>
        ///<returns>ByteCursor</returns>
        public ByteCursor SkipToLineAfter() {
            // Runs the same search as SkipToNextLine, then also steps over the empty line's
            // terminator, so "a\r\n\r\nb" gives 5. Returns null when no empty line exists.
            ByteCursor cursor=Clone();
            do {
                cursor=cursor.FindLineEnd();
                if(cursor==null) {
                    return null;
                }
                if(cursor.Current==13) {
                    cursor=Next(cursor);
                    if(cursor.Current==10) {
                        cursor=Next(cursor);
                    }
                } else {
                    cursor=Next(cursor);
                }
            }while(cursor.Current!=13 && cursor.Current!=10);
            // Steps over the blank line's own CR, CRLF or LF.
            if(cursor.Current==13) {
                cursor=Next(cursor);
                if(cursor.Current==10) {
                    cursor=Next(cursor);
                }
            } else {
                cursor=Next(cursor);
            }
            return cursor;
        }
        ///<summary>빈 행 바로 앞 행의 끝 Index 위치를 반환한다.</summary>
        ///<returns>ByteCursor</returns>
        public ByteCursor LineStartAfter() {
            // Keeps a clone of each terminator before stepping past it. When the loop stops on an
            // empty line, lineEnd is the terminator of the preceding line: 1 in "a\r\n\r\nb". If
            // no empty line is found, the last FindLineEnd sets lineEnd to null.
            ByteCursor cursor=Clone();
            ByteCursor lineEnd;
            do {
                cursor=cursor.FindLineEnd();
                lineEnd=cursor==null ? null : cursor.Clone();
                if(cursor==null) {
                    break;
                }
                if(cursor.Current==13) {
                    cursor=Next(cursor);
                    if(cursor.Current==10) {
                        cursor=Next(cursor);
                    }
                } else {
                    cursor=Next(cursor);
                }
            }while(cursor.Current!=13 && cursor.Current!=10);
            return lineEnd;
        }
        ///<summary>배열의 현재부터 string값만큼이 일치하는지 검사한다.(대소문자 구분)</summary>
        ///<returns>int</returns>
        public static int CompareTo(ByteCursor cursor, string text) {
            ByteCursor other=FromBytes(System.Text.Encoding.Default.GetBytes(text));
            return CompareTo(cursor, other);
        }
        ///<summary>배열의 현재부터 ByteCursor값만큼이 일치하는지 검사한다.(대소문자 구분)</summary>
        ///<returns>int</returns>
        public static int CompareTo(ByteCursor cursor, ByteCursor other) {
            ByteCursor left=cursor.Clone();
            ByteCursor right=other.Clone();
            // Walks both cursors while their bytes agree and left has bytes left. Reading at an
            // end yields 0, which stops the walk when one side runs out. The result is 0 only when
            // the whole remainder of cursor equals the whole of other.
            while(left.Current==right.Current && left.HasMore) {
                left=Next(left);
                right=Next(right);
            }
            if(left.Current==right.Current && left.AtEnd) {
                return 0;
            }
            // Returns -1 when left still has bytes after other is used up, as with "abc" against
            // "ab".
            if(left.HasMore && right.AtEnd) {
                return -1;
            }
            if(right.HasMore && left.AtEnd) {
                return 1;
            }
            // At a differing byte the result is 1 when left's byte is smaller and -1 when it is
            // larger. "abc" against "abd" gives 1, since 'c' 99 < 'd' 100.
            if(left.Current <= right.Current) {
                return 1;
            }
            return -1;
        }
        ///<summary>배열의 현재부터 string값만큼이 일치하는지 검사한다.(대소문자 무시)</summary>
        ///<returns>int</returns>
        public static int CompareIgnoreCase(ByteCursor cursor, string text) {
            ByteCursor other=FromBytes(System.Text.Encoding.Default.GetBytes(text));
            return CompareIgnoreCase(cursor, other);
        }
        ///<summary>배열의 현재부터 ByteCursor값만큼이 일치하는지 검사한다.(대소문자 무시)</summary>
        ///<returns>int</returns>
        public static int CompareIgnoreCase(ByteCursor cursor, ByteCursor other) {
            ByteCursor left=cursor.Clone();
            ByteCursor right=other.Clone();
            // Same walk and results as CompareTo, but through CurrentLower, so only ASCII A–Z
            // match their lower-case forms.
            while(left.CurrentLower==right.CurrentLower && left.HasMore) {
                left=Next(left);
                right=Next(right);
            }
            if(left.CurrentLower==right.CurrentLower && left.AtEnd) {
                return 0;
            }
            if(left.HasMore && right.AtEnd) {
                return -1;
            }
            if(right.HasMore && left.AtEnd) {
                return 1;
            }
            if(left.CurrentLower <= right.CurrentLower) {
                return 1;
            }
            return -1;
        }
        ///<summary>배열의 현재부터 string값만큼이 일치하는지 검사한다.(대소문자 구분, 길이예외)</summary>
        ///<returns>int</returns>
        public static int CompareFirst(ByteCursor cursor, string text, int count) {
            ByteCursor other=FromBytes(System.Text.Encoding.Default.GetBytes(text));
            return CompareFirst(cursor, other, count);
        }
        ///<summary>원하는 문자열의 인덱스를 반환한다.</summary>
        ///<returns>ByteCursor</returns>
        public static ByteCursor FindString(ByteCursor cursor, string text) {
            ByteCursor pattern=FromBytes(System.Text.Encoding.Default.GetBytes(text));
            // Slides a clone forward one byte at a time and tests pattern.Length bytes with
            // CompareFirst at each spot. The returned cursor is that clone, separate from the
            // argument. Returns null when no spot matches.
            for(ByteCursor candidate=cursor.Clone();!candidate.AtEnd;candidate=ByteCursor.Next(candidate)) {
                if(ByteCursor.CompareFirst(candidate, pattern, pattern.Length)==0) {
                    return candidate;
                }
            }
            return null;
        }
        ///<summary>배열의 현재부터 ByteCursor값만큼이 일치하는지 검사한다.(대소문자 구분, 길이예외)</summary>
        ///<returns>int</returns>
        public static int CompareFirst(ByteCursor cursor, ByteCursor other, int count) {
            ByteCursor left=cursor.Clone();
            ByteCursor right=other.Clone();
            // matched counts the byte being compared, so it starts at 1 and the loop stops once
            // count bytes are reached.
            int matched=1;
            while(left.Current==right.Current && (left.HasMore && matched < count)) {
                left=Next(left);
                right=Next(right);
                matched++;
            }
            // Example: "begin 644 x" against "begin" with count 5. The loop passes b, e, g, i
            // while matched rises to 5, then stops on 'n'; 'n' equals 'n', so the result is 0.
            if(left.Current==right.Current && matched==count) {
                return 0;
            }
            // Both sides ending together after more than one step also counts as a match, even if
            // fewer than count bytes were compared.
            if(left.AtEnd && right.AtEnd && matched>1) {
                return 0;
            }
            if(left.HasMore && right.AtEnd) {
                return -1;
            }
            if(right.HasMore && left.AtEnd) {
                return 1;
            }
            if(left.Current <= right.Current) {
                return 1;
            }
            return -1;
        }
        ///<summary>배열의 현재부터 string값만큼이 일치하는지 검사한다.(대소문자 무시, 길이예외)</summary>
        ///<returns>int</returns>
        public static int CompareFirstIgnoreCase(ByteCursor cursor, string text, int count) {
            ByteCursor other=FromBytes(System.Text.Encoding.Default.GetBytes(text));
            return CompareFirstIgnoreCase(cursor, other, count);
        }
        ///<summary>배열의 현재부터 ByteCursor값만큼이 일치하는지 검사한다.(대소문자 무시, 길이예외)</summary>
        ///<returns>int</returns>
        public static int CompareFirstIgnoreCase(ByteCursor cursor, ByteCursor other, int count) {
            ByteCursor left=cursor.Clone();
            ByteCursor right=other.Clone();
            int matched=1;
            // Same logic as CompareFirst, with ASCII case folding through CurrentLower.
            // UUEncode.LoadEntries uses it to find "begin" and "end" lines.
            while(left.CurrentLower==right.CurrentLower && (left.HasMore && matched < count)) {
                left=Next(left);
                right=Next(right);
                matched++;
            }
            if(left.CurrentLower==right.CurrentLower && matched==count) {
                return 0;
            }
            if(left.AtEnd && right.AtEnd && matched>1) {
                return 0;
            }
            if(left.HasMore && right.AtEnd) {
                return -1;
            }
            if(right.HasMore && left.AtEnd) {
                return 1;
            }
            if(left.CurrentLower <= right.CurrentLower) {
                return 1;
            }
            return -1;
        }
        ///<summary>배열의 내용을 문자열로 출력합니다.</summary>
        ///<returns>string</returns>
        public override System.String ToString() {
            // Decodes from the current index to the end with Encoding.Default.
            return System.Text.Encoding.Default.GetString(bytes, index, Length);
        }
        ///<summary>배열의 내용을 문자열의 지정한 길이만큼 출력합니다.</summary>
        ///<returns>string</returns>
        public string ToString(int count) {
            // Only a count that is too large is clamped, to the remaining bytes.
            if(bytes.Length-index < count) {
                count=bytes.Length-index;
            }
            return System.Text.Encoding.Default.GetString(bytes, index, count);
        }
    }
}
