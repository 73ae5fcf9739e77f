// Stand-in for NAudio.Wasapi's MediaFoundationReader, which needs Windows Media Foundation.
// Compiled only when not building on Windows. It reads WAV input through NAudio's own
// WaveFileReader, so duration, format and samples come from the real file.
namespace NAudio.Wave
{
    public class MediaFoundationReader : WaveFileReader
    {
        public MediaFoundationReader(string file) : base(file)
        {
        }
    }
}
