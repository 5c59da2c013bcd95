/*
 * An enumerable set of dial entries reachable by code or by index. It carries metadata such as
 * selection mode, caching flags, a timestamp and value and display member names, and offers ways
 * to look up entries, add a null entry and produce copies.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace JalreZa.Tools
{
    public interface IDial : IEnumerable
    {
        IDialEntry this[string code] { get; }
        IDialEntry this[int index] { get; }
        string Code { get; }
        DialSelectionMode SelectionMode { get; }
        bool IsServerStatic { get; set; }
        bool ClientCache { get; set; }
        DateTime Timestamp { get; set; }
        string ValueMember { get; set; }
        string DisplayMember { get; set; }
        bool IsReadOnly { get;  set; }
        IDialEntry GetEntry(string entryPropertyName, object entryPropertyValue);
        IDialEntry GetEntry(string displayText);
        IDial Clone();
        IDialEntry AddNullEntry();
        IDialEntry GetNewEntry();
        /// <summary>
        /// GetClone and GetShallowCopy both take an addNullEntry flag and, in their second
        /// overload, a Func&lt;IDialEntry, bool&gt; over entries.
        /// </summary>
        IDial GetClone(bool addNullEntry);
        IDial GetClone(bool addNullEntry, Func<IDialEntry, bool> predicate);
        IDial GetShallowCopy(bool addNullEntry);
        IDial GetShallowCopy(bool addNullEntry, Func<IDialEntry, bool> predicate);
    }
}
