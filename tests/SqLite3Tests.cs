/*
 * Checks that SqLite3 turns strings into native pointers and back as UTF-8, and that null and
 * IntPtr.Zero map to each other in both directions.
 */
using System;
using System.Text;
using SqLite;
using Xunit;

namespace SqLite.Tests
{
    public class SqLite3Tests
    {
        [Fact]
        public void StringsRoundTripAsUtf8()
        {
            const string text = "Zoë Müller, Łódź";

            var pointer = SqLite3.StringToPointer(text);

            Assert.Equal(text, SqLite3.PointerToString(pointer));
            // The length is compared with the UTF-8 byte count, not the character count, which
            // differs for this non-ASCII text.
            Assert.Equal(Encoding.UTF8.GetByteCount(text), SqLite3.GetPointerLenght(pointer));
            Assert.Equal(IntPtr.Zero, SqLite3.StringToPointer(null));
            Assert.Null(SqLite3.PointerToString(IntPtr.Zero));
        }
    }
}
