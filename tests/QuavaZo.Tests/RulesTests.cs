/*
 * Checks pure helpers: ModelMatcher's type and airline keys with their fallbacks, FsdClient's
 * pitch-bank-heading packing and frequency conversion, and how AtcRow and TrafficRow keep and
 * format data.
 */
using QuavaZo.Fsd;
using QuavaZo.Traffic;

namespace QuavaZo.Tests;

public class RulesTests
{
    /// <summary>
    /// An airline needs three letters and then a digit in the fourth character. The type is
    /// upper-cased, and an empty type or one outside 2–4 characters becomes A320. The key is
    /// "type.airline", or just the type when there is no airline.
    /// </summary>
    [Theory]
    [InlineData("DLH123", "b738", "B738", "DLH", "B738.DLH")]
    [InlineData("N123AB", "C172", "C172", "", "C172")]      // no airline prefix: type only
    [InlineData("DLHX12", "A321", "A321", "", "A321")]      // fourth char not a digit
    [InlineData("AB1", "H60", "H60", "", "H60")]            // too short for an airline
    [InlineData("RYR1", "", "A320", "RYR", "A320.RYR")]     // no type: default
    [InlineData("RYR1", "B77W/L", "A320", "RYR", "A320.RYR")] // not a 2-4 char designator
    public void ModelMatcherKeysAndFallbacks(string cs, string type, string t, string airline, string key) =>
        Assert.Equal(new ModelMatch(t, airline, key), ModelMatcher.Match(cs, type));

    [Fact]
    public void PbhAndFrequencyEncoding()
    {
        // At 1024 units per 360°, heading 90 gives 256, stored from bit 2. Pitch -0.36 gives
        // -1.024, which rounds to -1, and as a 10-bit field that is 0x3FF from bit 22.
        Assert.Equal((0x3FFL << 22) | (256L << 2), FsdClient.EncodePbh(-0.36, 0, 90)); // -1 unit wraps
        // 118.27499 rounds to 118.275 rather than truncating. Dropping the leading 1 and the dot
        // gives 18275.
        Assert.Equal(18275, FsdClient.FreqToFsd("118.27499"));
        Assert.Throws<FormatException>(() => FsdClient.FreqToFsd("—"));
    }

    [Fact]
    public void AtcRowKeepsItsLastFrequency()
    {
        var row = new AtcRow(new AtcInfo { Callsign = "UUEE_TWR", Frequency = "18300" });
        // An update without a frequency keeps the stored one. The facility comes out as the
        // callsign's TWR suffix.
        row.Update(new AtcInfo { Callsign = "UUEE_TWR" });   // #AA login: no frequency
        Assert.Equal("18300", row.Frequency);
        Assert.Equal("TWR", row.Facility);
    }

    /// <summary>
    /// 4500 ft shows as FL045 in hundreds of feet with three digits. Zero altitude shows a dash.
    /// </summary>
    [Theory]
    [InlineData(4500, "FL045 · 450 kt")]
    [InlineData(0, "— · 450 kt")]
    public void TrafficRowShowsFlightLevel(int alt, string info) =>
        Assert.Equal(info, new TrafficRow(new PilotInfo { Callsign = "AFL1", AltitudeFt = alt, GroundSpeed = 450 }).Info);
}
