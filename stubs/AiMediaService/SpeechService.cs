// Stand-in for the speech service AiMediaService.exe (not here): serves Whisper.AudioStream on
// 127.0.0.1. The first chunk carries language, model and alignment; the rest the WAV file. The
// words come from Debian's pocketsphinx (pocketsphinx_continuous, en-us model) with their start
// and end in seconds, framed by the progress markers the client reads.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Grpc.Core;
using Whisper;

namespace AiMediaService
{
    public class SpeechService : AudioStream.AudioStreamBase
    {
        /// <summary>The recognizer program (pocketsphinx_continuous on the PATH by default).</summary>
        public string Recognizer { get; set; } = "pocketsphinx_continuous";

        public override async Task StreamAudio(IAsyncStreamReader<AudioChunk> requestStream, IServerStreamWriter<StreamingWordsResponse> responseStream, ServerCallContext context)
        {
            AudioChunk settings = null;
            var audio = new MemoryStream();
            while (await requestStream.MoveNext())
            {
                settings = settings ?? requestStream.Current;
                requestStream.Current.Data.WriteTo(audio);
            }
            await Send(responseStream, "[_BEG_]");
            foreach (var (word, start, end) in Recognize(settings, audio.ToArray()))
                await Send(responseStream, word, start, end);
            await Send(responseStream, "[_END_]");
        }

        static Task Send(IServerStreamWriter<StreamingWordsResponse> stream, string word, double start = 0, double end = 0) =>
            stream.WriteAsync(new StreamingWordsResponse
            {
                Word = word,
                StartTime = start.ToString("0.000", CultureInfo.InvariantCulture),
                EndTime = end.ToString("0.000", CultureInfo.InvariantCulture)
            });

        /// <summary>The words with times, or the marker that says why there are none.</summary>
        public IEnumerable<(string, double, double)> Recognize(AudioChunk settings, byte[] wav)
        {
            var result = new List<(string, double, double)>();
            string language = settings?.Language ?? "auto";
            if (language != "auto" && !language.StartsWith("en", StringComparison.OrdinalIgnoreCase))
            {
                result.Add(("[_ERROR_]", 0, 0));
                return result;
            }
            if (wav.Length <= 44)
            {
                result.Add(("[_NO_AUDIO_]", 0, 0));
                return result;
            }
            if (wav.Length < 12 || Encoding.ASCII.GetString(wav, 0, 4) != "RIFF" || Encoding.ASCII.GetString(wav, 8, 4) != "WAVE")
            {
                result.Add(("[_ERROR_]", 0, 0));
                return result;
            }
            if (settings.WordAlignment)
                result.Add(("[_W2V2_MODEL_ERROR_]", 0, 0));
            result.Add(("[_PROGRESS|10|TRANSCRIBING_]", 0, 0));

            int rate = BitConverter.ToInt32(wav, 24);
            string path = Path.Combine(Path.GetTempPath(), "aimedia-" + Guid.NewGuid().ToString("N") + ".wav");
            try
            {
                File.WriteAllBytes(path, wav);
                var info = new ProcessStartInfo(Recognizer, $"-infile \"{path}\" -time yes -logfn /dev/null -samprate {rate}" + (rate > 16000 ? " -nfft 1024" : ""))
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                string output;
                int exitCode;
                using (var process = Process.Start(info))
                {
                    var error = process.StandardError.ReadToEndAsync();
                    output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    exitCode = process.ExitCode;
                }
                if (exitCode != 0)
                {
                    result.Add(("[_PROCESSING_ERROR_]", 0, 0));
                    return result;
                }
                foreach (string line in output.Split('\n'))
                {
                    // "word start end probability"; <s>, </s>, <sil> and [NOISE] are not words; "the(2)" is a variant of "the".
                    string[] parts = line.Trim().Split(' ');
                    if (parts.Length != 4 || parts[0].StartsWith("<") || parts[0].StartsWith("[") || parts[0].StartsWith("+")
                        || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double start)
                        || !double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double end))
                        continue;
                    int variant = parts[0].IndexOf('(');
                    result.Add((variant > 0 ? parts[0].Substring(0, variant) : parts[0], start, end));
                }
                result.Add(("[_PROGRESS|100|DONE_]", 0, 0));
            }
            catch (Exception)
            {
                result.Add(("[_PROCESSING_ERROR_]", 0, 0));
            }
            finally
            {
                File.Delete(path);
            }
            return result;
        }

        /// <summary>Starts the service on 127.0.0.1 at the port (0: a free one); the bound port is in the returned server's Ports.</summary>
        public static Server Start(int port, SpeechService service = null)
        {
            var server = new Server
            {
                Services = { AudioStream.BindService(service ?? new SpeechService()) },
                Ports = { new ServerPort("127.0.0.1", port, ServerCredentials.Insecure) }
            };
            server.Start();
            return server;
        }
    }
}
