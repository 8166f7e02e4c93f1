using EvvaDor;
using Xunit;

namespace EvvaDor.Tests;

/// <summary>Las reglas de Station y AppConfig en las que se apoyan el motor y la lista de radios.</summary>
public class StationTests
{
    [Theory]
    [InlineData(0.04, "off", "")]
    [InlineData(-3, "OFF", "volume=-3.0dB")]
    [InlineData(0, "normalize", "dynaudnorm=f=150:g=15:p=0.9:m=10")]
    [InlineData(2.5, "compress", "volume=2.5dB,highpass=f=30,acompressor=threshold=-22dB:ratio=4:attack=5:release=120:makeup=4,alimiter=level_in=1:limit=0.95")]
    public void AudioFilter_suma_ganancia_y_procesador(double db, string proceso, string filtro)
    {
        Assert.Equal(filtro, new Station { GainDb = db, AudioProcessing = proceso }.AudioFilter());
    }

    [Fact]
    public void StatusLine_ordena_los_estados()
    {
        var st = new Station { ProtocolType = "SHOUTCAST", Bitrate = 96 };
        Assert.Equal("Shoutcast v2 · 96k", st.StatusLine);
        st.IsLive = true; st.IsSilent = true;
        Assert.Equal("● SIN AUDIO · al aire", st.StatusLine);
        st.IsReconnecting = true;
        Assert.Equal("● RECONECTANDO…", st.StatusLine);

        var rx = new Station { StationMode = "DECODER", ProtocolType = "UDP", IsLive = true, IsReconnecting = true };
        Assert.Equal("● RECONECTANDO…", rx.StatusLine);
        rx.RxSonando = "🌐 respaldo";
        Assert.Equal("● LISTA · 🌐 respaldo", rx.StatusLine);
        Assert.Equal("■", rx.ToggleLabel);
    }

    [Fact]
    public void Puertos_caen_en_los_del_protocolo()
    {
        var st = new Station { ProtocolType = "SHOUTCAST_V1" };
        Assert.Equal((8000, 8000), (st.EffectivePort(), st.EffectiveSourcePort()));
        st.ServerPort = 9000; st.ShoutSourcePort = 9001;
        Assert.Equal((9000, 9001), (st.EffectivePort(), st.EffectiveSourcePort()));
    }

    [Fact]
    public void Active_repara_un_id_viejo_y_una_lista_vacia()
    {
        var cfg = new AppConfig();
        Assert.Equal("Radio Principal", cfg.Active.Name);
        Assert.Equal(cfg.Stations[0].Id, cfg.ActiveStationId);

        var otra = new Station();
        cfg.Stations.Add(otra);
        cfg.ActiveStationId = otra.Id;
        Assert.Same(otra, cfg.Active);
        cfg.ActiveStationId = "borrada";
        Assert.Same(cfg.Stations[0], cfg.Active);
    }
}
