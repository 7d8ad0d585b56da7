/*
 * Holds the editor's settings, reads them from an INI file beside the executable and writes them
 * back, and maps typed punctuation characters to ASCII ones for each enabled rule. Load sends each
 * key of each section to ParseConfig, ParsePath or ParseColor, and also restores
 * command-completion counts kept per engine. VisitSettings walks the editable settings once and
 * hands each file key and text value to a callback. That one walk both serializes the settings in
 * SaveIni and copies them between instances for settings drafts. SaveIni edits only the affected
 * lines of the existing file, keeps its encoding, newline style and other content, and replaces
 * the file only when the text changed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace MirScriptEditor
{
    /// <summary>
    /// One instance holds the live configuration; CreateSettingsDraft makes a second instance to
    /// edit, and ApplySettingsDraft copies that draft back.
    /// </summary>
    public class ConfigManager
    {
        /// <summary>
        /// Values of SaveEncoding: a stored 0 or 1 selects the first two, and any other stored text
        /// reads back as EncodingOriginal.
        /// </summary>
        public const int EncodingAnsi = 0;
        public const int EncodingUtf8 = 1;
        public const int EncodingOriginal = 2;
        /// <summary>
        /// Section holding completion counts, with one key for each engine and command pair.
        /// </summary>
        private const string CompletionUsageSection = "命令补全频次";

        public bool ShowTabChar;
        public bool ShowLineUnder;
        public bool AutoIndent;
        public bool InputConversionEnabled;
        public bool Bold;
        public bool Italic;
        public bool Underline;
        public bool WordWrap;
        public int ColorSchemeIndex;
        public string Engine = "GOM";
        public bool EspEnabled = true;
        public bool ShowFuncPanel = true;
        public bool ShowOutline = true;
        public bool ShowIndentLine = true;
        public int FuncPanelWidth = 387;
        public int SaveEncoding = EncodingOriginal;
        public string FontName = "新宋体";
        public int FontSize = 12;
        public int OutlineFontSize = 10;
        public int OutlineLineHeight = 4;
        public string CommandDbFile = "00001.db";
        public int WinWidth = 1316;
        public int WinHeight = 846;
        public int WinState = 3;
        public int CurFuncPanelTab = 2;
        internal string AiScriptEndpoint = "";
        internal string AiScriptModel = "";
        public string SearchDir = "";
        public string CurServerDir = "";
        internal string ResourceDirectory = "";
        /// <summary>
        /// Filled from a single pipe-separated value in ParsePath, with empty entries dropped.
        /// </summary>
        public List<string> ServerList = new List<string>();
        public List<string> ResourceExplorerDrives = new List<string>();
        public ColorScheme Scheme = new ColorScheme();

        /// <summary>
        /// Parallel to InputConversionRules by index; the constructor seeds each slot from the
        /// rule's default, and the per-rule config keys override it.
        /// </summary>
        private readonly bool[] inputConversionRuleEnabled = new bool[InputConversionRules.Length];
        private string loadedServerDir = "";
        private string loadedServerList = "";
        /// <summary>
        /// Keys are built only by CompletionUsageKey, so they are uppercased and escaped; values
        /// are positive counts.
        /// </summary>
        private readonly Dictionary<string, int> _completionUsage = new Dictionary<string, int>(StringComparer.Ordinal);

        /// <summary>
        /// Static and computed once, so every instance reads and writes the same file next to the
        /// executable.
        /// </summary>
        public static string ConfigPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "conf.ini");

        /// <summary>
        /// Order matters: ConvertInputText applies enabled rules in this order, and the array index
        /// links each rule to its enabled flag and its config key. Rules whose source and target
        /// have equal length map characters by position; the others replace whole sequences.
        /// </summary>
        private static readonly InputConversionRule[] InputConversionRules = new InputConversionRule[]
        {
            new InputConversionRule("方括号", "【】", "[]", true),
            new InputConversionRule("书名号", "《》", "<>", true),
            new InputConversionRule("圆括号", "（）", "()", true),
            new InputConversionRule("双引号", "“”", "\"\"", true),
            new InputConversionRule("单引号", "‘’", "''", false),
            new InputConversionRule("句号", "。", ".", true),
            new InputConversionRule("逗号", "，", ",", true),
            new InputConversionRule("顿号", "、", "\\", true),
            new InputConversionRule("人民币符号", "￥", "$", true),
            new InputConversionRule("叹号", "！", "!", true),
            new InputConversionRule("省略号", "……", "^", true),
            new InputConversionRule("问号", "？", "?", true),
            new InputConversionRule("分号", "；", ";", true),
            new InputConversionRule("冒号", "：", ":", true)
        };

        /// <summary>
        /// Starts every rule at its default, so a file that lacks a rule key, or a fresh draft,
        /// still has a defined state.
        /// </summary>
        public ConfigManager()
        {
            for (int i = 0; i < InputConversionRules.Length; i++)
            {
                inputConversionRuleEnabled[i] = InputConversionRules[i].EnabledByDefault;
            }
        }

        internal int InputConversionRuleCount
        {
            get { return InputConversionRules.Length; }
        }

        /// <summary>
        /// Builds a display label from the rule's characters; the bracket rule, for example, gives
        /// 【】 → []. An index outside the rule count throws.
        /// </summary>
        internal string GetInputConversionRuleLabel(int index)
        {
            InputConversionRule rule = InputConversionRules[index];
            return rule.Source + " → " + rule.Target;
        }

        internal bool IsInputConversionRuleEnabled(int index)
        {
            return inputConversionRuleEnabled[index];
        }

        internal void SetInputConversionRuleEnabled(int index, bool enabled)
        {
            inputConversionRuleEnabled[index] = enabled;
        }

        /// <summary>
        /// Maps one typed character through the first enabled position-wise rule whose source
        /// contains it. For example, '】' sits at index 1 of 【】 and becomes ']'. Sequence rules have
        /// no per-position target, so this method skips them and only ConvertInputText applies
        /// them. A character that no rule matches comes back unchanged.
        /// </summary>
        internal char ConvertInputCharacter(char character)
        {
            if (!InputConversionEnabled)
            {
                return character;
            }
            for (int i = 0; i < InputConversionRules.Length; i++)
            {
                InputConversionRule rule = InputConversionRules[i];
                if (inputConversionRuleEnabled[i] && !rule.IsSequence)
                {
                    int pos = rule.Source.IndexOf(character);
                    if (pos >= 0)
                    {
                        return rule.Target[pos];
                    }
                }
            }
            return character;
        }

        /// <summary>
        /// Runs each enabled rule over the whole string in array order. A sequence rule replaces
        /// whole substrings, so …… becomes ^. A position-wise rule replaces each source character
        /// with the target at the same index. Null or empty text, or a disabled feature, returns
        /// the input as is.
        /// </summary>
        internal string ConvertInputText(string text)
        {
            if (!InputConversionEnabled || string.IsNullOrEmpty(text))
            {
                return text;
            }
            for (int i = 0; i < InputConversionRules.Length; i++)
            {
                InputConversionRule rule = InputConversionRules[i];
                if (!inputConversionRuleEnabled[i])
                {
                    continue;
                }
                if (rule.IsSequence)
                {
                    text = text.Replace(rule.Source, rule.Target);
                }
                else
                {
                    for (int j = 0; j < rule.Source.Length; j++)
                    {
                        text = text.Replace(rule.Source[j], rule.Target[j]);
                    }
                }
            }
            return text;
        }

        /// <summary>
        /// Copies only the values that VisitSettings emits. Fields such as window size, paths and
        /// completion counts keep their constructor defaults in the draft.
        /// </summary>
        public ConfigManager CreateSettingsDraft()
        {
            ConfigManager draft = new ConfigManager();
            draft.ApplySettingsDraft(this);
            return draft;
        }

        /// <summary>
        /// Feeds the draft's visited settings through this instance's own ParseConfig and
        /// ParseColor. They therefore pass the same checks as values loaded from the file, such as
        /// the list of allowed engine names.
        /// </summary>
        public void ApplySettingsDraft(ConfigManager draft)
        {
            if (draft == null)
            {
                throw new ArgumentNullException("draft");
            }
            draft.VisitSettings(ParseConfig, ParseColor);
        }

        /// <summary>
        /// Single list of editable settings, with their file keys and text forms, shared by saving
        /// and by draft copying. A key added here is both written and copied, but it is read back
        /// only if ParseConfig or ParseColor also handles it.
        /// </summary>
        private void VisitSettings(Action<string, string> basic, Action<string, string> color)
        {
            basic("当前引擎", Engine);
            basic("保存编码", SaveEncoding.ToString());
            basic("自动缩进", AutoIndent ? "1" : "0");
            basic("输入转换", InputConversionEnabled ? "1" : "0");
            for (int i = 0; i < InputConversionRules.Length; i++)
            {
                basic(InputConversionRules[i].ConfigKey, inputConversionRuleEnabled[i] ? "1" : "0");
            }
            basic("字体", FontName);
            basic("字体尺寸", FontSize.ToString());
            basic("粗体", Bold ? "1" : "0");
            basic("斜体", Italic ? "1" : "0");
            basic("下划线", Underline ? "1" : "0");
            basic("大纲字体尺寸", OutlineFontSize.ToString());
            basic("大纲行距", OutlineLineHeight.ToString());
            basic("配色", ColorSchemeIndex.ToString());

            // Colors travel as the integer text produced by ColorScheme.ColorToInt, the same form
            // that ParseColor turns back with IntToColor.
            Action<string, Color> visitColor = (key, value) => color(key, ColorScheme.ColorToInt(value).ToString());
            visitColor("界面背景色", Scheme.InterfaceBackColor);
            visitColor("界面工具条背景色", Scheme.ToolBarBackColor);
            visitColor("界面状态栏背景色", Scheme.StatusBarBackColor);
            visitColor("功能栏背景色", Scheme.FuncPanelBackColor);
            visitColor("功能栏文字色", Scheme.FuncPanelForeColor);
            visitColor("功能栏选择夹选中色", Scheme.FuncPanelSelectedColor);
            visitColor("功能栏边框色", Scheme.FuncPanelBorderColor);
            visitColor("大纲框背景色", Scheme.OutlineBackColor);
            visitColor("大纲框文字色", Scheme.OutlineForeColor);
            visitColor("大纲框热点色", Scheme.OutlineHotColor);
            visitColor("大纲框重复色", Scheme.OutlineDupColor);
            visitColor("分页背景色", Scheme.TabBackColor);
            visitColor("分页选中高亮色", Scheme.TabSelectedHighlightColor);
            visitColor("分页正常背景色", Scheme.TabNormalBackColor);
            visitColor("分页正常文字色", Scheme.TabNormalForeColor);
            visitColor("分页选中背景色", Scheme.TabSelectedBackColor);
            visitColor("分页选中文字色", Scheme.TabSelectedForeColor);
            visitColor("编辑区默认背景色", Scheme.EditorBackColor);
            visitColor("编辑区默认文本色", Scheme.EditorForeColor);
            visitColor("光标颜色", Scheme.CursorColor);
            visitColor("光标行颜色", Scheme.CursorLineColor);
            visitColor("备注行颜色", Scheme.CommentColor);
            visitColor("行底线颜色", Scheme.LineUnderColor);
            visitColor("制表符色", Scheme.TabCharColor);
            visitColor("流程控制色", Scheme.FlowControlColor);
            visitColor("检查命令色", Scheme.CheckCmdColor);
            visitColor("执行命令色", Scheme.ExecCmdColor);
            visitColor("行号书签背景色", Scheme.LineNumBackColor);
            visitColor("行号栏文字色", Scheme.LineNumForeColor);
            visitColor("选择背景色", Scheme.SelectBackColor);
            visitColor("选择前景色", Scheme.SelectForeColor);
        }

        /// <summary>
        /// Decodes the config file and reports its encoding so that SaveIni can write it back the
        /// same way. A strict UTF-8 decoder is tried first and throws on any invalid byte sequence;
        /// in that case the strict code page 936 encoding is used instead. The StreamReader also
        /// honors a byte order mark, which then overrides that choice, and after reading,
        /// CurrentEncoding gives the encoding actually used.
        /// </summary>
        private static string ReadIni(out Encoding encoding)
        {
            byte[] bytes = File.ReadAllBytes(ConfigPath);
            Encoding detected = new UTF8Encoding(false, true);
            try
            {
                detected.GetCharCount(bytes);
            }
            catch (DecoderFallbackException)
            {
                detected = Encoding.GetEncoding(936, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
            }
            using (StreamReader reader = new StreamReader(new MemoryStream(bytes), detected, true))
            {
                string text = reader.ReadToEnd();
                encoding = reader.CurrentEncoding;
                return text;
            }
        }

        /// <summary>
        /// Increases on every change to the counts, including clearing and loading, so a reader can
        /// compare it with a stored value to detect changes.
        /// </summary>
        internal int CompletionUsageVersion { get; private set; }

        /// <summary>
        /// Uppercases both parts so lookups ignore case. Escaping them means a '|' inside a name
        /// cannot be taken for the separator: engine abc with name say|hi gives ABC|SAY%7CHI.
        /// </summary>
        private static string CompletionUsageKey(string engine, string name)
        {
            return Uri.EscapeDataString(engine.ToUpperInvariant()) + "|" + Uri.EscapeDataString(name.ToUpperInvariant());
        }

        /// <summary>
        /// Counts are kept per engine, so changing Engine changes which counts are seen. The
        /// empty-dictionary check skips building the key when nothing has been recorded, and an
        /// unknown command gives 0.
        /// </summary>
        internal int CompletionCount(string name)
        {
            int count;
            if (_completionUsage.Count == 0 || !_completionUsage.TryGetValue(CompletionUsageKey(Engine, name), out count))
            {
                return 0;
            }
            return count;
        }

        /// <summary>
        /// Increments the count for the current engine, starting from 0 for a new name. At
        /// int.MaxValue the count stays put and the version is not bumped, so the addition cannot
        /// overflow.
        /// </summary>
        internal void RecordCompletion(string name)
        {
            string key = CompletionUsageKey(Engine, name);
            int count;
            _completionUsage.TryGetValue(key, out count);
            if (count == int.MaxValue)
            {
                return;
            }
            _completionUsage[key] = count + 1;
            CompletionUsageVersion++;
        }

        /// <summary>
        /// Restores settings from the file over the current field values, and keys absent from the
        /// file leave their fields as they are. Completion counts are the exception: they are
        /// cleared first, so counts from an earlier load cannot survive. A missing file returns
        /// before the server path snapshot below is taken.
        /// </summary>
        public void Load()
        {
            if (_completionUsage.Count != 0)
            {
                _completionUsage.Clear();
                CompletionUsageVersion++;
            }
            if (!File.Exists(ConfigPath))
            {
                return;
            }
            Encoding encoding;
            // Splits on all three newline styles, so files with any line ending parse alike.
            string[] lines = ReadIni(out encoding).Split(new string[] { "\r\n", "\n", "\r" }, StringSplitOptions.None);
            string section = "";
            foreach (string rawLine in lines)
            {
                string line = rawLine.Trim();
                // Blank lines and lines that start with ';' or '#' are skipped. Lines before any
                // section header fall under the empty section name, which no case handles.
                if (string.IsNullOrEmpty(line) || line.StartsWith(";") || line.StartsWith("#"))
                {
                    continue;
                }
                // A header sets the section for all following lines until the next header, and
                // keys in an unknown section are ignored.
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                    continue;
                }
                // Splits at the first '=', so a value may itself contain '='; both sides are
                // trimmed.
                int eq = line.IndexOf('=');
                if (eq < 0)
                {
                    continue;
                }
                string key = line.Substring(0, eq).Trim();
                string value = line.Substring(eq + 1).Trim();
                // Any exception while applying one line is swallowed, so only that line is lost
                // and the rest of the file still loads.
                try
                {
                    switch (section)
                    {
                        case "配置":
                            ParseConfig(key, value);
                            break;
                        case "路径":
                            ParsePath(key, value);
                            break;
                        case "AI脚本":
                            if (key == "接口地址")
                            {
                                AiScriptEndpoint = value;
                            }
                            if (key == "模型")
                            {
                                AiScriptModel = value;
                            }
                            break;
                        case CompletionUsageSection:
                            {
                                // Accepts only keys with two non-empty parts and a plain positive
                                // decimal count. NumberStyles.None rejects signs, spaces and
                                // separators, and counts of zero or less are dropped.
                                string[] parts = key.Split('|');
                                int count;
                                if (parts.Length != 2 || parts[0].Length == 0 || parts[1].Length == 0
                                    || !int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out count) || count <= 0)
                                {
                                    break;
                                }
                                // Rebuilds the key from its unescaped parts and requires an exact
                                // match, so only keys in the canonical form RecordCompletion
                                // produces are kept. A lowercase abc|x rebuilds as ABC|X and is
                                // skipped, so no two file keys can name the same entry.
                                string normalized = CompletionUsageKey(Uri.UnescapeDataString(parts[0]), Uri.UnescapeDataString(parts[1]));
                                if (key == normalized)
                                {
                                    _completionUsage[key] = count;
                                    CompletionUsageVersion++;
                                }
                                break;
                            }
                        case "配色":
                            ParseColor(key, value);
                            break;
                    }
                }
                catch
                {
                }
            }
            // Snapshots what was read so a full save writes server paths only if they changed since
            // the last load or save, and otherwise leaves the file's values untouched.
            loadedServerDir = CurServerDir;
            loadedServerList = string.Join("|", ServerList.ToArray());
        }

        /// <summary>
        /// Full save of every setting, plus the window size and state passed in by the caller.
        /// </summary>
        public void Save(int width, int height, int state)
        {
            SaveIni(width, height, state, false, false, false);
            // What a full save wrote becomes the snapshot, so a later change back is written too.
            loadedServerDir = CurServerDir;
            loadedServerList = string.Join("|", ServerList.ToArray());
        }

        /// <summary>
        /// Writes only the engine and the ESP flag and leaves the other lines of the file as they
        /// are; the zero size arguments are not used on this path.
        /// </summary>
        internal void SaveEngineSelection()
        {
            SaveIni(0, 0, 0, true, false, false);
        }

        internal void SaveResourceDirectory()
        {
            SaveIni(0, 0, 0, false, true, false);
        }

        /// <summary>
        /// Writes only the current server directory and marks it as saved, so a later full save
        /// writes it again only if it changes.
        /// </summary>
        internal void SaveVersionSelection()
        {
            SaveIni(0, 0, 0, false, false, true);
            loadedServerDir = CurServerDir;
        }

        /// <summary>
        /// Rewrites the config file by editing its existing lines in place. The flags select a
        /// partial save of a few keys, checked in the order version, resource, selection; with none
        /// set, every setting is written. A missing file starts from empty text and is created as
        /// UTF-8 without a byte order mark.
        /// </summary>
        private void SaveIni(int width, int height, int state, bool selectionOnly, bool resourceOnly = false, bool versionOnly = false)
        {
            bool exists = File.Exists(ConfigPath);
            string original = "";
            Encoding encoding = new UTF8Encoding(false);
            if (exists)
            {
                original = ReadIni(out encoding);
            }
            // Reuses the first newline style found, checking CRLF before LF so a CRLF file is not
            // taken as LF. A file with no line break falls back to the platform newline.
            string newline = original.Contains("\r\n") ? "\r\n"
                : original.Contains("\n") ? "\n"
                : original.Contains("\r") ? "\r"
                : Environment.NewLine;
            List<string> lines = new List<string>();
            // Splits into lines that keep their own terminators, so unchanged lines rejoin byte
            // for byte. The $ branch yields an empty match at the end, which the length check
            // drops; for a\r\nb the list is a\r\n and b.
            foreach (Match match in Regex.Matches(original, "[^\\r\\n]*(?:\\r\\n|\\r|\\n|$)"))
            {
                if (match.Length > 0)
                {
                    lines.Add(match.Value);
                }
            }
            // A last line without a terminator gets one during the edit, so a key or header
            // inserted after it starts on its own line. The terminator is removed again from
            // whichever line ends up last.
            bool missingFinalNewline = lines.Count > 0 && !original.EndsWith("\n") && !original.EndsWith("\r");
            if (missingFinalNewline)
            {
                lines[lines.Count - 1] = lines[lines.Count - 1] + newline;
            }

            if (versionOnly)
            {
                SetValue(lines, newline, "路径", "当前服务端", CurServerDir);
            }
            else if (resourceOnly)
            {
                SetValue(lines, newline, "路径", "资源目录", ResourceDirectory);
            }
            else if (selectionOnly)
            {
                SetValue(lines, newline, "配置", "当前引擎", Engine);
                SetValue(lines, newline, "配置", "ESP插件", EspEnabled ? "1" : "0");
            }
            else
            {
                // Each visited setting goes to its section: basic settings to the config section
                // and colors to the color section.
                VisitSettings(
                    (k, v) => SetValue(lines, newline, "配置", k, v),
                    (k, v) => SetValue(lines, newline, "配色", k, v));
                foreach (KeyValuePair<string, int> usage in _completionUsage)
                {
                    SetValue(lines, newline, CompletionUsageSection, usage.Key, usage.Value.ToString(CultureInfo.InvariantCulture));
                }
                // The AI section is written only when either value is non-empty, so a file without
                // that section does not gain empty keys.
                if (AiScriptEndpoint.Length != 0 || AiScriptModel.Length != 0)
                {
                    SetValue(lines, newline, "AI脚本", "接口地址", AiScriptEndpoint);
                    SetValue(lines, newline, "AI脚本", "模型", AiScriptModel);
                }
                SetValue(lines, newline, "配置", "自动换行", WordWrap ? "1" : "0");
                SetValue(lines, newline, "配置", "ESP插件", EspEnabled ? "1" : "0");
                SetValue(lines, newline, "配置", "宽度", width.ToString());
                SetValue(lines, newline, "配置", "高度", height.ToString());
                SetValue(lines, newline, "配置", "位置", state.ToString());
                if (CurServerDir != loadedServerDir)
                {
                    SetValue(lines, newline, "路径", "当前服务端", CurServerDir);
                }
                string serverList = string.Join("|", ServerList.ToArray());
                if (serverList != loadedServerList)
                {
                    // Stored with a leading and trailing '|', as in |x|y|. ParsePath drops the
                    // empty pieces when reading, so the list round-trips.
                    SetValue(lines, newline, "路径", "服务端列表", "|" + serverList + "|");
                }
            }

            if (missingFinalNewline)
            {
                lines[lines.Count - 1] = lines[lines.Count - 1].TrimEnd('\r', '\n');
            }
            string content = string.Concat(lines.ToArray());
            // Skips writing when nothing changed, so the file stays untouched.
            if (content == original)
            {
                return;
            }

            // Writes to a uniquely named temporary file first and then swaps it in, so a failed
            // write leaves the old config whole. File.Replace needs an existing target, which is
            // why a new file uses Move instead.
            string tempPath = ConfigPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(tempPath, content, encoding);
                if (exists)
                {
                    File.Replace(tempPath, ConfigPath, null);
                }
                else
                {
                    File.Move(tempPath, ConfigPath);
                }
            }
            finally
            {
                // Removes the temporary file if the swap did not consume it, for example after an
                // exception; the exception still reaches the caller.
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
        }

        /// <summary>
        /// Sets one key in a section of the line list. The scan remembers the last header matching
        /// the section and the last matching key under any such header, so with duplicates the last
        /// one is edited. An existing line keeps everything up to '=' and its terminator, and is
        /// rewritten only when the trimmed value differs. A missing key is inserted directly under
        /// the header, so keys added in one save appear in reverse order; a missing section is
        /// first appended at the end.
        /// </summary>
        private static void SetValue(List<string> lines, string newline, string section, string key, string value)
        {
            bool inSection = false;
            int insertIndex = -1;
            int foundIndex = -1;
            for (int i = 0; i < lines.Count; i++)
            {
                string line = lines[i].Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    inSection = line == "[" + section + "]";
                    if (inSection)
                    {
                        insertIndex = i + 1;
                    }
                }
                else if (inSection)
                {
                    int eq = line.IndexOf('=');
                    if (eq >= 0 && line.Substring(0, eq).Trim() == key)
                    {
                        foundIndex = i;
                    }
                }
            }
            if (foundIndex >= 0)
            {
                string line = lines[foundIndex];
                int valueStart = line.IndexOf('=') + 1;
                if (line.Substring(valueStart).Trim() != value)
                {
                    // Example: the line "name = old" with CRLF and the value new give "name =new"
                    // with CRLF, because spaces after '=' are not kept.
                    lines[foundIndex] = line.Substring(0, valueStart) + value + line.Substring(line.TrimEnd('\r', '\n').Length);
                }
            }
            else
            {
                if (insertIndex < 0)
                {
                    insertIndex = lines.Count;
                    lines.Insert(insertIndex++, "[" + section + "]" + newline);
                }
                lines.Insert(insertIndex, key + "=" + value + newline);
            }
        }

        /// <summary>
        /// Applies one key of the config section. Booleans are true only for exactly 1, except the
        /// ESP flag, which is true for anything but 0. Keys that match no case are tried as input
        /// conversion rule keys, and any other key is ignored.
        /// </summary>
        private void ParseConfig(string k, string v)
        {
            switch (k)
            {
                case "当前引擎":
                    // Only the three listed engine names are kept; anything else, including an
                    // empty value, becomes the default engine string.
                    Engine = (v == "新GOM" || v == "翎风" || v == "996M2 PC") ? v : "GOM";
                    return;
                case "ESP插件":
                    EspEnabled = v != "0";
                    return;
                case "显示功能栏":
                    ShowFuncPanel = v == "1";
                    return;
                case "显示大纲栏":
                    ShowOutline = v == "1";
                    return;
                case "显示制表符":
                    ShowTabChar = v == "1";
                    return;
                case "显示行底线":
                    ShowLineUnder = v == "1";
                    return;
                case "显示缩进线":
                    ShowIndentLine = v == "1";
                    return;
                case "功能栏宽度":
                    int.TryParse(v, out FuncPanelWidth);
                    return;
                case "保存编码":
                    // 0 and 1 select ANSI and UTF-8, and any other text keeps the file's original
                    // encoding.
                    SaveEncoding = v == "0" ? EncodingAnsi : v == "1" ? EncodingUtf8 : EncodingOriginal;
                    return;
                case "自动缩进":
                    AutoIndent = v == "1";
                    return;
                case "输入转换":
                    InputConversionEnabled = v == "1";
                    return;
                case "字体":
                    FontName = v;
                    return;
                case "字体尺寸":
                    int.TryParse(v, out FontSize);
                    return;
                case "粗体":
                    Bold = v == "1";
                    return;
                case "斜体":
                    Italic = v == "1";
                    return;
                case "下划线":
                    Underline = v == "1";
                    return;
                case "大纲字体尺寸":
                    int.TryParse(v, out OutlineFontSize);
                    return;
                case "大纲行距":
                    int.TryParse(v, out OutlineLineHeight);
                    return;
                case "自动换行":
                    WordWrap = v == "1";
                    return;
                case "命令库":
                    CommandDbFile = v;
                    return;
                case "配色":
                    int.TryParse(v, out ColorSchemeIndex);
                    return;
                case "宽度":
                    int.TryParse(v, out WinWidth);
                    return;
                case "高度":
                    int.TryParse(v, out WinHeight);
                    return;
                case "位置":
                    int.TryParse(v, out WinState);
                    return;
                case "当前功能栏":
                    int.TryParse(v, out CurFuncPanelTab);
                    return;
            }
            for (int i = 0; i < InputConversionRules.Length; i++)
            {
                if (k == InputConversionRules[i].ConfigKey)
                {
                    inputConversionRuleEnabled[i] = v == "1";
                    return;
                }
            }
        }

        private void ParsePath(string k, string v)
        {
            switch (k)
            {
                case "搜索目录":
                    SearchDir = v;
                    return;
                case "资源目录":
                    ResourceDirectory = v;
                    return;
                case "当前服务端":
                    CurServerDir = v;
                    return;
                // Replaces the whole list, so a later duplicate key wins. The value is split on
                // '|', and empty pieces, including those from the leading and trailing separators,
                // are skipped.
                case "服务端列表":
                    ServerList.Clear();
                    foreach (string server in v.Split('|'))
                    {
                        if (!string.IsNullOrEmpty(server))
                        {
                            ServerList.Add(server);
                        }
                    }
                    return;
            }
            // Every key starting with this prefix adds one drive entry, so several such keys build
            // the list in file order.
            if (k.StartsWith("资源管理器"))
            {
                ResourceExplorerDrives.Add(v);
            }
        }

        /// <summary>
        /// Applies one color key. A value that is not an integer is ignored and the color keeps its
        /// previous value, and an unknown key changes nothing.
        /// </summary>
        private void ParseColor(string k, string v)
        {
            int value;
            if (!int.TryParse(v, out value))
            {
                return;
            }
            Color color = ColorScheme.IntToColor(value);
            switch (k)
            {
                case "界面背景色": Scheme.InterfaceBackColor = color; break;
                case "界面工具条背景色": Scheme.ToolBarBackColor = color; break;
                case "界面状态栏背景色": Scheme.StatusBarBackColor = color; break;
                case "功能栏背景色": Scheme.FuncPanelBackColor = color; break;
                case "功能栏文字色": Scheme.FuncPanelForeColor = color; break;
                case "功能栏选择夹选中色": Scheme.FuncPanelSelectedColor = color; break;
                case "功能栏边框色": Scheme.FuncPanelBorderColor = color; break;
                case "大纲框背景色": Scheme.OutlineBackColor = color; break;
                case "大纲框文字色": Scheme.OutlineForeColor = color; break;
                case "大纲框热点色": Scheme.OutlineHotColor = color; break;
                case "大纲框重复色": Scheme.OutlineDupColor = color; break;
                case "分页背景色": Scheme.TabBackColor = color; break;
                case "分页选中高亮色": Scheme.TabSelectedHighlightColor = color; break;
                case "分页正常背景色": Scheme.TabNormalBackColor = color; break;
                case "分页正常文字色": Scheme.TabNormalForeColor = color; break;
                case "分页选中背景色": Scheme.TabSelectedBackColor = color; break;
                case "分页选中文字色": Scheme.TabSelectedForeColor = color; break;
                case "编辑区默认背景色": Scheme.EditorBackColor = color; break;
                case "编辑区默认文本色": Scheme.EditorForeColor = color; break;
                case "光标颜色": Scheme.CursorColor = color; break;
                case "光标行颜色": Scheme.CursorLineColor = color; break;
                case "备注行颜色": Scheme.CommentColor = color; break;
                case "行底线颜色": Scheme.LineUnderColor = color; break;
                case "制表符色": Scheme.TabCharColor = color; break;
                case "流程控制色": Scheme.FlowControlColor = color; break;
                case "检查命令色": Scheme.CheckCmdColor = color; break;
                case "执行命令色": Scheme.ExecCmdColor = color; break;
                case "行号书签背景色": Scheme.LineNumBackColor = color; break;
                case "行号栏文字色": Scheme.LineNumForeColor = color; break;
                case "选择背景色": Scheme.SelectBackColor = color; break;
                case "选择前景色": Scheme.SelectForeColor = color; break;
            }
        }

        /// <summary>
        /// Combines the three style flags into one FontStyle. Any exception from the Font
        /// constructor, such as for a non-positive size, yields a fixed 12-point fallback font
        /// instead. The caller owns the returned font.
        /// </summary>
        public Font GetFont()
        {
            FontStyle style = FontStyle.Regular;
            if (Bold)
            {
                style |= FontStyle.Bold;
            }
            if (Italic)
            {
                style |= FontStyle.Italic;
            }
            if (Underline)
            {
                style |= FontStyle.Underline;
            }
            try
            {
                return new Font(FontName, FontSize, style);
            }
            catch
            {
                return new Font("新宋体", 12f);
            }
        }

        /// <summary>
        /// Immutable description of one conversion rule; its config key is a fixed prefix followed
        /// by the rule name.
        /// </summary>
        private sealed class InputConversionRule
        {
            public readonly string ConfigKey;
            public readonly string Source;
            public readonly string Target;
            public readonly bool EnabledByDefault;

            public InputConversionRule(string name, string source, string target, bool enabledByDefault = true)
            {
                ConfigKey = "输入转换" + name;
                Source = source;
                Target = target;
                EnabledByDefault = enabledByDefault;
            }

            /// <summary>
            /// True when source and target differ in length, as with …… to ^. Such a rule replaces
            /// a whole substring instead of mapping characters by position.
            /// </summary>
            public bool IsSequence
            {
                get { return Source.Length != Target.Length; }
            }
        }
    }
}
