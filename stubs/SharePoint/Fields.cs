// Stand-in for the SharePoint host's field types (Microsoft.SharePoint): not SharePoint itself;
// only the members this project calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.WebControls;

namespace Microsoft.SharePoint
{
    public enum SPFieldType { Invalid = 0, Integer = 1, Text = 2, Note = 3, DateTime = 4, Counter = 5, Choice = 6, Lookup = 7, Boolean = 8, Number = 9, Currency = 10, URL = 11, Computed = 12, MultiChoice = 15, User = 20, File = 18 }

    public class SPField
    {
        public SPField(SPFieldCollection fields, string fieldName) : this(fields, "Text", fieldName) { }
        public SPField(SPFieldCollection fields, string typeName, string displayName)
        {
            Id = Guid.NewGuid();
            TypeAsString = typeName;
            Title = displayName;
            // Spaces are dropped, so a field named "Due Date" gets the internal and static name
            // "DueDate"; SharePoint encodes them instead, giving "Due_x0020_Date".
            InternalName = displayName.Replace(" ", "");
            StaticName = InternalName;
            ShowInEditForm = ShowInNewForm = true;
        }

        public Guid Id { get; private set; }
        public string Title { get; set; }
        public string InternalName { get; internal set; }
        public string StaticName { get; set; }
        public string TypeAsString { get; private set; }
        public bool? ShowInEditForm { get; set; }
        public bool? ShowInNewForm { get; set; }
        /// <summary>
        /// Every field here renders as a plain TextField that shows its value, because no subclass
        /// in this stub overrides this property; SharePoint's field classes supply their own kinds
        /// of control.
        /// </summary>
        public virtual BaseFieldControl FieldRenderingControl { get { return new TextField { FieldName = InternalName }; } }
        public virtual Type FieldValueType { get { return typeof(string); } }
    }

    public class SPFieldText : SPField
    {
        public SPFieldText(SPFieldCollection fields, string fieldName) : base(fields, fieldName) { }
        public SPFieldText(SPFieldCollection fields, string typeName, string displayName) : base(fields, typeName, displayName) { }
    }

    public class SPFieldMultiColumn : SPField
    {
        public SPFieldMultiColumn(SPFieldCollection fields, string fieldName) : base(fields, fieldName) { }
        public SPFieldMultiColumn(SPFieldCollection fields, string typeName, string displayName) : base(fields, typeName, displayName) { }
    }

    /// <summary>A value of several strings, kept as ";#a;#b;#".</summary>
    public class SPFieldMultiColumnValue
    {
        private const string Delimiter = ";#";
        private readonly string[] _parts;

        public SPFieldMultiColumnValue() : this(0) { }
        public SPFieldMultiColumnValue(int fieldCount) { _parts = new string[fieldCount]; }
        public SPFieldMultiColumnValue(string value)
        {
            string trimmed = value ?? "";
            if (trimmed.StartsWith(Delimiter)) trimmed = trimmed.Substring(Delimiter.Length);
            if (trimmed.EndsWith(Delimiter)) trimmed = trimmed.Substring(0, trimmed.Length - Delimiter.Length);
            _parts = trimmed.Length == 0 ? new string[0] : trimmed.Split(new[] { Delimiter }, StringSplitOptions.None);
        }

        public int Count { get { return _parts.Length; } }
        public string this[int index] { get { return _parts[index]; } set { _parts[index] = value; } }
        public override string ToString() { return Delimiter + String.Join(Delimiter, _parts) + Delimiter; }
    }

    public class SPFieldCollection : IEnumerable
    {
        private readonly List<SPField> _fields = new List<SPField>();
        private readonly SPList _list;
        internal SPFieldCollection(SPList list) { _list = list; }

        internal SPField Find(string name)
        {
            return _fields.FirstOrDefault(f => String.Equals(f.InternalName, name, StringComparison.OrdinalIgnoreCase))
                ?? _fields.FirstOrDefault(f => String.Equals(f.Title, name, StringComparison.OrdinalIgnoreCase));
        }

        public SPField this[string name]
        {
            get { SPField f = Find(name); if (f == null) throw new ArgumentException("Field '" + name + "' does not exist."); return f; }
        }
        public SPField this[int index] { get { return _fields[index]; } }
        public int Count { get { return _fields.Count; } }
        public SPList List { get { return _list; } }

        public bool ContainsField(string name) { return Find(name) != null; }
        public SPField GetFieldByInternalName(string name)
        {
            SPField f = _fields.FirstOrDefault(x => String.Equals(x.InternalName, name, StringComparison.OrdinalIgnoreCase));
            if (f == null) throw new ArgumentException("Field '" + name + "' does not exist.");
            return f;
        }
        public string Add(SPField field) { if (!ContainsField(field.InternalName)) _fields.Add(field); return field.InternalName; }
        public void Delete(string name) { _fields.Remove(this[name]); }
        public IEnumerator GetEnumerator() { return _fields.GetEnumerator(); }
    }
}
