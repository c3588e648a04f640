/*
 * Describes one input of a form as plain data: a key, a label, a kind, a default value as text and
 * a list of choices. The static factory methods fill these in for each kind, so callers can pick a
 * kind without remembering which arguments it uses.
 */
using System.Windows.Forms;

namespace Rennovel
{
    // Jenis isian kotak dialog Ui.Ask.
    internal enum FieldKind { Text, Combo, ComboEditable, Check, Note }

    internal class Field
    {
        public string Key;
        public string Label;
        public FieldKind Kind;
        public string Default;
        public string[] Items;
        public bool Samar;       // untuk kata sandi — karakter disamarkan

        public Field(string key, string label, FieldKind kind, string def, string[] items)
        {
            Key = key;
            Label = label;
            Kind = kind;
            // Null becomes an empty string and an empty array, so code reading a field needs no
            // null checks.
            Default = def ?? "";
            Items = items ?? new string[0];
        }

        public static Field Text(string key, string label, string def)
        {
            return new Field(key, label, FieldKind.Text, def, null);
        }

        public static Field Sandi(string key, string label)
        {
            // A password is a Text field with Samar set, and its default is always empty.
            var f = new Field(key, label, FieldKind.Text, "", null);
            f.Samar = true;
            return f;
        }

        public static Field Combo(string key, string label, string[] items, string def)
        {
            return new Field(key, label, FieldKind.Combo, def, items);
        }

        public static Field ComboEditable(string key, string label, string[] items, string def)
        {
            return new Field(key, label, FieldKind.ComboEditable, def, items);
        }

        public static Field Check(string key, string label, bool def)
        {
            // A checkbox keeps its default as text, with "1" for true and "0" for false.
            return new Field(key, label, FieldKind.Check, def ? "1" : "0", null);
        }

        public static Field Note(string text)
        {
            // A note has an empty key and keeps its text in Label.
            return new Field("", text, FieldKind.Note, "", null);
        }
    }
}
