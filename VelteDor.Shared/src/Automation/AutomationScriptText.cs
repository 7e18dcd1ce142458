/*
 * Reads an automation script into AutomationBlock objects and rewrites it one block at a time.
 * Parse splits newline-normalized text into lines, groups them into AUTOMATION ... END blocks, and
 * closes each through Close and CheckBlock, which check the name, the key: value lines and the
 * answers against AutomationPresets. The editing methods each parse the text afresh, then cut,
 * insert or swap lines in the same normalized split by a block's StartLine and Lines.Count, and
 * return the result joined with "\n". An edit that adds a line shifts every later block, so
 * StartLine values from an earlier parse must not be reused after it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace VelteDor.Shared.Automation
{
    /// <summary>
    /// Parse and Close assign these; HasRunnableBlock treats Active and Disabled alike and counts
    /// only Invalid as not runnable.
    /// </summary>
    public enum AutomationBlockStatus
    {
        /// <summary>Will run.</summary>
        Active,
        /// <summary>Switched off with "enabled: no".</summary>
        Disabled,
        /// <summary>Written so it will not run, and why not.</summary>
        Invalid,
    }

    /// <summary>One AUTOMATION ... END block, as the server reads it.</summary>
    public sealed class AutomationBlock
    {
        /// <summary>
        /// The text between the quotes of the AUTOMATION line, trimmed; a stray line outside any
        /// block gets "(line N)" instead.
        /// </summary>
        public string Name = string.Empty;
        /// <summary>1-based line this block starts on.</summary>
        public int StartLine;
        /// <summary>Every line of it, including the AUTOMATION and END lines.</summary>
        public readonly List<string> Lines = new List<string>();
        public AutomationBlockStatus Status;
        /// <summary>
        /// Empty unless Status is Invalid, then a message starting "line N:" that points at the
        /// offending line.
        /// </summary>
        public string Reason = string.Empty;
    }

    /// <summary>What the editor builds the text of a block from.</summary>
    public sealed class AutomationBlockSpec
    {
        public string Name = string.Empty;
        public string PresetId = string.Empty;
        /// <summary>
        /// Keyed by question key; ReadSpec lowercases keys and also stores keys no preset asks for,
        /// while BuildBlock writes only the keys the preset asks.
        /// </summary>
        public readonly Dictionary<string, string> Answers =
            new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// BuildBlock writes this as "yes" or "no"; ReadSpec sets it false only for no, false or
        /// off, in any case.
        /// </summary>
        public bool Enabled = true;

        /// <summary>False if the block's body has lines the editor's
        /// tools will not edit (hand-written text), so it will not offer
        /// the list-only tools for it.</summary>
        public bool Clean = true;
    }

    /// <summary>
    /// Reads a <b>script</b>: a numbered list of AUTOMATION ... END blocks,
    /// each one asking its own questions.
    ///
    /// This is a pure text function so the <b>client</b> (which shows the
    /// script) and the <b>server</b> (which decides which pieces run, and if
    /// something is wrong which piece fell off) read exactly the same text in
    /// exactly the same way.
    ///
    /// A block that is bad tells the player <i>which line</i> is wrong; it
    /// does not stop the others.
    /// </summary>
    public static class AutomationScriptText
    {
        public const int MaxNameLength = AutomationLimits.MaxNameChars;
        /// <summary>
        /// Holds only comment lines, so Parse returns them as the header with no blocks and
        /// HasRunnableBlock is false for a new script.
        /// </summary>
        public const string NewScriptText =
            "# 0G NOVA AUTOMATION SCRIPT  format 2\n"
            + "# New automations are added at the bottom.\n";

        public const string NewScriptName = "New script";

        /// <summary>
        /// Group 1 is the name; a quote inside the name, or any text after the closing quote, makes
        /// the line not a start line.
        /// </summary>
        static readonly Regex StartRx = new Regex(
            "^\\s*AUTOMATION\\s+\"([^\"]*)\"\\s*$", RegexOptions.Compiled);
        static readonly Regex EndRx = new Regex(
            "^\\s*END\\s*$", RegexOptions.Compiled);
        /// <summary>
        /// Group 1 is the indent, group 2 a key of letters and underscores only, group 3 the raw
        /// value; a key with digits or a hyphen does not match and the line is reported as not
        /// understood.
        /// </summary>
        static readonly Regex KeyRx = new Regex(
            "^(\\s*)([A-Za-z_]+)\\s*:\\s*(.*)$", RegexOptions.Compiled);

        /// <summary>Does this text hold at least one automation that is not
        /// invalid, switched on or off?</summary>
        public static bool HasRunnableBlock(string text)
        {
            string header;
            foreach (AutomationBlock block in Parse(text, out header))
            {
                if (block.Status != AutomationBlockStatus.Invalid) return true;
            }
            return false;
        }

        /// <summary>
        /// Walks the lines once with at most one open block: an AUTOMATION line opens one, an END
        /// line closes it, and a non-blank line outside any block becomes its own Invalid one-line
        /// block. Blank and comment lines between blocks belong to no block, which is why the
        /// editing methods splice text by StartLine and Lines.Count. Example: "AUTOMATION \"A\"\n
        /// do: x\nEND" gives one block with StartLine 1 and three lines.
        /// </summary>
        public static List<AutomationBlock> Parse(string text, out string header)
        {
            List<AutomationBlock> blocks = new List<AutomationBlock>();
            List<string> headerLines = new List<string>();
            // Splitting the normalized text is what makes block line numbers match the line
            // indexes every editing method computes from the same text.
            string[] lines = NormalizeNewlines(text).Split('\n');
            AutomationBlock open = null;
            // Names are compared ignoring case, so "Guard" and "guard" count as a duplicate.
            Dictionary<string, int> seen = new Dictionary<string, int>(
                StringComparer.OrdinalIgnoreCase);

            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];
                int number = i + 1;
                Match start = StartRx.Match(line);

                if (open != null)
                {
                    // The unclosed block is closed as having no END, then control falls through so
                    // this same AUTOMATION line opens the next block instead of being lost.
                    if (start.Success)
                    {
                        // Another AUTOMATION line before this one was closed.
                        Close(open, false, seen);
                        blocks.Add(open);
                        open = null;
                    }
                    else
                    {
                        // The END line itself is kept in Lines, so a block closed here always ends
                        // with it.
                        open.Lines.Add(line);
                        if (EndRx.IsMatch(line))
                        {
                            Close(open, true, seen);
                            blocks.Add(open);
                            open = null;
                        }
                        continue;
                    }
                }

                if (start.Success)
                {
                    open = new AutomationBlock
                    {
                        Name = start.Groups[1].Value.Trim(),
                        StartLine = number,
                    };
                    open.Lines.Add(line);
                }
                else
                {
                    string trimmed = line.Trim();
                    // A line whose first non-space character is '#' is handled like a blank line.
                    bool blank = trimmed.Length == 0 || trimmed[0] == '#';
                    // Blank and comment lines before the first block are the header.
                    if (blank)
                    {
                        // Blank and comment lines after the first block or stray line are dropped
                        // from every list, so header holds only the lines before it.
                        if (blocks.Count == 0) headerLines.Add(line);
                        continue;
                    }
                    // Each such line is its own Invalid block, so it counts toward the block limit
                    // and can be removed by its StartLine.
                    AutomationBlock stray = new AutomationBlock
                    {
                        Name = "(line " + number.ToString(CultureInfo.InvariantCulture) + ")",
                        StartLine = number,
                        Status = AutomationBlockStatus.Invalid,
                        Reason = "line " + number.ToString(CultureInfo.InvariantCulture)
                            + ": text outside an AUTOMATION ... END block",
                    };
                    stray.Lines.Add(line);
                    blocks.Add(stray);
                }
            }

            // A block still open at the end of the text is closed as having no END and so comes
            // out Invalid.
            if (open != null)
            {
                Close(open, false, seen);
                blocks.Add(open);
            }

            // Trailing blank header lines are dropped: header lines "# a" and "" join to "# a\n",
            // which trims to "# a".
            header = string.Join("\n", headerLines).TrimEnd('\n');
            return blocks;
        }

        public static string LimitsError(string text)
        {
            // The character limit is checked on the raw text before any parse; the block count
            // includes stray and Invalid blocks, so text outside blocks uses up the allowance too.
            string checkedText = text ?? string.Empty;
            if (checkedText.Length > AutomationLimits.MaxScriptChars)
            {
                return "The script is too long ("
                    + checkedText.Length.ToString(CultureInfo.InvariantCulture)
                    + " of "
                    + AutomationLimits.MaxScriptChars.ToString(CultureInfo.InvariantCulture)
                    + " characters).";
            }
            string header;
            if (Parse(checkedText, out header).Count > AutomationLimits.MaxBlocksPerScript)
            {
                return "The script has too many automations (the most is "
                    + AutomationLimits.MaxBlocksPerScript.ToString(CultureInfo.InvariantCulture)
                    + ").";
            }
            return null;
        }

        public static string NameError(string name)
        {
            // The name is trimmed before checking, so surrounding spaces never count toward the
            // limit; control characters include line breaks and tabs.
            string value = (name ?? string.Empty).Trim();
            if (value.Length == 0) return "Give it a name.";
            if (value.Length > MaxNameLength)
            {
                return "The name can be at most "
                    + MaxNameLength.ToString(CultureInfo.InvariantCulture) + " characters.";
            }
            foreach (char c in value)
            {
                if (char.IsControl(c)) return "The name cannot contain line breaks or control characters.";
                // A double quote inside the name would stop StartRx from matching the AUTOMATION
                // line written with it.
                if (c == '"') return "The name cannot contain a double quote.";
            }
            return null;
        }

        /// <summary>
        /// Checks the block before recording its name, so a block never clashes with itself. The
        /// first block with a name is recorded even when Invalid, so every later block with that
        /// name is reported as used twice and points back to it; empty names are never recorded.
        /// </summary>
        static void Close(AutomationBlock block, bool hasEnd,
            Dictionary<string, int> seen)
        {
            string problem = CheckBlock(block, hasEnd, seen, out bool enabled);
            if (block.Name.Length > 0 && !seen.ContainsKey(block.Name))
            {
                seen[block.Name] = block.StartLine;
            }

            if (problem != null)
            {
                block.Status = AutomationBlockStatus.Invalid;
                block.Reason = problem;
                return;
            }
            // Only a block with no problem reaches here; enabled comes from CheckBlock's reading
            // of the enabled: line.
            block.Status = enabled ? AutomationBlockStatus.Active
                : AutomationBlockStatus.Disabled;
        }

        /// <summary>
        /// Returns only the first problem found, in this order: name length, duplicate name,
        /// missing END, body lines, do:, keys the preset does not ask, enabled:, then each question
        /// in preset order. enabled stays true when there is no enabled: line.
        /// </summary>
        static string CheckBlock(AutomationBlock block, bool hasEnd,
            Dictionary<string, int> seen, out bool enabled)
        {
            enabled = true;
            string startLine = block.StartLine.ToString(CultureInfo.InvariantCulture);
            if (block.Name.Length == 0 || block.Name.Length > MaxNameLength)
            {
                return "line " + startLine + ": the name must be 1 to "
                    + MaxNameLength.ToString(CultureInfo.InvariantCulture) + " characters";
            }
            int first;
            if (seen.TryGetValue(block.Name, out first))
            {
                return "line " + startLine + ": the name is used twice (first on line "
                    + first.ToString(CultureInfo.InvariantCulture) + ")";
            }
            if (!hasEnd)
            {
                return "line " + startLine + ": no END line";
            }

            Dictionary<string, string> values =
                new Dictionary<string, string>(StringComparer.Ordinal);
            Dictionary<string, int> lineOf =
                new Dictionary<string, int>(StringComparer.Ordinal);
            // Skips the AUTOMATION line and the last line; that is sound only because hasEnd is
            // true here, so the last line is END.
            for (int i = 1; i < block.Lines.Count - 1; i++)
            {
                string line = block.Lines[i];
                // Block lines are consecutive in the text, so line i of the block is text line
                // StartLine + i.
                int number = block.StartLine + i;
                string trimmed = line.Trim();
                if (trimmed.Length == 0 || trimmed[0] == '#') continue;

                Match m = KeyRx.Match(line);
                if (!m.Success)
                {
                    return "line " + number.ToString(CultureInfo.InvariantCulture)
                        + ": not understood (write 'word: value')";
                }
                // Keys are lowercased before the duplicate check, so "Do:" and "do:" in one block
                // are reported as appearing twice.
                string key = m.Groups[2].Value.ToLowerInvariant();
                if (values.ContainsKey(key))
                {
                    return "line " + number.ToString(CultureInfo.InvariantCulture)
                        + ": '" + key + ":' appears twice";
                }
                // Values lose any trailing "# ..." comment before being checked, so "do:
                // turret_attacks_enemy # guard" reads as the bare id.
                values[key] = StripComment(m.Groups[3].Value);
                lineOf[key] = number;
            }

            string presetId;
            // A do: line with an empty value, or with only a comment, counts as missing.
            if (!values.TryGetValue("do", out presetId)
                || presetId.Length == 0)
            {
                return "line " + startLine + ": no 'do:' line (which automation is this?)";
            }
            AutomationPreset preset = AutomationPresets.Find(presetId);
            if (preset == null)
            {
                // lineOf has a "do" entry because values does, so this lookup cannot miss.
                return "line " + lineOf["do"].ToString(CultureInfo.InvariantCulture)
                    + ": unknown automation '" + presetId + "'";
            }

            foreach (var pair in values)
            {
                // do and enabled are the two keys every preset accepts without asking for them.
                if (pair.Key == "do" || pair.Key == "enabled")
                {
                    continue;
                }
                if (AutomationPresets.FindQuestion(preset, pair.Key) == null)
                {
                    return "line " + lineOf[pair.Key].ToString(CultureInfo.InvariantCulture)
                        + ": '" + pair.Key + "' is not asked by '" + preset.Id + "'";
                }
            }

            string switchAnswer;
            if (values.TryGetValue("enabled", out switchAnswer))
            {
                // Matched after lowercasing, so "YES" and "Off" work; any other word makes the
                // block Invalid.
                string word = switchAnswer.ToLowerInvariant();
                if (word == "no" || word == "false"
                    || word == "off")
                {
                    enabled = false;
                }
                else if (word != "yes" && word != "true"
                    && word != "on")
                {
                    return "line " + lineOf["enabled"].ToString(CultureInfo.InvariantCulture)
                        + ": enabled must be yes or no";
                }
            }

            foreach (AutomationQuestion question in preset.Questions)
            {
                string answer;
                // A missing or empty answer is reported at the block's start line, since it has no
                // line of its own to point at.
                if (!values.TryGetValue(question.Key, out answer) || answer.Length == 0)
                {
                    return "line " + startLine + ": no '" + question.Key + ":' line ("
                        + preset.Title + " needs an answer)";
                }
                string problem = AutomationPresets.CheckAnswer(question, answer);
                if (problem != null)
                {
                    return "line " + lineOf[question.Key].ToString(CultureInfo.InvariantCulture)
                        + ": " + problem;
                }
            }
            return null;
        }

        /// <summary>Cuts off a comment that starts with "#". Inside quotes a
        /// "#" is just text.</summary>
        public static string StripComment(string value)
        {
            // Each double quote flips the quoted state and is kept in the result, so an unbalanced
            // quote leaves every later '#' as text.
            bool quoted = false;
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (c == '"') quoted = !quoted;
                else if (c == '#' && !quoted)
                {
                    // A comment has to start the value or follow a space;
                    // "#1a2b3c" typed without quotes is kept, not cut.
                    if (i == 0 || char.IsWhiteSpace(value[i - 1]))
                    {
                        // Example: "depot # main" becomes "depot", "#note" becomes empty, and
                        // "a#b" stays "a#b".
                        return value.Substring(0, i).Trim();
                    }
                }
            }
            return value.Trim();
        }

        public static string NormalizeNewlines(string text)
        {
            // CRLF is replaced first so it becomes a single newline, then any lone CR becomes one;
            // null becomes empty text.
            return (text ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n');
        }

        /// <summary>
        /// Leaves at least one blank line between existing text and the new block: "x" gets "\n\n"
        /// added, text already ending in "\n\n" gets nothing, and empty text gets no leading lines.
        /// The block's own trailing newlines are trimmed and exactly one is added.
        /// </summary>
        public static string AppendBlock(string text, string blockText)
        {
            string result = NormalizeNewlines(text);
            if (result.Length > 0 && !result.EndsWith("\n", StringComparison.Ordinal))
            {
                result += "\n";
            }
            if (result.Length > 0 && !result.EndsWith("\n\n", StringComparison.Ordinal))
            {
                result += "\n";
            }
            return result + NormalizeNewlines(blockText).TrimEnd('\n') + "\n";
        }

        /// <summary>
        /// Replaces the first block whose name matches ignoring case, stray "(line N)" blocks
        /// included, by removing its Lines.Count lines from StartLine and inserting the new text
        /// there. With no match, result is the original text and false is returned.
        /// </summary>
        public static bool TryReplaceBlock(string text, string name, string blockText, out string result)
        {
            result = text;
            string header;
            List<AutomationBlock> blocks = Parse(text, out header);
            foreach (AutomationBlock block in blocks)
            {
                if (!string.Equals(block.Name, name, StringComparison.OrdinalIgnoreCase)) continue;

                List<string> lines = new List<string>(NormalizeNewlines(text).Split('\n'));
                lines.RemoveRange(block.StartLine - 1, block.Lines.Count);
                lines.InsertRange(block.StartLine - 1,
                    NormalizeNewlines(blockText).TrimEnd('\n').Split('\n'));
                result = string.Join("\n", lines);
                return true;
            }
            return false;
        }

        /// <summary>
        /// StartLine identifies a block within one parse because each block begins on a different
        /// line.
        /// </summary>
        public static AutomationBlock BlockAt(List<AutomationBlock> blocks, int startLine)
        {
            foreach (AutomationBlock block in blocks)
            {
                if (block.StartLine == startLine) return block;
            }
            return null;
        }

        public static bool TryRemoveBlock(string text, int startLine, out string result)
        {
            result = text;
            string header;
            AutomationBlock block = BlockAt(Parse(text, out header), startLine);
            if (block == null) return false;

            List<string> lines = new List<string>(NormalizeNewlines(text).Split('\n'));
            int count = block.Lines.Count;
            // One of the blank lines the block was kept off gets taken too,
            // so deleting two automations does not strand a blank gap.
            if (startLine - 1 + count < lines.Count
                && lines[startLine - 1 + count].Trim().Length == 0)
            {
                count++;
            }
            lines.RemoveRange(startLine - 1, count);
            result = string.Join("\n", lines);
            return true;
        }

        /// <summary>Writes the <b>enabled:</b> line. A block that has none
        /// gets one, after its do: line.</summary>
        public static bool TrySetBlockEnabled(string text, int startLine, bool enabled, out string result)
        {
            result = text;
            string header;
            AutomationBlock block = BlockAt(Parse(text, out header), startLine);
            if (block == null) return false;

            List<string> lines = new List<string>(NormalizeNewlines(text).Split('\n'));
            string word = enabled ? "yes" : "no";
            // Ends as the block index of the last do: line; with no do: line it stays 0 and the
            // new line goes straight under the AUTOMATION line.
            int lastQuestion = 0;
            // Runs to the last line, END included; END does not match KeyRx, so it is never
            // rewritten.
            for (int i = 1; i < block.Lines.Count; i++)
            {
                Match m = KeyRx.Match(block.Lines[i]);
                if (!m.Success) continue;
                string key = m.Groups[2].Value.ToLowerInvariant();
                if (key == "enabled")
                {
                    // An existing line keeps its own indent but its key, spacing and value are
                    // rewritten, so "  Enabled: on" becomes "  enabled:    no".
                    lines[startLine - 1 + i] = m.Groups[1].Value + "enabled:    " + word;
                    result = string.Join("\n", lines);
                    return true;
                }
                if (key == "do") lastQuestion = i;
            }
            // No line to edit: write one in under the do: line.
            lines.Insert(startLine - 1 + lastQuestion + 1, "  enabled:    " + word);
            result = string.Join("\n", lines);
            return true;
        }

        public static bool TryMoveBlock(string text, int startLine, int delta, out string result)
        {
            result = text;
            string header;
            List<AutomationBlock> blocks = Parse(text, out header);
            int index = blocks.FindIndex(b => b.StartLine == startLine);
            // Only a step of one, up or down, to a neighbour in parse order is allowed; stray
            // blocks count as neighbours.
            int other = index + delta;
            if (index < 0 || other < 0 || other >= blocks.Count
                || (delta != 1 && delta != -1))
            {
                return false;
            }

            AutomationBlock top = blocks[Math.Min(index, other)];
            AutomationBlock bottom = blocks[Math.Max(index, other)];
            List<string> lines = new List<string>(NormalizeNewlines(text).Split('\n'));
            // The blank lines between them stay where they are, so it is the
            // two blocks that swap rather than the text around them.
            int a = top.StartLine - 1;
            int b = a + top.Lines.Count;
            int c = bottom.StartLine - 1;
            int d = c + bottom.Lines.Count;

            List<string> swapped = new List<string>();
            swapped.AddRange(lines.GetRange(0, a));
            swapped.AddRange(lines.GetRange(c, d - c));
            swapped.AddRange(lines.GetRange(b, c - b));
            swapped.AddRange(lines.GetRange(a, b - a));
            swapped.AddRange(lines.GetRange(d, lines.Count - d));
            result = string.Join("\n", swapped);
            return true;
        }

        public static bool TryDuplicateBlock(string text, int startLine, out string result, out string newName)
        {
            result = text;
            newName = string.Empty;
            string header;
            List<AutomationBlock> blocks = Parse(text, out header);
            AutomationBlock block = BlockAt(blocks, startLine);
            // Stray blocks fail the StartRx test, so only a block with a real AUTOMATION line can
            // be duplicated; one without END still can.
            if (block == null || !StartRx.Match(block.Lines[0]).Success) return false;

            // alwaysSuffix is true, so a copy of "Guard" is named "Guard (2)" or the next free
            // number even though the original name is taken only by itself.
            newName = FreeBlockName(blocks, block.Name, true);
            List<string> copy = new List<string>(block.Lines);
            // The rewritten first line drops the original's indent and spacing; the other lines,
            // enabled: included, are copied as they are, and the copy goes to the end of the text.
            copy[0] = "AUTOMATION \"" + newName + "\"";
            result = AppendBlock(text, string.Join("\n", copy));
            return true;
        }

        /// <summary>
        /// Tries " (2)", " (3)" and so on, ignoring case, until a name is free; the list is finite,
        /// so the loop ends. The root is cut so root plus suffix fits in 40 characters: a
        /// 40-character name with " (2)" keeps its first 36.
        /// </summary>
        static string FreeBlockName(List<AutomationBlock> blocks, string wanted, bool alwaysSuffix)
        {
            if (!alwaysSuffix && !blocks.Exists(
                b => string.Equals(b.Name, wanted, StringComparison.OrdinalIgnoreCase)))
            {
                return wanted;
            }
            for (int n = 2; ; n++)
            {
                string tail = " (" + n.ToString(CultureInfo.InvariantCulture) + ")";
                string root = wanted.Length + tail.Length <= MaxNameLength
                    ? wanted : wanted.Substring(0, MaxNameLength - tail.Length);
                string candidate = root + tail;
                if (!blocks.Exists(b => string.Equals(b.Name, candidate, StringComparison.OrdinalIgnoreCase)))
                {
                    return candidate;
                }
            }
        }

        /// <summary>
        /// True only for a block with an AUTOMATION first line and an END last line; stray lines
        /// and blocks cut off without END fail.
        /// </summary>
        static bool IsWholeBlock(AutomationBlock block)
        {
            return block.Lines.Count >= 2 && StartRx.IsMatch(block.Lines[0])
                && EndRx.IsMatch(block.Lines[block.Lines.Count - 1]);
        }

        /// <summary>Every automation switched off.</summary>
        public static string DisableAllBlocks(string text)
        {
            string result = NormalizeNewlines(text);
            string header;
            // Re-parses on each pass because switching a block off may insert a line and shift
            // later StartLines; the block count stays the same, since the line lands inside a
            // block, so index i keeps pointing at the same block.
            for (int i = 0; i < Parse(result, out header).Count; i++)
            {
                List<AutomationBlock> blocks = Parse(result, out header);
                // Whole but Invalid blocks are switched off too; stray lines and blocks without
                // END are left as they are.
                if (!IsWholeBlock(blocks[i])) continue;
                string switched;
                if (TrySetBlockEnabled(result, blocks[i].StartLine, false, out switched))
                {
                    result = switched;
                }
            }
            return result;
        }

        /// <summary>Adds another file's automations, each with a name nothing
        /// else uses, and all of them switched off.</summary>
        public static string ImportBlocks(string existing, string pasted, out int added, out int skipped)
        {
            added = 0;
            skipped = 0;
            string result = NormalizeNewlines(existing);
            string ignoredHeader;
            // The pasted header and any comments between its blocks are dropped; each stray line
            // or block without END counts as skipped.
            foreach (AutomationBlock block in Parse(pasted, out ignoredHeader))
            {
                if (!IsWholeBlock(block))
                {
                    skipped++;
                    continue;
                }
                List<string> copy = new List<string>(block.Lines);
                // The name is freed against the text built so far, so a pasted block clashing with
                // an existing one, or with an earlier pasted one, gets " (2)" and so on, while a
                // free name is kept unchanged.
                copy[0] = "AUTOMATION \""
                    + FreeBlockName(Parse(result, out ignoredHeader), block.Name, false) + '"';
                string appended = AppendBlock(result, string.Join("\n", copy));
                // The appended block is whole, so it is the last block of this parse and its
                // StartLine is where it landed.
                List<AutomationBlock> after = Parse(appended, out ignoredHeader);
                string switched;
                result = TrySetBlockEnabled(appended, after[after.Count - 1].StartLine, false, out switched)
                    ? switched : appended;
                added++;
            }
            return result;
        }

        /// <summary>A name nothing else uses, built off the automation's own.</summary>
        public static string NewBlockName(string scriptText, AutomationPreset preset)
        {
            string header;
            // Example: the first block for a preset titled "Turret attacks enemy" gets that title
            // as it is; a second gets "Turret attacks enemy (2)".
            return FreeBlockName(Parse(scriptText, out header), preset.Title, false);
        }

        /// <summary>The client writes a block in exactly the shape the
        /// editor reads one in.</summary>
        public static string BuildBlock(AutomationBlockSpec spec)
        {
            // An unknown preset id still yields a block with only the do: and enabled: lines,
            // which CheckBlock later reports as an unknown automation.
            AutomationPreset preset = AutomationPresets.Find(spec.PresetId);
            StringBuilder text = new StringBuilder();
            // The name is trimmed but not checked here; NameError holds the name rules.
            text.Append("AUTOMATION \"").Append(spec.Name.Trim()).Append("\"\n");
            text.Append("  do:         ").Append(spec.PresetId).Append('\n');
            if (preset != null)
            {
                foreach (AutomationQuestion question in preset.Questions)
                {
                    string answer;
                    // Each question key plus colon is padded to ten characters and followed by a
                    // space; a question with no entry in Answers gets an empty value, which
                    // CheckBlock reports as missing.
                    text.Append("  ").Append((question.Key + ":").PadRight(10))
                        .Append(' ')
                        .Append(spec.Answers.TryGetValue(question.Key, out answer) ? answer : string.Empty)
                        .Append('\n');
                }
            }
            text.Append("  enabled:    ")
                .Append(spec.Enabled ? "yes" : "no")
                .Append('\n');
            // No newline follows END; AppendBlock and TryReplaceBlock supply the line endings.
            text.Append("END");
            return text.ToString();
        }

        /// <summary>Everything the editor shows of a block. A body that is not
        /// made of name/value lines (hand-written text) flags itself, so the
        /// editor offers it <i>Edit text</i> and leaves it alone otherwise.
        /// Indentation is not read, so it never flags a block.</summary>
        public static AutomationBlockSpec ReadSpec(AutomationBlock block)
        {
            AutomationBlockSpec spec = new AutomationBlockSpec { Name = block.Name };
            // Reads every line after AUTOMATION, with END skipped through EndRx, so a block
            // without END is read the same way.
            for (int i = 1; i < block.Lines.Count; i++)
            {
                string line = block.Lines[i];
                string trimmed = line.Trim();
                if (trimmed.Length == 0 || trimmed[0] == '#' || EndRx.IsMatch(line))
                {
                    // Comment lines mark the spec as not clean, but blank lines do not.
                    if (trimmed.Length > 0 && trimmed[0] == '#') spec.Clean = false;
                    continue;
                }
                Match m = KeyRx.Match(line);
                if (!m.Success)
                {
                    spec.Clean = false;
                    continue;
                }
                string value = m.Groups[3].Value;
                // A value that loses text to StripComment had a trailing comment, which also marks
                // the spec as not clean; the stripped value is what is kept.
                if (StripComment(value) != value.Trim()) spec.Clean = false;
                value = StripComment(value);

                string key = m.Groups[2].Value.ToLowerInvariant();
                switch (key)
                {
                    case "do": spec.PresetId = value; break;
                    case "enabled":
                        // Unlike CheckBlock, any value other than no, false or off, a misspelling
                        // included, reads as enabled.
                        spec.Enabled = !value.Equals("no", StringComparison.OrdinalIgnoreCase)
                            && !value.Equals("false", StringComparison.OrdinalIgnoreCase)
                            && !value.Equals("off", StringComparison.OrdinalIgnoreCase);
                        break;
                    // Keys the preset does not ask for land in Answers too, and a repeated key
                    // keeps its last value.
                    default: spec.Answers[key] = value; break;
                }
            }
            return spec;
        }

    }
}
