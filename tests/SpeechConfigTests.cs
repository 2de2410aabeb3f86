/*
 * Tests engine lookup and the JSON settings that Function_API.Config keeps in SpeechConfig.json
 * beside the test assembly. Config holds static state: Read loads the file, SetTTSConfig stores an
 * engine's values under its ToString name, Write saves them, and GetTTSConfig copies stored values
 * back into an engine. Each config test deletes the file in finally, so the next test starts with
 * none.
 */
using System.Reflection;
using MireRia.API_Speech;
using Newtonsoft.Json.Linq;

namespace RenlaBex.Tests;

public class SpeechConfigTests
{
    private static readonly string ConfigPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SpeechConfig.json");

    /// <summary>
    /// Defaults of 50 and an empty voice let a test see which values the config overwrote. ToString
    /// gives "TestTTS", the key its values are stored under.
    /// </summary>
    private sealed class Engine : ITTS
    {
        public uint Speed { get; set; } = 50;
        public uint Volume { get; set; } = 50;
        public uint Pitch { get; set; } = 50;
        public string Voice { get; set; } = "";
        public string[] GetVoices() => [Voice];
        public bool Speak(string text, bool mode = true) => true;
        public bool Stop() => true;
        public void Close() { }
        public States GetState() => States.Idle;
        public override string ToString() => "TestTTS";
    }

    [Fact]
    public void GetSpeechGivesNullForAnUnknownIdAndTheEngineForAKnownOne()
    {
        // An unknown id gives null rather than throwing, while the known id gives a MicrosoftTTS
        // with at least one voice.
        Assert.Null(Function_API.GetSpeech("NoSuchEngine"));
        var engine = Assert.IsType<MicrosoftTTS>(Function_API.GetSpeech("微软MicrosoftTTS"));
        Assert.NotEmpty(engine.GetVoices());
        engine.Close();
    }

    [Fact]
    public void ConfigRoundTripCarriesAnEnginesValuesBackIntoIt()
    {
        try
        {
            File.Delete(ConfigPath);
            Function_API.Config.Read();
            // With no file, Read leaves DefaultEngine null.
            Assert.Null(Function_API.Config.Con.DefaultEngine);
            Function_API.Config.SetTTSConfig(new Engine { Speed = 70, Volume = 30, Pitch = 10, Voice = "Li-Li" });
            Function_API.Config.Write();

            Function_API.Config.Read();
            var engine = new Engine();
            Function_API.Config.GetTTSConfig(engine);
            Assert.Equal((70u, 30u, 10u, "Li-Li"), (engine.Speed, engine.Volume, engine.Pitch, engine.Voice));
            // An engine with nothing saved keeps its own values.
            File.WriteAllText(ConfigPath, "{\"TTSInfos\":{\"TestTTS\":{\"Speed\":20}}}");
            Function_API.Config.Read();
            engine = new Engine { Voice = "own" };
            Function_API.Config.GetTTSConfig(engine);
            Assert.Equal((20u, 50u, "own"), (engine.Speed, engine.Volume, engine.Voice));
        }
        finally
        {
            File.Delete(ConfigPath);
        }
    }

    [Fact]
    public void ConfigWriteKeepsKeysItDoesNotKnowIncludingOnesWrittenAfterRead()
    {
        try
        {
            File.WriteAllText(ConfigPath, "{\"DefaultEngine\":\"VVTTS\",\"TTSInfos\":{\"VVTTS\":{\"Speed\":70,\"Name\":\"voice\"},\"TestTTS\":{\"Name\":\"old\",\"Extra\":1}},\"Other\":42}");
            Function_API.Config.Read();
            Assert.Equal("VVTTS", Function_API.Config.Con.DefaultEngine);
            var config = JObject.Parse(File.ReadAllText(ConfigPath));
            // SpeechEnabled is written to disk after Read, so Write must merge into the file as it
            // is when writing, not into what Read saw.
            config["SpeechEnabled"] = false;
            File.WriteAllText(ConfigPath, config.ToString());

            Function_API.Config.SetTTSConfig(new Engine { Voice = "new" });
            Function_API.Config.Write();

            var written = JObject.Parse(File.ReadAllText(ConfigPath));
            Assert.Equal("VVTTS", (string?)written["DefaultEngine"]);
            Assert.Equal(42, (int)written["Other"]!);
            Assert.False((bool)written["SpeechEnabled"]!);
            // Another engine's entry is left as it was.
            Assert.Equal(70, (int)written["TTSInfos"]!["VVTTS"]!["Speed"]!);
            Assert.Equal("new", (string?)written["TTSInfos"]!["TestTTS"]!["Name"]);
            // Name is replaced while the unknown Extra key in the same entry is kept.
            Assert.Equal(1, (int)written["TTSInfos"]!["TestTTS"]!["Extra"]!);
        }
        finally
        {
            File.Delete(ConfigPath);
        }
    }
}
