/*
 * Covers trigger templates saved into and loaded from an instrument settings stream, rule XML,
 * tone detection and calendar conversion. The helpers build a settings file in memory with a
 * checksum chunk, then open copies of it, so each save lands in a fresh stream that the next Open
 * reads. Templates share one rule list in the "tgr" chunk, each taking the rules after the
 * previous template's, so removing a template shifts the rules of those after it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using SolvoZo.Betta.GFData;
using SolvoZo.Betta.GUI.Data;
using SolvoZo.Betta.GUI.Triggers;
using Xunit;

public class BettaGuiTriggerTests
{
    /// <summary>
    /// A settings file as the instrument keeps it: the given chunks, then the checksum.
    /// </summary>
    static MemoryStream SettingsFile(params (string key, object chunk)[] chunks)
    {
        var file = new MemoryStream();
        var settings = new SettingsStream(file);
        foreach (var (key, chunk) in chunks)
            settings.Chunks[key] = chunk;
        // Every file gets a "chk" chunk besides the caller's, and Flush then writes the chunks to
        // the stream.
        settings.Chunks["chk"] = new ChkAChunk();
        settings.Flush();
        return file;
    }

    /// <summary>
    /// Opens a copy of file, which the settings write back into.
    /// </summary>
    static SettingsStream Open(MemoryStream file, out MemoryStream copy)
    {
        // The copy leaves the caller's stream untouched and receives whatever the settings write.
        // It is rewound so the settings read it from the start.
        copy = new MemoryStream();
        copy.Write(file.ToArray());
        copy.Position = 0;
        return new SettingsStream(copy);
    }

    static TriggerTemplate Template(string name, bool versionB, params Rule[] rules)
    {
        // Version B templates get no marker action. SMS and e-mail actions are on for all, so only
        // the rules and the layout vary between templates.
        var template = new TriggerTemplate { Name = name, IsVersionB = versionB, ActionMarker = !versionB, ActionSMS = true, ActionEmail = true };
        foreach (Rule rule in rules)
            template.TemplateRulesCollection.Add(rule);
        template.CombineAnd = true;
        return template;
    }

    [Fact]
    public void TemplatesAreSavedToTheSettingsWithTheirRulesSharedAndRemoved()
    {
        // There are twenty rules in all: 2 for Traffic, 1 for Hum and 17 for Loud.
        var traffic = Template("Traffic", true, new LevelRule(RuleData.LAEQ, false, 0.125f, 75.5f, ThresholdCondition.ABOVE, 3),
            new RoCRule(RuleData.LAF, true, 1f, 10, 60, ThresholdCondition.BELOW, 80, ThresholdCondition.GOES_ABOVE, 0, ThresholdCondition.DISABLED));
        var hum = Template("Hum", false, new ToneRule(RuleData.OCT3_100, false, ToneWeighting.A_WEIGHTING, 2));
        // the rest of the list's 20 rules
        var loud = Template("Loud", false, Enumerable.Range(0, 17).Select(i => new LevelRule(RuleData.LAF, false, 0.125f, 80 + i, ThresholdCondition.ABOVE, 1)).ToArray());
        // Five template slots, "et1" in the B layout and "et2" to "et4" in the A layout, plus the
        // shared rule chunk.
        MemoryStream file = SettingsFile(("et1", new ETBChunk()), ("et2", new ETAChunk()), ("et3", new ETAChunk()), ("et4", new ETAChunk()), ("tgr", new TgRAChunk()));

        // The out argument replaces file with the copy, so the second Open reads what
        // SaveToSettings wrote.
        using (SettingsStream settings = Open(file, out file))
            TemplateManager.SaveToSettings(settings, new[] { traffic, hum, loud });

        using (SettingsStream settings = Open(file, out _))
        {
            var loaded = new List<TriggerTemplate>();
            TemplateManager.LoadFromSettings(settings, loaded);
            Assert.Equal(new[] { traffic, hum, loud }, loaded);
            // Templates take the slots in order, so "et4" stays unused.
            Assert.Equal(new[] { "et1", "et2", "et3" }, loaded.Select(t => t.Id));
            Assert.False(settings.GetChunk<ETAChunk>("et4").IsInUse);
            // one list of rules for all triggers, each taking the next ones
            TgRAChunk tgr = settings.GetChunk<TgRAChunk>("tgr");
            // Traffic's two rules sit at 0 and 1, so Hum's tone rule is at 2.
            Assert.Equal(RuleType.TONE, tgr[2].Type);

            // Removing trigger 1, Traffic, moves Hum's tone rule to 0 and frees the third slot.
            TemplateManager.RemoveTrigger(settings, 1);
            loaded.Clear();
            TemplateManager.LoadFromSettings(settings, loaded);
            Assert.Equal(new[] { hum, loud }, loaded);
            tgr = settings.GetChunk<TgRAChunk>("tgr");
            Assert.Equal(RuleType.TONE, tgr[0].Type);
            // the list keeps its length, the tail blank
            Assert.Equal(new[] { TriggerRule.BLANK, TriggerRule.BLANK }, tgr.GetAllRules().Skip(18));
            Assert.False(settings.GetChunk<ETAChunk>("et3").IsInUse);
        }
    }

    [Fact]
    public void RemovingATriggerOfTheOlderLayoutCutsOutItsOwnRules()
    {
        var settings = new SettingsStream();
        // Trigger 1 owns rules 1 and 2, and trigger 2 owns rule 3.
        settings.Chunks["at1"] = new ATAChunk { bTriggerRulesNb = 2 };
        settings.Chunks["at2"] = new ATAChunk { bTriggerRulesNb = 1 };
        var rul = new RulAChunk { rules = new[] { new OldTriggerRule { Param1 = 1 }, new OldTriggerRule { Param1 = 2 }, new OldTriggerRule { Param1 = 3 } } };
        settings.Chunks["rul"] = rul;

        // Trigger 2's count moves into "at1" and its rule 3 to the front, with a blank rule
        // (Param1 0) behind it.
        TemplateManager.RemoveTrigger(settings, 1);

        Assert.Equal(1, settings.GetChunk<ATAChunk>("at1").bTriggerRulesNb);
        Assert.Equal(new ushort[] { 3, 0 }, settings.GetChunk<RulAChunk>("rul").rules.Take(2).Select(r => r.Param1));
    }

    [Fact]
    public void TemplateWithEachRuleKindRoundTripsThroughItsXml()
    {
        // One rule of each kind with every constructor argument set, so a field lost in the XML
        // shows up as inequality.
        var template = Template("All kinds", true, new LevelRule(RuleData.LCEQ, true, 1f, 90f, ThresholdCondition.GOES_ABOVE, 5),
            new RoCRule(RuleData.LZF, false, 0.125f, 5, 50, ThresholdCondition.BELOW, 70, ThresholdCondition.ABOVE, 55, ThresholdCondition.BELOW),
            new ToneRule(RuleData.ANY, false, ToneWeighting.Z_WEIGHTING, 4),
            new DoseRule(RuleData.LAEQ, false, 22 * 60, 480, 85, 100, 25));
        var serializer = new XmlSerializer(typeof(TriggerTemplate));
        var xml = new StringWriter();
        serializer.Serialize(xml, template);

        var back = (TriggerTemplate)serializer.Deserialize(new StringReader(xml.ToString()));

        Assert.Equal(template, back);
        // Each rule keeps its concrete type through the XML.
        Assert.Equal(new[] { typeof(LevelRule), typeof(RoCRule), typeof(ToneRule), typeof(DoseRule) }, back.TemplateRules.Select(r => r.GetType()));
        Assert.Equal(TimeSpan.FromHours(6), ((DoseRule)back.TemplateRules[3]).EndTime);
    }

    [Fact]
    public void ToneIsFoundInABandThatStandsOutOfItsNeighbours()
    {
        var settings = new ToneDetectionSettings { method = ToneDetectionMethod.Improved, weighting = ToneWeighting.Z_WEIGHTING,
            Threshold1 = 15, Threshold2 = 15, Threshold3 = 8, Threshold4 = 5, Threshold5 = 5 };
        // A flat spectrum of 36 bands at 50 dB, with band 20 raised by 6 dB.
        float[] spectrum = Enumerable.Repeat(50f, 36).ToArray();
        spectrum[20] = 56;

        Assert.True(ToneDetection.DetectTone(spectrum, 20, settings));
        // Band 21 is a neighbour of the raised band and not raised itself, so it is not a tone.
        Assert.False(ToneDetection.DetectTone(spectrum, 21, settings));

        // the standard method's fixed 6 dB above 160 Hz, unweighted
        settings.method = ToneDetectionMethod.Standard;
        Assert.True(ToneDetection.DetectTone(spectrum, 20, settings));
        // At 5 dB above its neighbours, the band no longer meets the standard method's 6 dB.
        spectrum[20] = 55;
        Assert.False(ToneDetection.DetectTone(spectrum, 20, settings));
    }
}

public class BettaGuiCalendarTests
{
    [Fact]
    public void CalendarOfAWeekAndASpecialDayConvertsToTheEditorsFormAndBack()
    {
        // Slots 0 to 2 add up to a 24-hour weekday (7 + 12 + 5 hours), and slot 3 alone is a
        // 24-hour weekend day.
        var slots = new[]
        {
            new CalendarSlot { Duration = TimeSpan.FromHours(7), MeasurementDuration = TimeSpan.Zero },
            new CalendarSlot { Duration = TimeSpan.FromHours(12), MeasurementDuration = TimeSpan.FromHours(1) },
            new CalendarSlot { Duration = TimeSpan.FromHours(5), MeasurementDuration = TimeSpan.FromHours(5) },
            new CalendarSlot { Duration = TimeSpan.FromHours(24), MeasurementDuration = TimeSpan.FromMinutes(15) },
        };
        // The flag set here on slot 1 is checked again after conversion to the editor's form.
        slots[1][2] = true;
        // Weekdays use slots 0 to 2 and the weekend uses slot 3. The high-priority special day
        // reuses slots 0 to 2.
        var templates = new[]
        {
            new CalendarTemplate { IsEnabled = true, Start = new DateTime(2013, 8, 26), End = new DateTime(2013, 8, 30), FirstSlot = 0, SlotCount = 3 },
            new CalendarTemplate { IsEnabled = true, Start = new DateTime(2013, 8, 31), End = new DateTime(2013, 9, 1), FirstSlot = 3, SlotCount = 1 },
            new CalendarTemplate { IsEnabled = true, Start = new DateTime(2024, 12, 25), End = new DateTime(2024, 12, 25), HighPriority = true, FirstSlot = 0, SlotCount = 3 },
        };

        var items = templates.Select(t =>
        {
            var item = new CalendarItem();
            // FromSettings hands out the day template it built, and the item keeps that same
            // object.
            item.FromSettings(t, slots, out CalendarDay day);
            Assert.Same(day, item.DayTemplate);
            return item;
        }).ToList();

        // Each day template holds as many entries as its template's SlotCount: 3, 1 and 3.
        Assert.Equal(new[] { 3, 1, 3 }, items.Select(i => i.DayTemplate.items.Count));
        Assert.True(items[1].DayTemplate.items[0].MeasurementDuration == TimeSpan.FromMinutes(15) && items[0].DayTemplate.items[1][2]);
        // the special day has the weekday's slots, so the editor shows it with the same day template
        Assert.Equal(items[0].DayTemplate, items[2].DayTemplate);

        var newSlots = new List<CalendarSlot>();
        // Converting back appends slots to one shared list. The special day's day template equals
        // the weekday's, so its slots are not added twice and it gets FirstSlot 0 again, leaving
        // four slots equal to the originals.
        var back = items.Select(i => i.ToSettings(newSlots)).ToArray();
        Assert.Equal(slots, newSlots);
        Assert.Equal(templates.Select(t => (t.Start, t.End, t.HighPriority, t.FirstSlot, t.SlotCount)),
            back.Select(t => (t.Start, t.End, t.HighPriority, t.FirstSlot, t.SlotCount)));
    }
}
