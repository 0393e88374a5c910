/*
 * Checks small model helpers: which session kinds count as calls, when two host status records
 * compare equal, how codec picker text is parsed and described, and which client ids make up the
 * auth audiences.
 */
using ValvaRen.Core.Models;

namespace ValvaRen.Core.Tests;

public class ModelsTests
{
    [Fact]
    public void Voice_and_video_are_calls_assistance_is_not()
    {
        Assert.True(SessionKinds.IsCall(SessionKinds.Voice));
        Assert.True(SessionKinds.IsCall(SessionKinds.Video));
        Assert.False(SessionKinds.IsCall(SessionKinds.Assistance));
    }

    [Fact]
    public void Host_status_is_the_same_only_when_all_four_flags_match()
    {
        // Builds the baseline, with AdminWindowBlocked and RestartingElevated true and the other
        // two flags false, and inverts only the flag at index flipped. For example, Status(1) has
        // AdminWindowBlocked false, and the default -1 inverts nothing.
        static HostStatusInfo Status(int flipped = -1) => new()
        {
            SecureDesktop = flipped == 0,
            AdminWindowBlocked = flipped != 1,
            HostElevated = flipped == 2,
            RestartingElevated = flipped != 3,
        };
        var status = Status();

        // ReconnectId differs from the baseline's and SameAs is still true, so only the four flags
        // take part in the comparison.
        Assert.True(status.SameAs(new HostStatusInfo
        {
            AdminWindowBlocked = true, RestartingElevated = true, ReconnectId = "other",
        }));
        Assert.False(status.SameAs(null));
        for (var flag = 0; flag < 4; flag++)
            Assert.False(status.SameAs(Status(flag)));
    }

    [Fact]
    public void Video_codec_parses_picker_values_and_describes_itself()
    {
        // Parse trims, ignores case and accepts the alias HEVC for H265 and gpu for H264Gpu.
        // Unknown text such as mpeg2, or null, falls back to H264.
        Assert.Equal(VideoCodec.H265, VideoCodecExtensions.Parse(" HEVC "));
        Assert.Equal(VideoCodec.H264Gpu, VideoCodecExtensions.Parse("gpu"));
        Assert.Equal(VideoCodec.AV1, VideoCodecExtensions.Parse("Av1"));
        Assert.Equal(VideoCodec.Jpeg, VideoCodecExtensions.Parse("jpeg"));
        Assert.Equal(VideoCodec.H264, VideoCodecExtensions.Parse("mpeg2"));
        Assert.Equal(VideoCodec.H264, VideoCodecExtensions.Parse(null));

        Assert.Equal("H.264 GPU", VideoCodec.H264Gpu.DisplayName());
        Assert.Equal("JPEG", VideoCodec.Jpeg.DisplayName());
        // Bitstream maps the GPU variant to the plain H264 stream it produces, and leaves other
        // codecs such as VP9 as they are.
        Assert.Equal(VideoCodec.H264, VideoCodec.H264Gpu.Bitstream());
        Assert.Equal(VideoCodec.VP9, VideoCodec.VP9.Bitstream());
        Assert.False(VideoCodec.Jpeg.IsVideoStream());
        Assert.True(VideoCodec.H265.IsVideoStream());
    }

    [Fact]
    public void Audiences_are_the_client_ids_that_are_not_blank()
    {
        // Blank ids, including whitespace-only ones, are skipped. The remaining ids keep the order
        // web, then desktop.
        var config = new AuthConfig { WebClientId = "web-id", DesktopClientId = "  " };
        Assert.Equal(new[] { "web-id" }, config.Audiences);

        config.DesktopClientId = "desktop-id";
        Assert.Equal(new[] { "web-id", "desktop-id" }, config.Audiences);
    }
}
