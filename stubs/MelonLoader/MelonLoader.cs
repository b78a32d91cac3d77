// Stand-in for MelonLoader: the MelonMod lifecycle (the host calls it), LoggerInstance writing to the
// console, MelonPreferences kept in UserData/MelonPreferences.cfg (SaveToFile writes every category;
// CreateEntry reads a saved value back), MelonEnvironment, MelonCoroutines (runs to the first yield at
// once; the host calls Process once a frame) and the MelonInfo/MelonGame attributes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace MelonLoader
{
    public abstract class MelonMod
    {
        public MelonLogger.Instance LoggerInstance { get; }

        /// <summary>
        /// The logger is named after the assembly here; in MelonLoader it takes the mod's name from
        /// its MelonInfo attribute.
        /// </summary>
        protected MelonMod() => LoggerInstance = new MelonLogger.Instance(GetType().Assembly.GetName().Name);

        public virtual void OnInitializeMelon() { }
        public virtual void OnSceneWasInitialized(int buildIndex, string sceneName) { }
        public virtual void OnUpdate() { }
        public virtual void OnLateUpdate() { }
    }

    public static class MelonLogger
    {
        public class Instance
        {
            private readonly string _name;
            public Instance(string name) => _name = name;
            /// <summary>
            /// Messages go only to the console here; MelonLoader also writes them to its log file.
            /// </summary>
            public void Msg(string txt) => Console.WriteLine($"[{_name}] {txt}");
            public void Warning(string txt) => Console.WriteLine($"[{_name}] [Warning] {txt}");
            public void Error(string txt) => Console.WriteLine($"[{_name}] [Error] {txt}");
        }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }

        /// <summary>
        /// The download link is accepted but dropped; MelonLoader keeps it on the attribute.
        /// </summary>
        public MelonInfoAttribute(Type type, string name, string version, string author, string downloadLink = null)
        {
            SystemType = type; Name = name; Version = version; Author = author;
        }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class MelonGameAttribute : Attribute
    {
        public string Developer { get; }
        public string Name { get; }

        public MelonGameAttribute(string developer = null, string name = null) { Developer = developer; Name = name; }
    }

    public abstract class MelonPreferences_Entry
    {
        public string Identifier { get; internal set; }
        public string Description { get; internal set; }
        internal abstract string Write();
        internal abstract void Read(string text);
    }

    public class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        public T Value { get; set; }
        public T DefaultValue { get; internal set; }

        internal override string Write() => Value switch
        {
            string s => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"",
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => Value?.ToString() ?? "",
        };

        internal override void Read(string text)
        {
            if (typeof(T) == typeof(string))
            {
                var s = text.Length >= 2 && text[0] == '"' ? text.Substring(1, text.Length - 2) : text;
                Value = (T)(object)s.Replace("\\\"", "\"").Replace("\\\\", "\\");
            }
            else Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
        }
    }

    public class MelonPreferences_Category
    {
        internal readonly List<MelonPreferences_Entry> Entries = new List<MelonPreferences_Entry>();
        public string Identifier { get; }

        internal MelonPreferences_Category(string identifier) => Identifier = identifier;

        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null,
            string description = null)
        {
            var entry = new MelonPreferences_Entry<T>
            {
                Identifier = identifier, Description = description ?? display_name, Value = default_value, DefaultValue = default_value,
            };
            Entries.RemoveAll(e => e.Identifier == identifier);
            Entries.Add(entry);
            if (MelonPreferences.ReadFile().TryGetValue((Identifier, identifier), out var saved))
            {
                try { entry.Read(saved); } catch (Exception) { entry.Value = default_value; }
            }
            return entry;
        }

        public void SaveToFile(bool printmsg = true) => MelonPreferences.Save();
    }

    public static class MelonPreferences
    {
        private static readonly List<MelonPreferences_Category> Categories = new List<MelonPreferences_Category>();

        internal static string FilePath => Path.Combine(Utils.MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg");

        public static MelonPreferences_Category CreateCategory(string identifier)
        {
            // A category with the same identifier is replaced here, losing its entries;
            // MelonLoader returns the existing category instead.
            Categories.RemoveAll(c => c.Identifier == identifier);
            var c = new MelonPreferences_Category(identifier);
            Categories.Add(c);
            return c;
        }

        public static void Save()
        {
            var sb = new StringBuilder();
            foreach (var c in Categories)
            {
                sb.Append('[').Append(c.Identifier).Append("]\n");
                foreach (var e in c.Entries)
                {
                    if (!string.IsNullOrEmpty(e.Description)) sb.Append("# ").Append(e.Description).Append('\n');
                    sb.Append(e.Identifier).Append(" = ").Append(e.Write()).Append('\n');
                }
                sb.Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, sb.ToString());
        }

        /// <summary>The saved values by (category, entry).</summary>
        internal static Dictionary<(string, string), string> ReadFile()
        {
            var values = new Dictionary<(string, string), string>();
            if (!File.Exists(FilePath)) return values;
            string category = "";
            foreach (var raw in File.ReadAllLines(FilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { category = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) values[(category, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
            return values;
        }
    }

    public static class MelonCoroutines
    {
        private static readonly List<Stack<IEnumerator>> Running = new List<Stack<IEnumerator>>();

        /// <summary>Runs the routine to its first yield now; Process runs the rest, once a frame.</summary>
        public static object Start(IEnumerator routine)
        {
            var stack = new Stack<IEnumerator>();
            stack.Push(routine);
            if (Advance(stack)) Running.Add(stack);
            return stack;
        }

        public static void Stop(object coroutine) => Running.Remove(coroutine as Stack<IEnumerator>);

        /// <summary>The host calls this once a frame.</summary>
        public static void Process()
        {
            foreach (var stack in Running.ToList())
            {
                if (stack.Peek().Current is UnityEngine.YieldInstruction wait && !wait.Done) continue;
                if (!Advance(stack)) Running.Remove(stack);
            }
        }

        // Steps the innermost routine; a yielded IEnumerator runs nested. False once the whole stack is done.
        private static bool Advance(Stack<IEnumerator> stack)
        {
            while (stack.Count > 0)
            {
                var top = stack.Peek();
                if (!top.MoveNext()) { stack.Pop(); continue; }
                if (top.Current is IEnumerator nested) { stack.Push(nested); continue; }
                return true;
            }
            return false;
        }
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        /// <summary>
        /// Settable here and based on the working directory; in MelonLoader it is fixed, under the
        /// game's base directory.
        /// </summary>
        public static string UserDataDirectory { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "UserData");
    }
}
