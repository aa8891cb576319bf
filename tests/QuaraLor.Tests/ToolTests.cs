/*
 * Checks Tool's static text helpers: Quote, which builds command-line arguments, and LastError,
 * which turns ffmpeg's stderr into a short Spanish reason.
 */
using QuaraLor;
using Xunit;

namespace QuaraLor.Tests
{
    public class ToolTests
    {
        /// <summary>
        /// Quotes are added only around empty text or text with spaces. Backslashes that come
        /// before a quote, or before the closing quote, are doubled; other backslashes stay as they
        /// are.
        /// </summary>
        [Theory]
        [InlineData("plain", "plain")]
        [InlineData("", "\"\"")]
        [InlineData("a b", "\"a b\"")]
        [InlineData("say \"hi\"", "\"say \\\"hi\\\"\"")]
        [InlineData("a\\\" b", "\"a\\\\\\\" b\"")]
        [InlineData("C:\\my dir\\", "\"C:\\my dir\\\\\"")]
        [InlineData("C:\\a b\\c", "\"C:\\a b\\c\"")]
        public void Quote_escapes_per_msvcrt_rules(string arg, string expected)
        {
            Assert.Equal(expected, Tool.Quote(arg));
        }

        /// <summary>
        /// Known stderr patterns map to fixed messages. Otherwise the last line that is not
        /// "Conversion failed!" is returned, that line itself when it is the only one. Empty input
        /// gives the fallback.
        /// </summary>
        [Theory]
        [InlineData("", "error desconocido")]
        [InlineData("[mp3 @ 0x55d] Invalid data found when processing input", "el archivo está dañado o no es de audio")]
        [InlineData("Stream map '0:a:0' matches no streams.", "no contiene audio")]
        [InlineData("out.mp3: Permission denied", "sin permiso para escribir en la carpeta")]
        [InlineData("Error writing: No space left on device", "no queda espacio en el disco")]
        [InlineData("[libmp3lame @ 0x1] Error while opening encoder for output stream", "el formato elegido no admite esta combinación de frecuencia, canales y calidad")]
        [InlineData("[aac @ 0x2] Too many bits per frame\nConversion failed!", "Too many bits per frame")]
        [InlineData("Conversion failed!", "Conversion failed!")]
        public void LastError_turns_stderr_into_a_short_reason(string stderr, string expected)
        {
            Assert.Equal(expected, Tool.LastError(stderr));
        }

        [Fact]
        public void LastError_cuts_long_lines()
        {
            string msg = Tool.LastError(new string('x', 200));
            // 200 characters are cut to 160 followed by an ellipsis.
            Assert.Equal(new string('x', 160) + "…", msg);
        }
    }
}
