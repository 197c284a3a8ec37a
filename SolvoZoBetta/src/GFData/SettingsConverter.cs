/*
 * Carries settings from a source chunk set into a destination chunk set whose chunk classes may
 * differ, then adjusts the destination. Convert walks each key present in both streams: ordinary
 * chunks go through CopyChunkValues, which takes the source object whole when the classes match
 * and otherwise uses CopyBaseClassValues to copy fields by reflection, while a fixed set of keys
 * get their own rules. After the walk it adds "pwr", "cap" and "usb" adjustments, and a local flag
 * records whether the "cap" hash must be rebuilt. That rebuild must come after every "cap" edit
 * and before the final Flush.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;
using SolvoZo.Betta.Extra;
using SolvoZo.Betta.Audio;

namespace SolvoZo.Betta.GFData
{
    /// <summary>
    /// Static and stateless, so every call works only on the two streams passed in.
    /// </summary>
    internal static class SettingsConverter
    {
        /// <summary>
        /// Keys in this list are never copied, so the destination keeps its own values for them.
        /// </summary>
        private static readonly List<string> IgnoredChunks = new List<string>() { "chk", "cmd", "clk", "fat", "mst", "pow", "cmi", "fmc", "cfi" };
		/// <summary>
		/// Keys in this list take a case of the switch in Convert instead of the generic copy.
		/// </summary>
		private static readonly List<string> SpecialChunks = new List<string>() { "id", "gui", "sys", "tmr", "Tmr", "io", "dgx"};

        /// <summary>
        /// A key handled here must exist in both streams, so a chunk found only in the source is
        /// dropped and a chunk found only in the destination keeps its destination values.
        /// oldFWVersion only drives the "gui" reset and the capability upgrade region.
        /// </summary>
        public static void Convert(SettingsStream source, SettingsStream dest, Version oldFWVersion)
        {
            // Set by any step that changes the "cap" chunk or finds differing "id" classes; read
            // once, near the end, to decide whether to rebuild the hash.
            bool updateHash = false;
            foreach (KeyValuePair<string, object> p in source.Chunks)
            {
                string k = p.Key;
                // A DummyChunk in the source is skipped, so the matching destination chunk keeps
                // its own values.
                if (source.Chunks.ContainsKey(k) && dest.Chunks.ContainsKey(k) && !IgnoredChunks.Contains(k) && !(p.Value is DummyChunk))
                {
                    if (!SpecialChunks.Contains(k))
                    {
                        SettingsConverter.CopyChunkValues(source, dest, k);
                    }
                    else switch (k)
                        {
                            case "id":
                                IdAChunk destId = (IdAChunk)dest.Chunks[k];
                                IdAChunk sourceId = (IdAChunk)source.Chunks[k];
                                // Only the serial moves across; every other "id" field keeps the
                                // destination value.
                                destId.serial = sourceId.serial;
                                // Version compares component by component, so 5.7.3229 passes but
                                // 5.7.3228 does not; the minimum software version is then raised
                                // to at least 13376 and never lowered.
                                if (destId.FirmwareVersion > new Version(5, 7, 3228) && destId is IdCChunk)
                                {
                                    if (((IdCChunk)destId).minimumSoftwareVersion < 13376)
                                        ((IdCChunk)destId).minimumSoftwareVersion = 13376;
                                }

                                dest.Chunks[k] = destId;
                                break;
                            case "gui":
                                CopyChunkValues(source, dest, k);
                                // The exact type test means a subclass of GuiAChunk in the source
                                // does not trigger the reset; only an exact GuiAChunk or an old
                                // build of 690 does. The copy runs first, so the reset overwrites
                                // the copied dim and saver times.
                                if (source.Chunks[k].GetType() == typeof(GuiAChunk) || oldFWVersion.Build == 690 /*coming from version we messed up on*/)
                                {
                                    ((GuiAChunk)dest.Chunks[k]).screenDimTime = 300;
                                    ((GuiAChunk)dest.Chunks[k]).screenSaverTime = 1800;
                                    if ((dest.Chunks[k] is GuiBChunk))
                                        ((GuiBChunk)dest.Chunks[k]).LowestDisplayedThird = 3;
                                }
                                break;
                            case "sys":
                                // When the classes match, the source chunk replaces the
                                // destination chunk and the case ends, skipping the flag check
                                // further down.
                                if (source.Chunks[k].GetType() == dest.Chunks[k].GetType())	// typenames equal
                                {
                                    dest.Chunks[k] = source.Chunks[k];
                                    break;
                                }
                                else if (source.Chunks[k] is SysAChunk && dest.Chunks[k] is SysAChunk)
                                {
                                    SysAChunk destSys = (SysAChunk)dest.Chunks[k];
                                    SysAChunk sourceSys = (SysAChunk)source.Chunks[k];
                                    destSys.autoOffTime = sourceSys.autoOffTime;
                                    destSys.description = sourceSys.description;
                                    destSys.micSerial = sourceSys.micSerial;
                                    destSys.micType = sourceSys.micType;
                                    destSys.preampSerial = sourceSys.preampSerial;
                                    destSys.preampType = sourceSys.preampType;
                                    destSys.typeName = sourceSys.typeName;
                                    dest.Chunks[k] = destSys;
                                }
                                if (source.Chunks[k] is SysDChunk && dest.Chunks[k] is SysDChunk)
                                {
                                    SysDChunk destSys = (SysDChunk)dest.Chunks[k];
                                    SysDChunk sourceSys = (SysDChunk)source.Chunks[k];
                                    destSys.FiniteStore = sourceSys.FiniteStore;
                                    dest.Chunks[k] = destSys;
                                }
                                // Needs a "cap" chunk in the destination, otherwise the indexer
                                // throws; when the flag is set it forces FiniteStore on and
                                // overrides the value just copied.
                                if (((CapAChunk)dest.Chunks["cap"]).specialInstruments.HasFlag(CapSpecialInstruments.Trojan) && dest.Chunks[k] is SysDChunk)
                                {
                                    ((SysDChunk)dest.Chunks[k]).FiniteStore = true; // all trojans should be record with date and time embedded
                                }
                                break;
                            case "tmr":
                            case "Tmr":
                                CopyChunkValues(source, dest, k);
                                // historically, the 5 choices of time available via the "Interval" list were much arbitrary.  So now we remove 
                                // all but 2 (Remember: did not used allow Cycled at all).  If you had a 10 Min timer, then we change the interval to "Custom" and set its value
                                // to 10 min instead 
                                if ((!(source.Chunks[k] is TmrCChunk)) && dest.Chunks[k] is TmrCChunk)
                                {
                                    TmrCChunk dtmr = (TmrCChunk)dest.Chunks[k];
                                    if (((TmrAChunk)source.Chunks[k]).Interval == TimerInterval.T10Min)
                                    {
                                        dtmr.Interval = TimerInterval.Custom;
                                        dtmr.UserTimerLength = 600;
                                    }
                                    dest.Chunks[k] = dtmr;
                                }

                                // Needs the source to be exactly TmrCChunk; its UserTimerLength
                                // becomes the single-timer length on a TmrDChunk destination.
                                if ((source.Chunks[k].GetType()) == typeof(TmrCChunk) && dest.Chunks[k] is TmrDChunk)
                                {
                                    TmrDChunk dtmr = (TmrDChunk)dest.Chunks[k];
                                    TmrCChunk c = (TmrCChunk)source.Chunks[k];
                                    dtmr.UserSingleTimerLength = c.UserTimerLength;
                                    dest.Chunks[k] = dtmr;
                                }

                                // Runs after both conversions above, on destinations that are
                                // exactly TmrAChunk or TmrBChunk. TimeSpan(24, 0, 1) gives 86401
                                // seconds, stored in slot 3 of DayEveNightTimes.
                                if (dest.Chunks[k].GetType() == typeof(TmrAChunk) || dest.Chunks[k].GetType() == typeof(TmrBChunk) )
                                {
                                    // for these boxs, always sent max time for night period, even if DayEveNight not used.  The box with timer running will decide which period it is in 
                                    // we also use this value to check if Day/Eve/Night used
                                    ((TmrAChunk)dest.Chunks[k]).DayEveNightTimes[3] = (uint)((new TimeSpan(24, 0, 1)).TotalSeconds);  // 24 hr + 1sec 	
                                }
                                break;
                            case "io":
                                // Set after the copy, so the source's analog output choice is
                                // always replaced with DC_Out.
                                CopyChunkValues(source, dest, k);
                                ((IOAChunk)dest.Chunks[k]).analogOutModule = AnalogOutModule.DC_Out; // turn on by default
                                break;
                            case "dgx":
                                ((DgxAChunk)dest.Chunks[k]).DiagModeEnabled = false;  // always want to start off this way
                                break;
                            case "pwr":
                                if (source.Instrument.serial.StartsWith("PN") && !source.Chunks.ContainsKey("pwr") && dest.Chunks.ContainsKey("pwr"))
                                {
                                    // NNR in above config have a pwr chunk in destination, but not in source, so create one to carry to insturment
                                    PwrANovaChunk pwr = new PwrANovaChunk();
                                    pwr.UsingExternalBattery = true;
                                    dest.Chunks.Add("pwr", pwr);
                                }
                                break;
                        }
                }
            }
            // Runs once after the walk: when the source serial starts with "PN", has no "pwr"
            // chunk and the destination has one, the destination's chunk is replaced by a new
            // PwrANovaChunk set to external battery. The indexer assignment replaces the entry
            // instead of throwing on an existing key.
            if (source.Instrument.serial.StartsWith("PN") && !source.Chunks.ContainsKey("pwr") && dest.Chunks.ContainsKey("pwr"))
            {
                // NNR in above config have a pwr chunk in destination, but not in source, so create one to carry to insturment
                PwrANovaChunk pwr = new PwrANovaChunk();
                pwr.UsingExternalBattery = true;
                dest.Chunks["pwr"] = pwr;
            }
            // determine if we need to update the hash.  we may not care if the source is the same ID Chunk as "dest", but 
            // warrants at least checking it, which removes the exception thrown for trying cast these to what the dest is
            // expecting.  If instruments are totally different we also want to update hash
            if ( (source.Chunks["id"] is IdAChunk || source.Chunks["id"] is IdBChunk) )
            {
                // The hash is rebuilt only when the source id is IdAChunk or IdBChunk and the
                // destination id is neither.
                if (!(dest.Chunks["id"] is IdAChunk) && !(dest.Chunks["id"] is IdBChunk))
                {
                    updateHash = true;
                }
            }

            #region upgrade functions
            //These were moved out of the old settingsIO  LoadPCFile and SaveToFile functions as those will now be mainly for XML uploads/downloads
            //The special upgrade chunks are in the CapAChunk of the code
            if (oldFWVersion < new Version(2,4))
            {
                if (dest.Chunks.ContainsKey("cap"))
                {
                    CapAChunk cap = (CapAChunk)(dest.Chunks["cap"]);
                    // When both audit store dates still hold this year, both are replaced with
                    // fixed dates and the hash is flagged; if only one matches, both stay as they
                    // are.
                    if (cap.AuditStoreStartDate.Year == 1970)
                    {
                        if (cap.AuditStoreEndDate.Year == 1970)
                        {
                            cap.AuditStoreStartDate = new DateTime(2012, 3, 1);
                            cap.AuditStoreEndDate = new DateTime(2013, 3, 31);
                            dest.Chunks["cap"] = cap;
                            updateHash = true;
                        }
                    }
                    // Casts the source id to IdAChunk and, below, the destination "sys" to
                    // SysDChunk; either cast throws for another class.
                    string boardRev = ((IdAChunk)(source.Chunks["id"])).boardRevision;
                    // Controls whether SingleTimer is added in the first two typeName groups
                    // below; the later groups ignore it.
                    bool hasGPSSPI = boardRev == "A142J1G" || boardRev == "A142J2H" || boardRev == "A142J3A" || boardRev == "P142J3A" || boardRev == "A152G1C" || boardRev == "A152G1N" || boardRev == "A152G1G" || boardRev == "365board";
                    SysDChunk sys = (SysDChunk)dest.Chunks["sys"];
                    // Flags are added with |=, so bits already set stay set. A typeName matching
                    // no branch leaves the flags unchanged and does not flag the hash.
                    if (sys.typeName == "CR:151A" || sys.typeName == "CR:152A" || sys.typeName == "CR:151B" || sys.typeName == "CR:152B")
                    {
                        cap.basic |= CapBasicModes.Pause;
                        if (hasGPSSPI)
                            cap.basic |= CapBasicModes.SingleTimer;
                        dest.Chunks["cap"] = cap;
                        updateHash = true;
                    }
                    else if (sys.typeName == "CR:161A" || sys.typeName == "CR:162A" ||
                        sys.typeName == "CR:161B" || sys.typeName == "CR:162B" ||
                        sys.typeName == "CR:161C" || sys.typeName == "CR:162C")
                    {
                        cap.basic |= CapBasicModes.Pause;
                        if (hasGPSSPI)
                            cap.basic |= CapBasicModes.SingleTimer;
                        dest.Chunks["cap"] = cap;
                        updateHash = true;
                    }
                    else if (sys.typeName == "CR:1710" || sys.typeName == "CR:1720")
                    {
                        cap.basic |= CapBasicModes.Pause | CapBasicModes.SingleTimer;
                        cap.advanced |= CapAdvancedModes.GPS | CapAdvancedModes.Modem | CapAdvancedModes.Triggers;
                        dest.Chunks["cap"] = cap;
                        updateHash = true;
                    }
                    else if (sys.typeName == "CR:171A" || sys.typeName == "CR:172A" ||
                        sys.typeName == "CR:171B" || sys.typeName == "CR:172B")
                    {
                        cap.basic |= CapBasicModes.Pause | CapBasicModes.SingleTimer;
                        cap.advanced |= CapAdvancedModes.GPS | CapAdvancedModes.Modem | CapAdvancedModes.Triggers;
                        cap.octave |= CapOctaveModes.NR_NC;
                        dest.Chunks["cap"] = cap;
                        updateHash = true;
                    }
                    else if (sys.typeName == "CR:199A" || sys.typeName == "NNR-P-A1")
                    {
                        cap.basic |= CapBasicModes.Pause | CapBasicModes.SingleTimer;
                        cap.advanced |= CapAdvancedModes.Triggers;
                        dest.Chunks["cap"] = cap;
                        updateHash = true;
                    }
                    else if (sys.typeName == "CR:199B")
                    {
                        cap.basic |= CapBasicModes.Pause | CapBasicModes.SingleTimer;
                        cap.advanced |= CapAdvancedModes.Triggers;
                        cap.octave |= CapOctaveModes.NR_NC;
                        dest.Chunks["cap"] = cap;
                        updateHash = true;
                    }
                    else if (sys.typeName == "CR:191")
                    {
                        cap.basic |= CapBasicModes.Pause;
                        cap.advanced |= CapAdvancedModes.Triggers;
                        dest.Chunks["cap"] = cap;
                        updateHash = true;
                    }
                    else if (sys.typeName == "CR:191TW")
                    {
                        cap.basic |= CapBasicModes.Pause | CapBasicModes.SingleTimer;
                        cap.advanced |= CapAdvancedModes.Triggers;
                        dest.Chunks["cap"] = cap;
                        updateHash = true;
                    }
                    else if (sys.typeName == "CR:191C/TR")
                    {
                        cap.basic |= CapBasicModes.Pause;
                        dest.Chunks["cap"] = cap;
                        updateHash = true;
                    }
                    else if (sys.typeName == "CR:191SG")
                    {
                        cap.advanced |= CapAdvancedModes.Triggers;
                        dest.Chunks["cap"] = cap;
                        updateHash = true;
                    }
                    else if (sys.typeName == "CR:192FR")
                    {
                        cap.basic |= CapBasicModes.Pause | CapBasicModes.SingleTimer;
                        dest.Chunks["cap"] = cap;
                        updateHash = true;
                    }
                }
            }

            // Runs for any firmware version. If the flag is clear nothing changes and the hash is
            // not flagged by this step.
            if (dest.Chunks.ContainsKey("cap"))
            {
                CapAChunk cap = (CapAChunk)(dest.Chunks["cap"]);
                if (cap.special1.HasFlag(CapSpecialFeatures1.ApprovedApplus))
                {
                    //   NO longer supporting NL Applus mode.  Remove flag from export            
                    cap.special1 &= ~CapSpecialFeatures1.ApprovedApplus;
                    dest.Chunks["cap"] = cap;
                    updateHash = true;
                }
            }
            #endregion

            #region pre-set USB PIDs
            // Runs only when the destination gains a "usb" chunk that the source lacks; an
            // existing source "usb" chunk was already copied in the walk.
            if (!source.Chunks.ContainsKey("usb") && dest.Chunks.ContainsKey("usb"))
            {
                UsbAChunk usb = ((UsbAChunk)dest.Chunks["usb"]);
                string type = ((SysAChunk)dest.Chunks["sys"]).typeName;
                // Prefixes are tested in order, so a longer prefix must come before a shorter one
                // that contains it. Example: "CR:199B" matches the "CR:199" branch and never
                // reaches "CR:19", and "CR:365/NP" is caught before "CR:365".
                if (type.StartsWith("CR:816")) //"CR:8161", "CR:8162"
                {
                    usb.PID = UsbPid.OptimusChinese;
                    usb.PidDescription = "Optimus";
                }
                else if (type.StartsWith("CR:15")) //"CR:151", "CR:152", these ones may not actually exist
                {
                    usb.PID = UsbPid.OptimusYellow;
                    usb.PidDescription = "Optimus";
                }
                else if (type.StartsWith("CR:16")) //"CR:161", "CR:162", 
                {
                    usb.PID = UsbPid.OptimusRed;
                    usb.PidDescription = "Optimus";
                }
                else if (type.StartsWith("CR:17")) //"CR:171", "CR:172", "CR:1710", "CR:1720"
                {
                    usb.PID = UsbPid.OptimusGreen;
                    usb.PidDescription = "Optimus";
                }
                else if (type.StartsWith("CR:199")) //"CR:199A", "CR:199B"
                {
                    usb.PID = UsbPid.Trojan;
                    usb.PidDescription = "Trojan";
                }
                else if (type.StartsWith("CR:19")) //"CR:191", "NNR-P-A1", "CR:191TW", "CR:191C/TR", "CR:191SG", "CR:192FR"
                {
                    usb.PID = UsbPid.OptimusPurple;
                    usb.PidDescription = "Optimus";
                }
                else if (type.StartsWith("CR:247"))
                {
                    usb.PID = UsbPid.Invictus247;
                    usb.PidDescription = "Invictus";
                }
                else if (type.StartsWith("CR:365/NP"))
                {
                    usb.PID = UsbPid.InvictusNoisePole;
                    usb.PidDescription = "Invictus";
                }
                else if (type.StartsWith("CR:365"))
                {
                    usb.PID = UsbPid.Invictus365;
                    usb.PidDescription = "Invictus";
                }
                else if (type.StartsWith("CR:465"))
                {
                    usb.PID = UsbPid.Galactus;
                    usb.PidDescription = "Galactus";
                }
                else
                {
                    // A typeName with no known prefix falls back to the source board revision;
                    // only the four revisions listed take the first PID.
                    string boardRev = ((IdAChunk)(source.Chunks["id"])).boardRevision;
                    if (boardRev == "A152G1C" || boardRev == "A152G1N" || boardRev == "A152G1G" || boardRev == "365board")
                    {
                        usb.PID = UsbPid.InvictusDefault;  //best guess, all 365s set with a pid
                        usb.PidDescription = "NMT";
                    }
                    else
                    {
                        usb.PID = UsbPid.OptimusDefault;
                        usb.PidDescription = "SLM";
                    }
                }
                dest.Chunks["usb"] = usb;
            }
            #endregion

            //UGLY!!!  if updating hash values, also have to do it manually like this
            if (updateHash)
            {
                // Both casts throw if the destination lacks an IdCChunk "id" or a "cap" chunk, so
                // a flagged hash needs both.
                IdCChunk id = (IdCChunk)dest.Chunks["id"];
                CapAChunk cap = (CapAChunk)dest.Chunks["cap"];
                // The key comes from the destination CPU id. The "cap" bytes are encrypted with
                // that key and then hashed, so the hash must be computed after every "cap" change
                // above.
                Security encryptKey = new Security();
                encryptKey.KeyPart1 = id.CpuId;
                byte[] data = CapAChunk.GetBytes(cap);
                cap.hash = Security.LFSRHash64(encryptKey.Encrypt(data));
                dest.Chunks["cap"] = cap;
            }

            // Runs last, after all chunk edits and any hash rebuild.
            dest.Flush();
        }

        /// <summary>
        /// Either way the destination entry ends up holding the source's values. With the same
        /// class the source object itself goes in; otherwise the existing destination object is
        /// filled and put back.
        /// </summary>
        private static void CopyChunkValues(SettingsStream source, SettingsStream dest, string chunkID)
        {
            if (source.Chunks[chunkID].GetType().Equals(dest.Chunks[chunkID].GetType()))
            { 
                dest.Chunks[chunkID] = source.Chunks[chunkID];
            }
            else // types different, copy all base class values
                dest.Chunks[chunkID] = SettingsConverter.CopyBaseClassValues(source.Chunks[chunkID], dest.Chunks[chunkID]);
        }

        /// <summary>
        /// Fields are read from source for every class level walked, so source must be an instance
        /// of each class that declares them, or GetValue throws. Fields declared only in a derived
        /// destination class keep their destination values.
        /// </summary>
        private static object CopyBaseClassValues(object source, object dest)
        {
            Type destType = dest.GetType();
            // Example: if the destination class derives from the source class, copying starts at
            // the source class, so fields the source does not have are skipped.
            if (destType.IsSubclassOf(source.GetType()))
            {
                // start copying at the type shared with the source
                while (destType != source.GetType() && destType != typeof(object))
                    destType = destType.BaseType;
            }
            while (destType != typeof(object))
            {
                foreach (FieldInfo fieldInfo in destType.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                {
                    // GetFields also returns public and protected fields inherited from base
                    // classes. This check keeps only fields declared at the current level, so each
                    // field is copied once, when the loop reaches its declaring class.
                    if (fieldInfo.ReflectedType == fieldInfo.DeclaringType)
                        fieldInfo.SetValue(dest, fieldInfo.GetValue(source));
                }
                destType = destType.BaseType;  // get new parent class to transfer more
            }
            // Returns the same destination object that was passed in, now changed.
            return dest;
        }
    }
}
