/*
 * Builds the command catalogue for a chosen script engine. Built-in commands come from
 * tab-separated dictionaries, read from embedded resources or from a Commands folder. User entries
 * from an XML file are then merged in: each override replaces the built-in whose engine, name,
 * syntax and source match exactly, and additions for the active engine are appended. SelectEngine
 * rebuilds Categories and AllByName together, and Find and Search read them. User entries are
 * validated on load and before saving, and a save rereads the existing file before writing through
 * a temporary file. Map header lines get their own per-engine parameter lookup, cached on first
 * use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Text;
using System.Xml;

namespace MirScriptEditor
{
    /// <summary>
    /// A user-added command, or an overlay for a built-in command.
    /// </summary>
    public sealed class UserCommand
    {
        /// <summary>
        /// For an addition this is an engine name or "ESP". For an override it is copied from the
        /// built-in command, so it is part of the key that matches that command.
        /// </summary>
        public readonly string Engine;
        public readonly string Name;
        public readonly string Category;
        public readonly string Syntax;
        public readonly string Description;
        /// <summary>
        /// Null for additions, and any non-null value marks an override. Together with Engine, the
        /// three Original fields must equal BuiltInKey of the built-in that the entry replaces.
        /// </summary>
        public readonly string OriginalName;
        public readonly string OriginalSyntax;
        public readonly string OriginalSource;

        public bool IsOverride { get { return OriginalName != null; } }

        /// <summary>
        /// Name and Category are trimmed and null becomes empty. Syntax, Description and Engine are
        /// kept as given, so blank or null values are caught later by ValidateUserCommands.
        /// </summary>
        internal UserCommand(string engine, string name, string category, string syntax,
                             string description, string originalName, string originalSyntax,
                             string originalSource)
        {
            Engine = engine;
            Name = (name ?? "").Trim();
            Category = (category ?? "").Trim();
            Syntax = syntax;
            Description = description;
            OriginalName = originalName;
            OriginalSyntax = originalSyntax;
            OriginalSource = originalSource;
        }

        public static UserCommand Add(string engine, string name, string category,
                                      string syntax, string description)
        {
            return new UserCommand(engine, name, category, syntax, description, null, null, null);
        }

        /// <summary>
        /// Copies the built-in's engine, name, syntax and source, so the override keeps matching
        /// that built-in even after the user renames it.
        /// </summary>
        public static UserCommand Override(CommandInfo original, string name, string category,
                                           string syntax, string description)
        {
            if (original == null) { throw new ArgumentNullException("original"); }
            return new UserCommand(original.Engine, name, category, syntax, description,
                                   original.Name, original.Syntax, original.Source);
        }

        /// <summary>
        /// Has the same shape and field order as BuiltInKey, so the two tuples compare equal when
        /// an override targets a loaded built-in.
        /// </summary>
        internal Tuple<string, string, string, string> OriginalKey
        {
            get { return Tuple.Create(Engine, OriginalName, OriginalSyntax, OriginalSource); }
        }

        /// <summary>
        /// Additions have no OriginalSource, so their Source falls back to "自定义". Overrides keep
        /// the built-in's source.
        /// </summary>
        internal CommandInfo ToCommandInfo()
        {
            return new CommandInfo(Name, Category, Syntax, Description)
            {
                Engine = Engine, Source = OriginalSource ?? "自定义"
            };
        }
    }

    public static class CommandLibrary
    {
        /// <summary>
        /// This engine's own dictionary always keeps ESP-prefixed rows, and it never gets the
        /// separate ESP.tsv layer.
        /// </summary>
        internal const string Engine996 = "996M2 PC";
        /// <summary>
        /// SelectEngine replaces this field and AllByName with new objects instead of editing them,
        /// so code holding the old list keeps seeing the old catalogue.
        /// </summary>
        public static List<CommandCategory> Categories = new List<CommandCategory>();
        public static Dictionary<string, CommandInfo> AllByName =
            new Dictionary<string, CommandInfo>(StringComparer.OrdinalIgnoreCase);

        public static void Init()
        {
            SelectEngine("GOM", false);
        }

        public static void SelectEngine(string engine, bool esp)
        {
            SelectEngine(engine, esp, UserCommandsPath);
        }

        /// <summary>
        /// Categories keep first-appearance order, and each category keeps the merged order of its
        /// commands. Built-ins come first, then additions. An override sits at its built-in's
        /// position.
        /// </summary>
        public static void SelectEngine(string engine, bool esp, string path)
        {
            List<CommandInfo> commands = MergeUserCommands(GetBuiltInCommands(engine, esp),
                                                           TryLoadUserCommands(path),
                                                           engine, esp);
            List<CommandCategory> categories = new List<CommandCategory>();
            Dictionary<string, CommandCategory> byName =
                new Dictionary<string, CommandCategory>();
            Dictionary<string, CommandInfo> all = new Dictionary<string, CommandInfo>(StringComparer.OrdinalIgnoreCase);

            foreach (CommandInfo command in commands)
            {
                CommandCategory category;
                // Category names are compared with the default ordinal comparer, so names that
                // differ only in case become separate categories.
                if (!byName.TryGetValue(command.Category, out category))
                {
                    category = new CommandCategory { Name = command.Category };
                    categories.Add(category);
                    byName.Add(category.Name, category);
                }
                category.Commands.Add(command);
                // Only the first command with a given name, ignoring case, is findable by name. A
                // built-in therefore shadows a later addition that has the same name.
                if (!all.ContainsKey(command.Name)) { all.Add(command.Name, command); }
            }

            AllByName = all;
            Categories = categories;
        }

        /// <summary>
        /// Per-user file under local application data. SelectEngine(engine, esp) reads from here.
        /// </summary>
        public static string UserCommandsPath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                    "MirScriptEditor", "UserCommands.xml");
            }
        }

        /// <summary>
        /// Returns null for unknown engines. ValidateUserCommands also uses this to check engine
        /// names, and accepts "ESP" separately.
        /// </summary>
        private static string EngineFile(string engine)
        {
            switch (engine)
            {
            case "GOM": return "GOM.tsv";
            case "新GOM": return "NewGOM.tsv";
            case "翎风": return "LF.tsv";
            case Engine996: return "996M2PC.tsv";
            default: return null;
            }
        }

        /// <summary>
        /// Example: "GOM" with esp true loads GOM.tsv keeping its ESP rows, then appends ESP.tsv
        /// rows tagged with Engine "ESP". The 996 engine keeps ESP rows even with esp false. An
        /// unknown engine throws, while a missing dictionary just adds nothing.
        /// </summary>
        public static List<CommandInfo> GetBuiltInCommands(string engine, bool esp)
        {
            string file = EngineFile(engine);
            if (file == null) { throw new ArgumentException("Unknown engine", "engine"); }

            List<CommandInfo> commands = new List<CommandInfo>();
            Load(file, engine, esp || engine == Engine996, commands);
            if (esp && engine != Engine996)
            {
                Load("ESP.tsv", "ESP", true, commands);
            }
            return commands;
        }

        internal static Tuple<string, string, string, string> BuiltInKey(CommandInfo command)
        {
            return Tuple.Create(command.Engine, command.Name, command.Syntax, command.Source);
        }

        /// <summary>
        /// Dictionary.Add throws on a duplicate key. Files that pass ValidateUserCommands never
        /// contain one.
        /// </summary>
        internal static Dictionary<Tuple<string, string, string, string>, UserCommand> UserOverrides(
            IEnumerable<UserCommand> entries)
        {
            Dictionary<Tuple<string, string, string, string>, UserCommand> byOriginal =
                new Dictionary<Tuple<string, string, string, string>, UserCommand>();
            foreach (UserCommand entry in entries)
            {
                if (entry.IsOverride) { byOriginal.Add(entry.OriginalKey, entry); }
            }
            return byOriginal;
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||. Example: engine "翎风" with esp true accepts an "ESP"
        /// entry, while the 996 engine with esp true does not, because it loads no ESP.tsv rows.
        /// </summary>
        internal static bool ActiveUserCommand(UserCommand entry, string engine, bool esp)
        {
            return entry.Engine == engine ||
                   esp && engine != Engine996 && entry.Engine == "ESP";
        }

        /// <summary>
        /// Mutates and returns the built-in list. Overrides are applied by key lookup, so an
        /// override only takes effect when its exact built-in was loaded. Unmatched overrides are
        /// dropped silently.
        /// </summary>
        private static List<CommandInfo> MergeUserCommands(List<CommandInfo> builtIns,
            List<UserCommand> entries, string engine, bool esp)
        {
            // With no user entries the built-ins pass through untouched.
            if (entries.Count == 0) { return builtIns; }
            Dictionary<Tuple<string, string, string, string>, UserCommand> byOriginal =
                UserOverrides(entries);
            for (int i = 0; i < builtIns.Count; i++)
            {
                UserCommand replacement;
                if (byOriginal.TryGetValue(BuiltInKey(builtIns[i]), out replacement))
                {
                    builtIns[i] = replacement.ToCommandInfo();
                }
            }
            // Additions go after every built-in, in file order, and only for the active engine or
            // the ESP layer.
            foreach (UserCommand entry in entries)
            {
                if (!entry.IsOverride && ActiveUserCommand(entry, engine, esp))
                {
                    builtIns.Add(entry.ToCommandInfo());
                }
            }
            return builtIns;
        }

        /// <summary>
        /// Throws InvalidDataException at the first bad entry. A null entry, an unknown engine or
        /// any blank required field fails. An override also fails if any Original field is blank or
        /// if it targets the same built-in as an earlier override.
        /// </summary>
        internal static void ValidateUserCommands(IEnumerable<UserCommand> entries)
        {
            HashSet<Tuple<string, string, string, string>> originals =
                new HashSet<Tuple<string, string, string, string>>();
            foreach (UserCommand entry in entries)
            {
                if (entry == null || entry.Engine != "ESP" && EngineFile(entry.Engine) == null ||
                    string.IsNullOrWhiteSpace(entry.Name) || string.IsNullOrWhiteSpace(entry.Category) ||
                    string.IsNullOrWhiteSpace(entry.Syntax) || string.IsNullOrWhiteSpace(entry.Description))
                {
                    throw new InvalidDataException("用户指令的引擎或必填字段无效。");
                }
                // Name is already trimmed, so this rejects inner spaces, tabs or control
                // characters, such as "GIVE ITEM".
                foreach (char c in entry.Name)
                {
                    if (char.IsWhiteSpace(c) || char.IsControl(c))
                    { throw new InvalidDataException("指令名称不能包含空白或控制字符。"); }
                }
                // An empty OriginalName still counts as an override, because IsOverride only tests
                // for null, and so it fails here.
                if (entry.IsOverride && (string.IsNullOrWhiteSpace(entry.OriginalName) ||
                    string.IsNullOrWhiteSpace(entry.OriginalSyntax) ||
                    string.IsNullOrWhiteSpace(entry.OriginalSource) || !originals.Add(entry.OriginalKey)))
                {
                    throw new InvalidDataException("内置指令的覆盖目标无效或重复。");
                }
            }
        }

        /// <summary>
        /// A missing file or directory yields an empty list. Other I/O failures, XML errors and
        /// format errors propagate. DTDs are prohibited and no external resolver is used.
        /// </summary>
        public static List<UserCommand> LoadUserCommands(string path)
        {
            List<UserCommand> entries = new List<UserCommand>();
            XmlDocument document = new XmlDocument { XmlResolver = null };
            try
            {
                using (FileStream file = File.OpenRead(path))
                using (XmlReader reader = XmlReader.Create(file, new XmlReaderSettings
                {
                    DtdProcessing = DtdProcessing.Prohibit,
                    XmlResolver = null,
                    IgnoreComments = true,
                    IgnoreWhitespace = true
                })) { document.Load(reader); }
            }
            catch (FileNotFoundException) { return entries; }
            catch (DirectoryNotFoundException) { return entries; }

            XmlElement root = document.DocumentElement;
            // GetAttribute returns an empty string for a missing attribute. The root must be
            // userCommands whose only attribute is version="1".
            if (root == null || root.Name != "userCommands" || root.GetAttribute("version") != "1" ||
                root.Attributes.Count != 1)
            {
                throw new InvalidDataException("无法识别用户指令文件格式。");
            }
            foreach (XmlNode node in root.ChildNodes)
            {
                XmlElement item = node as XmlElement;
                // Comments and whitespace nodes are skipped by the reader settings, so any other
                // child node is rejected. Only attribute counts are checked here: a misnamed
                // attribute reads as empty and is then rejected by ValidateUserCommands.
                if (item == null || item.Name != "add" && item.Name != "override" || item.HasChildNodes ||
                    item.Attributes.Count != (item.Name == "override" ? 8 : 5))
                {
                    throw new InvalidDataException("用户指令文件包含无效条目。");
                }
                bool isOverride = item.Name == "override";
                entries.Add(new UserCommand(item.GetAttribute("engine"), item.GetAttribute("name"),
                    item.GetAttribute("category"), item.GetAttribute("syntax"), item.GetAttribute("description"),
                    isOverride ? item.GetAttribute("originalName") : null,
                    isOverride ? item.GetAttribute("originalSyntax") : null,
                    isOverride ? item.GetAttribute("originalSource") : null));
            }
            // Validation runs on the whole set, so one bad entry rejects the entire file.
            ValidateUserCommands(entries);
            return entries;
        }

        /// <summary>
        /// Any read, parse or validation failure falls back to no user commands, so the editor
        /// still shows the built-ins.
        /// </summary>
        private static List<UserCommand> TryLoadUserCommands(string path)
        {
            try { return LoadUserCommands(path); }
            catch (XmlException) {}
            catch (InvalidDataException) {}
            catch (IOException) {}
            catch (UnauthorizedAccessException) {}
            catch (SecurityException) {}
            return new List<UserCommand>();
        }

        /// <summary>
        /// Follows a fixed order. It resolves the full path, copies the input so it is enumerated
        /// once, validates it, and rereads the current file. Then it writes a temporary file and
        /// swaps it in. The finally block removes the temporary file when the swap did not happen.
        /// </summary>
        public static void SaveUserCommands(string path, IEnumerable<UserCommand> commands)
        {
            // Persist only after the existing store can be read and the complete set validates.
            path = Path.GetFullPath(path);
            List<UserCommand> entries = new List<UserCommand>(commands);
            ValidateUserCommands(entries);
            // The result is discarded. This call only makes the save throw when the existing file
            // is unreadable or malformed, while a missing file is accepted.
            LoadUserCommands(path);
            string directory = Path.GetDirectoryName(path);
            Directory.CreateDirectory(directory);
            // The temporary file sits beside the target, so Replace or Move stays within one
            // directory. A fresh GUID together with FileMode.CreateNew avoids reusing an existing
            // file.
            string temporary = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                using (FileStream file = new FileStream(temporary, FileMode.CreateNew,
                                                        FileAccess.Write, FileShare.None))
                {
                    using (XmlWriter writer = XmlWriter.Create(file, new XmlWriterSettings
                    {
                        Encoding = new UTF8Encoding(false, true), Indent = true,
                        NewLineHandling = NewLineHandling.Entitize
                    }))
                    {
                        writer.WriteStartElement("userCommands");
                        writer.WriteAttributeString("version", "1");
                        foreach (UserCommand entry in entries)
                        {
                            writer.WriteStartElement(entry.IsOverride ? "override" : "add");
                            writer.WriteAttributeString("engine", entry.Engine);
                            writer.WriteAttributeString("name", entry.Name);
                            writer.WriteAttributeString("category", entry.Category);
                            writer.WriteAttributeString("syntax", entry.Syntax);
                            writer.WriteAttributeString("description", entry.Description);
                            if (entry.IsOverride)
                            {
                                writer.WriteAttributeString("originalName", entry.OriginalName);
                                writer.WriteAttributeString("originalSyntax", entry.OriginalSyntax);
                                writer.WriteAttributeString("originalSource", entry.OriginalSource);
                            }
                            writer.WriteEndElement();
                        }
                        writer.WriteEndElement();
                    }
                    // Flushes to disk before the file is closed and moved into place.
                    file.Flush(true);
                }
                // Replace swaps content into an existing target, and Move covers the first save.
                if (File.Exists(path)) { File.Replace(temporary, path, null); }
                else { File.Move(temporary, path); }
            }
            finally { if (File.Exists(temporary)) { File.Delete(temporary); } }
        }

        private static System.IO.Stream OpenDictionary(string file)
        {
            System.Reflection.Assembly assembly = typeof(CommandLibrary).Assembly;
            string resource = "Commands." + file;
            System.IO.Stream stream = assembly.GetManifestResourceStream(resource);
            if (stream != null) { return stream; }

            foreach (string name in assembly.GetManifestResourceNames())
            {
                if (name.EndsWith("." + resource, StringComparison.Ordinal))
                {
                    return assembly.GetManifestResourceStream(name);
                }
            }

            string path = System.IO.Path.Combine(System.IO.Path.Combine(
                System.AppDomain.CurrentDomain.BaseDirectory, "Commands"), file);
            return System.IO.File.Exists(path) ? System.IO.File.OpenRead(path) : null;
        }

        /// <summary>
        /// Reads strict UTF-8, so malformed bytes throw. Each row needs exactly five tab-separated
        /// fields: name, category, syntax, description and source. Rows with another count or any
        /// blank field after trimming are skipped.
        /// </summary>
        private static void Load(string file, string engine, bool esp, List<CommandInfo> commands)
        {
            using (System.IO.Stream stream = OpenDictionary(file))
            {
                if (stream == null) { return; }
                using (System.IO.StreamReader reader = new System.IO.StreamReader(stream,
                    new System.Text.UTF8Encoding(true, true), false))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        string[] fields = line.Split('\t');
                        if (fields.Length != 5) { continue; }
                        for (int i = 0; i < fields.Length; i++) { fields[i] = fields[i].Trim(); }
                        if (Array.IndexOf(fields, string.Empty) >= 0) { continue; }
                        // Unless esp is set, rows whose name starts with ESP in any case are
                        // dropped.
                        if (!esp && fields[0].StartsWith("ESP", StringComparison.OrdinalIgnoreCase)) { continue; }

                        commands.Add(new CommandInfo(fields[0], fields[1], fields[2], fields[3])
                        {
                            Engine = engine, Source = fields[4], IsBuiltIn = true
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Per-engine map parameter tables, built on first lookup and kept for the life of the
        /// process.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, CommandInfo>> MapParameters =
            new Dictionary<string, Dictionary<string, CommandInfo>>();
        /// <summary>
        /// Matches a leading bracketed pair of tokens such as "[abc def]". The first token has no
        /// spaces, brackets or semicolons, and the rest has no brackets or semicolons.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex MapHeader =
            new System.Text.RegularExpressions.Regex(@"^\s*\[\s*[^\s\[\];]+\s+[^\[\];]+\]");

        /// <summary>
        /// Returns the map parameter whose token covers column, or null. Tokens end at whitespace,
        /// ';', '#' or "//" outside parentheses. Example: "[a b] FOO(1 2) BAR" with column at '1'
        /// scans "FOO(1 2)" and looks up "FOO".
        /// </summary>
        internal static CommandInfo MapParameterAt(string line, int column, string engine)
        {
            System.Text.RegularExpressions.Match header = MapHeader.Match(line);
            if (!header.Success || column < header.Length || column >= line.Length) { return null; }
            int start = header.Length;
            while (start <= column)
            {
                // A column inside whitespace makes start pass it, so the outer loop ends and null
                // is returned.
                if (char.IsWhiteSpace(line[start])) { start++; continue; }
                int begin = start, openParen = -1, parentheses = 0;
                while (start < line.Length)
                {
                    char ch = line[start];
                    if (parentheses == 0 && (char.IsWhiteSpace(ch) || ch == ';' || ch == '#' ||
                        ch == '/' && start + 1 < line.Length && line[start + 1] == '/')) { break; }
                    if (ch == '(')
                    {
                        if (openParen < 0) { openParen = start; }
                        parentheses++;
                    }
                    if (ch == ')')
                    {
                        // A closing parenthesis without a matching opening one invalidates the
                        // line.
                        if (parentheses == 0) { return null; }
                        parentheses--;
                    }
                    start++;
                    // Once the parentheses close, the token must end, so text like "FOO(1)X"
                    // returns null.
                    if (openParen >= 0 && parentheses == 0 && start < line.Length &&
                        !char.IsWhiteSpace(line[start]) && line[start] != ';' && line[start] != '#' &&
                        (line[start] != '/' || start + 1 >= line.Length || line[start + 1] != '/')) { return null; }
                }
                // An empty token means a comment marker was reached, and anything after it returns
                // null. An unclosed parenthesis also returns null.
                if (start == begin || parentheses != 0) { return null; }
                // This token ends before column, so scanning moves on to the next token.
                if (column >= start) { continue; }
                // The lookup word is the text before the first '(', or the whole token when it has
                // none.
                string word = line.Substring(begin, (openParen < 0 ? start : openParen) - begin);
                Dictionary<string, CommandInfo> parameters;
                if (!MapParameters.TryGetValue(engine, out parameters))
                {
                    // An unknown engine returns null without creating a cache entry.
                    string file = engine == "GOM" ? "MapGOM.tsv" : engine == "新GOM" ? "MapNewGOM.tsv" :
                                  engine == "翎风" ? "MapLF.tsv" : engine == Engine996 ? "Map996M2PC.tsv" : null;
                    if (file == null) { return null; }
                    List<CommandInfo> definitions = new List<CommandInfo>();
                    Load(file, engine, true, definitions);
                    parameters = new Dictionary<string, CommandInfo>(StringComparer.OrdinalIgnoreCase);
                    foreach (CommandInfo item in definitions)
                    {
                        CommandInfo existing;
                        // Repeated names are merged into the first entry. Syntaxes are always
                        // joined with a newline, and descriptions only when they differ.
                        if (!parameters.TryGetValue(item.Name, out existing)) { parameters.Add(item.Name, item); continue; }
                        existing.Syntax += "\n" + item.Syntax;
                        if (existing.Description != item.Description) { existing.Description += "\n" + item.Description; }
                    }
                    MapParameters.Add(engine, parameters);
                }
                CommandInfo parameter;
                return parameters.TryGetValue(word, out parameter) ? parameter : null;
            }
            return null;
        }

        /// <summary>
        /// Null gives null. Lookup ignores case and returns the first command kept for that name.
        /// </summary>
        public static CommandInfo Find(string word)
        {
            CommandInfo command;
            return word != null && AllByName.TryGetValue(word, out command) ? command : null;
        }

        /// <summary>
        /// A null or blank keyword becomes empty, and IndexOf of an empty string is 0, so every
        /// command matches. Hits follow category order.
        /// </summary>
        public static List<CommandInfo> Search(string keyword)
        {
            string text = (keyword ?? string.Empty).Trim();
            List<CommandInfo> hits = new List<CommandInfo>();
            foreach (CommandCategory category in Categories)
            {
                foreach (CommandInfo command in category.Commands)
                {
                    if (command.Name.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0 ||
                        command.Description.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0 ||
                        command.Syntax.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        hits.Add(command);
                    }
                }
            }
            return hits;
        }
    }
}
