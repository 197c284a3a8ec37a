/*
 * Converts trigger templates between the GUI's TriggerTemplate and rule objects and the
 * instrument's settings chunks. The instrument side has one "et" chunk per trigger slot and one
 * shared "tgr" rule table. Each trigger's rules sit in the table back to back, in slot order, and
 * a chunk's RuleCount says how many belong to it. Loading therefore reads the rules with a running
 * index, and saving writes them in the same order. CheckBeforeLoad and CheckBeforeSave gate
 * LoadFromSettings and SaveToSettings. RemoveTrigger edits the chunks in place and also handles a
 * layout of up to five "at" chunks with a "rul" table when "et1" is absent.
 */
using SolvoZo.Betta.Communication;
using SolvoZo.Betta.GFData;
using SolvoZo.Betta.Instrument;
using SolvoZo.GUILibrary;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using GFLang = SolvoZo.Goldfish.Languages;
using TSLangI = SolvoZo.Squid.Languages;

namespace SolvoZo.Betta.GUI.Triggers
{
    public static class TemplateManager
    {
        /// <summary>
        /// Trigger combining counts as supported only when a "cap" chunk exists and its advanced
        /// flags include TriggerCombining; with no "cap" chunk the result is false.
        /// </summary>
        internal static bool CheckBeforeLoad(SettingsStream settings)
        {
            try
            {
                bool rv = false;
                if (settings.Chunks.ContainsKey("cap"))
                {
                    rv = ((CapAChunk)settings.Chunks["cap"]).advanced.HasFlag(CapAdvancedModes.TriggerCombining);
                }
                return rv;
            }
            catch (System.IO.IOException) { }
            catch (CommunicationException) { }
            catch (System.ArgumentException) { }

            return false;
        }

        /// <summary>
        /// Returns true when the settings take the templates: trigger combining is supported, an
        /// "et" slot is there for each template and "tgr" holds all their rules. Otherwise it says
        /// why and returns false, so nothing is written.
        /// </summary>
        internal static bool CheckBeforeSave(SettingsStream settings, IList<TriggerTemplate> templates)
        {
            // Slot keys use hex numbers, so slots 10 to 12 are "eta", "etb" and "etc". Only slots
            // whose chunk exists are counted, so with et1 to et4 present at most four templates
            // fit.
            int slots = Enumerable.Range(1, 12).Count(i => settings.Chunks.ContainsKey("et" + i.ToString("x")));
            // With no "tgr" chunk, the rule limit falls back to 20.
            int maxRules = settings.Chunks.ContainsKey("tgr") ? ((TgRAChunk)settings.Chunks["tgr"]).Count : 20;
            string error = null;
            // The first failing check decides the message. The rule total is summed over all
            // templates: for example, templates of 5, 8 and 9 rules need 22 table entries.
            if (!CheckBeforeLoad(settings))
                error = GFLang.Language.TriggersNotSupported;
            else if (templates.Count > slots)
                error = GFLang.Language.WarnTriggerCount;
            else if (templates.Sum(t => t.TemplateRulesCollection.Count) > maxRules)
                error = string.Format(GFLang.Language.WarnRuleCountNew, maxRules);
            if (error != null)
                ShowError(error);
            return error == null;
        }

        /// <summary>
        /// A method of its own, so that the callers compile and run without the window types
        /// until a message is shown.
        /// </summary>
        private static void ShowError(string error)
        {
            RadMessageBox.Show(error, TSLangI.Language.Error, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        /// <summary>
        /// Adds the instrument's triggers to templates, reading each in-use "et" chunk and taking
        /// its rules from "tgr". Nothing is loaded unless an "et1" chunk exists.
        /// </summary>
        public static void LoadFromSettings(SettingsStream settings, ICollection<TriggerTemplate> templates)
        {

            // Copies the whole rule table up front so LoadTrigger can index into it as a plain
            // list.
            List<TriggerRule> allRules = new List<TriggerRule>();

            if (settings.Chunks.ContainsKey("tgr"))
            {
                TgRAChunk tgr = (TgRAChunk)settings.Chunks["tgr"];
                for (int i = 0; i < tgr.Count; i++)
                {
                    allRules.Add(tgr[i]);
                }
            }
            // Running position in allRules, shared by all LoadTrigger calls. Each in-use chunk
            // moves it on by its RuleCount, so rules are matched to chunks in the order the
            // dictionary yields the "et" keys.
            int numrules = 0;
            if (settings.Chunks.ContainsKey("et1"))
            {
                foreach (KeyValuePair<string, object> kvp in settings.Chunks)
                {
                    if (kvp.Key.StartsWith("et"))
                    {
                        TriggerTemplate trigger = LoadTrigger((ETAChunk)kvp.Value, allRules, ref numrules);

                        // A template the collection already contains (by Contains) is skipped, but
                        // its rules have still moved numrules on. An added template takes the
                        // chunk key as its Id.
                        if (trigger != null && !templates.Contains(trigger))
                        {
                            trigger.Id = kvp.Key;
                            templates.Add(trigger);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds a template from one chunk, or returns null for a chunk not in use, which consumes
        /// no rules. Its rules are the next chunk.RuleCount entries from ruleIndex on, and
        /// ruleIndex is left just after them for the next chunk.
        /// </summary>
        private static TriggerTemplate LoadTrigger(ETAChunk chunk, List<TriggerRule> rules, ref int ruleIndex)
        {
            if (chunk.IsInUse)
            {
                TriggerTemplate trigger = new TriggerTemplate();
                trigger.Name = chunk.Name;
                trigger.IsEnabled = chunk.Enabled;
                trigger.MaxEventPerTimer = chunk.MaxEventPerTimer;
                trigger.SustainTime = chunk.SustainDuration;
                trigger.Tolerance = chunk.Tolerance;
                // Version A chunks always get the marker action. The B branch below turns the
                // marker off and instead reads the event, report and type fields that only
                // ETBChunk has.
                trigger.ActionMarker = true;
                trigger.ActionAudio = chunk.RecordAudio;
                trigger.ActionSMS = chunk.SendSMS;
                trigger.ActionEmail = chunk.SendEmail;
                trigger.ActionIOLine = chunk.ToggleIOLine;

                if (chunk is ETBChunk)
                {
                    ETBChunk etb = (ETBChunk)chunk;
                    trigger.IsVersionB = true;
                    trigger.ActionEvent = chunk.RecordEvent;
                    trigger.ReportValues = etb.SendReport;
                    trigger.Type = etb.Type;

                    trigger.ActionMarker = false;
                }

                for (int r = 0; r < chunk.RuleCount; r++)
                {
                    // Reading past the end of rules throws ArgumentOutOfRangeException, which this
                    // method does not catch.
                    TriggerRule rule = rules[ruleIndex++];
                    // The entry's Data is passed as the rule's own type, the counterpart of
                    // SaveRule writing rule.Type into Data. Rule types outside these four add
                    // nothing, though their entry is still consumed.
                    switch (rule.Type)
                    {
                        case RuleType.LEVEL:
                            float threshold;
                            ThresholdCondition condition;
                            rule.GetThreshold1(out threshold, out condition);
                            // Param2 holds the time constant times 1000, the inverse of SaveRule,
                            // so a stored 125 reads back as 0.125.
                            trigger.TemplateRulesCollection.Add(new LevelRule(rule.Data, rule.Invert, rule.Param2 / 1000.0f, threshold, condition, rule.Param3));
                            break;
                        case RuleType.RATE_OF_CHANGE:
                            float threshold1, threshold2, threshold3;
                            ThresholdCondition condition1, condition2, condition3;
                            rule.GetThreshold1(out threshold1, out condition1);
                            rule.GetThreshold2(out threshold2, out condition2);
                            rule.GetThreshold3(out threshold3, out condition3);
                            // For this kind, the time constant is in Param4, again divided by
                            // 1000, and Param5 is passed as the period.
                            trigger.TemplateRulesCollection.Add(new RoCRule(rule.Data, rule.Invert, rule.Param4 / 1000.0f, rule.Param5, threshold1, condition1, threshold2, condition2, threshold3, condition3));
                            break;
                        case RuleType.TONE:
                            trigger.TemplateRulesCollection.Add(new ToneRule(rule.Data, rule.Invert, (ToneWeighting)rule.Param1, rule.Param2));
                            break;

                        case RuleType.DOSE:
                            int dose;
                            int steps;
                            rule.GetDoseAndSteps(out dose, out steps);
                            trigger.TemplateRulesCollection.Add(new DoseRule(rule.Data, rule.Invert, rule.Param1, rule.Param2, rule.Param3, dose, steps));
                            break;
                    }
                }

                return trigger;
            }
            return null;
        }

        /// <summary>
        /// Writes templates into the existing "et" slots in list order and their rules into "tgr",
        /// then flushes. If the total rule count exceeds the table size (20 without "tgr"), it
        /// shows the error and writes nothing.
        /// </summary>
        public static void SaveToSettings(SettingsStream settings, IList<TriggerTemplate> templates)
        {
            int maxRules = 20;
            if (settings.Chunks.ContainsKey("tgr"))
            {
                maxRules = ((TgRAChunk)settings.Chunks["tgr"]).Count;
            }

            int numRules = 0;
            foreach (TriggerTemplate template in templates)
            {
                numRules = numRules + template.TemplateRulesCollection.Count;
            }

            if (numRules > maxRules)
            {
                ShowError(string.Format(GFLang.Language.WarnRuleCountNew, maxRules));
                return;
            }

            // Only slots that already exist are written, so templates beyond the last existing
            // slot are not stored.
            for (int i = 1; i <= 12; i++)
            {
                if (settings.Chunks.ContainsKey("et" + i.ToString("x")))
                {
                    // Slot i takes templates[i - 1]. Slots past the end of the list are reset to a
                    // fresh chunk of the same kind, A or B, so each slot keeps its version.
                    if (i <= templates.Count)
                    {
                        ETAChunk et = (ETAChunk)settings.Chunks["et" + i.ToString("x")];
                        et = SaveTrigger(et, templates[i - 1]);
                        settings.Chunks["et" + i.ToString("x")] = et;
                    }
                    else if (settings.Chunks["et" + i.ToString("x")] is ETBChunk)
                    {
                        settings.Chunks["et" + i.ToString("x")] = new ETBChunk();
                    }
                    else
                    {
                        settings.Chunks["et" + i.ToString("x")] = new ETAChunk();
                    }                    
                }
            }

            // Rules are written in template order, matching the running index LoadTrigger uses.
            // Leftover entries are set to BLANK so no earlier rule remains behind the new ones.
            if (settings.Chunks.ContainsKey("tgr"))
            {
                TgRAChunk tgr = (TgRAChunk)settings.Chunks["tgr"];
                int r = 0;
                try
                {
                    foreach (TriggerTemplate template in templates)
                    {
                        foreach (Rule rule in template.TemplateRulesCollection)
                        {
                            tgr[r] = SaveRule(rule);
                            r++;
                        }
                    }

                    for (int i = r; i < tgr.Count; i++)
                    {
                        tgr[i] = TriggerRule.BLANK;
                    }
                }
                catch (IndexOutOfRangeException ioore) { }

                // The edited table is stored back under its key.
                settings.Chunks["tgr"] = tgr;
            }

            // Flush runs whenever the count check passed, even when there is no "tgr" chunk.
            settings.Flush();
        }

        /// <summary>
        /// Packs one GUI rule into a TriggerRule entry: Data keeps the rule's own type, Type
        /// records which of the four kinds it is, and the Param fields carry the values LoadTrigger
        /// reads back. A rule of any other class gets only Data and Invert set.
        /// </summary>
        private static TriggerRule SaveRule(Rule rule)
        {
            TriggerRule tr = new TriggerRule();
            tr.Data = rule.Type;
            tr.Invert = rule.Invert;

            if (rule is LevelRule)
            {
                LevelRule lrule = (LevelRule)rule;
                tr.Type = RuleType.LEVEL;
                tr.SetThreshold1(lrule.Threshold, lrule.Condition);
                // The time constant is multiplied by 1000 and truncated to ushort, so 0.1255 gives
                // 125.
                tr.Param2 = (ushort)(lrule.TimeConstant * 1000);
                tr.Param3 = (ushort)lrule.MinDuration;
            }
            else if (rule is RoCRule)
            {
                RoCRule rrule = (RoCRule)rule;
                tr.Type = RuleType.RATE_OF_CHANGE;
                tr.SetThreshold1(rrule.Threshold1, rrule.Condition1);
                tr.SetThreshold2(rrule.Threshold2, rrule.Condition2);
                tr.SetThreshold3(rrule.Threshold3, rrule.Condition3);
                tr.Param4 = (ushort)(rrule.TimeConstant * 1000);
                tr.Param5 = (ushort)rrule.Period;
            }
            else if (rule is ToneRule)
            {
                ToneRule trule = (ToneRule)rule;
                tr.Type = RuleType.TONE;
                tr.Param1 = (ushort)trule.Weighting;
                tr.Param2 = (ushort)trule.MinDuration;
            }
            else if (rule is DoseRule)
            {
                DoseRule drule = (DoseRule)rule;
                tr.Type = RuleType.DOSE;
                tr.Param1 = drule.StartTimeInMinutes;
                tr.Param2 = drule.PeriodInMinutes;
                tr.Param3 = (ushort)drule.TargetLevel;

                // Dose and step percent go through SetDoseAndSteps, which LoadTrigger reads back
                // with GetDoseAndSteps.
                tr.SetDoseAndSteps(drule.Dose, drule.StepPercent);
            }

            return tr;
        }

        // Access is managed by caller (SaveToSettings) to abstract access to a GFData.SettingsStream
        private static ETAChunk SaveTrigger(ETAChunk chunk, TriggerTemplate template)
        {
            // Marker rule is not stored in the trigger chunk
            chunk.Name = template.Name;
            // The ushort casts drop fractions. RuleCount must equal the number of rules
            // SaveToSettings writes for this template, because loading uses it to split the shared
            // table.
            chunk.Enabled = template.IsEnabled;
            chunk.MaxEventPerTimer = (ushort)template.MaxEventPerTimer;
            chunk.SustainDuration = (ushort)template.SustainTime;
            chunk.Tolerance = (ushort)template.Tolerance;
            chunk.RuleCount = (ushort)template.TemplateRulesCollection.Count;

            chunk.RecordAudio = template.ActionAudio;
            chunk.SendSMS = template.ActionSMS;
            chunk.SendEmail = template.ActionEmail;
            chunk.ToggleIOLine = template.ActionIOLine;

            // Event, report and type exist only on ETBChunk, so an A chunk does not store the
            // template's values for them.
            if (chunk is ETBChunk)
            {
                ETBChunk etb = (ETBChunk)chunk;
                chunk.RecordEvent = template.ActionEvent;
                etb.SendReport = template.ReportValues;
                etb.Type = template.Type;
            }

            return chunk;
        }

        /// <summary>
        /// Deletes trigger number (counted from 1) and its rules. The remaining slot chunks move
        /// down one, the rule table loses that trigger's block, and freed slots at the end get
        /// empty chunks of their kind. The "et"/"tgr" layout is used when "et1" exists, otherwise
        /// "at" chunks 1 to 5 with "rul". Changes stay in settings.Chunks; Flush is not called
        /// here.
        /// </summary>
        public static void RemoveTrigger(SettingsStream settings, int number)
        {

            if (settings.Chunks.ContainsKey("et1"))
            {
                List<ETAChunk> ets = new List<ETAChunk>();

                // index ends as the table position of the removed trigger's first rule (the sum of
                // the RuleCounts before it), and numRules as its own count. Example: et1 has 2
                // rules, et2 has 4, and removed trigger 3 has 1; index becomes 6 and numRules 1,
                // so entry 6 is dropped.
                int index = 0;
                int numRules = 0;
                for (int i = 1; i <= number; i++)
                {
                    if (i > 1)
                    {
                        index += numRules;
                    }
                    if (settings.Chunks.ContainsKey("et" + i.ToString("x")))
                    {
                        ETAChunk et = (ETAChunk)settings.Chunks["et" + i.ToString("x")];
                        numRules = et.RuleCount;
                        if (i != number)
                        {
                            ets.Add(et);
                        }
                    }
                }
                for (int i = number + 1; i <= 12; i++)
                {
                    if (settings.Chunks.ContainsKey("et" + i.ToString("x")))
                    {
                        ETAChunk et = (ETAChunk)settings.Chunks["et" + i.ToString("x")];
                        ets.Add(et);
                    }
                }

                if (settings.Chunks.ContainsKey("tgr"))
                {
                    List<TriggerRule> rules = new List<TriggerRule>();
                    TgRAChunk tgr = (TgRAChunk)settings.Chunks["tgr"];

                    int r = 0;
                    foreach (TriggerRule rule in tgr.GetAllRules())
                    {
                        if (r < index || r >= index + numRules)
                        {
                            rules.Add(rule);
                        }
                        r++;
                    }

                    // The table is padded with BLANK back to its full size, so its length does not
                    // change.
                    while (rules.Count < tgr.Count)
                    {
                        rules.Add(TriggerRule.BLANK);
                    }

                    tgr.SetAllRules(rules.ToArray());
                }

                // Slot i now holds the i-th kept chunk. Slots past the kept ones get an empty
                // chunk of the same kind, as in SaveToSettings.
                for (int i = 1; i <= 12; i++)
                {
                    if (settings.Chunks.ContainsKey("et" + i.ToString("x")))
                    {
                        if (i <= ets.Count)
                        {
                            settings.Chunks["et" + i.ToString("x")] = ets[i - 1];
                        }
                        else if (settings.Chunks["et" + i.ToString("x")] is ETBChunk)
                        {
                            settings.Chunks["et" + i.ToString("x")] = new ETBChunk();
                        }
                        else
                        {
                            settings.Chunks["et" + i.ToString("x")] = new ETAChunk();
                        }
                    }
                }

            }
            else
            {
                // The same steps for the layout without "et1": keys are decimal "at1" to "at5", a
                // chunk's rule count is bTriggerRulesNb, and the rules live in the "rul" chunk.
                List<ATAChunk> ats = new List<ATAChunk>();

                int index = 0;
                int numRules = 0;
                for (int i = 1; i <= number; i++)
                {
                    if (i > 1)
                    {
                        index += numRules;
                    }
                    if (settings.Chunks.ContainsKey("at" + i.ToString()))
                    {
                        ATAChunk at = (ATAChunk)settings.Chunks["at" + i.ToString()];
                        numRules = at.bTriggerRulesNb;
                        if (i != number)
                        {
                            ats.Add(at);
                        }
                    }
                }
                for (int i = number + 1; i <= 5; i++)
                {
                    if (settings.Chunks.ContainsKey("at" + i.ToString()))
                    {
                        ATAChunk at = (ATAChunk)settings.Chunks["at" + i.ToString()];
                        ats.Add(at);
                    }
                }

                List<OldTriggerRule> rules = new List<OldTriggerRule>();
                if (settings.Chunks.ContainsKey("rul"))
                {
                    RulAChunk rul = (RulAChunk)settings.Chunks["rul"];
                    int r = 0;
                    foreach (OldTriggerRule rule in rul.rules)
                    {
                        if (r < index || r >= index + numRules)
                        {
                            rules.Add(rule);
                        }
                        r++;
                    }
                    // Unlike "tgr", the "rul" array is not padded, so it gets shorter by the
                    // removed trigger's rules.
                    rul.rules = rules.ToArray();
                }


                for (int i = 1; i <= 5; i++)
                {
                    if (settings.Chunks.ContainsKey("at" + i.ToString()))
                    {
                        // When fewer chunks were kept than slots exist, ats[i - 1] throws and that
                        // slot gets a fresh ATAChunk.
                        try { settings.Chunks["at" + i.ToString()] = ats[i - 1]; }
                        catch (ArgumentOutOfRangeException) { settings.Chunks["at" + i.ToString()] = new ATAChunk(); }
                    }
                }



            }
        }
    }

}
