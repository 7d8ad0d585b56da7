/*
 * Finds the jump target for the F3 key from the cursor column on one script line. The target is a
 * section label in the current file, a script file named by a server list row or by a CALL, quest
 * or robot line, or a file path passed to a file-handling command. TryResolve drives it all. It
 * strips disabled-line markers and trailing comments, then picks a branch by the source file name
 * or by the command word. Targets built from names are placed under the Envir directory that Envir
 * finds. Path arguments are chosen through PathArguments and the Argument regex, then handed to
 * ResolvePath. When nothing exists yet, ResolvePath may report a root under which the file could
 * be created.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace MirScriptEditor
{
    // F3 文本跳转：只解析当前行内显式写出的文件路径或 GOTO 标签，不索引脚本内容，
    // 不解析 SET/EVAL 变量，也不把名称相同的路径互相猜成匹配。
    internal static class F3Target
    {
        private const string Label = @"(@[^\s<>\[\]();/\\]+)";
        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
        /// <summary>
        /// Anchored at the line start, so a GOTO that appears later in a line is never taken. An
        /// optional '#' may come before the keyword.
        /// </summary>
        private static readonly Regex GotoCommand = new Regex(@"^\s*#?GOTO\s+" + Label, Options);
        /// <summary>
        /// Group 1 is the first word after an optional NOT and stops at whitespace or ';'. "NOT
        /// CHECKTEXTLIST a.txt" gives "CHECKTEXTLIST".
        /// </summary>
        private static readonly Regex Command = new Regex(@"^\s*(?:NOT\s+)?([^\s;]+)", Options);
        /// <summary>
        /// \G makes each match start where the previous one ended, so NextMatch walks the arguments
        /// one by one with no gaps. Group 1 holds double-quoted text, group 2 single-quoted text,
        /// and group 3 a &lt;...&gt; token or a bare token without double quotes. Every argument
        /// must be followed by whitespace or the line end.
        /// </summary>
        private static readonly Regex Argument = new Regex(@"\G\s+(?:""([^""]*)""|'([^']*)'|(<[^<>]*>|(?!')[^\s""]+))(?=\s|$)");
        private static readonly Regex DisabledPrefix = new Regex(@"^\s*(?:(?:[;；]|//)\s*)+");

        /// <summary>
        /// Walks up from the source file's directory and returns the nearest ancestor named Envir,
        /// ignoring case. Failing that, it derives a path from the server setting: the folder
        /// itself if it is named Envir, Envir below it if it is named Mir200, and Mir200\Envir
        /// otherwise. A derived path is not checked for existence. The result is null only when
        /// both inputs give nothing.
        /// </summary>
        private static string Envir(string source, string server)
        {
            if (!string.IsNullOrEmpty(source))
            {
                for (DirectoryInfo dir = new FileInfo(source).Directory; dir != null; dir = dir.Parent)
                    if (string.Equals(dir.Name, "Envir", StringComparison.OrdinalIgnoreCase))
                        return dir.FullName;
            }
            if (string.IsNullOrWhiteSpace(server))
                return null;
            DirectoryInfo serverDir = new DirectoryInfo(server);
            if (string.Equals(serverDir.Name, "Envir", StringComparison.OrdinalIgnoreCase))
                return serverDir.FullName;
            if (string.Equals(serverDir.Name, "Mir200", StringComparison.OrdinalIgnoreCase))
                return Path.Combine(serverDir.FullName, "Envir");
            return Path.Combine(serverDir.FullName, "Mir200", "Envir");
        }

        private static bool HasLabel(string path, string label)
        {
            if (!File.Exists(path))
                return false;
            foreach (string text in File.ReadLines(path, Encoding.Default))
                if (text.TrimStart().StartsWith("[" + label + "]", StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        /// <summary>
        /// Only ';' starts a comment here, and a cursor inside the comment gives no target. Any
        /// column before the comment on a GOTO line returns the label, the keyword included.
        /// </summary>
        internal static string GotoSection(string line, int col)
        {
            int comment = CommentIndex(line);
            if (comment >= 0)
            {
                if (col >= comment)
                    return null;
                line = line.Substring(0, comment);
            }
            Match match = GotoCommand.Match(line);
            if (!match.Success)
                return null;
            return match.Groups[1].Value;
        }

        internal static string NpcSection(string line, int col)
        {
            if (line.TrimStart().StartsWith(";", StringComparison.Ordinal) ||
                line.TrimStart().StartsWith("//", StringComparison.Ordinal))
                return null;
            // A script label may appear inside NPC dialogue/link text.
            foreach (Match match in Regex.Matches(line, @"<(?:[^<>]|<\$[^<>]*>)*?/(@[^\s<>\[\]();/\\]+)(?:\([^<>]*\))?>"))
                if (col >= match.Index && (col < match.Index + match.Length || (col == line.Length && col == match.Index + match.Length)))
                    return match.Groups[1].Value;
            return null;
        }

        /// <summary>
        /// Returns the 1-based position of the path argument for this command under the given
        /// engine, or 0 when the command takes no path there. second receives the position of a
        /// second path argument (0 for none), and optional tells whether that second path may be
        /// left out. For example, SORTHUMVARTOLIST on the engine named "翎风" returns 3 with second
        /// 5, optional.
        /// </summary>
        internal static int PathArguments(string command, string engine, bool esp, out int second, out bool optional)
        {
            second = 0;
            optional = false;
            bool newGom = engine == "新GOM"; bool lingfeng = engine == "翎风"; bool engine996 = engine == "996M2 PC";
            // Commands gated on esp therefore all return 0 for the "996M2 PC" engine.
            esp = esp && !engine996;
            switch (command)
            {
                // For these commands the first argument is the path on every engine.
                case "CHECKTEXTLIST": case "ADDTEXTLIST": case "ADDTEXTLISTEX": case "DELTEXTLIST": case "CHECKCONTAINSTEXTLIST":
                case "GETLISTSTRING": case "GETRANDOMTEXT": case "GETRANDOMLINETEXT": case "GETSTRINGPOS": case "CREATEFILE":
                case "READCONFIGFILEITEM": case "WRITECONFIGFILEITEM": case "ADDACCOUNTLIST": case "DELACCOUNTLIST": case "CHECKACCOUNTLIST":
                case "CHECKACCOUNTIPLIST": case "ADDGUILDLIST": case "DELGUILDLIST": case "CHECKGUILDLIST": case "ADDIPLIST":
                case "DELIPLIST": case "CHECKIPLIST": case "CHECKNAMEIPLIST": case "ADDNAMELIST": case "DELNAMELIST": case "CLEARNAMELIST":
                case "CHECKNAMELISTPOSITION": case "ADDNAMEDATETIMELIST": case "CHECKNAMEDATETIMELIST": case "ADDUSERDATE": case "CHECKUSERDATE":
                case "DELUSERDATE":
                    return 1;
                case "CHECKCONTAINSTEXTLISTEX":
                    return lingfeng ? 1 : 0;
                case "GETSTRINGPOSEX":
                    return newGom || engine996 ? 1 : 0;
                case "GETLISTSTRINGEX": case "GETRANDOMTEXTS": case "READCACHECONFIGFILEITEM": case "WRITECACHECONFIGFILEITEM": case "NEWREADCSV": case "NEWDQCSV": case "GETHLCSV": case "GETGJCSV": case "SORTGUILDTOLIST":
                    return engine996 ? 1 : 0;
                case "DELCONFIGFILEITEM": case "DELCONFIGFILESECTION":
                    return newGom || lingfeng || esp ? 1 : 0;
                case "CSVFINDTEXTROW": case "CSVGETCELLINFO": case "CSVGETCELLTEXT": case "CSVOPENCACHE": case "GETTEXTLINECOUNT":
                    return newGom || lingfeng ? 1 : 0;
                case "DELETEFILE": case "DELTEXT": case "GUILDSAVETOLIST": return newGom || engine996 ? 1 : 0;
                case "FILEEXISTS": case "LOADFILETOMEMORY": case "LOADFILETOMEMORYEX": case "GETRANDOMLINETEXTEX": case "CHECKNAMELIST": case "REDENVELOPESAVETOLIST":
                    return newGom ? 1 : 0;
                case "DELTEXTLISTLINE": case "GETCACHERANDOMTEXT": case "GETMULTIRANDOMTEXT": case "INSERTLINE": case "WRITELINE": case "EXCHANGELINETEXT": case "CACHEEXCHANGELINETEXT":
                case "ADDNAMEDATELIST": case "DELNAMEDATELIST": case "CHANGEHUMNAMEFILE": case "SETDUMMYPICKITEMFILE": case "CHECKBAGITEMS": case "CACHECHECKBAGITEMS":
                    return lingfeng ? 1 : 0;
                // LOADVAR takes its path as the third argument on every engine.
                case "LOADVAR":
                    return 3;
                case "SAVEVAR":
                    return engine996 ? 0 : 3;
                case "INCFILELIST":
                    return newGom || engine996 ? 3 : 0;
                case "INCFILTLIST":
                    return newGom ? 3 : 0;
                case "SORTHUMVARTOLIST":
                    second = lingfeng ? 5 : 4; optional = true;
                    return lingfeng ? 3 : 2;
                case "SORTHUMVARTOLISTEX":
                    second = 4; return 2;
                case "SORTVARTOLIST":
                    second = 3; return 2;
                // The first argument is the copy source and the second is the destination.
                case "COPYFILE":
                    second = 2; return newGom || lingfeng || esp ? 1 : 0;
                case "ESPCOPYFILE":
                    second = 2; return esp ? 1 : 0;
                case "ESPFILESET":
                    second = 3; return esp ? 2 : 0;
                case "ESPREADCONFIGFILEITEM": case "ESPWRITECONFIGFILEITEM": case "ESPDELCONFIGFILEITEM": case "ESPDELCONFIGFILESECTION": case "ESPDELETEFILE": case "ESPFILEEXISTS":
                case "ESPADDTEXTLIST": case "ESPADDTEXTLISTEX": case "ESPDELTEXTLIST": case "ESPDELTEXTLISTLINE": case "ESPCHECKTEXTLIST": case "ESPCHECKCONTAINSTEXTLIST":
                case "ESPGETLISTSTRING": case "ESPGETRANDOMTEXT": case "ESPGETSTRINGPOS": case "ESPGETSTRINGPOSEX": case "ESPGETTEXTLINECOUNT": case "ESPHEAVYLOADTEXTLIST":
                case "ESPSAVETEXTLIST": case "LOADCONLIST":
                    return esp ? 1 : 0;
            }
            return 0;
        }

        /// <summary>
        /// Scans for ';' outside quotes and returns its index, or -1 if there is none. With
        /// slashComments set, '//' at the line start or after whitespace also counts. A quote opens
        /// only at the line start or after whitespace, so an apostrophe inside a word does not. An
        /// unclosed quote hides every later comment mark. In "X "a;b" ;c" the result is the index
        /// of the second ';'.
        /// </summary>
        private static int CommentIndex(string line, bool slashComments = false)
        {
            char quote = '\0';
            for (int i = 0; i < line.Length; i++)
            {
                char ch = line[i];
                if (quote != '\0')
                {
                    if (ch == quote) quote = '\0';
                    continue;
                }
                if (ch == ';' || (slashComments && ch == '/' && i + 1 < line.Length && line[i + 1] == '/' && (i == 0 || char.IsWhiteSpace(line[i - 1])))) return i;
                if ((ch == '"' || ch == '\'') && (i == 0 || char.IsWhiteSpace(line[i - 1]))) quote = ch;
            }
            return -1;
        }

        /// <summary>
        /// The span starts at the opening quote for quoted arguments and at the token otherwise,
        /// and it includes the closing quote. For "X "a.txt"" the span is 2 to 9. Columns 2 through
        /// 8 hit, and column 9 hits only because it is the line end.
        /// </summary>
        private static bool OnArgument(Match arg, int col, int lineLength)
        {
            if (!arg.Success) return false;
            int end = arg.Index + arg.Length;
            int start = arg.Groups[1].Success ? arg.Groups[1].Index - 1 : arg.Groups[2].Success ? arg.Groups[2].Index - 1 : arg.Groups[3].Index;
            return col >= start && (col < end || (col == end && end == lineLength));
        }

        /// <summary>
        /// Four extensions may be opened or created. The second group may only be opened when the
        /// file already exists. Any other extension gives false.
        /// </summary>
        private static bool PlainTextExtension(string path, bool creating)
        {
            switch (Path.GetExtension(path).ToUpperInvariant())
            {
                case ".TXT": case ".INI": case ".CSV": case ".CFG":
                    return true;
                case ".TSV": case ".LOG": case ".SCRIPT": case ".INC": case ".JSON": case ".XML": case ".CONF": case ".MD":
                    return !creating;
            }
            return false;
        }

        /// <summary>
        /// Rejects blank text, invalid path characters, wildcard and variable characters, %NAME%
        /// spans, and a letter followed only by digits.
        /// </summary>
        private static bool ValidPath(string reference)
        {
            if (string.IsNullOrWhiteSpace(reference) || reference.IndexOfAny(Path.GetInvalidPathChars()) >= 0 ||
                reference.IndexOfAny(new[] { '*', '?', '<', '>', '|', '"', '$', '{', '}' }) >= 0 ||
                Regex.IsMatch(reference, @"%[^%]+%|^[A-Z][0-9]+$", Options)) return false;
            // A single drive/root colon is a valid absolute path; every other colon
            // is an NTFS alternate data stream or device syntax.
            bool drive = Regex.IsMatch(reference, @"^[A-Z]:\\", Options);
            // A leading backslash, any colon other than the drive colon, and a trailing backslash
            // are all rejected. "C:\a.txt" passes, while "a:b.txt" and "dir\" fail.
            if (reference.StartsWith("\\") || reference.IndexOf(':', drive ? 2 : 0) >= 0 || reference.EndsWith("\\")) return false;
            string fileName = Path.GetFileName(reference);
            if (fileName == "." || fileName == "..")
                return false; // Directory/. and Directory/.. are not files.
            // Every segment is checked, so a reserved device name fails even deep in a path such
            // as "x\nul.txt".
            foreach (string part in reference.Split('\\'))
            {
                if (part == "." || part == "..") continue; // Shared-path form uses ..\Envir.
                // Windows silently strips these, and ordinary device stems are
                // still devices when given any extension.
                if (part.EndsWith(" ", StringComparison.Ordinal) || part.EndsWith(".", StringComparison.Ordinal) ||
                    Regex.IsMatch(part, @"^(?:CON|PRN|AUX|NUL|CONIN\$|CONOUT\$|COM[0-9¹²³]|LPT[0-9¹²³]) *(?:\.|$)", Options))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Only drive-letter roots (or "/" under Mono) on drives that are not network drives count
        /// as local. UNC paths and relative paths fail here.
        /// </summary>
        private static bool LocalPath(string path)
        {
            // A root such as "C:\" passes the pattern. A UNC root or the empty root of a relative
            // path does not, and a mapped network drive is then rejected by DriveInfo.
            string root = Path.GetPathRoot(path);
            return root != null && Regex.IsMatch(root, @"^(?:[A-Z]:\\|/)$", Options) &&
                new DriveInfo(root).DriveType != DriveType.Network;
        }

        /// <summary>
        /// The path must lie strictly under root; the added separator stops the root itself or a
        /// sibling such as "EnvirX" from passing. It also needs a creatable extension and an
        /// existing root. If GetAttributes succeeds, a file or directory already exists and the
        /// result is false. Only the two not-found exceptions mean the path can be created; other
        /// exceptions reach the catch blocks in TryResolve.
        /// </summary>
        private static bool CanCreateTextFile(string root, string path)
        {
            if (path == null || root == null || !path.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                || !PlainTextExtension(path, true) || !Directory.Exists(root)) return false;

            try { File.GetAttributes(path); return false; }
            catch (FileNotFoundException) { return true; }
            catch (DirectoryNotFoundException) { return true; }
        }

        /// <summary>
        /// Walks from the target's directory up to the drive root. An ancestor that exists as a
        /// file, or as a junction or symbolic link, fails. Ancestors that do not exist yet are
        /// skipped.
        /// </summary>
        private static bool TextCreationParentsAreUnlinked(string target)
        {
            // Every existing parent must be a plain directory, not a reparse point.
            for (DirectoryInfo parent = new DirectoryInfo(Path.GetDirectoryName(target)); parent != null; parent = parent.Parent)
            {
                try
                {
                    FileAttributes attributes = File.GetAttributes(parent.FullName);
                    if ((attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != FileAttributes.Directory)
                        return false;
                }
                catch (FileNotFoundException) { }
                catch (DirectoryNotFoundException) { }
            }
            return true;
        }

        /// <summary>
        /// Applies only to an .ini target, an existing Envir, and a script directory inside Envir.
        /// </summary>
        private static string DirectIniCreationRoot(string env, string local, string reference, string target)
        {
            // `..\Mir200.ini` may name an ini file in the server directory or,
            // for a `Mir200` server directory, in its parent.
            if (env == null || local == null || !Directory.Exists(env) || !ContainsPath(env, local) ||
                !string.Equals(Path.GetExtension(target), ".ini", StringComparison.OrdinalIgnoreCase)) return null;
            // Counts characters, three for each leading "..\", so "..\..\a.ini" gives 6.
            int parents = 0;
            while (reference.IndexOf(@"..\", parents, StringComparison.Ordinal) == parents) parents += 3;
            // Only a bare file name after the parent steps is accepted.
            if (parents == 0 || reference.IndexOf('\\', parents) >= 0) return null;
            // The returned root is the target's parent, and it must be the directory above Envir
            // or, when that directory is named Mir200, the one above it. Example: Envir
            // D:\S\Mir200\Envir, a script in Envir\Market_Def, and "..\..\x.ini" give D:\S\Mir200.
            DirectoryInfo serverRoot = new DirectoryInfo(env).Parent;
            if (serverRoot == null)
                return null;
            string parent = Path.GetDirectoryName(target);
            bool serverRootIsMir200 = string.Equals(serverRoot.Name, "Mir200", StringComparison.OrdinalIgnoreCase);
            if (!string.Equals(parent, serverRoot.FullName, StringComparison.OrdinalIgnoreCase) &&
                !(serverRootIsMir200 && serverRoot.Parent != null && string.Equals(parent, serverRoot.Parent.FullName, StringComparison.OrdinalIgnoreCase))) return null;
            return TextCreationParentsAreUnlinked(target) ? parent : null;
        }

        /// <summary>
        /// Climbs one directory from the script folder for each leading "..\". The rest must be at
        /// least a directory plus a file name with no empty, "." or ".." segment. The climbed
        /// folder must stay inside the workspace root, which is the parent of the server root, with
        /// a Mir200 level skipped.
        /// </summary>
        private static string SharedTextCreationRoot(string env, string local, string reference, string target)
        {
            if (env == null || local == null || !Directory.Exists(env) || !ContainsPath(env, local) ||
                !reference.StartsWith(@"..\", StringComparison.Ordinal)) return null;
            DirectoryInfo localDir = new DirectoryInfo(local);
            int parents = 0;
            while (reference.IndexOf(@"..\", parents, StringComparison.Ordinal) == parents)
            {
                localDir = localDir.Parent;
                if (localDir == null) return null;
                parents += 3;
            }
            string rest = reference.Substring(parents);
            string[] segments = rest.Split('\\');
            // A bare directory name after the parent steps is not a file to create.
            if (segments.Length < 2 || Array.Exists(segments, part => part.Length == 0 || part == "." || part == "..")) return null;
            // Example: Envir D:\W\S\Mir200\Envir, a script in Envir\Market_Def, and
            // "..\..\..\..\Shared\a.txt". Four climbs reach D:\W, the workspace root is D:\W, and
            // the result is D:\W\Shared if it exists, otherwise D:\W.
            DirectoryInfo serverRoot = new DirectoryInfo(env).Parent;
            if (serverRoot != null && string.Equals(serverRoot.Name, "Mir200", StringComparison.OrdinalIgnoreCase))
                serverRoot = serverRoot.Parent;
            DirectoryInfo workspaceRoot = serverRoot == null ? null : serverRoot.Parent;
            if (workspaceRoot == null || !ContainsPath(workspaceRoot.FullName, localDir.FullName)) return null;
            string directChild = Path.Combine(localDir.FullName, segments[0]);
            if (!ContainsPath(directChild, target)) return null;
            if (!TextCreationParentsAreUnlinked(target)) return null;
            if (Directory.Exists(directChild)) return directChild;
            // A climb that ends at a drive root never becomes a creation root.
            return localDir.Parent == null ? null : localDir.FullName;
        }

        /// <summary>
        /// Equality, or being strictly below root with a separator boundary, so C:\Env does not
        /// contain C:\Envir2\x. Comparison ignores case.
        /// </summary>
        private static bool ContainsPath(string root, string path)
        {
            return string.Equals(root, path, StringComparison.OrdinalIgnoreCase) ||
                path.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns true with file set for an existing text file. It also returns true with file and
        /// creationRoot both set when the file is missing but may be created. Otherwise it returns
        /// false with a reason.
        /// </summary>
        private static bool ResolvePath(string source, string server, string reference, bool allowSharedText, bool allowDirectIni, bool existingOnly, out string file,
            out string reason, out string creationRoot)
        {
            file = creationRoot = null;
            reference = reference.Replace('/', '\\');
            reason = "路径含有变量、通配符或不是明确的本地文件路径。";
            if (!ValidPath(reference)) return false;
            string env = Envir(source, server);
            // GetFullPath first, so a relative source path is taken against the current directory.
            string script = string.IsNullOrEmpty(source) ? null : Path.GetDirectoryName(Path.GetFullPath(source));
            string first = null;
            bool rooted = Path.IsPathRooted(reference);
            // Candidates are tried in order: the script's folder, Envir\Market_Def, then Envir.
            // The first existing local file wins.
            foreach (string baseDir in new[] { script, env == null ? null : Path.Combine(env, "Market_Def"), env })
            {
                // With neither a source nor an Envir, a relative reference gets no candidate and
                // first stays null.
                if (baseDir == null && !rooted) continue;
                string candidate = Path.GetFullPath(rooted ? reference : Path.Combine(baseDir, reference));
                // Creation is only ever considered for this first candidate, which is relative to
                // the script's folder whenever a source is given.
                if (first == null) first = candidate;
                if (LocalPath(candidate) && File.Exists(candidate))
                {
                    // Only plain text documents may be opened as editor tabs.
                    if (!PlainTextExtension(candidate, false)) { reason = "不是可识别的普通文本文件：" + candidate; return false; }
                    file = candidate; reason = null; return true;
                }
                // A rooted reference is the same in every iteration, so it is tried once.
                if (rooted) break;
            }
            if (!existingOnly && first != null && LocalPath(first))
            {
                // Creation inside Envir comes first; the shared and ini roots are tried only for
                // targets outside Envir.
                string root = CanCreateTextFile(env, first) ? env : null;
                // A path outside Envir may only be created at the shared root or a preexisting child.
                if (root == null && allowSharedText && env != null && !ContainsPath(env, first))
                {
                    root = SharedTextCreationRoot(env, script, reference, first);
                    if (root == null && allowDirectIni) root = DirectIniCreationRoot(env, script, reference, first);
                    // The shared or ini root must still pass the same strict containment and
                    // extension check as Envir.
                    if (!CanCreateTextFile(root, first)) root = null;
                }
                if (root != null) { file = first; creationRoot = root; reason = null; return true; }
            }
            reason = first == null ? "没有可用于解析相对路径的目录：" + reference
                : (!LocalPath(first) ? "请使用本地文件路径：" + first : "找不到引用的文件：" + first);
            return false;
        }

        /// <summary>
        /// For these commands TryResolve resolves only existing files, so no creation root is ever
        /// returned for a path that a script deletes.
        /// </summary>
        private static bool IsDeletionPathCommand(string command)
        {
            // Exact command words, not substrings.
            // ESPADDTEXTLISTEX is insertion; ESPDELTEXTLISTLINE is deletion.
            switch (command)
            {
                case "DELETEFILE": case "DELTEXT": case "DELTEXTLIST": case "DELTEXTLISTLINE": case "DELCONFIGFILEITEM": case "DELCONFIGFILESECTION":
                case "DELACCOUNTLIST": case "DELGUILDLIST": case "DELIPLIST": case "DELNAMELIST": case "CLEARNAMELIST": case "DELNAMEDATELIST":
                case "DELUSERDATE": case "ESPDELETEFILE": case "ESPDELTEXTLIST": case "ESPDELTEXTLISTLINE": case "ESPDELCONFIGFILEITEM": case "ESPDELCONFIGFILESECTION":
                    return true;
                default: return false;
            }
        }

        /// <summary>
        /// Used when a command has no known path position. Only the argument under the cursor is
        /// examined, and if it is not acceptable the result is false rather than a search of
        /// further arguments.
        /// </summary>
        private static bool TryLiteralPathAt(string line, int col, Match command, out string path)
        {
            path = null;
            if (!command.Success) return false;
            for (Match arg = Argument.Match(line, command.Index + command.Length); arg.Success; arg = arg.NextMatch())
            {
                if (!OnArgument(arg, col, line.Length)) continue;
                string raw = arg.Groups[1].Value + arg.Groups[2].Value + arg.Groups[3].Value;
                // One pair of enclosing square brackets is removed, so "[dir\a.txt]" becomes
                // "dir\a.txt".
                if (raw.Length >= 2 && raw[0] == '[' && raw[raw.Length - 1] == ']') raw = raw.Substring(1, raw.Length - 2);
                if (raw.IndexOfAny(new[] { '\\', '/' }) < 0 && !arg.Groups[1].Success && !arg.Groups[2].Success)
                    return false; // A bare word/condition is program data, not an unambiguous file.
                if (!ValidPath(raw.Replace('/', '\\')) || !PlainTextExtension(raw, false)) return false;
                path = raw; return true;
            }
            return false;
        }

        /// <summary>
        /// Script is the default for list rows, quest, robot and GOTO targets. Call marks a missing
        /// CALL file in QuestDiary, and TextFile marks a file path argument.
        /// </summary>
        internal enum CreationKind { Script, Call, TextFile }

        /// <summary>
        /// On success, file may be null with only section set (GOTO), or file may be set with
        /// section holding a label to jump to. A non-null creationRoot means the file does not
        /// exist yet. Path and IO exceptions become the reason text.
        /// </summary>
        public static bool TryResolve(string source, string line, int col, string server, string engine, bool esp,
            out string file, out string section, out string reason, out string creationRoot, out CreationKind creationKind)
        {
            file = creationRoot = section = null; creationKind = CreationKind.Script;
            reason = "光标所在位置没有可跳转的目标。";
            if (string.IsNullOrWhiteSpace(line)) return false;
            // A disabled (commented-out) line is resolved as if it were active.
            Match disabledMarker = DisabledPrefix.Match(line);
            if (disabledMarker.Success)
            {
                line = line.Substring(disabledMarker.Length);
                // The column moves left by the marker length and is clamped at 0, so a cursor on
                // the marker acts as column 0.
                col = Math.Max(0, col - disabledMarker.Length);
            }
            // Here both ';' and '//' end the code part, and a cursor inside the comment gives no
            // target.
            int comment = CommentIndex(line, true);
            if (comment >= 0)
            {
                if (col >= comment) return false;
                line = line.Substring(0, comment);
            }
            string code = line.Trim();
            if (code.Length == 0) return false;
            if (code.StartsWith("//")) return false;
            try
            {
                // The server list files map each row to a script file.
                string lowerFile = (Path.GetFileName(source) ?? "").ToLowerInvariant();
                string[] fields = Regex.Split(code, @"\s+");
                string folder = null, rel = null, label = null;
                switch (lowerFile)
                {
                    // For a row such as "Smith 0 a b c", the first two fields joined with '-' name
                    // Market_Def\Smith-0.txt. npcs.txt uses the first and third fields instead.
                    case "merchant.txt": if (fields.Length < 5) return false; folder = "Market_Def"; rel = fields[0] + "-" + fields[1]; break;
                    case "npcs.txt": if (fields.Length < 5) return false; folder = "Npc_Def"; rel = fields[0] + "-" + fields[2]; break;
                    case "mongen.txt": if (fields.Length < 4) return false; folder = "MonItems"; rel = fields[3]; break;
                    case "mapquest.txt": if (fields.Length < 6) return false; folder = "MapQuest_Def"; rel = fields[5]; break;
                    case "robot.txt": if (fields.Length < 2) return false; folder = "Robot_def"; rel = fields[1]; break;
                    case "usercmd.txt": case "usercmds.txt":
                        // A row such as "cmd 12" targets QManage.txt at section @UserCmd12. A
                        // non-numeric second field gives no target.
                        if (fields.Length < 2 || !Regex.IsMatch(fields[1], "^[0-9]+$")) return false;
                        folder = "MapQuest_Def"; rel = "QManage"; label = "@UserCmd" + fields[1]; break;
                    default:
                        Match command = Command.Match(line);
                        string cmd = command.Groups[1].Value.ToUpperInvariant();
                        int second;
                        bool optional;
                        int pathIndex = PathArguments(cmd, engine, esp, out second, out optional);
                        // With no known path position, the forms are tried in order: quest start,
                        // GOTO, CALL, robot AutoRun NPC, and finally a literal path under the
                        // cursor.
                        if (pathIndex == 0)
                        {
                            Match quest = Regex.Match(code, @"^(?:GMEXECUTE\s+)?@?(?:开始提问|StartQuest)\s+(@[^\s<>\[\]();/\\]+)", Options);
                            if (quest.Success) { folder = "MapQuest_Def"; rel = "QManage"; label = quest.Groups[1].Value; break; }
                            // GOTO jumps to a section of the current file.
                            section = GotoSection(line, col);
                            if (section != null) { reason = null; return true; }
                            Match call = Regex.Match(code, @"^#?CALL\s+(?:\[([^\]]+)\]|""([^""]+)""|(\S+))\s+(@[^\s<>\[\]();/\\]+)", Options);
                            if (call.Success)
                            {
                                // The file may be written in brackets, in quotes, or bare. One
                                // leading backslash is dropped so the path is relative to
                                // QuestDiary. A leading double backslash is kept and is then
                                // refused by the rooted-path check below.
                                folder = "QuestDiary"; rel = (call.Groups[1].Value + call.Groups[2].Value + call.Groups[3].Value).Replace('/', '\\');
                                if (rel.StartsWith("\\") && !rel.StartsWith("\\\\")) rel = rel.Substring(1);
                                label = call.Groups[4].Value; break;
                            }
                            Match robotNpc = Regex.Match(code, @"^#AutoRun\s+NPC\s+\S+\s+\S+\s+(@[^\s<>\[\]();/\\]+)", Options);
                            // An AutoRun NPC line counts only when the source file sits directly
                            // in a folder named Robot_def.
                            if (robotNpc.Success && string.Equals(Path.GetFileName(Path.GetDirectoryName(source ?? "")), "Robot_def", StringComparison.OrdinalIgnoreCase))
                            { folder = "Robot_def"; rel = "RobotManage"; label = robotNpc.Groups[1].Value; break; }
                            // The 996 PC engine knows neither SAVEVAR nor the ESP* commands.
                            if (cmd == "SAVEVAR" && engine == "996M2 PC") return false;
                            if (cmd.StartsWith("ESP", StringComparison.Ordinal) && (!esp || engine == "996M2 PC")) return false;
                            string arg;
                            if (!TryLiteralPathAt(line, col, command, out arg)) return false;
                            creationKind = CreationKind.TextFile;
                            // Here shared-text and ini creation are both off, and deletion
                            // commands and COPYFILE accept only existing files.
                            bool mustExist = IsDeletionPathCommand(cmd) || cmd == "COPYFILE";
                            return ResolvePath(source, server, arg, false, false, mustExist, out file, out reason, out creationRoot);
                        }
                        Match first = Match.Empty, other = Match.Empty;
                        int end = command.Index + command.Length;
                        // Reads arguments in order up to the later of the two path positions,
                        // keeping the matches found at those positions. SORTVARTOLIST has
                        // positions 2 and 3, so three arguments are read.
                        for (int position = 1; position <= Math.Max(pathIndex, second); position++)
                        {
                            Match scan = Argument.Match(line, end);
                            if (!scan.Success)
                            {
                                // An optional trailing path may be left out.
                                if (optional && position > pathIndex && string.IsNullOrWhiteSpace(line.Substring(end))) break;
                                reason = "缺少文件路径参数，或参数格式不明确。";
                                return false;
                            }
                            if (position == pathIndex) first = scan;
                            if (position == second) other = scan;
                            end = scan.Index + scan.Length;
                        }
                        Match chosen = first;
                        // With two non-empty paths the cursor decides: on the second it picks the
                        // second, on the first it keeps the first, and anywhere else is ambiguous.
                        // When there is one path, the first is chosen wherever the cursor is.
                        if (other.Success && (other.Groups[1].Value + other.Groups[2].Value + other.Groups[3].Value).Length > 0)
                        {
                            if (OnArgument(other, col, line.Length)) chosen = other;
                            else if (!OnArgument(first, col, line.Length))
                            {
                                reason = "此命令有两个文件路径，请将光标移到要跳转的路径参数上。";
                                return false;
                            }
                        }
                        else if (second != 0 && !optional)
                        {
                            reason = "缺少文件路径参数，或参数格式不明确。";
                            return false;
                        }
                        creationKind = CreationKind.TextFile;
                        string reference = chosen.Groups[1].Value + chosen.Groups[2].Value + chosen.Groups[3].Value;
                        // The read and write config and list commands may create text outside
                        // Envir. Only the read-config ones may also create an .ini above Envir.
                        bool readConfig = cmd == "READCONFIGFILEITEM" || cmd == "ESPREADCONFIGFILEITEM";
                        bool sharedText = readConfig || cmd == "CHECKTEXTLIST" || cmd == "WRITECONFIGFILEITEM" || cmd == "GETLISTSTRING" || cmd == "LOADFILETOMEMORYEX" ||
                            (cmd == "GETTEXTLINECOUNT" && engine == "新GOM") || cmd == "ESPGETLISTSTRING" || cmd == "ESPCHECKTEXTLIST" || cmd == "ESPWRITECONFIGFILEITEM";
                        // A copy source must exist, while a copy destination may be offered for
                        // creation.
                        bool existingOnly = IsDeletionPathCommand(cmd) || ((cmd == "COPYFILE" || cmd == "ESPCOPYFILE") && ReferenceEquals(chosen, first));
                        return ResolvePath(source, server, reference, sharedText, readConfig, existingOnly, out file, out reason, out creationRoot);
                }
                // The remaining targets (list rows, quests, CALL, robot) are all resolved under
                // Envir.
                string env = Envir(source, server);
                if (env == null)
                {
                    reason = "未找到服务端 Envir 目录。";
                    return false;
                }
                // These failures keep the default reason that there is no target at the cursor.
                if (Path.IsPathRooted(rel) || rel.IndexOfAny(new[] { ':', '*', '?', '<', '>', '"', '|' }) >= 0) return false;
                // The extension is added only when missing: "QManage" becomes "QManage.txt", and
                // "a.TXT" stays as it is.
                if (!rel.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)) rel += ".txt";
                if (folder == "QuestDiary" && !ValidPath(rel))
                {
                    reason = "CALL 路径含有变量、通配符或不是明确的本地文件路径。";
                    return false;
                }
                // GetFullPath collapses ".." segments, so the next check catches a name such as
                // "..\..\x" that escapes Envir.
                string target = Path.GetFullPath(Path.Combine(env, folder, rel));
                if (folder == "QuestDiary" && !LocalPath(target))
                {
                    reason = "请使用本地文件路径：" + target;
                    return false;
                }
                if (!target.StartsWith(env.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return false;
                // When QManage does not define the usercmd label, the target switches to
                // Market_Def\QFunction-0.txt if that file defines it.
                if ((lowerFile == "usercmd.txt" || lowerFile == "usercmds.txt") && !HasLabel(target, label))
                {
                    // Follow the file that actually defines the selected label.
                    string qFunctionFile = Path.Combine(env, "Market_Def", "QFunction-0.txt");
                    if (HasLabel(qFunctionFile, label)) target = qFunctionFile;
                }
                if (!File.Exists(target))
                {
                    reason = "找不到目标文件：" + target;
                    string questRoot = Path.Combine(env, folder);
                    // Creation is refused for monster drop files, for a missing Envir, and for a
                    // target that has left its own folder, such as a CALL to "..\Market_Def\a".
                    if (folder == "MonItems" || !Directory.Exists(env) || !target.StartsWith(questRoot.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    {
                        // Missing monster drop files are not offered for creation.
                        return false;
                    }
                    if (folder == "QuestDiary") {
                        // A missing CALL file also has to pass the same creation checks as a text
                        // file.
                        if (!CanCreateTextFile(env, target)) return false;
                        creationKind = CreationKind.Call;
                    }
                    creationRoot = env;
                }
                // section stays null for list rows, which carry no label.
                file = target; section = label; reason = null;
                return true;
            }
            catch (ArgumentException) { reason = "脚本路径格式不正确。"; }
            catch (NotSupportedException) { reason = "不支持该脚本路径。"; }
            catch (IOException exception) { reason = exception.Message; }
            catch (UnauthorizedAccessException exception) { reason = exception.Message; }
            // Reached only after one of the caught exceptions has set the reason.
            return false;
        }
    }
}
