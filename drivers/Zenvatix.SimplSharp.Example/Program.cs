// Example of the shared storage library: stores the typed values given on its command line, local or global, reads
// them back through IStorageManager and prints them. A later run that names the keys without values reads them again.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Zenvatix.SimplSharp.Example
{
    /// <summary>A stored object: kept as JSON under its own key.</summary>
    public class Note : AStorableObject
    {
        /// <summary>
        /// Store passes the command-line key here, so the Note is saved and later read back under
        /// that same name.
        /// </summary>
        public Note(string key) : base(key) { }

        public string Text { get; set; }
    }

    public static class Program
    {
        const string Usage = "usage: local|global [clear] key:type[=value] ...  (type: int uint long ulong double bool string object)";

        /// <summary>
        /// Prints each line Run answers and returns 0; bad arguments, unparsable values and
        /// out-of-range numbers print the message and the usage and return 2, and any other
        /// exception propagates.
        /// </summary>
        public static int Main(string[] args)
        {
            try
            {
                foreach (string line in Run(args)) Console.WriteLine(line);
                return 0;
            }
            catch (Exception e) when (e is ArgumentException || e is FormatException || e is OverflowException)
            {
                Console.Error.WriteLine(e.Message);
                Console.Error.WriteLine(Usage);
                return 2;
            }
        }

        /// <summary>Stores (key:type=value), reads (key:type) or, after "clear", clears each item; answers what it reads back.</summary>
        public static List<string> Run(string[] args)
        {
            // Needs a scope plus at least one more argument; "local clear" alone passes this
            // check, then has no items and answers an empty list.
            if (args.Length < 2 || (args[0] != "local" && args[0] != "global")) throw new ArgumentException("no scope or no items");
            IStorageManager store = args[0] == "local" ? (IStorageManager)new CrestronLocalStorageHelper() : new CrestronGlobalStorageHelper();
            // "clear" in second place is a flag, not an item, so the item loop skips it.
            bool clear = args[1] == "clear";
            var lines = new List<string>();
            foreach (string item in args.Skip(clear ? 2 : 1))
            {
                // Splits on the first '=' only, so a value may contain '=': "msg:string=a=b" gives
                // key "msg", type "string", value "a=b".
                string[] parts = item.Split(new[] { '=' }, 2);
                string[] name = parts[0].Split(':');
                // An item without a type is a string: "name=Bob" stores the string "Bob"; "name"
                // alone just reads it.
                string key = name[0], type = name.Length > 1 ? name[1] : "string";
                // In clear mode any value after '=' is ignored; the read that follows shows what
                // is left.
                if (clear) store.Clear(key);
                else if (parts.Length == 2) Store(store, key, type, parts[1]);
                // Every item is read back after its store or clear, and a null result shows as
                // "(none)"; invariant formatting prints a double with a dot.
                lines.Add(string.Format(CultureInfo.InvariantCulture, "{0} {1}:{2} = {3}", args[0], key, type, Read(store, key, type) ?? "(none)"));
            }
            return lines;
        }

        static void Store(IStorageManager store, string key, string type, string text)
        {
            // Invariant culture makes "1.5" parse as one and a half whatever the machine's locale.
            CultureInfo invariant = CultureInfo.InvariantCulture;
            switch (type)
            {
                // A bad value such as "int" with 3000000000 throws OverflowException; items before
                // it are already stored, but no lines print because Run never returns.
                case "int": store.Set(key, int.Parse(text, invariant)); break;
                case "uint": store.Set(key, uint.Parse(text, invariant)); break;
                case "long": store.Set(key, long.Parse(text, invariant)); break;
                case "ulong": store.Set(key, ulong.Parse(text, invariant)); break;
                case "double": store.Set(key, double.Parse(text, invariant)); break;
                case "bool": store.Set(key, bool.Parse(text)); break;
                case "string": store.Set(key, text); break;
                case "object":
                    // Objects are stored under their own key by the helpers' Set(AStorableObject), which the interface lacks.
                    var note = new Note(key) { Text = text };
                    // Any store that is not the local helper is cast to the global helper, the
                    // only other kind Run creates.
                    var local = store as CrestronLocalStorageHelper;
                    if (local != null) local.Set(note);
                    else ((CrestronGlobalStorageHelper)store).Set(note);
                    break;
                default: throw new ArgumentException("unknown type " + type);
            }
        }

        static object Read(IStorageManager store, string key, string type)
        {
            switch (type)
            {
                case "int": return store.Get<int>(key);
                case "uint": return store.Get<uint>(key);
                case "long": return store.Get<long>(key);
                case "ulong": return store.Get<ulong>(key);
                case "double": return store.Get<double>(key);
                case "bool": return store.Get<bool>(key);
                case "string": return store.Get<string>(key);
                case "object":
                    Note note = store.Get<Note>(key);
                    // A missing Note reads as null, which Run prints as "(none)".
                    return note == null ? null : note.Text;
                default: throw new ArgumentException("unknown type " + type);
            }
        }
    }
}
