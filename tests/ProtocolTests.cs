using EvvaDor;
using Xunit;

namespace EvvaDor.Tests;

/// <summary>Cada protocolo a través de Station, como lo llena la ventana.</summary>
public class ProtocolTests
{
    private static Station St(string tipo, Action<Station>? ajuste = null)
    {
        var st = new Station { ProtocolType = tipo, ServerHost = "radio.test" };
        ajuste?.Invoke(st);
        return st;
    }

    [Theory]
    [InlineData("SHOUTCAST", "SHOUTCAST_V2")]
    [InlineData("icecast", "ICECAST")]
    [InlineData("rentatec_srt", "RENTATEC_SRT")]
    [InlineData("", "RTMP")]
    [InlineData("OTRO", "RTMP")]
    public void Get_busca_sin_mayusculas_y_cae_en_rtmp(string tipo, string esperado)
    {
        Assert.Equal(esperado, StreamProtocol.Get(tipo).Id);
        Assert.Same(StreamProtocol.Get(esperado), StreamProtocol.Get(tipo));
    }

    [Fact]
    public void Rtmp_lleva_la_clave_con_su_ruta_y_la_enmascara()
    {
        var st = St("RTMP", s => s.StreamKey = "live/mikey");
        Assert.Equal("rtmp://radio.test:1935/live/mikey", st.GetConstructedUrl());
        Assert.DoesNotContain("mikey", st.GetDisplayUrl());
        Assert.Equal("-f flv", st.GetMuxerArgs("AAC"));
    }

    [Fact]
    public void Srt_caller_y_listener_con_sus_opciones()
    {
        var st = St("SRT", s =>
        {
            s.ServerPort = 9000; s.SrtLatency = 800; s.SrtPassphrase = "clave secreta1";
            s.SrtPbKeyLen = 16; s.SrtStreamId = " #!::r=a b"; s.SrtCustomParams = "&maxbw=0";
        });
        Assert.Equal("srt://radio.test:9000?mode=caller&latency=800000&passphrase=clave secreta1&pbkeylen=16"
                     + "&streamid=#!::r=a b&maxbw=0", st.GetConstructedUrl());
        Assert.DoesNotContain("secreta1", st.GetDisplayUrl());

        st.SrtMode = "listener"; st.ServerHost = ""; st.SrtPassphrase = ""; st.SrtPbKeyLen = 0; st.SrtStreamId = ""; st.SrtCustomParams = "";
        Assert.Equal("srt://0.0.0.0:9000?mode=listener&latency=800000", st.GetConstructedUrl());
        Assert.Equal("srt://0.0.0.0:9000?mode=listener&latency=800000", st.GetReceiveUrl());
        st.SrtMode = "caller"; st.ServerHost = "emisor.test";
        Assert.Equal("srt://emisor.test:9000?mode=caller&latency=800000", st.GetReceiveUrl());
    }

    [Fact]
    public void Udp_manda_al_host_y_recibe_en_todas_las_interfaces()
    {
        var st = St("UDP");
        Assert.Equal("udp://radio.test:1234?pkt_size=1316", st.GetConstructedUrl());
        Assert.Equal("udp://0.0.0.0:1234", st.GetReceiveUrl());
        Assert.Equal("-f mpegts", st.GetMuxerArgs("mp3"));
    }

    [Fact]
    public void Icecast_con_usuario_y_montaje_por_omision()
    {
        var st = St("ICECAST", s => { s.Username = " "; s.Password = "p@w/"; s.Mount = ""; });
        Assert.Equal("icecast://source:p%40w%2F@radio.test:8000/stream", st.GetConstructedUrl());
        Assert.Equal("icecast://source:••••@radio.test:8000/stream", st.GetDisplayUrl());
        st.Mount = "//radio";
        Assert.EndsWith(":8000/radio", st.GetConstructedUrl());
        Assert.Equal("-f mp3 -content_type audio/mpeg", st.GetMuxerArgs("mp3"));
        Assert.Equal("-f ogg -content_type audio/ogg", st.GetMuxerArgs("opus"));
        Assert.Equal("-f adts -content_type audio/aac", st.GetMuxerArgs("aac"));
        Assert.Contains("opus", st.Provider.Codecs);
        Assert.DoesNotContain("opus", St("RTMP").Provider.Codecs);
    }

    [Fact]
    public void Shoutcast_muestra_la_url_y_arma_el_destino_del_puente()
    {
        var v1 = St("SHOUTCAST_V1", s => { s.Password = "pw"; s.Name = "Radio"; s.Bitrate = 96; });
        Assert.Equal("shoutcast://radio.test:8000", v1.GetDisplayUrl());
        var t1 = v1.Provider.BuildBridgeTarget(v1, "mp3")!;
        Assert.Equal(("radio.test", 8000, false, "pw", false, "audio/mpeg", 96, "Radio"),
                     (t1.Host, t1.SourcePort, t1.ExplicitSourcePort, t1.Password, t1.V2, t1.ContentType, t1.Bitrate, t1.Name));

        var v2 = St("SHOUTCAST", s => { s.Password = "pw"; s.Sid = "3"; s.ServerPort = 8010; s.ShoutSourcePort = 8011; });
        Assert.Equal("shoutcast://radio.test:8010  (SID 3)", v2.GetDisplayUrl());
        var t2 = v2.Provider.BuildBridgeTarget(v2, "aac")!;
        Assert.Equal((8011, true, "3", true, "audio/aacp"), (t2.SourcePort, t2.ExplicitSourcePort, t2.Sid, t2.V2, t2.ContentType));
        Assert.Equal("-f adts", v2.GetMuxerArgs("aac"));
        Assert.True(v2.Provider.UsesTcpBridge);
    }

    [Theory]
    [InlineData("RENTATEC_RTMP", "r=live/miradio,u=abc123", "", "rtmp://stream.radiohost.example:1936/miradio?user=abc123")]
    [InlineData("RENTATEC_RTMP", "miradio", "abc123", "rtmp://stream.radiohost.example:1936/miradio?user=abc123")]
    [InlineData("RENTATEC_SRT", "r=live/miradio,u=abc123", "", "srt://stream.radiohost.example:10080?mode=caller&latency=1000000&streamid=#!::r=live/miradio,m=publish,u=abc123")]
    [InlineData("RENTATEC_SRT", "live/miradio/", "abc123", "srt://stream.radiohost.example:10080?mode=caller&latency=1000000&streamid=#!::r=live/miradio,m=publish,u=abc123")]
    public void Rentatec_con_token_pegado_o_clave_aparte(string tipo, string token, string clave, string url)
    {
        var st = St(tipo, s => { s.StreamKey = token; s.RentatecKey = clave; });
        Assert.Equal(url, st.GetConstructedUrl());
        Assert.DoesNotContain("abc123", st.GetDisplayUrl());
        Assert.Contains("miradio", st.GetDisplayUrl());
    }

    [Fact]
    public void Rentatec_srt_recibe_con_el_usuario_solo()
    {
        var st = St("RENTATEC_SRT", s => s.StreamKey = "miradio");
        Assert.Equal("srt://stream.radiohost.example:10080?mode=caller&latency=1000000&streamid=#!::r=live/miradio,m=request",
                     st.GetReceiveUrl());
    }

    [Theory]
    [InlineData("RTMP", "ServerHost", "Falta el servidor (host) RTMP.")]
    [InlineData("RTMP", "StreamKey", "Falta la clave de transmisión (stream key).")]
    [InlineData("SRT", "ServerHost", "Falta el servidor (host) SRT.")]
    [InlineData("UDP", "ServerHost", "Falta la IP destino (UDP).")]
    [InlineData("ICECAST", "Password", "Falta la contraseña de Icecast.")]
    [InlineData("SHOUTCAST_V1", "Password", "Falta la contraseña de Shoutcast.")]
    [InlineData("SHOUTCAST_V2", "Sid", "Falta el SID (Stream ID) de Shoutcast v2.")]
    [InlineData("RENTATEC_RTMP", "StreamKey", "Falta el Token de RENTATEC.")]
    [InlineData("RENTATEC_SRT", "StreamKey", "Falta el Token de RENTATEC.")]
    [InlineData("RENTATEC_SRT", "RentatecKey", "Falta la clave de RENTATEC (pega el token completo o escribe la clave aparte).")]
    public void Validate_pide_el_campo_que_falta(string tipo, string campo, string mensaje)
    {
        var st = St(tipo, s => { s.StreamKey = "miradio"; s.RentatecKey = "k"; s.Password = "pw"; s.Sid = "1"; });
        Assert.Null(st.ValidateForBroadcast());
        typeof(Station).GetProperty(campo)!.SetValue(st, "");
        Assert.Equal(mensaje, st.ValidateForBroadcast());
    }

    [Fact]
    public void Srt_listener_sale_sin_host()
    {
        Assert.Null(St("SRT", s => { s.SrtMode = "listener"; s.ServerHost = ""; }).ValidateForBroadcast());
    }

    [Fact]
    public void Metadatos_arman_la_url_de_cada_servidor()
    {
        var ice = St("ICECAST", s => { s.Username = "admin"; s.Password = "pw"; s.Mount = "live"; });
        var (url, user, pass) = ice.Provider.BuildMetadataPush(ice, "A & B")!.Value;
        Assert.Equal(("http://radio.test:8000/admin/metadata?mount=/live&mode=updinfo&song=A%20%26%20B", "admin", "pw"), (url, user, pass));

        var v1 = St("SHOUTCAST_V1", s => s.Password = "p&w");
        Assert.Equal(("http://radio.test:8000/admin.cgi?pass=p%26w&mode=updinfo&song=X", null, null),
                     v1.Provider.BuildMetadataPush(v1, "X")!.Value);
        var v2 = St("SHOUTCAST_V2", s => { s.Password = "pw"; s.Sid = " "; });
        Assert.Equal("http://radio.test:8000/admin.cgi?sid=1&pass=pw&mode=updinfo&song=X", v2.Provider.BuildMetadataPush(v2, "X")!.Value.url);

        Assert.Null(St("RTMP").Provider.BuildMetadataPush(St("RTMP"), "X"));
        Assert.Equal(MetaMode.RentatecApi, St("RENTATEC_SRT").Provider.Metadata);
    }

    [Theory]
    [InlineData("RTMP", "caller", "x", "El modo RECEPTOR solo soporta SRT, RENTATEC SRT o UDP. Cambia el protocolo.")]
    [InlineData("RENTATEC_SRT", "caller", "", "Escribe el USUARIO de la radio que quieres recibir (el mismo de tu panel).")]
    [InlineData("SRT", "caller", "", "Falta la IP/host del EMISOR (modo Caller). O usa Listener para esperar la conexión.")]
    [InlineData("SRT", "listener", "", null)]
    [InlineData("UDP", "caller", "", null)]
    [InlineData("rentatec_srt", "caller", "miradio", null)]
    public void ValidateForReceive_segun_protocolo(string tipo, string modo, string clave, string? mensaje)
    {
        var st = St(tipo, s => { s.SrtMode = modo; s.StreamKey = clave; s.ServerHost = ""; });
        Assert.Equal(mensaje, st.ValidateForReceive());
    }
}
