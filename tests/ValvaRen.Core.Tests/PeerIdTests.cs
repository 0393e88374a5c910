/*
 * Generated ids are nine digits, displayed in three groups of three. Normalize keeps only the
 * digits of typed input, and input too short to group is displayed unchanged.
 */
namespace ValvaRen.Core.Tests;

public class PeerIdTests
{
    [Fact]
    public void Generated_id_has_nine_digits_and_survives_display_and_normalize()
    {
        var id = PeerId.Generate();

        Assert.Matches("^[0-9]{9}$", id);
        Assert.Equal($"{id[..3]} {id[3..6]} {id[6..]}", PeerId.FormatForDisplay(id));
        Assert.Equal(id, PeerId.Normalize(PeerId.FormatForDisplay(id)));
    }

    [Fact]
    public void Short_input_is_displayed_as_is_and_typed_input_keeps_only_digits()
    {
        Assert.Equal("12345", PeerId.FormatForDisplay("12345"));
        Assert.Equal("", PeerId.FormatForDisplay(""));
        Assert.Equal("123456789", PeerId.Normalize(" 123-456 789\t"));
    }
}
