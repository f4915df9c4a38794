/*
 * Holds a message text with optional comments, stored as the two items of a Tuple.
 */
using System;
using System.Collections.Generic;

namespace Obrinex.Common.I18n
{
public class Message : Tuple<string, List<string>>
{
    public Message(string msg, List<string> comments) : base(msg, comments) {}
    /// <summary>
    /// Comments stays null here. Only the other two constructors give it a list.
    /// </summary>
    public Message(string msg)                        : base(msg, null) {}
    public Message(string msg, string comment)        : this(msg, new List<string>())
                                                          { Comments.Add(comment); }

    public string       String   { get { return Item1; } }
    public List<string> Comments { get { return Item2; } }
}
}
