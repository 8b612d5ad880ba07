using System.Speech.Synthesis;

namespace print_helper.util;

/// <summary>
/// Speaks messages with System.Speech on Windows; elsewhere there is no speech, and the text is
/// only logged.
/// </summary>
public static class TTSHelper
{
    private static SpeechSynthesizer synthesizer;

    public static void Speek(string text)
    {
        if (OperatingSystem.IsWindows())
        {
            Speak(text);
        }
        else
        {
            Logger.Log(text);
        }
    }

    /// <summary>
    /// Queued on one synthesizer, so messages are spoken one after another without blocking the
    /// caller.
    /// </summary>
    private static void Speak(string text)
    {
        try
        {
            synthesizer ??= new SpeechSynthesizer();
            synthesizer.SetOutputToDefaultAudioDevice();
            synthesizer.SpeakAsync(text);
        }
        catch (Exception e)
        {
            Logger.Log("语音播报失败：" + e.Message);
        }
    }
}
