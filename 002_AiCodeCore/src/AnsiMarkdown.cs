using System;

namespace AiCode.Core
{
    /// <summary>
    /// Text is the default value, so uninitialized styles render plain.
    /// </summary>
    public enum MdStyle { Text, Bold, Italic, BoldItalic, Code, Strike, Link }
    /// <summary>
    /// Plain is the default value for any unset token kind.
    /// </summary>
    public enum TokKind { Plain, Keyword, String, Comment, Number, Type, Func, Punct, Added, Removed, Meta }
}
