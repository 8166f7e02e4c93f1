using EvvaDor;
using Xunit;

namespace EvvaDor.Tests;

public class ProtocolTests
{
    [Fact]
    public void Rtmp_url_lleva_la_clave_tal_cual()
    {
        var st = new Station { ProtocolType = "RTMP", ServerHost = "a.example", StreamKey = "live/k" };
        Assert.Equal("rtmp://a.example:1935/live/k", st.GetConstructedUrl());
    }
}
