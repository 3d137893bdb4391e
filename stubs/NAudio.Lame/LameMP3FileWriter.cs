// Stand-in for the NAudio.Lame package, which NuGet does not serve here: the one class the
// converter uses, written for this project. It encodes for real by calling the LAME library
// (libmp3lame.dll beside the exe on Windows, libmp3lame.so from libmp3lame-dev on Linux).
using System.IO;
using System.Runtime.InteropServices;
using NAudio.Wave;

namespace NAudio.Lame
{
    /// <summary>
    /// A write-only stream: 16-bit PCM or IEEE float audio written to it is encoded to an MP3 file
    /// at a constant bitrate in kbps.
    /// </summary>
    public class LameMP3FileWriter : Stream
    {
        private const string Lame = "libmp3lame";

        [DllImport(Lame)] private static extern IntPtr lame_init();
        [DllImport(Lame)] private static extern int lame_set_in_samplerate(IntPtr gfp, int rate);
        [DllImport(Lame)] private static extern int lame_set_num_channels(IntPtr gfp, int channels);
        [DllImport(Lame)] private static extern int lame_set_brate(IntPtr gfp, int kbps);
        [DllImport(Lame)] private static extern int lame_init_params(IntPtr gfp);
        [DllImport(Lame)] private static extern int lame_encode_buffer(IntPtr gfp, short[] left, short[] right, int samples, byte[] mp3, int size);
        [DllImport(Lame)] private static extern int lame_encode_buffer_interleaved(IntPtr gfp, short[] pcm, int samples, byte[] mp3, int size);
        [DllImport(Lame)] private static extern int lame_encode_buffer_ieee_float(IntPtr gfp, float[] left, float[] right, int samples, byte[] mp3, int size);
        [DllImport(Lame)] private static extern int lame_encode_buffer_interleaved_ieee_float(IntPtr gfp, float[] pcm, int samples, byte[] mp3, int size);
        [DllImport(Lame)] private static extern int lame_encode_flush(IntPtr gfp, byte[] mp3, int size);
        [DllImport(Lame)] private static extern int lame_close(IntPtr gfp);

        private readonly FileStream _output;
        private readonly WaveFormat _format;
        private readonly bool _isFloat;
        private IntPtr _lame;
        private byte[] _pending = Array.Empty<byte>();

        /// <summary>
        /// Only the file-name and int-bitrate constructor exists here. NAudio.Lame also has
        /// overloads that take an output Stream, a LAMEPreset or ID3 tag data.
        /// </summary>
        public LameMP3FileWriter(string outFileName, WaveFormat format, int bitRate)
        {
            _isFloat = format.Encoding == WaveFormatEncoding.IeeeFloat && format.BitsPerSample == 32;
            if (!_isFloat && (format.Encoding != WaveFormatEncoding.Pcm || format.BitsPerSample != 16))
                throw new ArgumentException("Only 16-bit PCM or 32-bit IEEE float input can be encoded.", nameof(format));
            if (format.Channels is < 1 or > 2)
                throw new ArgumentException("Only mono or stereo input can be encoded.", nameof(format));

            _format = format;
            _lame = lame_init();
            lame_set_in_samplerate(_lame, format.SampleRate);
            lame_set_num_channels(_lame, format.Channels);
            lame_set_brate(_lame, bitRate);
            if (lame_init_params(_lame) < 0)
            {
                lame_close(_lame);
                throw new ArgumentException("LAME refused the format or bitrate.");
            }
            _output = File.Create(outFileName);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            // Whole sample frames are encoded; a partial one waits for the next write.
            var data = _pending.Concat(buffer.Skip(offset).Take(count)).ToArray();
            int usable = data.Length - data.Length % _format.BlockAlign;
            _pending = data[usable..];
            int frames = usable / _format.BlockAlign;
            if (frames == 0) return;

            var mp3 = new byte[frames * 5 / 4 + 7200];
            int written;
            if (_isFloat)
            {
                var pcm = new float[usable / 4];
                Buffer.BlockCopy(data, 0, pcm, 0, usable);
                written = _format.Channels == 2
                    ? lame_encode_buffer_interleaved_ieee_float(_lame, pcm, frames, mp3, mp3.Length)
                    : lame_encode_buffer_ieee_float(_lame, pcm, pcm, frames, mp3, mp3.Length);
            }
            else
            {
                var pcm = new short[usable / 2];
                Buffer.BlockCopy(data, 0, pcm, 0, usable);
                written = _format.Channels == 2
                    ? lame_encode_buffer_interleaved(_lame, pcm, frames, mp3, mp3.Length)
                    : lame_encode_buffer(_lame, pcm, pcm, frames, mp3, mp3.Length);
            }
            if (written < 0) throw new IOException($"LAME encoding failed ({written}).");
            _output.Write(mp3, 0, written);
        }

        protected override void Dispose(bool disposing)
        {
            if (_lame != IntPtr.Zero)
            {
                var mp3 = new byte[7200];
                int written = lame_encode_flush(_lame, mp3, mp3.Length);
                if (written > 0) _output.Write(mp3, 0, written);
                lame_close(_lame);
                _lame = IntPtr.Zero;
                _output.Dispose();
            }
            base.Dispose(disposing);
        }

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => _output.Length;
        public override long Position { get => _output.Position; set => throw new NotSupportedException(); }
        public override void Flush() => _output.Flush();
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
