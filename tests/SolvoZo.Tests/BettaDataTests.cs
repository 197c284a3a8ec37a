/*
 * Builds measurement, marker, GPS, acoustic-calculation, octave, FFT, form-state and live-packet
 * values in memory, then checks each one after a round trip or a calculation. Each test stands
 * alone and uses only the fixed start time, so the tests can run in any order. The only file
 * access is the temporary folder used by the form-state test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml;
using Newtonsoft.Json;
using SolvoZo.Betta.Communication.Live;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Data.Calculation;
using SolvoZo.Betta.Extra;
using Xunit;

public class BettaDataTests
{
    /// <summary>
    /// Every time value in this class is built from this fixed start. A fixed date keeps the
    /// expected minute offsets and times stable.
    /// </summary>
    static readonly DateTime T0 = new DateTime(2024, 3, 1, 10, 0, 0);

    [Fact]
    public void MeasurementValuesRoundTripThroughXmlAndJson()
    {
        var m = new BasicMeasurement { TypeName = "Measurement", ParameterData = "p" };
        m.Add(new BasicValue("SequenceNum", 7));
        m.Add(new BasicValue("Instrument", "SN123"));
        m.Add(new AcousticValue("LAeq", 63.4, "dB"));

        // an int stored by an old client reads back as long or string
        Assert.Equal(7L, m.GetValue<long>("SequenceNum"));
        // The same stored integer also reads back as its text form "7". The serial "SN123" does
        // not convert to int, so TryGetValue returns false instead of throwing.
        Assert.True(m.TryGetValue("SequenceNum", out string seq) && seq == "7");
        Assert.False(m.TryGetValue("Instrument", out int _));

        // After the JSON round trip, separately built BasicValue and AcousticValue objects must
        // compare equal, so the check relies on value equality, not on references.
        var json = JsonConvert.DeserializeObject<BasicMeasurement>(m.ToJson());
        Assert.Equal(new BasicValue("Instrument", "SN123"), json.Get("Instrument"));
        Assert.Equal(7L, json.GetValue<long>("SequenceNum"));
        Assert.Equal(m.GetAcousticValue("LAeq"), json.GetAcousticValue("LAeq"));

        // Three samples from T0 to T0 + 3 s at a rate of 1. The assertion below shows they pack
        // into six bytes, two per sample.
        var th = new TimeHistoryMeasurement("LAeq", "dB", T0, T0.AddSeconds(3), new List<float> { 42.357f, float.NaN, 94.5f }, 1);
        // packed as (dB + 50) * 100
        Assert.Equal(new byte[] { 0x13, 0x24, 0x88, 0x13, 0x72, 0x38 }, th.Data);
        // Built from the packed bytes, with ParameterData naming the packing. 42.357 comes back as
        // 42.35, so the third decimal is dropped rather than rounded, and NaN comes back as 0.
        var unpacked = new TimeHistoryMeasurement("LAeq", "dB", T0, T0.AddSeconds(3), th.Data, 1) { ParameterData = "ushort*100" };
        Assert.Equal(new[] { 42.35f, 0f, 94.5f }, unpacked.Values);
        // The serializer is created for the base Measurement type, so the cast to
        // TimeHistoryMeasurement only succeeds if the XML carries the concrete type.
        var thXml = (TimeHistoryMeasurement)new DataContractSerializer(typeof(Measurement)).ReadObject(XmlReader.Create(new StringReader(unpacked.ToXml())));
        Assert.Equal(("LAeq", "dB", T0, T0.AddSeconds(3), 1f), (thXml.Name, thXml.Units, thXml.StartTime, thXml.EndTime, thXml.SampleRate));
        Assert.Equal(unpacked.Values, thXml.Values);

        // The same base-type serializer must give back a BasicMeasurement with an equal list of
        // basic values and ParameterData "p".
        var xml = (BasicMeasurement)new DataContractSerializer(typeof(Measurement)).ReadObject(XmlReader.Create(new StringReader(m.ToXml())));
        Assert.Equal(m.BasicValues, xml.BasicValues);
        Assert.Equal("p", xml.ParameterData);
    }

    [Fact]
    public void MarkersStoreTheirTypeInvertAndGroup()
    {
        var user = new Marker(T0, T0.AddMinutes(1), "Digger", System.Drawing.Color.FromArgb(200, 10, 20, 30), Marker.Type.User);
        var stored = new Marker { StoredTypeString = user.StoredTypeString };
        // The stored form is the type name, a colon and the colour's ARGB value as a signed int.
        // Alpha 200 sets the top bit, which is why the hex literal needs an unchecked cast to a
        // negative int. Assigning the string back restores the colour.
        Assert.Equal("User:" + unchecked((int)0xC80A141E), user.StoredTypeString);
        Assert.Equal(user.Colour, stored.Colour);
        // A data marker stores its subtype name in place of a colour, and parsing "Data:Overload"
        // gives the subtype back.
        var overload = new Marker(T0, T0, null, Marker.Type.Data, Marker.SubType.Overload);
        Assert.Equal("Data:Overload", overload.StoredTypeString);
        Assert.Equal(Marker.SubType.Overload, new Marker { StoredTypeString = "Data:Overload" }.MarkerSubType);

        // The markers are given out of order, and 5–8 overlaps 6–9, so those two merge into 5–9
        // while 1–2 stays. Inside 0–10 this leaves gaps at 0–1, 2–5 and 9–10 minutes, returned in
        // time order.
        var gaps = Marker.InvertMarkers(new List<Marker>
        {
            new Marker(T0.AddMinutes(5), T0.AddMinutes(8), "b", System.Drawing.Color.Red, Marker.Type.User),
            new Marker(T0.AddMinutes(1), T0.AddMinutes(2), "a", System.Drawing.Color.Red, Marker.Type.User),
            new Marker(T0.AddMinutes(6), T0.AddMinutes(9), "c", System.Drawing.Color.Red, Marker.Type.User),
        }, T0, T0.AddMinutes(10));
        Assert.Equal(new[] { (0, 1), (2, 5), (9, 10) }, gaps.Select(g => ((int)(g.Start - T0).TotalMinutes, (int)(g.End - T0).TotalMinutes)));

        var twin = new Marker(T0.AddHours(1), T0.AddHours(2), "Digger", System.Drawing.Color.FromArgb(200, 10, 20, 30), Marker.Type.User);
        var other = new Marker(T0, T0.AddMinutes(1), "Digger", System.Drawing.Color.Blue, Marker.Type.User);
        // user and twin share name and colour, other has the same name but another colour, and
        // overload is a data marker. The result holds one marker per group, the first listed, so
        // it is user and other, with overload left out.
        var groups = MarkerGroup.GetMarkerGroups(new[] { user, overload, twin, other });
        Assert.Equal(new[] { user, other }, groups);
        Assert.Equal(2, MarkerGroup.GetGroupedMarkerList(new[] { user, overload, twin, other }).Count);
        // A group's Exclude reads null while its markers disagree (twin set, user not). Setting it
        // on the group writes the value to the markers in it.
        var group = new MarkerGroup(user, new List<Marker> { user, twin }, TimeSpan.FromHours(1), new List<AcousticValue>(), null);
        twin.Exclude = true;
        Assert.Null(group.Exclude);
        group.Exclude = true;
        Assert.True(user.Exclude);
    }

    [Fact]
    public void GpsPositionsParseAndMeasureDistance()
    {
        // 54 + 10/60 + 22/3600 = 54.172778. The W hemisphere makes the longitude negative: 18/60 +
        // 35/3600 = 0.309722 becomes -0.309722.
        var dms = GpsPosition.FromDegMinSec("54° 10' 22\" N", "0° 18' 35\" W");
        Assert.Equal(54.172778, dms.Latitude, 5);
        Assert.Equal(-0.309722, dms.Longitude, 5);
        // NMEA packs degrees and decimal minutes, so 5410.3667 is 54° 10.3667' = 54.172778°. This
        // matches the degree-minute-second position to four places.
        var nmea = GpsPosition.FromNmea("5410.3667", "N", "00018.5833", "W", 12.5, 1.2f);
        Assert.Equal(dms.Latitude, nmea.Latitude, 4);
        Assert.Equal(dms.Longitude, nmea.Longitude, 4);

        var moved = new GpsPosition(dms.Latitude, dms.Longitude);
        // After a 1000 m move, the spherical move and the ellipsoidal distance differ slightly,
        // hence the ±5 m range.
        moved.Move(90, 1000);
        Assert.InRange(dms.DistanceBetween(moved), 995, 1005); // moved on a sphere, measured on the ellipsoid
        // one degree of latitude along a meridian, on the ellipsoid
        Assert.Equal(111314, new GpsPosition(54, 0).DistanceBetween(new GpsPosition(55, 0)), 0);
        // A latitude with no hemisphere letter is rejected.
        Assert.Throws<FormatException>(() => GpsPosition.FromDegMinSec("54° 10' 22\"", "0° 18' 35\" W"));
    }

    [Fact]
    public void AcousticMathsGiveTheStandardResults()
    {
        // 85 dB(A) over 8 h is the criterion: TWA 85, dose 100 %
        var iso = Integrator.ISO_LAEQ;
        // The energy of 85 dB held for 28800 s (8 h) converts back to 85 over the same time, so
        // the two methods are inverses under the ISO integrator.
        double energy = CalcHelper.ConvertTWAToEnergy(85, 1, 28800, iso);
        Assert.Equal(85f, CalcHelper.Calc_TWAFromEnergy(new[] { energy }, new[] { 28800.0 }, iso), 3);
        // Dose scales with time: 85 dB at the 85 dB criterion gives 100 % over 8 h and 50 % over
        // 14400 s (4 h).
        Assert.Equal(100f, CalcHelper.GetDoseFromLavg(85, 28800, iso), 3);
        Assert.Equal(50f, CalcHelper.GetDoseFromLavg(85, 14400, iso), 3);
        Assert.Equal(50f, CalcHelper.GetDoseFromLavg(85, 28800, Integrator.OSHA_PEL), 3); // 85 is 5 dB under 90 at Q5
        // Exposure level adds 10 log10 of the duration: 80 + 10 log10(100) = 100.
        Assert.Equal(100f, CalcHelper.GetLeFromLeq(80, 100), 4);
        // The daily level normalises to 8 h: 83.0103 + 10 log10(14400 / 28800) = 83.0103 - 3.0103
        // = 80.
        Assert.Equal(80f, CalcHelper.GetLexFromLeq(83.0103f, 14400, iso), 3);

        // OSHA HC is written to its parameter string and parsed back. The exchange rate,
        // weighting, threshold and criterion must survive the trip.
        var osha = Integrator.FromDBParamData(Integrator.OSHA_HC.ToDBParamData());
        Assert.Equal("N=OSHA HC,ER=Q5,T=80,TW=Slow,CT=28800,CL=90,FW=A", Integrator.OSHA_HC.ToDBParamData());
        Assert.True(osha.exchangeRate == ExchangeRate.Q5 && osha.timeWeighting == TimeWeighting.Slow && osha.threshold == 80 && osha.criterionLevel == 90);

        // 6+6-bit level codes: 54.4 dB, overload flag, the clock sentinel
        Assert.Equal(54.4f, Converter.LeqToNumber(0x0A, 0x04));
        // These are the codes of 54.4 with bit 0x20 set in the first byte, and the result is the
        // level plus 1000.
        Assert.Equal(1054.4f, Converter.LeqToNumber(0x2A, 0x04));
        Assert.Equal(194.7f, Converter.LeqToNumber(0x1F, 0x3F));
        // The same two bytes, passed as the string that BytesToString makes of them, decode to the
        // same level.
        Assert.Equal(54.4f, Converter.LeqToNumber(Converter.BytesToString(new byte[] { 0x0A, 0x04 })));

        // Equal durations average on energy: 10 log10((10^6 + 10^7) / 2) = 10 log10(5.5 × 10^6) ≈
        // 67.40.
        Assert.Equal(67.40f, Converter.CombineLeq(new[] { Tuple.Create(60f, 1f), Tuple.Create(70f, 1f) }), 2);
        Assert.Equal(70f, Converter.CombineLeq(new[] { Tuple.Create(70f, 1f), Tuple.Create(0f, 1f) }), 2); // 0 is empty
        // Q5 averages on base 2: 80 and 90 give 5 log2((2^16 + 2^18) / 2)
        Assert.Equal(86.61f, Converter.CombineLeq(new[] { Tuple.Create(80f, 1f), Tuple.Create(90f, 1f) }, Integrator.OSHA_PEL), 2);
        // The readings are combined in groups of two. 60 and 70 give 67.40 as above, and the lone
        // 50 left over stays 50.
        Assert.Equal(new[] { 67.40f, 50f }, Converter.RecalculateLeq(new List<float> { 60, 70, 50 }, 2, 0, 3, true).Select(x => (float)Math.Round(x, 2)));
        // Lden: 12 h day, 4 h evening +5, 8 h night +10 all at 60 dB
        Assert.Equal(66.40f, Converter.Lden(60, 60, 60, 12, 8, 4), 2);
    }

    [Fact]
    public void OctaveHistoriesDecodeByBandWithTheirWeighting()
    {
        // In the third-octave table the 1 kHz band sits at index 22 and stores under the name
        // "1k".
        var bands = OctaveHelper.GetThirdOctaveBands();
        int khz = OctaveHelper.GetBandIndex(b => b.FullName3 == "1kHz3", bands);
        Assert.Equal((22, "1k"), (khz, bands[khz].StorageName));
        // These are the standard weighting corrections: A at the 63 Hz octave is -26.2 dB, and C
        // at the 63 Hz third octave is -0.8 dB.
        Assert.Equal(-26.2, OctaveHelper.GetWeightingOffset(FrequencyWeighting.A, OctaveHelper.GetBand(b => b.FullName == "63Hz", OctaveHelper.GetOctaveBands())));
        Assert.Equal(-0.8, OctaveHelper.GetWeightingOffset(FrequencyWeighting.C, bands[OctaveHelper.GetBandIndex(b => b.FullName3 == "63Hz3", bands)]));

        // two records of ten octave bands, as the instrument's file holds them (floats) or packed
        float[] record = Enumerable.Range(0, 20).Select(i => 40f + i).ToArray();
        // The levels 40 to 59 as raw floats form two ten-band records, so band 5 of each record is
        // 45 and 55.
        byte[] floats = record.SelectMany(BitConverter.GetBytes).ToArray();
        Assert.Equal(new[] { 45f, 55f }, SolvoZo.Betta.GFData.OctaveStream.ReadLevels(5, floats, null));
        // Each level is packed as a ushort of dB × 100. ReadLevels then returns one list per band,
        // ten in all, and band 9 holds 49 and 59 from the two records.
        byte[] packed = record.SelectMany(x => BitConverter.GetBytes((ushort)(x * 100))).ToArray();
        var all = OctaveTHHelper.ReadLevels(packed, "ushort*100");
        Assert.Equal(10, all.Count);
        Assert.Equal(new[] { 49f, 59f }, all[9]);
    }

    [Fact]
    public void FftFindsTheToneFrequency()
    {
        var fft = new FFT { SamplingRate = 8000, WindowType = SolvoZo.Betta.Audio.WindowType.Hann };
        // A 1000 Hz sine of amplitude 10000, sampled 1000 times at 8000 samples per second.
        fft.Data = Enumerable.Range(0, 1000).Select(i => (int)(10000 * Math.Sin(2 * Math.PI * 1000 * i / 8000.0))).ToArray();
        double[] spectrum = fft.GetMagnitudeSpectrum();
        int peak = Array.IndexOf(spectrum, spectrum.Max());
        // The 1000 samples are held in a 1024-point block. Bins are then 8000 / 1024 = 7.8125 Hz
        // apart, so 1000 Hz falls exactly on bin 128 and the peak reads 1000.
        Assert.Equal(1024, fft.BlockSize);
        Assert.Equal(1000, fft.FreqScale[peak], 0);
    }

    [Fact]
    public void FormStateSurvivesSaveAndLoad()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        // Stores are named and kept in the given folder. The "Other" store saved into the same
        // folder must not disturb this one.
        var store = new FormStateStore("SafeEar", dir);
        store.State["Window Width"] = "800";
        // A key and value holding <, > and & check that such characters survive saving.
        store.State["Last<File>"] = "a&b.leq";
        store.Save();
        new FormStateStore("Other", dir) { State = { ["x"] = "1" } }.Save();

        var loaded = new FormStateStore("SafeEar", dir);
        // A new store with the same name must load an equal dictionary.
        loaded.Load();
        Assert.Equal(store.State, loaded.State);
    }

    [Fact]
    public void LivePacketsRoundTrip()
    {
        var register = new LiveRegisterPacket { Instrument = 42, Type = LiveRegisterPacket.RegistrationType.Storage };
        var unregister = new LiveUnregisterPacket { Instrument = 43, Type = LiveRegisterPacket.RegistrationType.Alarm };
        var status = new LiveStatusPacket { Instrument = 7, Status = "Measuring" };
        var storage = new LiveStoragePacket { Progress = 62.5f, Status = "Storing measurements" };
        foreach (LivePacket packet in new LivePacket[] { register, unregister, status, storage })
        {
            // Each packet kind must encode to exactly its declared Size, decode from a byte queue
            // into its own type, and re-encode to the same bytes.
            byte[] bytes = packet.Encode();
            Assert.Equal(packet.Size, bytes.Length);
            LivePacket decoded = packet.Decode(new Queue<byte>(bytes));
            Assert.Equal(packet.GetType(), decoded.GetType());
            Assert.Equal(bytes, decoded.Encode());
        }
        Assert.Equal("Storing measurements", ((LiveStoragePacket)storage.Decode(new Queue<byte>(storage.Encode()))).Status);
        // Decoding a status packet's bytes as a register packet throws, so the packet kind is
        // checked while decoding.
        Assert.Throws<FormatException>(() => register.Decode(new Queue<byte>(status.Encode())));

        // a status of 150 two-byte characters is cut to fit the 200-byte field
        var accented = new LiveStatusPacket { Instrument = 1, Status = new string('é', 150) };
        // 150 'é' take 300 bytes as UTF-8. Cut to the 200-byte field, 100 whole characters remain.
        Assert.Equal(new string('é', 100), ((LiveStatusPacket)accented.Decode(new Queue<byte>(accented.Encode()))).Status);
    }
}
